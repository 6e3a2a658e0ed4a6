using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;

namespace AutoRipper.Services;

/// <summary>
/// Downloads an update archive and applies it. Windows and Linux: the archive is unpacked, a small
/// script waits for this process to end, copies the new files over the install folder and starts
/// AutoRipper again, and this process exits. macOS: the new AutoRipper is shown in Finder for the
/// user to drag to Applications, and this process exits so the old copy can be replaced.
/// </summary>
public static class AppUpdater
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Reports -1 while the download size is unknown, else 0-100. Every failure throws; on success
    /// the process ends.
    /// </summary>
    public static async Task DownloadAndApplyAsync(string url, string version, IProgress<double> progress)
    {
        var workDir = Path.Combine(Path.GetTempPath(), $"AutoRipper-update-{version}");
        if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
        Directory.CreateDirectory(workDir);
        var file = Path.Combine(workDir, Path.GetFileName(new Uri(url).LocalPath) is { Length: > 0 } name ? name : "update");

        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            progress.Report(total > 0 ? 0 : -1);
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(file);
            var buffer = new byte[81920];
            long done = 0;
            int read, lastPercent = 0;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0 && (int)(done * 100 / total) != lastPercent)
                {
                    progress.Report(lastPercent = (int)Math.Min(100, done * 100 / total));
                }
            }
        }
        progress.Report(100);

        if (OperatingSystem.IsMacOS() && file.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase))
        {
            await StartAndExit("open", file);
            return;
        }

        var staging = Path.Combine(workDir, "files");
        Directory.CreateDirectory(staging);
        if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(file, staging, true);
        }
        else
        {
            await using var gz = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
            await TarFile.ExtractToDirectoryAsync(gz, staging, true);
        }
        // An archive holding one top folder is unpacked from inside that folder.
        var entries = Directory.GetFileSystemEntries(staging);
        var newFiles = entries.Length == 1 && Directory.Exists(entries[0]) ? entries[0] : staging;

        if (OperatingSystem.IsMacOS())
        {
            await StartAndExit("open", newFiles);
            return;
        }

        var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Fails here, with the app still running, when the install folder cannot be written.
        using (File.Create(Path.Combine(installDir, ".update-check"), 1, FileOptions.DeleteOnClose)) { }

        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The running program's path is unknown.");
        // Run through the dotnet host, the program is restarted with its dll.
        var exeArgs = Path.GetFileNameWithoutExtension(exe) == "dotnet" ? typeof(AppUpdater).Assembly.Location : null;
        var pid = Environment.ProcessId;

        if (OperatingSystem.IsWindows())
        {
            var script = Path.Combine(workDir, "apply-update.cmd");
            File.WriteAllText(script,
                "@echo off\r\n" +
                $":wait\r\ntasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
                $"robocopy \"{newFiles}\" \"{installDir}\" /E /NFL /NDL /NJH /NJS /NP >nul\r\n" +
                $"start \"\" \"{exe}\"{(exeArgs == null ? "" : $" \"{exeArgs}\"")}\r\n");
            await StartAndExit("cmd.exe", "/c", script);
        }
        else
        {
            static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";
            var script = Path.Combine(workDir, "apply-update.sh");
            File.WriteAllText(script,
                "#!/bin/sh\n" +
                $"while kill -0 {pid} 2>/dev/null; do sleep 1; done\n" +
                $"cp -a {Q(newFiles)}/. {Q(installDir)}/ || exit 1\n" +
                $"nohup {Q(exe)}{(exeArgs == null ? "" : " " + Q(exeArgs))} >/dev/null 2>&1 &\n");
            await StartAndExit("/bin/sh", script);
        }
    }

    /// <summary>Starts the tool that finishes the update, then ends this process.</summary>
    private static async Task StartAndExit(string fileName, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        // The restarted program starts normally: a --no-license session's switch is not handed on.
        psi.Environment.Remove("SKIP_LICENSE_CHECK");
        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"{fileName} could not be started.");
        await Task.Delay(500);
        Environment.Exit(0);
    }
}
