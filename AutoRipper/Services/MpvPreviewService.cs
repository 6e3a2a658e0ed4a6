using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AutoRipper.Services
{
    /// <summary>
    /// Preview service implementation using MPV media player
    /// </summary>
    public class MpvPreviewService : IMpvPreviewService
    {
        private readonly IMpvLocator _mpvLocator;

        /// <summary>
        /// Without an injected locator, the default searches the real file system and settings.
        /// </summary>
        public MpvPreviewService() : this(new MpvLocator())
        {
        }

        /// <summary>
        /// Every access to this list goes through _processLock, because previews can start, be
        /// counted and be stopped from different threads.
        /// </summary>
        private readonly List<Process> _activeProcesses = new();
        private readonly object _processLock = new();

        public MpvPreviewService(IMpvLocator mpvLocator)
        {
            _mpvLocator = mpvLocator;
        }

        /// <summary>
        /// Gets the number of currently active preview processes
        /// </summary>
        public int ActivePreviewCount
        {
            get
            {
                // Exited processes are pruned first, so the count reflects only previews still
                // running.
                CleanupDeadProcesses();
                lock (_processLock)
                {
                    return _activeProcesses.Count;
                }
            }
        }

        /// <summary>
        /// Preview a disc title using MPV
        /// </summary>
        /// <param name="discDevice">Device path (e.g., D: on Windows, /dev/sr0 on Linux)</param>
        /// <param name="titleIndex">Title index (for DVD) or playlist number (for Blu-ray)</param>
        /// <param name="discType">Type of disc (DVD or Blu-ray)</param>
        /// <param name="playlist">Optional playlist file (for Blu-ray, e.g., "00803.MPLS" or "high-definition-8.m2ts")</param>
        public async Task<PreviewResult> PreviewTitleAsync(string discDevice, int titleIndex, DiscType discType, string? playlist = null, int? startChapter = null)
        {
            // Any failure, including locator errors, is reported as an unsuccessful PreviewResult
            // rather than thrown.
            try
            {
                var mpvPath = await _mpvLocator.FindMpvAsync();
                if (string.IsNullOrEmpty(mpvPath))
                {
                    return new PreviewResult(false, "MPV not found. Please install MPV from https://mpv.io/installation/ or configure the path in Settings.");
                }

                var arguments = BuildMpvArguments(discDevice, titleIndex, discType, playlist, startChapter);
                
                Console.WriteLine($"[MPV Preview] Device: {discDevice}, Title: {titleIndex}, Type: {discType}, Playlist: {playlist ?? "N/A"}, StartChapter: {startChapter?.ToString() ?? "N/A"}");
                Console.WriteLine($"[MPV Preview] Command: {mpvPath} {arguments}");

                var process = StartMpv(mpvPath, arguments);
                if (process == null)
                {
                    return new PreviewResult(false, "Failed to start MPV process");
                }

                // A process is tracked only after it started, so StopAllPreviews never sees a null
                // entry.
                lock (_processLock)
                {
                    _activeProcesses.Add(process);
                }

                CleanupDeadProcesses();
                Console.WriteLine($"[MPV Preview] Started process ID: {process.Id}");
                return new PreviewResult(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MPV Preview] Error: {ex.Message}");
                return new PreviewResult(false, "Failed to launch MPV: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops all active MPV preview processes
        /// </summary>
        public void StopAllPreviews()
        {
            lock (_processLock)
            {
                Console.WriteLine($"[MPV Preview] Stopping {_activeProcesses.Count} preview processes...");
                
                // A kill that fails, for example because the process just exited, is logged and
                // does not stop the loop; the list is cleared either way.
                foreach (var process in _activeProcesses)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                            Console.WriteLine($"[MPV Preview] Killed process {process.Id}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MPV Preview] Failed to kill process: {ex.Message}");
                    }
                    process.Dispose();
                }
                
                _activeProcesses.Clear();
            }
        }

        private string BuildMpvArguments(string discDevice, int titleIndex, DiscType discType, string? playlist, int? startChapter = null)
        {
            var args = new List<string>();
            
            // Normalize device path for MPV (it expects specific formats)
            var normalizedDevice = NormalizeDevicePath(discDevice);

            // Ensure proper trailing separator for Windows Blu-ray
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows mpv wants "D:\" for Blu-ray and "D:" for DVD, so the separator is
                // added or removed according to disc type.
                if (discType == DiscType.BluRay)
                {
                    // Blu-ray needs trailing backslash: D:\
                    normalizedDevice = normalizedDevice.TrimEnd('\\') + "\\";
                }
                else
                {
                    // DVD should NOT have trailing backslash: D:
                    normalizedDevice = normalizedDevice.TrimEnd('\\');
                }
            }
            
            // DVDs are always played by title number and ignore the playlist and the start
            // chapter.
            if (discType == DiscType.DVD)
            {
                // DVD playback - play specific title
                args.Add($"dvd://{titleIndex}");
                args.Add($"--dvd-device={normalizedDevice}");
            }
            else if (!string.IsNullOrWhiteSpace(playlist) && playlist.EndsWith(".m2ts", StringComparison.OrdinalIgnoreCase))
            {
                // Direct M2TS file playback (for low-res versions that don't have proper playlists)
                // High-res versions use MPLS playlists, low-res use direct M2TS files
                var filePath = BuildM2tsPath(normalizedDevice, playlist);
                // The path is quoted because it is joined into a single argument string and may
                // contain spaces.
                args.Add($"\"{filePath}\"");
                Console.WriteLine($"[MPV Preview] Using direct M2TS path: {filePath}");
            }
            else
            {
                // Blu-ray playback - for playlists (high-res videos)
                var mplsNumber = ExtractPlaylistNumber(playlist);
                // A playlist with no digits, or none at all, falls back to opening the disc menu.
                if (!string.IsNullOrEmpty(mplsNumber))
                {
                    args.Add($"bd://mpls/{mplsNumber}");
                    args.Add($"--bluray-device={normalizedDevice}");
                    
                    // Add chapter seeking support for videos with shared playlists
                    if (startChapter.HasValue && startChapter.Value > 0)
                    {
                        // Jump to specific chapter when playback starts
                        args.Add($"--start=#{startChapter.Value}");
                        // Chapter 0 or a missing chapter means playback starts from the beginning
                        // of the playlist.
                        Console.WriteLine($"[MPV Preview] Shared playlist detected, seeking to chapter {startChapter.Value}");
                    }
                }
                else
                {
                    // Fallback to menu
                    Console.WriteLine("[MPV Preview] No valid playlist, opening disc menu");
                    args.Add("bd://");
                    args.Add($"--bluray-device={normalizedDevice}");
                }
            }
            
            // Common settings
            args.Add("--force-window=immediate");
            args.Add("--osd-level=1");
            
            // Arguments are joined with spaces, so only the M2TS path is protected by quotes; the
            // device values are not.
            return string.Join(" ", args);
        }

        private string BuildM2tsPath(string device, string m2tsFile)
        {
            // Construct full path: device + \BDMV\STREAM\filename.m2ts
            // Example: "Z:" + "\BDMV\STREAM\high-definition-8.m2ts" = "Z:\BDMV\STREAM\high-definition-8.m2ts"
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Ensure device has trailing separator
                if (!device.EndsWith("\\") && !device.EndsWith(":"))
                {
                    // "D:" gets a backslash too, because Path.Combine on "D:" alone would yield a
                    // drive-relative path such as "D:BDMV\STREAM\file.m2ts".
                    device += "\\";
                }
                else if (device.EndsWith(":"))
                {
                    device += "\\";
                }
                return Path.Combine(device, "BDMV", "STREAM", m2tsFile);
            }
            else
            {
                // On Linux, use forward slashes
                return Path.Combine(device, "BDMV", "STREAM", m2tsFile);
            }
        }

        private string? ExtractPlaylistNumber(string? playlist)
        {
            if (string.IsNullOrWhiteSpace(playlist))
                return null;
            
            // Remove any file extension
            playlist = playlist.Replace(".mpls", "", StringComparison.OrdinalIgnoreCase);
            
            // Extract numeric portion (e.g., "00803" -> 803)
            var match = System.Text.RegularExpressions.Regex.Match(playlist, @"(\d+)");
            // Only the first run of digits counts, and int parsing drops leading zeros:
            // "00803.mpls" becomes "803". A run too long for int fails to parse and returns null.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var num))
            {
                return num.ToString(); // Returns without leading zeros (803, not 00803)
            }
            
            return null;
        }

        private string NormalizeDevicePath(string discDevice)
        {
            // If the device path looks like a MakeMKV disc ID (disc:0, disc:1, etc.)
            // this is wrong - we need the actual device path
            if (discDevice.StartsWith("disc:", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[MPV Preview] Warning: Received MakeMKV disc ID '{discDevice}', expected device path");
                // We can't convert this back to a device path safely, so return as-is
                // The caller should have passed the actual device path (D:, /dev/sr0, etc.)
                return discDevice;
            }
            
            // For Windows, ensure we have the right format
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // MPV on Windows accepts both "D:" and "D:\" formats
                // Convert "D:\" to "D:" to be safe
                if (discDevice.Length == 3 && discDevice.EndsWith(":\\"))
                {
                    return discDevice.Substring(0, 2);
                }
                // If it's just a letter, add the colon
                if (discDevice.Length == 1 && char.IsLetter(discDevice[0]))
                {
                    return discDevice + ":";
                }
            }
            
            // On Linux, use the device path as-is (e.g., /dev/sr0, /dev/cdrom)
            return discDevice;
        }

        private Process? StartMpv(string mpvPath, string arguments)
        {
            // The console window is allowed, and no output is redirected, so mpv's stdout cannot
            // fill an unread pipe.
            return Process.Start(new ProcessStartInfo
            {
                FileName = mpvPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = false
            });
        }

        /// <summary>
        /// Removes processes that have already exited
        /// </summary>
        private void CleanupDeadProcesses()
        {
            lock (_processLock)
            {
                _activeProcesses.RemoveAll(p => 
                {
                    // A process whose state cannot be queried is treated as exited and dropped
                    // from the list.
                    bool exited;
                    try { exited = p.HasExited; }
                    catch { exited = true; }
                    if (exited) p.Dispose();
                    return exited;
                });
            }
        }
    }
}
