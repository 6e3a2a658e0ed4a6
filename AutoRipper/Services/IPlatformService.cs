/*
 * Gathers OS-specific work behind one interface: OS flags, listing and ejecting optical drives,
 * settings and data paths, notifications and opening URLs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AutoRipper.Services;

public interface IPlatformService
{
    bool IsWindows { get; }
    bool IsLinux { get; }
    bool IsMacOS { get; }
    List<OpticalDrive> GetOpticalDrives();
    Task<bool> EjectDrive(string driveId);
    string GetSettingsPath();
    string GetAppDataPath();
    Task ShowNotification(string title, string message);
    Task OpenUrl(string url);
}
