/*
 * Installs or updates external tools on Windows by downloading each one's installer or archive
 * into the temp folder, then running or copying it with administrator rights through
 * ElevationHelper. InstallOrUpdateAsync picks one private routine per descriptor key. Each routine
 * reports progress, downloads through the shared DownloadFileAsync and turns an expected failure
 * into a failed InstallActionResult through Fail. Version-based tools use the version they are
 * given or look it up with LatestVersionService. The GUI/CLI pair and the mpv build instead pick
 * assets by file name from GitHub release JSON, and their files are staged in a unique temp folder
 * that is deleted on a best-effort basis after the elevated copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SharpCompress.Archives;

namespace AutoRipper.Dependencies;

/// <summary>
/// Windows installer: downloads official installers directly and runs them via <see cref="ElevationHelper"/> (UAC).
/// </summary>
public sealed class WindowsDependencyInstaller : IDependencyInstaller
{
    /// <summary>
    /// Used as the whole post-install note when the GUI install succeeded, and appended after the
    /// GUI error text when it did not.
    /// </summary>
    private const string HandBrakeOpenOnceNote = "Open HandBrake once to finish setup. Its presets won't be available until the GUI has been launched a first time.";

    /// <summary>
    /// One static client is shared by every instance and every download, so connections are reused;
    /// it is built once by CreateClient.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Gives the folder that receives the CLI executable, and is passed to the libmmbd step during
    /// the mpv install.
    /// </summary>
    private readonly DependencyResolver _resolver = new(timeoutMs: 6000);
    private readonly LatestVersionService _latest = new();

    /// <summary>
    /// A User-Agent is set because the GitHub REST API rejects requests that have none, and release
    /// lookups go through this client. The ten-minute timeout replaces the 100-second default of
    /// HttpClient.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AutoRipper");
        client.Timeout = TimeSpan.FromMinutes(10);
        return client;
    }

    /// <summary>
    /// Any exception thrown by a routine, such as a non-success HTTP status from DownloadFileAsync
    /// or a file error, is caught here, reported as an error, and returned as a failed result, so
    /// callers always get a result. An unknown key fails without reporting any progress.
    /// </summary>
    public async Task<InstallActionResult> InstallOrUpdateAsync(
        DependencyDescriptor descriptor,
        string? latestVersion,
        bool isUpdate,
        IProgress<InstallProgress> progress,
        PgpKeyPromptHandler? pgpPrompt = null)
    {
        try
        {
            // The three version-based tools receive latestVersion, while the last two always
            // resolve the newest release themselves.
            return descriptor.Key switch
            {
                "makemkv" => await InstallMakeMkvAsync(latestVersion, progress),
                "mkvtoolnix" => await InstallMkvToolNixAsync(latestVersion, progress),
                "filebot" => await InstallFileBotAsync(latestVersion, progress),
                "handbrake" => await InstallHandBrakeAsync(progress),
                "mpv" => await InstallMpvAsync(progress),
                _ => new InstallActionResult { Success = false, ErrorMessage = "No installer for this tool." },
            };
        }
        catch (Exception ex)
        {
            progress.Report(new InstallProgress { Message = $"Install failed: {ex.Message}", IsError = true });
            return new InstallActionResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    private async Task<InstallActionResult> InstallMakeMkvAsync(string? latest, IProgress<InstallProgress> progress)
    {
        // A null or empty version triggers a lookup, and the install stops with a reported failure
        // if that lookup also comes back empty.
        if (string.IsNullOrEmpty(latest))
        {
            latest = await _latest.GetMakeMkvLatestAsync();
            if (string.IsNullOrEmpty(latest)) return Fail(progress, "Could not determine latest MakeMKV version.");
        }

        // The URL and the temp file name are both built from the version, so version X downloads
        // to Setup_MakeMKV_vX.exe in the temp folder, replacing any earlier file of that name.
        var url = $"https://www.makemkv.com/download/Setup_MakeMKV_v{latest}.exe";
        var exePath = Path.Combine(Path.GetTempPath(), $"Setup_MakeMKV_v{latest}.exe");

        progress.Report(new InstallProgress { Message = $"Downloading MakeMKV v{latest}...", PercentComplete = 0 });
        await DownloadFileAsync(url, exePath, progress);

        progress.Report(new InstallProgress { Message = "Requesting administrator permission to install MakeMKV..." });
        // The installer runs with the /S silent switch. Only a failure to launch or elevate is
        // detected here.
        var run = await ElevationHelper.RunElevatedWindowsAsync(exePath, "/S");
        if (!run.Success) return Fail(progress, "MakeMKV installer could not be launched (UAC declined or elevation failed).");

        progress.Report(new InstallProgress { Message = "MakeMKV installer finished.", PercentComplete = 100 });
        // The registration note is attached only on success, so the caller can prompt for a key.
        return new InstallActionResult
        {
            Success = true,
            PostInstallNote = "MakeMKV needs a registration key to rip Blu-rays. Enter it now or later from Settings.",
        };
    }

    private async Task<InstallActionResult> InstallMkvToolNixAsync(string? latest, IProgress<InstallProgress> progress)
    {
        // Same flow as the previous routine: use the given version, or look it up and fail if none
        // is found.
        if (string.IsNullOrEmpty(latest))
        {
            latest = await _latest.GetMkvToolNixLatestAsync();
            if (string.IsNullOrEmpty(latest)) return Fail(progress, "Could not determine latest MKVToolNix version.");
        }

        // Always downloads the 64-bit setup, whatever the process architecture is.
        var url = $"https://mkvtoolnix.download/windows/releases/{latest}/mkvtoolnix-64-bit-{latest}-setup.exe";
        var exePath = Path.Combine(Path.GetTempPath(), $"mkvtoolnix-64-bit-{latest}-setup.exe");

        progress.Report(new InstallProgress { Message = $"Downloading MKVToolNix v{latest}...", PercentComplete = 0 });
        await DownloadFileAsync(url, exePath, progress);

        progress.Report(new InstallProgress { Message = "Requesting administrator permission to install MKVToolNix..." });
        var run = await ElevationHelper.RunElevatedWindowsAsync(exePath, "/S");
        if (!run.Success) return Fail(progress, "MKVToolNix installer could not be launched (UAC declined or elevation failed).");

        progress.Report(new InstallProgress { Message = "MKVToolNix installer finished.", PercentComplete = 100 });
        return new InstallActionResult { Success = true };
    }

    private async Task<InstallActionResult> InstallFileBotAsync(string? latest, IProgress<InstallProgress> progress)
    {
        if (string.IsNullOrEmpty(latest))
        {
            latest = await _latest.GetFileBotLatestAsync();
            if (string.IsNullOrEmpty(latest)) return Fail(progress, "Could not determine latest FileBot version.");
        }

        // For version X, this resolves to FileBot_X_x64.msi in a folder named after the same
        // version.
        var url = $"https://get.filebot.net/filebot/FileBot_{latest}/FileBot_{latest}_x64.msi";
        var msiPath = Path.Combine(Path.GetTempPath(), $"FileBot_{latest}_x64.msi");

        progress.Report(new InstallProgress { Message = $"Downloading FileBot v{latest}...", PercentComplete = 0 });
        await DownloadFileAsync(url, msiPath, progress);

        progress.Report(new InstallProgress { Message = "Requesting administrator permission to install FileBot..." });
        // Windows Installer is started with /i to install, /qn for no UI and /norestart to
        // suppress a reboot; the path is quoted because the temp path may contain spaces.
        var run = await ElevationHelper.RunElevatedWindowsAsync("msiexec.exe", $"/i \"{msiPath}\" /qn /norestart");
        if (!run.Success) return Fail(progress, "FileBot installer could not be launched (UAC declined or elevation failed).");

        progress.Report(new InstallProgress { Message = "FileBot installer finished.", PercentComplete = 100 });
        return new InstallActionResult
        {
            Success = true,
            PostInstallNote = "FileBot needs a license to enable automatic renaming/organizing. Enter it now or later from Settings.",
        };
    }

    // Resolves the latest release once and installs the GUI, then the CLI, from its assets.
    private async Task<InstallActionResult> InstallHandBrakeAsync(IProgress<InstallProgress> progress)
    {
        progress.Report(new InstallProgress { Message = "Checking latest HandBrake release..." });

        // The release JSON is fetched once and given to both steps, so the GUI and CLI come from
        // the same release; the first tuple element is discarded.
        var (_, releaseElem) = await _latest.GetHandBrakeLatestReleaseAsync();
        if (releaseElem == null) return Fail(progress, "Could not fetch HandBrake release info from GitHub.");

        // A failed GUI install is only reported in the note; a failed CLI install fails the whole step.
        var guiResult = await InstallHandBrakeGuiFromReleaseAsync(releaseElem.Value, progress);
        // guiNote stays null on success. On failure it carries the GUI error, and the routine
        // still continues with the CLI.
        var guiNote = guiResult.Success ? null : (guiResult.ErrorMessage ?? "HandBrake GUI install did not complete.");

        var cliResult = await InstallHandBrakeCliFromReleaseAsync(releaseElem.Value, progress);
        // The CLI result is passed through unchanged, because Fail inside it has already reported
        // the error.
        if (!cliResult.Success) return cliResult;

        progress.Report(new InstallProgress { Message = "HandBrake (CLI + GUI) installed.", PercentComplete = 100 });
        // Example: if UAC was declined for the GUI, the note reads the GUI launch error, a space,
        // then the open-once text.
        var openOnceNote = $"{guiNote} {HandBrakeOpenOnceNote}";
        return new InstallActionResult { Success = true, PostInstallNote = string.IsNullOrEmpty(guiNote) ? HandBrakeOpenOnceNote : openOnceNote };
    }

    /// <summary>
    /// A failure is returned as produced; the open-once note is set only when the GUI installed.
    /// </summary>
    public async Task<InstallActionResult> InstallHandBrakeGuiOnlyAsync(IProgress<InstallProgress> progress)
    {
        progress.Report(new InstallProgress { Message = "Checking latest HandBrake release..." });
        var (_, releaseElem) = await _latest.GetHandBrakeLatestReleaseAsync();
        if (releaseElem == null) return Fail(progress, "Could not fetch HandBrake release info from GitHub.");

        var guiResult = await InstallHandBrakeGuiFromReleaseAsync(releaseElem.Value, progress);
        if (guiResult.Success) guiResult.PostInstallNote = HandBrakeOpenOnceNote;
        return guiResult;
    }

    private async Task<InstallActionResult> InstallHandBrakeCliFromReleaseAsync(
        System.Text.Json.JsonElement releaseElem,
        IProgress<InstallProgress> progress)
    {
        // Arm64 processes select win-aarch64 assets. Every other architecture, x86 included,
        // selects win-x86_64.
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
                   == System.Runtime.InteropServices.Architecture.Arm64 ? "win-aarch64" : "win-x86_64";
        string? cliUrl = null, cliAsset = null;
        // If "assets" is missing or nothing matches, cliUrl stays null and the method fails below.
        if (releaseElem.TryGetProperty("assets", out var assets))
        {
            foreach (var asset in assets.EnumerateArray())
            {
                var name = asset.GetProperty("name").GetString() ?? "";
                // The pattern is unanchored at the start and requires the name to end in
                // -<arch>.zip. For example, HandBrakeCLI-X-win-x86_64.zip matches, but the same
                // name with .sig appended does not. The first match wins.
                if (Regex.IsMatch(name, @"HandBrakeCLI-.*-" + Regex.Escape(arch) + @"\.zip$"))
                {
                    cliUrl = asset.GetProperty("browser_download_url").GetString();
                    cliAsset = name;
                    break;
                }
            }
        }

        if (cliUrl == null)
            return Fail(progress, $"No HandBrakeCLI zip found for {arch} in the latest release.");

        // cliAsset is set together with cliUrl, so it is non-null whenever this line is reached.
        var cliZip = Path.Combine(Path.GetTempPath(), cliAsset!);
        progress.Report(new InstallProgress { Message = $"Downloading {cliAsset}...", PercentComplete = 0 });
        await DownloadFileAsync(cliUrl, cliZip, progress);

        // A fresh GUID folder means concurrent or repeated runs never extract into the same place.
        var extractDir = Path.Combine(Path.GetTempPath(), "AutoRipper_HandBrakeCLI_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(extractDir);
        progress.Report(new InstallProgress { Message = "Extracting HandBrakeCLI..." });
        try
        {
            ZipFile.ExtractToDirectory(cliZip, extractDir, overwriteFiles: true);
        }
        catch (Exception ex)
        {
            return Fail(progress, $"Failed to extract HandBrakeCLI: {ex.Message}");
        }

        // Searched recursively because the executable may sit inside a subfolder of the zip; the
        // first hit is used.
        var cliExe = Directory.EnumerateFiles(extractDir, "HandBrakeCLI.exe", SearchOption.AllDirectories).FirstOrDefault();
        if (cliExe == null) return Fail(progress, "HandBrakeCLI.exe not found inside the downloaded zip.");

        // The CLI is copied into the GUI's install folder, which is why InstallHandBrakeAsync runs
        // the GUI install first.
        var destDir = _resolver.ResolveHandBrakeGuiInstallDir();
        progress.Report(new InstallProgress { Message = $"Requesting administrator permission to install HandBrakeCLI into {destDir}..." });
        var cliRun = await ElevationHelper.RunElevatedWindowsCopyFileAsync(cliExe, destDir);
        // The extraction folder is removed whether or not the copy succeeded, and any deletion
        // error is ignored; the downloaded zip stays in temp.
        try { Directory.Delete(extractDir, recursive: true); } catch { /* best-effort cleanup */ }

        if (!cliRun.Success) return Fail(progress, $"Could not copy HandBrakeCLI.exe into {destDir}: {cliRun.Output}");

        // The fixed percentages here (0 and 50) and in the GUI routine (60 and 95) are absolute
        // values, not offsets, so the bar can move backwards between steps.
        progress.Report(new InstallProgress { Message = "HandBrakeCLI installed.", PercentComplete = 50 });
        return new InstallActionResult { Success = true };
    }

    private async Task<InstallActionResult> InstallHandBrakeGuiFromReleaseAsync(
        System.Text.Json.JsonElement releaseElem,
        IProgress<InstallProgress> progress)
    {
        // GUI assets use different architecture tokens from the CLI zips: arm64 or x86_64.
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
                   == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x86_64";
        string? guiUrl = null, guiAsset = null;
        if (releaseElem.TryGetProperty("assets", out var assets))
        {
            foreach (var asset in assets.EnumerateArray())
            {
                var name = asset.GetProperty("name").GetString() ?? "";
                // Matches names ending in -<arch>-Win_GUI.exe, for example
                // HandBrake-X-x86_64-Win_GUI.exe.
                if (Regex.IsMatch(name, @"HandBrake-.*-" + Regex.Escape(arch) + @"-Win_GUI\.exe$"))
                {
                    guiUrl = asset.GetProperty("browser_download_url").GetString();
                    guiAsset = name;
                    break;
                }
            }
        }

        if (guiUrl == null)
            return Fail(progress, $"No HandBrake GUI installer found for {arch} in the latest release.");

        var exePath = Path.Combine(Path.GetTempPath(), guiAsset!);
        progress.Report(new InstallProgress { Message = $"Downloading {guiAsset}...", PercentComplete = 60 });
        await DownloadFileAsync(guiUrl, exePath, progress);

        progress.Report(new InstallProgress { Message = "Requesting administrator permission to install the HandBrake GUI..." });
        // Silent install with /S; as elsewhere, only a launch or elevation failure is detected.
        var run = await ElevationHelper.RunElevatedWindowsAsync(exePath, "/S");
        if (!run.Success) return Fail(progress, "HandBrake GUI installer could not be launched (UAC declined or elevation failed).");

        progress.Report(new InstallProgress { Message = "HandBrake GUI installer finished.", PercentComplete = 95 });
        return new InstallActionResult { Success = true };
    }

    // Downloads the latest mpv .7z build, extracts it to a staging folder and copies it into Program Files.
    private async Task<InstallActionResult> InstallMpvAsync(IProgress<InstallProgress> progress)
    {
        progress.Report(new InstallProgress { Message = "Checking latest mpv build (zhongfly/mpv-winbuild)..." });
        string? assetUrl = null, assetName = null;
        try
        {
            // Fetch and parse errors are caught locally and reported with their own message, so
            // they never reach the outer catch.
            using var doc = System.Text.Json.JsonDocument.Parse(
                await Http.GetStringAsync("https://api.github.com/repos/zhongfly/mpv-winbuild/releases/latest"));
            if (doc.RootElement.TryGetProperty("assets", out var assets))
            {
                // Only .7z files whose name contains mpv-x86_64 (case-insensitive) qualify, so
                // Arm64 machines also get the x86_64 build.
                var candidates = assets.EnumerateArray()
                    .Select(a => new { Name = a.GetProperty("name").GetString() ?? "", Url = a.GetProperty("browser_download_url").GetString()! })
                    .Where(a => a.Name.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)
                                && a.Name.Contains("mpv-x86_64", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Prefer a build without "v3", then anything else.
                var chosen = candidates.FirstOrDefault(a => !a.Name.Contains("v3", StringComparison.OrdinalIgnoreCase))
                             ?? candidates.FirstOrDefault();
                // With no candidates, assetUrl stays null and the install fails just below.
                if (chosen != null) { assetUrl = chosen.Url; assetName = chosen.Name; }
            }
        }
        catch (Exception ex)
        {
            return Fail(progress, $"Could not fetch mpv release info: {ex.Message}");
        }

        if (assetUrl == null) return Fail(progress, "No suitable mpv .7z build found in the latest zhongfly/mpv-winbuild release.");

        var archivePath = Path.Combine(Path.GetTempPath(), assetName!);
        progress.Report(new InstallProgress { Message = $"Downloading {assetName}...", PercentComplete = 0 });
        await DownloadFileAsync(assetUrl, archivePath, progress);

        // A unique staging folder, named with a GUID in the same way as the CLI extraction folder.
        var stagingDir = Path.Combine(Path.GetTempPath(), "AutoRipper_mpv_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingDir);
        progress.Report(new InstallProgress { Message = "Extracting mpv (.7z)..." });
        try
        {
            using var archive = SharpCompress.Archives.SevenZip.SevenZipArchive.Open(archivePath);
            // ExtractFullPath = false flattens the archive: every file lands directly in
            // stagingDir, and a later file with the same name overwrites an earlier one.
            foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                entry.WriteToDirectory(stagingDir, new SharpCompress.Common.ExtractionOptions { ExtractFullPath = false, Overwrite = true });
        }
        catch (Exception ex)
        {
            // On extraction failure the staging folder is removed; the downloaded archive stays in
            // temp.
            try { Directory.Delete(stagingDir, recursive: true); } catch { /* best-effort cleanup */ }
            return Fail(progress, $"Failed to extract mpv archive: {ex.Message}");
        }

        // Optional step for Blu-ray preview; a failure here never aborts the mpv install.
        progress.Report(new InstallProgress { Message = "mpv extracted. Checking for MakeMKV libmmbd (Blu-ray preview)...", PercentComplete = 70 });
        try
        {
            // This runs against the staging folder before the copy, so any change it makes there
            // is copied along. An empty note means there is nothing to report.
            var libmmbdNote = LibmmbdPostStep.RunWindows(stagingDir, _resolver);
            if (!string.IsNullOrEmpty(libmmbdNote))
                progress.Report(new InstallProgress { Message = libmmbdNote, PercentComplete = 75 });
        }
        catch
        {
            // The preview is only one extra feature.
        }

        // Falls back to the usual default path when the ProgramFiles variable is unset.
        var programFiles = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
        var destDir = Path.Combine(programFiles, "mpv");

        progress.Report(new InstallProgress { Message = $"Requesting administrator permission to install mpv into {destDir}...", PercentComplete = 85 });
        // The whole staging folder is copied with elevation, because writing under Program Files
        // needs administrator rights.
        var copyRun = await ElevationHelper.RunElevatedWindowsCopyDirAsync(stagingDir, destDir);
        try { Directory.Delete(stagingDir, recursive: true); } catch { /* best-effort cleanup */ }

        // The elevation helper's output is included so the user sees why the copy failed.
        if (!copyRun.Success) return Fail(progress, $"Could not copy mpv into {destDir}: {copyRun.Output}");

        progress.Report(new InstallProgress { Message = "mpv installed.", PercentComplete = 100 });
        return new InstallActionResult { Success = true };
    }

    public async Task<InstallActionResult> InstallGuiComponentAsync(
        DependencyDescriptor descriptor,
        string? latestVersion,
        IProgress<InstallProgress> progress)
    {
        // Only a descriptor keyed "handbrake" that has a Gui component does any work; every other
        // case reports success without doing anything.
        if (descriptor.Key != "handbrake" || descriptor.Gui == null)
            return new InstallActionResult { Success = true };

        return await InstallHandBrakeGuiOnlyAsync(progress);
    }

    private async Task DownloadFileAsync(string url, string destPath, IProgress<InstallProgress> progress)
    {
        // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed to disk
        // rather than buffered in memory. EnsureSuccessStatusCode throws on a non-2xx status, and
        // callers rely on InstallOrUpdateAsync to catch it.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header this is -1, and no percentage is reported during the
        // download.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        await using var httpStream = await response.Content.ReadAsStreamAsync();
        // FileMode.Create truncates any existing file, and FileShare.None keeps others from
        // opening it while it is written.
        await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long totalRead = 0;
        int read;
        // Reads 80 KB chunks until the stream ends. Example: with 50,000,000 total bytes, after
        // 12,500,000 bytes the report reads "Downloading... 25%".
        while ((read = await httpStream.ReadAsync(buffer)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read));
            totalRead += read;
            if (totalBytes > 0)
            {
                var pct = (double)totalRead / totalBytes * 100;
                progress.Report(new InstallProgress { Message = $"Downloading... {pct:F0}%", PercentComplete = pct });
            }
        }
    }

    /// <summary>
    /// Reports the message as an error and returns a failed result with the same text, so the UI
    /// and the caller see identical wording.
    /// </summary>
    private static InstallActionResult Fail(IProgress<InstallProgress> progress, string message)
    {
        progress.Report(new InstallProgress { Message = message, IsError = true });
        return new InstallActionResult { Success = false, ErrorMessage = message };
    }
}
