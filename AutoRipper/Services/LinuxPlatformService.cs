using System.Diagnostics;

namespace AutoRipper.Services;

/// <summary>
/// Linux: XDG config and data folders, notify-send, xdg-open, and eject of the drive's device.
/// </summary>
public class LinuxPlatformService : IPlatformService
{
    public bool IsWindows => false;
    public bool IsLinux => true;
    public bool IsMacOS => false;

    public List<OpticalDrive> GetOpticalDrives() => PlatformCommands.ListMakeMkvDrives();

    /// <summary>
    /// Returns false when the ID matches no drive holding a disc, or eject fails or cannot start.
    /// </summary>
    public async Task<bool> EjectDrive(string driveId)
    {
        try
        {
            var drive = GetOpticalDrives().FirstOrDefault(d => d.Id == driveId);
            return drive != null && drive.Letter.StartsWith("/dev/") && await PlatformCommands.RunAsync("eject", drive.Letter);
        }
        catch { }
        return false;
    }

    public string GetSettingsPath() => Path.Combine(XdgFolder("XDG_CONFIG_HOME", ".config"), "settings.json");

    public string GetAppDataPath() => XdgFolder("XDG_DATA_HOME", Path.Combine(".local", "share"));

    /// <summary>
    /// The XDG variable counts only when it holds an absolute path, as the specification says;
    /// otherwise the default under the home folder is used.
    /// </summary>
    private static string XdgFolder(string variable, string defaultUnderHome)
    {
        var baseDir = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(baseDir) || !Path.IsPathRooted(baseDir))
        {
            baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), defaultUnderHome);
        }
        var dir = Path.Combine(baseDir, "AutoRipper");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public async Task ShowNotification(string title, string message)
    {
        try
        {
            await PlatformCommands.RunAsync("notify-send", title, message);
        }
        catch
        {
            // No notification daemon or notify-send missing: the app works on without it
        }
    }

    public Task OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url }, UseShellExecute = false });
        }
        catch
        {
            // Ignore errors
        }
        return Task.CompletedTask;
    }
}
