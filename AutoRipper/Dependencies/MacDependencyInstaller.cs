/*
 * Installs or updates one external tool on macOS and always returns a result instead of throwing.
 * Tools with a Homebrew formula or cask go through brew. The tools keyed "makemkv" and "filebot"
 * are downloaded into the temp folder and installed from a disk image or a package with the system
 * installer. Downloads share one static HttpClient, and every failure is reported through Fail.
 * The temp files are deleted in finally blocks whatever the outcome.
 */
namespace AutoRipper.Dependencies;

/// <summary>
/// macOS installer: Homebrew for every tool with a formula or cask (`brew install` also upgrades
/// an outdated one); MakeMKV from its .dmg and FileBot from its .pkg, which have none.
/// </summary>
public sealed class MacDependencyInstaller : IDependencyInstaller
{
    /// <summary>
    /// One static client shared by every instance. It avoids opening a new connection pool for each
    /// download.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private readonly LatestVersionService _latest = new();

    private static HttpClient CreateClient()
    {
        // The ten-minute timeout covers the whole download, which can be large.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AutoRipper");
        return client;
    }

    public async Task<InstallActionResult> InstallOrUpdateAsync(
        DependencyDescriptor descriptor,
        string? latestVersion,
        bool isUpdate,
        IProgress<InstallProgress> progress,
        PgpKeyPromptHandler? pgpPrompt = null)
    {
        try
        {
            // A brew formula takes precedence over the key-specific installers. The licence note
            // below is the shared one from the Linux installer.
            var result = descriptor.MacBrewFormula != null ? await BrewInstallAsync(descriptor.MacBrewFormula, descriptor.MacIsCask, progress)
                : descriptor.Key == "makemkv" ? await InstallMakeMkvAsync(latestVersion, progress)
                : descriptor.Key == "filebot" ? await InstallFileBotAsync(latestVersion, progress)
                : Fail(progress, "No installer for this tool.");
            if (result.Success)
            {
                result.PostInstallNote ??= LinuxDependencyInstaller.LicenseNote(descriptor);
                progress.Report(new InstallProgress { Message = $"{descriptor.DisplayName} installed.", PercentComplete = 100 });
            }
            return result;
        }
        catch (Exception ex)
        {
            return Fail(progress, $"Install failed: {ex.Message}");
        }
    }

    public async Task<InstallActionResult> InstallGuiComponentAsync(
        DependencyDescriptor descriptor,
        string? latestVersion,
        IProgress<InstallProgress> progress)
    {
        // No GUI cask means success with nothing done. A GUI component is always installed as a
        // cask.
        if (descriptor.Gui?.MacBrewCask == null) return new InstallActionResult { Success = true };
        try
        {
            return await BrewInstallAsync(descriptor.Gui.MacBrewCask, true, progress);
        }
        catch (Exception ex)
        {
            return Fail(progress, $"Install failed: {ex.Message}");
        }
    }

    private static async Task<InstallActionResult> BrewInstallAsync(string formula, bool isCask, IProgress<InstallProgress> progress)
    {
        var brew = BrewLocator.Find();
        // A null from the locator means brew was not found, so nothing is run.
        if (brew == null) return Fail(progress, "Homebrew is not installed. Install it from https://brew.sh, then try again.");

        progress.Report(new InstallProgress { Message = $"Running brew install {(isCask ? "--cask " : "")}{formula}..." });
        // Example: formula "x" as a cask runs "brew install --cask x".
        var args = isCask ? new[] { "install", "--cask", formula } : new[] { "install", formula };
        var (code, _) = await ProcessRunner.RunAsync(brew, args, progress);
        return code == 0 ? new InstallActionResult { Success = true } : Fail(progress, $"brew failed (exit code {code}); see the log above.");
    }

    /// <summary>Mounts the MakeMKV .dmg (agreeing to its licence prompt) and copies the app to /Applications.</summary>
    private async Task<InstallActionResult> InstallMakeMkvAsync(string? latest, IProgress<InstallProgress> progress)
    {
        // A null version is looked up online, and a null or empty result stops before downloading.
        latest ??= await _latest.GetMakeMkvLatestAsync();
        if (string.IsNullOrEmpty(latest)) return Fail(progress, "Could not determine latest MakeMKV version.");

        var dmg = Path.Combine(Path.GetTempPath(), $"makemkv_v{latest}_osx.dmg");
        // The GUID gives a mount point that cannot clash with an earlier or concurrent run.
        var mount = Path.Combine(Path.GetTempPath(), "AutoRipper_makemkv_" + Guid.NewGuid().ToString("N"));
        // A failed download throws. The exception reaches the catch in InstallOrUpdateAsync and
        // becomes a failed result there.
        await DownloadAsync($"https://www.makemkv.com/download/makemkv_v{latest}_osx.dmg", dmg, progress);
        try
        {
            progress.Report(new InstallProgress { Message = "Mounting the MakeMKV disk image..." });
            // -nobrowse keeps the volume out of Finder. The "Y" line on stdin answers the image's
            // licence agreement prompt.
            var (code, _) = await ProcessRunner.RunAsync("hdiutil", new[] { "attach", "-nobrowse", "-readonly", "-mountpoint", mount, dmg }, progress, stdin: "Y\n");
            if (code != 0) return Fail(progress, $"Could not mount the MakeMKV disk image (exit code {code}).");
            try
            {
                progress.Report(new InstallProgress { Message = "Copying MakeMKV.app to /Applications..." });
                (code, _) = await ProcessRunner.RunAsync("ditto", new[] { Path.Combine(mount, "MakeMKV.app"), "/Applications/MakeMKV.app" }, progress);
                return code == 0 ? new InstallActionResult { Success = true } : Fail(progress, $"Copying MakeMKV.app failed (exit code {code}).");
            }
            finally
            {
                // The image is detached whether or not the copy worked. No progress sink is
                // passed, so its output is not shown.
                await ProcessRunner.RunAsync("hdiutil", new[] { "detach", mount, "-quiet" }, null);
            }
        }
        finally
        {
            try { File.Delete(dmg); } catch { /* best-effort cleanup */ }
        }
    }

    /// <summary>Installs FileBot's .pkg with the macOS installer, asking for an administrator password.</summary>
    private async Task<InstallActionResult> InstallFileBotAsync(string? latest, IProgress<InstallProgress> progress)
    {
        latest ??= await _latest.GetFileBotLatestAsync();
        if (string.IsNullOrEmpty(latest)) return Fail(progress, "Could not determine latest FileBot version.");

        var pkg = Path.Combine(Path.GetTempPath(), $"FileBot_{latest}.pkg");
        await DownloadAsync($"https://get.filebot.net/filebot/FileBot_{latest}/FileBot_{latest}.pkg", pkg, progress);
        try
        {
            progress.Report(new InstallProgress { Message = "Requesting administrator permission to install FileBot..." });
            // AppleScript's "quoted form of" shell-escapes the path. "with administrator
            // privileges" shows the system password dialog, and "-target /" installs onto the boot
            // volume.
            var script = $"do shell script \"installer -pkg \" & quoted form of \"{pkg}\" & \" -target /\" with administrator privileges";
            var (code, _) = await ProcessRunner.RunAsync("osascript", new[] { "-e", script }, progress);
            return code == 0 ? new InstallActionResult { Success = true } : Fail(progress, $"The FileBot installer failed (exit code {code}).");
        }
        finally
        {
            try { File.Delete(pkg); } catch { /* best-effort cleanup */ }
        }
    }

    private static async Task DownloadAsync(string url, string destPath, IProgress<InstallProgress> progress)
    {
        progress.Report(new InstallProgress { Message = $"Downloading {Path.GetFileName(destPath)}..." });
        // ResponseHeadersRead streams the body straight into the file instead of buffering it in
        // memory. EnsureSuccessStatusCode throws on any non-2xx reply.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(destPath);
        await response.Content.CopyToAsync(file);
    }

    private static InstallActionResult Fail(IProgress<InstallProgress> progress, string message)
    {
        progress.Report(new InstallProgress { Message = message, IsError = true });
        return new InstallActionResult { Success = false, ErrorMessage = message };
    }
}
