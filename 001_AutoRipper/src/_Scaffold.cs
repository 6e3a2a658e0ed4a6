// TEMPORARY bring-up placeholders: each helper deletes the lines of the types it writes for real.
// This file is deleted once every type below exists in its own file.
namespace AutoRipper.Dependencies { public class DependencyResolver { } public class LatestVersionService { } public class InstallActionResult { } public class PgpPromptResult { } }
