/*
 * Installs or updates one external tool on Linux, choosing apt or pacman according to whether a
 * pacman binary exists, and returns a result instead of throwing. Both public entry points pick a
 * path from the descriptor, run it through a private installer method, and turn any exception into
 * a failed result. Steps that need root go through RunAsRootAsync. AUR builds run as the current
 * user in a temporary clone and can loop through a caller-supplied PGP prompt. Every failure goes
 * through Fail, so the same message reaches both the progress stream and the returned result.
 */
using System.Text.RegularExpressions;

namespace AutoRipper.Dependencies;

/// <summary>
/// Linux installer: apt on Debian/Ubuntu (the descriptor's packages, adding its AptRepo only when
/// apt doesn't know them), pacman or an AUR build on Arch. Root-only steps run directly when
/// AutoRipper is root, else through pkexec (graphical session) or sudo -n.
/// </summary>
public sealed class LinuxDependencyInstaller : IDependencyInstaller
{
    /// <summary>
    /// Shared lookup service. It answers "does apt have a candidate for this package" and "does a
    /// pacman repo carry this package". Every lookup here passes forceRefresh so the answer
    /// reflects the current package lists.
    /// </summary>
    private readonly LatestVersionService _latest = new();

    public async Task<InstallActionResult> InstallOrUpdateAsync(
        DependencyDescriptor descriptor,
        string? latestVersion,
        bool isUpdate,
        IProgress<InstallProgress> progress,
        PgpKeyPromptHandler? pgpPrompt = null)
    {
        try
        {
            InstallActionResult result;
            // Detection only checks for a pacman binary, so any system that has pacman takes the
            // Arch branch.
            if (IsArch())
            {
                // A repo package wins over an AUR one. A descriptor that has neither fails without
                // running anything.
                result = descriptor.ArchRepoPackage != null ? await PacmanInstallAsync(descriptor.ArchRepoPackage, progress)
                    : descriptor.ArchAurPackage != null ? await AurInstallAsync(descriptor.ArchAurPackage, progress, pgpPrompt)
                    : Fail(progress, $"No Arch package is known for {descriptor.DisplayName}.");
            }
            else
            {
                // The primary apt package comes first and the candidates follow. Nulls and repeats
                // are removed later in AptInstallAsync, so a null AptPackage is harmless here.
                var packages = new[] { descriptor.AptPackage }.Concat(descriptor.AptPackageCandidates);
                result = await AptInstallAsync(descriptor.DisplayName, packages, descriptor.AptRepo, progress);
            }

            if (result.Success)
            {
                // ??= keeps any note an installer step already set and only otherwise falls back
                // to the licence reminder.
                result.PostInstallNote ??= LicenseNote(descriptor);
                progress.Report(new InstallProgress { Message = $"{descriptor.DisplayName} installed.", PercentComplete = 100 });
            }
            return result;
        }
        catch (Exception ex)
        {
            // Any exception, such as a missing executable or a download error, becomes a failed
            // result, so callers never need their own try/catch.
            return Fail(progress, $"Install failed: {ex.Message}");
        }
    }

    public async Task<InstallActionResult> InstallGuiComponentAsync(
        DependencyDescriptor descriptor,
        string? latestVersion,
        IProgress<InstallProgress> progress)
    {
        var gui = descriptor.Gui;
        // A tool with no GUI part counts as a success with nothing done.
        if (gui == null) return new InstallActionResult { Success = true };
        try
        {
            // A null LinuxAptPackage is filtered out inside AptInstallAsync, which then fails with
            // the "no Debian/Ubuntu package" message.
            if (!IsArch())
                return await AptInstallAsync($"{descriptor.DisplayName} GUI", new[] { gui.LinuxAptPackage }, null, progress);
            if (gui.LinuxArchPackage == null) return Fail(progress, $"No Arch package is known for the {descriptor.DisplayName} GUI.");
            // The GUI package may live in a repo or only in the AUR.
            return _latest.GetPacmanRepoVersion(gui.LinuxArchPackage, forceRefresh: true) != null
                ? await PacmanInstallAsync(gui.LinuxArchPackage, progress)
                : await AurInstallAsync(gui.LinuxArchPackage, progress, null);
        }
        catch (Exception ex)
        {
            return Fail(progress, $"Install failed: {ex.Message}");
        }
    }

    /// <summary>The licence reminder the installers show for tools that need one.</summary>
    internal static string? LicenseNote(DependencyDescriptor d)
    {
        // Matching is exact and case-sensitive on the key, and every other key gets no note.
        return d.Key switch
        {
            "makemkv" => "MakeMKV needs a registration key to rip Blu-rays. Enter it now or later from Settings.",
            "filebot" => "FileBot needs a license to enable automatic renaming/organizing. Enter it now or later from Settings.",
            _ => null,
        };
    }

    private async Task<InstallActionResult> AptInstallAsync(string name, IEnumerable<string?> packages, string? repo, IProgress<InstallProgress> progress)
    {
        // Drops null and empty names and duplicates while keeping first-seen order. For example,
        // [null, "a", "b", "a"] becomes ["a", "b"].
        var pkgs = packages.Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).Distinct().ToList();
        if (pkgs.Count == 0) return Fail(progress, $"{name} has no Debian/Ubuntu package; install it from its website.");

        progress.Report(new InstallProgress { Message = $"Looking up {string.Join(", ", pkgs)} in apt..." });
        // A package counts as available only when apt reports an install candidate for it.
        // Unavailable ones are silently left out of the install when at least one other is
        // available.
        var available = pkgs.Where(p => _latest.GetAptCandidate(p, forceRefresh: true) != null).ToList();
        var steps = new List<string>();
        if (available.Count == 0)
        {
            // Only then is the extra repository (a PPA or "universe") enabled.
            if (repo == null || ProcessRunner.FindOnPath(new[] { "add-apt-repository" }) == null)
                return Fail(progress, $"{string.Join(", ", pkgs)} is not available from apt on this system.");
            // The repository is added before "apt-get update" so the refreshed lists include its
            // packages. After that every package is attempted, because availability cannot be
            // checked again before the command runs.
            steps.Add($"add-apt-repository -y {Quote(repo)}");
            steps.Add("apt-get update");
            available = pkgs;
        }
        // The noninteractive frontend stops debconf from asking questions, which would otherwise
        // block with no terminal attached. Each name is shell-quoted.
        steps.Add("DEBIAN_FRONTEND=noninteractive apt-get install -y " + string.Join(" ", available.Select(Quote)));

        progress.Report(new InstallProgress { Message = $"Installing {string.Join(", ", available)} with apt-get..." });
        // Joining with && stops at the first failing step and returns that step's exit code. One
        // root invocation also means one authorisation prompt. Example: "add-apt-repository -y 'x'
        // && apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y 'p'".
        var (code, _) = await RunAsRootAsync(string.Join(" && ", steps), progress);
        return code == 0 ? new InstallActionResult { Success = true } : Fail(progress, RootFailure("apt-get", code));
    }

    private async Task<InstallActionResult> PacmanInstallAsync(string pkg, IProgress<InstallProgress> progress)
    {
        progress.Report(new InstallProgress { Message = $"Installing {pkg} with pacman..." });
        // --needed skips a reinstall when the package is already current, and --noconfirm answers
        // pacman's prompts.
        var (code, _) = await RunAsRootAsync($"pacman -S --needed --noconfirm {Quote(pkg)}", progress);
        return code == 0 ? new InstallActionResult { Success = true } : Fail(progress, RootFailure("pacman", code));
    }

    /// <summary>
    /// Clones the AUR package, builds it with makepkg as this user and installs the result with
    /// pacman -U. A source signature from an unknown PGP key brings up the prompt; its answer
    /// imports the key and retries, hands the build to a terminal, or gives up.
    /// </summary>
    private async Task<InstallActionResult> AurInstallAsync(string pkg, IProgress<InstallProgress> progress, PgpKeyPromptHandler? pgpPrompt)
    {
        // This guard comes before anything touches the disk, so a root process fails without
        // cloning.
        if (Environment.IsPrivilegedProcess)
            return Fail(progress, $"{pkg} comes from the AUR, and makepkg refuses to build as root. Run AutoRipper as your normal user.");

        // The GUID in "N" format (32 hex digits, no hyphens) gives each run its own clone
        // directory under the temp path.
        var dir = Path.Combine(Path.GetTempPath(), "AutoRipper_aur_" + Guid.NewGuid().ToString("N"));
        // Set only when the build is handed to a terminal, because that command still needs the
        // directory after this method returns.
        bool keepDir = false;
        try
        {
            progress.Report(new InstallProgress { Message = $"Fetching {pkg} from the AUR..." });
            // A depth-1 clone fetches only the latest packaging files.
            var (code, output) = await ProcessRunner.RunAsync("git", new[] { "clone", "--depth", "1", $"https://aur.archlinux.org/{pkg}.git", dir }, progress);
            if (code != 0) return Fail(progress, $"Could not fetch {pkg} from the AUR (git exit code {code}).");

            // Allows at most three builds. A missing key may be imported after attempts 0 and 1,
            // and a failure on attempt 2 gives up. Example: fail on key A, import, fail on key B,
            // import, fail again, then return the build failure.
            for (int attempt = 0; ; attempt++)
            {
                progress.Report(new InstallProgress { Message = $"Building {pkg} with makepkg..." });
                (code, output) = await ProcessRunner.RunAsync("makepkg", new[] { "--syncdeps", "--noconfirm", "--cleanbuild", "--force" }, progress, dir);
                if (code == 0) break;

                // Captures 8 to 40 hex digits after "unknown public key". Any other makepkg
                // failure has no match and ends the loop.
                var key = Regex.Match(output, @"unknown public key ([0-9A-Fa-f]{8,40})");
                if (!key.Success || pgpPrompt == null || attempt >= 2)
                    return Fail(progress, $"Building {pkg} failed (makepkg exit code {code}).");

                // Only the last 15 non-empty output lines are passed to the prompt as context.
                var excerpt = string.Join("\n", output.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(15));
                var answer = await pgpPrompt(key.Groups[1].Value, pkg, excerpt);
                // A key ID typed into the prompt overrides the parsed one, and a blank answer
                // falls back to the parsed one.
                var keyId = string.IsNullOrWhiteSpace(answer.KeyId) ? key.Groups[1].Value : answer.KeyId.Trim();
                if (answer.Choice == PgpPromptChoice.Skip)
                    return Fail(progress, $"Skipped: {pkg} needs PGP key {keyId} in your keyring to verify its sources.");
                if (answer.Choice == PgpPromptChoice.OpenTerminalInstead)
                {
                    // The terminal imports the key, then "makepkg -si" builds and installs, and
                    // "read" keeps the window open until Enter.
                    keepDir = OpenTerminal($"cd {Quote(dir)} && gpg --recv-keys {Quote(keyId)} && makepkg -si; echo; read -p 'Press Enter to close. ' _");
                    var message = keepDir
                        ? $"Continue the {pkg} install in the terminal window, then check again."
                        : "No terminal program was found to continue in.";
                    progress.Report(new InstallProgress { Message = message, IsError = !keepDir });
                    // The result is a failure even when the terminal opened, because the install
                    // finishes outside this method. The message is also returned as the note so
                    // the caller can show it.
                    return new InstallActionResult { Success = false, ErrorMessage = message, PostInstallNote = keepDir ? message : null };
                }

                progress.Report(new InstallProgress { Message = $"Importing PGP key {keyId}..." });
                var (gpgCode, _) = await ProcessRunner.RunAsync("gpg", new[] { "--recv-keys", keyId }, progress);
                if (gpgCode != 0) return Fail(progress, $"Could not import PGP key {keyId} (gpg exit code {gpgCode}).");
            }

            // Includes every built archive, since split packages can produce several, and leaves
            // out detached .sig signatures. All of them go to a single pacman -U call.
            var built = Directory.GetFiles(dir, "*.pkg.tar*").Where(f => !f.EndsWith(".sig", StringComparison.Ordinal)).ToList();
            if (built.Count == 0) return Fail(progress, $"makepkg produced no package for {pkg}.");
            progress.Report(new InstallProgress { Message = $"Installing the built {pkg} package..." });
            (code, _) = await RunAsRootAsync("pacman -U --noconfirm " + string.Join(" ", built.Select(Quote)), progress);
            return code == 0 ? new InstallActionResult { Success = true } : Fail(progress, RootFailure("pacman", code));
        }
        finally
        {
            // The finally block runs on every return path, including the early failures, so the
            // clone is removed unless the terminal still needs it.
            if (!keepDir)
            {
                try { Directory.Delete(dir, recursive: true); } catch { /* best-effort cleanup */ }
            }
        }
    }

    /// <summary>Runs a shell command line as root, streaming its output to the progress.</summary>
    private static Task<(int ExitCode, string Output)> RunAsRootAsync(string commandLine, IProgress<InstallProgress> progress)
    {
        // A root process runs the line through sh directly. Otherwise pkexec is used when a
        // display variable shows a graphical session, and sudo is the fallback.
        if (Environment.IsPrivilegedProcess)
            return ProcessRunner.RunAsync("sh", new[] { "-c", commandLine }, progress);
        bool graphical = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
                         || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        if (graphical && ProcessRunner.FindOnPath(new[] { "pkexec" }) != null)
            return ProcessRunner.RunAsync("pkexec", new[] { "sh", "-c", commandLine }, progress);
        // sudo -n fails instead of asking for a password, since no terminal is attached to answer
        // one.
        return ProcessRunner.RunAsync("sudo", new[] { "-n", "sh", "-c", commandLine }, progress);
    }

    /// <summary>
    /// When AutoRipper itself is root, pkexec was not involved, so codes 126 and 127 get the
    /// generic tool message.
    /// </summary>
    private static string RootFailure(string tool, int code)
    {
        // pkexec answers 126 when the password dialog was dismissed and 127 when not authorised.
        return code is 126 or 127 && !Environment.IsPrivilegedProcess
            ? "Administrator authorisation was declined."
            : $"{tool} failed (exit code {code}); see the log above.";
    }

    /// <summary>Opens the first terminal program found running the command; false when none is.</summary>
    private static bool OpenTerminal(string commandLine)
    {
        // A non-empty $TERMINAL is tried first with "-e". The fixed list follows in order. kitty
        // takes the command without a flag.
        var terminals = new List<(string Name, string? Flag)>();
        if (Environment.GetEnvironmentVariable("TERMINAL") is { Length: > 0 } own) terminals.Add((own, "-e"));
        terminals.AddRange(new (string, string?)[]
        {
            ("x-terminal-emulator", "-e"), ("gnome-terminal", "--"), ("konsole", "-e"), ("xfce4-terminal", "-x"),
            ("alacritty", "-e"), ("kitty", null), ("xterm", "-e"),
        });
        foreach (var (name, flag) in terminals)
        {
            var exe = ProcessRunner.FindOnPath(new[] { name });
            if (exe == null) continue;
            var psi = new System.Diagnostics.ProcessStartInfo { FileName = exe, UseShellExecute = false };
            if (flag != null) psi.ArgumentList.Add(flag);
            foreach (var a in new[] { "sh", "-c", commandLine }) psi.ArgumentList.Add(a);
            // Dispose only releases this process's handle and does not stop the terminal. If a
            // start throws, the next candidate is tried.
            try { System.Diagnostics.Process.Start(psi)?.Dispose(); return true; } catch { }
        }
        return false;
    }

    private static bool IsArch() => File.Exists("/usr/bin/pacman") || File.Exists("/bin/pacman");

    /// <summary>
    /// POSIX single-quoting where each embedded quote becomes '\''. For example, it's becomes
    /// 'it'\''s'.
    /// </summary>
    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    private static InstallActionResult Fail(IProgress<InstallProgress> progress, string message)
    {
        // The same text goes to the progress stream as an error and into ErrorMessage.
        progress.Report(new InstallProgress { Message = message, IsError = true });
        return new InstallActionResult { Success = false, ErrorMessage = message };
    }
}
