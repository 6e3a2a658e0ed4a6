/*
 * Implements platform operations for Windows: ejecting an optical drive, locating the per-user
 * settings folder, showing a tray balloon notification and opening URLs. Ejecting and notifying
 * each start a hidden PowerShell process and wait for it. Those two methods and OpenUrl turn
 * failures into a false result or a silent return instead of throwing.
 */
using System.Diagnostics;

namespace AutoRipper.Services;

public partial class WindowsPlatformService : IPlatformService
{
    public bool IsWindows => true;
    public bool IsLinux => false;
    public bool IsMacOS => false;

    public async Task<bool> EjectDrive(string driveId)
    {
        try
        {
            // Extract drive letter from "E:" or "E:\" format
            string driveLetter = "";
            // The drive is looked up by Id and its Letter is reduced to a bare letter, so "E:\"
            // becomes "E"; with no match, driveLetter stays empty.
            var drive = GetOpticalDrives().FirstOrDefault(d => d.Id == driveId);
            if (drive != null)
            {
                driveLetter = drive.Letter.Replace(":", "").Replace("\\", "").Trim();
            }
            
            // Only a single letter passes, so nothing else from the drive record is spliced into
            // the PowerShell command below; anything else returns false without starting a
            // process.
            if (driveLetter.Length != 1 || !char.IsLetter(driveLetter[0])) return false;
            
            var psi = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = "-NoProfile -Command \"(New-Object -ComObject Shell.Application).NameSpace(17).ParseName('" + driveLetter + ":').InvokeVerb('Eject')\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            
            using var process = Process.Start(psi);
            if (process != null)
            {
                await process.WaitForExitAsync();
                // Success means PowerShell exited with code 0; any exception, including a failed
                // start, falls through to false.
                return process.ExitCode == 0;
            }
        }
        catch { }
        
        return false;
    }

    public string GetSettingsPath()
    {
        var settingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoRipper");
        // CreateDirectory does nothing if the folder already exists, so each call makes sure the
        // folder is present before its path is used.
        Directory.CreateDirectory(settingsDir);
        return Path.Combine(settingsDir, "settings.json");
    }

    public string GetAppDataPath()
    {
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoRipper");
        Directory.CreateDirectory(appDataPath);
        return appDataPath;
    }

    public async Task ShowNotification(string title, string message)
    {
        try
        {
            // Use PowerShell to show a Windows notification
            var script = @"
                    Add-Type -AssemblyName System.Windows.Forms
                    $notification = New-Object System.Windows.Forms.NotifyIcon
                    $notification.Icon = [System.Drawing.SystemIcons]::Information
                    $notification.BalloonTipIcon = 'Info'
                    $notification.BalloonTipTitle = $env:AUTORIPPER_NOTIFY_TITLE
                    $notification.BalloonTipText = $env:AUTORIPPER_NOTIFY_MESSAGE
                    $notification.Visible = $true
                    $notification.ShowBalloonTip(5000)
                    Start-Sleep -Seconds 5
                    $notification.Dispose()
                ";

            var psi = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-NoProfile -Command \"{script}\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // Title and message reach the script through environment variables rather than being
            // pasted into its text, so quotes in them cannot change the command.
            psi.Environment["AUTORIPPER_NOTIFY_TITLE"] = title;
            psi.Environment["AUTORIPPER_NOTIFY_MESSAGE"] = message;

            using var process = Process.Start(psi);
            if (process != null)
            {
                // The script sleeps five seconds while the balloon shows. Waiting up to 6000 ms on
                // a pool thread gives it time to finish without blocking the caller.
                await Task.Run(() => process.WaitForExit(6000));
            }
        }
        catch
        {
            // Notification failed, app will still work - just silently fail
        }
    }

    public Task OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets Windows open the URL with its default handler; errors are
            // ignored and a completed task is returned either way.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore errors
        }
        return Task.CompletedTask;
    }
}
