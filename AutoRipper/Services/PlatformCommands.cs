using System.Diagnostics;
using System.Text.RegularExpressions;

namespace AutoRipper.Services;

/// <summary>
/// Shared by the platform services: the drive list MakeMKV reports and running a command-line tool.
/// </summary>
internal static class PlatformCommands
{
    /// <summary>
    /// Runs "makemkvcon -r info disc:9999" (the path from the settings, else makemkvcon on PATH) and
    /// turns each DRV line of a drive holding a disc into an OpticalDrive, so the ids are the
    /// "disc:N" names the engine hands back to MakeMKV. DRV fields: index, state (2 = disc
    /// inserted, 256 = no drive), enabled, flags, drive name, disc label, device path.
    /// </summary>
    public static List<OpticalDrive> ListMakeMkvDrives()
    {
        var makeMkv = AppSettings.Load().MakeMKVPath;
        var psi = new ProcessStartInfo(string.IsNullOrWhiteSpace(makeMkv) ? "makemkvcon" : makeMkv)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in new[] { "-r", "info", "disc:9999" }) psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("makemkvcon could not be started.");
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        _ = stderr.Result;

        var drives = new List<OpticalDrive>();
        foreach (Match m in Regex.Matches(output, @"^DRV:(\d+),(\d+),\d+,\d+,""([^""]*)"",""([^""]*)"",""([^""]*)""", RegexOptions.Multiline))
        {
            var device = m.Groups[5].Value;
            if (m.Groups[2].Value != "2" || device.Length == 0) continue;
            // A Windows device "E:" is shown as its root "E:\", the form the main window matches
            // against DriveInfo names.
            var root = Regex.IsMatch(device, @"^[A-Za-z]:$") ? device + "\\" : device;
            drives.Add(new OpticalDrive { Id = "disc:" + m.Groups[1].Value, DisplayName = $"{root} - {m.Groups[4].Value}", Letter = device });
        }
        return drives;
    }

    /// <summary>
    /// Runs a tool with the given arguments (passed as they are, no shell quoting) and returns
    /// true when it exits with code 0.
    /// </summary>
    public static async Task<bool> RunAsync(string fileName, params string[] args)
    {
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi);
        if (process == null) return false;
        await process.WaitForExitAsync();
        return process.ExitCode == 0;
    }
}
