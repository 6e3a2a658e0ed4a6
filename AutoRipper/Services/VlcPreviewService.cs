using System.Diagnostics;
using System.Text.RegularExpressions;

namespace AutoRipper.Services;

/// <summary>
/// Launches VLC as a detached preview of one disc title or playlist and keeps the spawned processes
/// so they can be stopped together.
/// </summary>
public class VlcPreviewService : IVlcPreviewService
{
    private readonly IVlcLocator _vlcLocator;

    /// <summary>
    /// Parameterless constructor for callers without injection; it always uses the default
    /// VlcLocator.
    /// </summary>
    public VlcPreviewService() : this(new VlcLocator())
    {
    }

    public VlcPreviewService(IVlcLocator vlcLocator)
    {
        _vlcLocator = vlcLocator;
    }

    // Track spawned VLC processes so we can clean them up
    private readonly List<Process> _activeProcesses = new();
    private readonly object _processLock = new();

    /// <summary>
    /// Prunes exited processes first, so the count only covers players still running.
    /// </summary>
    public int ActivePreviewCount
    {
        get
        {
            CleanupDeadProcesses();
            lock (_processLock)
            {
                return _activeProcesses.Count;
            }
        }
    }

    /// <summary>
    /// Never throws: every failure, including a missing VLC, comes back as a PreviewResult with
    /// success false and a message.
    /// </summary>
    public async Task<PreviewResult> PreviewTitleAsync(string discDevice, int titleIndex, DiscType discType, string? playlist = null)
    {
        try
        {
            var vlcPath = await _vlcLocator.FindVlcAsync();
            if (string.IsNullOrEmpty(vlcPath))
            {
                return new PreviewResult(false, "VLC not found. Please install VLC from https://www.videolan.org/vlc/ or configure the path in Settings.");
            }

            // Settings are reloaded on each preview, so a changed start offset applies without
            // restarting.
            var offset = AppSettings.Load().PreviewStartOffsetSeconds;
            var arguments = BuildVlcArguments(discDevice, titleIndex, discType, offset, playlist);

            // Debug output
            Console.WriteLine($"[VLC Preview] Device: {discDevice}, Title: {titleIndex}, Type: {discType}, Playlist: {playlist ?? "N/A"}");
            Console.WriteLine($"[VLC Preview] Command: {vlcPath} {arguments}");

            // Launch VLC independently (don't wait for it to close)
            Process? process = null;
            // A Flatpak install is started through the flatpak runner, and the located path is not
            // used.
            if (_vlcLocator.IsFlatpakInstall)
            {
                process = StartFlatpakVlc(arguments);
            }
            else
            {
                process = StartVlc(vlcPath, arguments);
            }

            if (process == null)
            {
                return new PreviewResult(false, "Failed to start VLC process");
            }

            // Track the process for cleanup
            lock (_processLock)
            {
                // The process is added under the lock because StopAllPreviews and the cleanup can
                // run on other threads.
                _activeProcesses.Add(process);
            }

            // Clean up any dead processes from the list
            CleanupDeadProcesses();

            Console.WriteLine($"[VLC Preview] Started process ID: {process.Id}");
            return new PreviewResult(true, null);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VLC Preview] Error: {ex.Message}");
            return new PreviewResult(false, $"Failed to launch VLC: {ex.Message}");
        }
    }

    /// <summary>
    /// Kill failures, such as a process exiting between the HasExited check and Kill, are logged
    /// and skipped, and the list is cleared either way.
    /// </summary>
    public void StopAllPreviews()
    {
        lock (_processLock)
        {
            Console.WriteLine($"[VLC Preview] Stopping {_activeProcesses.Count} preview processes...");
            foreach (var process in _activeProcesses)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        Console.WriteLine($"[VLC Preview] Killed process {process.Id}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[VLC Preview] Failed to kill process: {ex.Message}");
                }
                process.Dispose();
            }
            _activeProcesses.Clear();
        }
    }

    private string BuildVlcArguments(string discDevice, int titleIndex, DiscType discType, int startOffset, string? playlist = null)
    {
        var args = new List<string>();

        // Build the media URI with title/playlist specification
        // Format: dvd:///device#title_number or bluray:///device#playlist_number
        var mediaUri = BuildMediaUri(discDevice, titleIndex, discType, playlist);
        // The URI is quoted so a device path with spaces stays one argument.
        args.Add($"\"{mediaUri}\"");
        
        // Don't show video title overlay on program-started playback (we specify exact title)
        args.Add("--no-video-title-show");

        // Start offset
        if (startOffset > 0)
        {
            // Zero or a negative offset adds no flag, so playback starts at the beginning.
            args.Add($"--start-time={startOffset}");
        }

        return string.Join(" ", args);
    }

    /// <summary>
    /// Windows needs three slashes plus a slash before '#'; other platforms put the device path
    /// straight after "//".
    /// </summary>
    private string BuildMediaUri(string discDevice, int titleIndex, DiscType discType, string? playlist = null)
    {
        var normalizedDevice = NormalizeDevicePath(discDevice);

        if (discType == DiscType.DVD)
        {
            // DVD format: dvd:///device/#titleNumber
            // On Windows: dvd:///E:/#5
            // On Unix: dvd://device#5
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return $"dvd:///{normalizedDevice}/#{titleIndex}";
            }
            else
            {
                return $"dvd://{normalizedDevice}#{titleIndex}";
            }
        }
        else
        {
            // Blu-ray format with playlist number.
            // Try to extract number from playlist string (like "00357") so we get "1" instead of "00357"
            var playlistNumber = ExtractPlaylistNumber(playlist) ?? titleIndex.ToString();

            // Blu-ray format: bluray:///device/#playlistNumber
            // On Windows: bluray:///E:/#1
            // On Unix: bluray://device#1
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return $"bluray:///{normalizedDevice}/#{playlistNumber}";
            }
            else
            {
                return $"bluray://{normalizedDevice}#{playlistNumber}";
            }
        }
    }

    /// <summary>
    /// Only the first run of digits counts, so "00357.mpls" and "00357" both give "357".
    /// </summary>
    private string? ExtractPlaylistNumber(string? playlist)
    {
        if (string.IsNullOrWhiteSpace(playlist))
        {
            return null;
        }

        // Extract number from strings like "00357.mpls" -> "00357"
        // Or "00129" -> "00129"
        var match = System.Text.RegularExpressions.Regex.Match(playlist, @"(\d+)");
        if (match.Success)
        {
            // Convert to int and back to string to remove leading zeros
            // "00357" -> 357 -> "357"
            // "00001" -> 1 -> "1"
            var number = int.Parse(match.Groups[1].Value);
            return number.ToString();
        }

        return null;
    }

    /// <summary>
    /// Normalizes device path from MakeMKV/other sources to format VLC expects.
    /// On Windows: Accepts drive letter like "E:" or "E:\" and returns "E:"
    /// On Linux: Returns path like "/dev/sr0" as-is
    /// On macOS: Returns path like "/dev/disk9" as-is
    /// </summary>
    private string NormalizeDevicePath(string discDevice)
    {
        // If it's a MakeMKV disc ID (disc:0, disc:1, etc.), we need to convert it first
        // MakeMKV gives us "disc:0" which is an index, but VLC needs the actual device path
        if (discDevice.StartsWith("disc:", StringComparison.OrdinalIgnoreCase))
        {
            // This is a logic error - device should already be converted by DiscDeviceResolver
            // But if we get here, log it and try to handle it
            Console.WriteLine($"[VLC Preview] Warning: Received MakeMKV disc ID '{discDevice}', expected device path");
            // The "disc:" ID is passed through unchanged, so VLC gets a URI it cannot open and the
            // failure shows up there.
            return discDevice; // Will likely fail, but might help debug
        }

        // On Windows, extract just the drive letter from paths like "E:\" or "E:"
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Handle "E:\" -> "E:"
            if (discDevice.Length == 3 && discDevice.EndsWith(":\\"))
            {
                return discDevice.Substring(0, 2); // "E:"
            }
            // Handle "E" -> "E:"
            if (discDevice.Length == 1 && char.IsLetter(discDevice[0]))
            {
                return discDevice + ":";
            }
        }

        // On Linux/Mac, return as-is
        return discDevice;
    }

    private Process? StartVlc(string vlcPath, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = vlcPath,
            Arguments = arguments,
            UseShellExecute = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.OSX),
            CreateNoWindow = false
        };

        // On macOS, if it's an app bundle, we might need to use open
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.OSX) &&
            vlcPath.Contains(".app"))
        {
            startInfo.FileName = "open";
            // "open -a" starts the app bundle, and everything after --args goes to VLC itself.
            startInfo.Arguments = $"-a \"{vlcPath}\" --args {arguments}";
            startInfo.UseShellExecute = false;
        }

        return Process.Start(startInfo);
    }

    private Process? StartFlatpakVlc(string arguments)
    {
        var flatpakArgs = $"run org.videolan.VLC {arguments}";

        var startInfo = new ProcessStartInfo
        {
            FileName = "flatpak",
            Arguments = flatpakArgs,
            UseShellExecute = false,
            CreateNoWindow = false
        };

        return Process.Start(startInfo);
    }

    /// <summary>
    /// Removes processes that have already exited from the tracking list.
    /// Called automatically before listing active processes.
    /// </summary>
    private void CleanupDeadProcesses()
    {
        lock (_processLock)
        {
            // A process whose state cannot be read, such as a disposed handle, is dropped as
            // though it had exited.
            _activeProcesses.RemoveAll(p =>
            {
                bool exited;
                try { exited = p.HasExited; }
                catch { exited = true; }
                if (exited) p.Dispose();
                return exited;
            });
        }
    }
}
