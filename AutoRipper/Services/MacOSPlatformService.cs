using System.Diagnostics;

namespace AutoRipper.Services;

/// <summary>
/// macOS: Application Support folder, diskutil/drutil eject, osascript notifications, open.
/// </summary>
public class MacOSPlatformService : IPlatformService
{
    public bool IsWindows => false;
    public bool IsLinux => false;
    public bool IsMacOS => true;

    public List<OpticalDrive> GetOpticalDrives() => PlatformCommands.ListMakeMkvDrives();

    /// <summary>
    /// Ejects the drive's device with diskutil, falling back to drutil's eject of the optical drive;
    /// returns false when the ID matches no drive holding a disc or both fail.
    /// </summary>
    public async Task<bool> EjectDrive(string driveId)
    {
        try
        {
            var drive = GetOpticalDrives().FirstOrDefault(d => d.Id == driveId);
            if (drive == null || !drive.Letter.StartsWith("/dev/")) return false;
            return await PlatformCommands.RunAsync("diskutil", "eject", drive.Letter)
                || await PlatformCommands.RunAsync("drutil", "eject");
        }
        catch { }
        return false;
    }

    public string GetSettingsPath() => Path.Combine(GetAppDataPath(), "settings.json");

    public string GetAppDataPath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "AutoRipper");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Title and message reach AppleScript as run arguments, not as script text, so quotes in them
    /// cannot break the script.
    /// </summary>
    public async Task ShowNotification(string title, string message)
    {
        try
        {
            await PlatformCommands.RunAsync("osascript",
                "-e", "on run argv", "-e", "display notification (item 2 of argv) with title (item 1 of argv)", "-e", "end run",
                title, message);
        }
        catch
        {
            // Notification failed, app will still work
        }
    }

    public Task OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo("open") { ArgumentList = { url }, UseShellExecute = false });
        }
        catch
        {
            // Ignore errors
        }
        return Task.CompletedTask;
    }
}
