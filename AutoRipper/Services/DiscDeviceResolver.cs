using System;
using System.IO;
using System.Linq;

namespace AutoRipper.Services;

public static class DiscDeviceResolver
{
    /// <summary>
    /// Returns null for empty input or an unparsable "disc:" suffix; any value not starting with
    /// "disc:" is taken as a device path already.
    /// </summary>
    public static string? ResolveDiscDevice(string makeMkvDiscId, Dictionary<string, string>? driveLetterMap = null)
    {
        if (string.IsNullOrEmpty(makeMkvDiscId))
        {
            return null;
        }

        // MakeMKV disc IDs are in format "disc:0", "disc:1", etc.
        if (!makeMkvDiscId.StartsWith("disc:", StringComparison.OrdinalIgnoreCase))
        {
            // It might already be a device path
            return makeMkvDiscId;
        }

        // Use driveLetterMap if available (preferred method - provided by MakeMKV)
        if (driveLetterMap != null && driveLetterMap.TryGetValue(makeMkvDiscId, out var deviceLetter))
        {
            // Ensure correct format for VLC: "H:" on Windows, paths unchanged on Linux
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // A bare letter "H" becomes "H:"; longer values are passed on as given.
                return deviceLetter.Length == 1 ? deviceLetter + ":" : deviceLetter;
            }
            return deviceLetter;
        }

        // Fallback: parse index and guess system device order (risky but better than nothing)
        if (int.TryParse(makeMkvDiscId.Substring(5), out int discIndex))
        {
            return GetDevicePathByIndex(discIndex);
        }

        return null;
    }

    /// <summary>
    /// Only the Linux branch checks that the device exists; macOS returns a path whether or not it
    /// exists, and an index out of range on Windows gives null.
    /// </summary>
    private static string? GetDevicePathByIndex(int discIndex)
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Windows: Get optical drives in order
            var drives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.CDRom)
                .ToList();

            // A negative index fails this check only on the upper bound, so the index must be
            // non-negative.
            if (discIndex < drives.Count)
            {
                // Return just drive letter (e.g., "E:")
                return drives[discIndex].Name.TrimEnd('\\');
            }
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            // Linux: Typically /dev/sr0, /dev/sr1, etc.
            var devicePath = $"/dev/sr{discIndex}";
            if (File.Exists(devicePath))
            {
                return devicePath;
            }
        }
        else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // macOS: Typically /dev/disk9, /dev/disk10, etc.
            // This is more complex on macOS as disk numbers can vary
            return $"/dev/disk{discIndex + 1}"; // Approximation
        }

        return null;
    }
}
