// TEMPORARY bring-up placeholders: each helper deletes the lines of the types it writes for real.
// This file is deleted once every type below exists in its own file.
namespace AutoRipper.Services { public class LicenseService { public LicenseService(string a, string b) { } } public class UpdateService { public UpdateService(string a) { } } public class UpdateInfo { } }
namespace AutoRipper.Services { public class DVDCompareEpisode { } public class PreviewResult { } public partial class WindowsPlatformService { public List<OpticalDrive> GetOpticalDrives() => throw new NotImplementedException(); } }
namespace AutoRipper.Models { }
namespace AutoRipper.Classes { }
