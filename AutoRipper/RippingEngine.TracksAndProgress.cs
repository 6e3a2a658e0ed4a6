/*
 * Turns the SINFO lines of a disc scan into per-title audio and subtitle track lists, then copies
 * them onto TitleInfo objects. It also keeps lock-guarded shared state for the engine: which
 * drives are in the middle of a rip, and which child processes were started so they can be killed
 * later. The nested FileMonitor reports rip progress by polling the size of the output file as it
 * is written. It tries up to three ways to read that size and passes each successful reading to
 * ProgressCalculator, which turns the known final size and a short history of readings into
 * percent, speed and ETA.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using System.Runtime.InteropServices;
using AutoRipper.Services;
using System.Text.RegularExpressions;

namespace AutoRipper
{
    /// <summary>
    /// Main ripping engine that handles the disc ripping process.
    /// </summary>
    public static partial class RippingEngine
    {
        #region Enhanced Stream Parsing

        /// <summary>
        /// Parses the SINFO lines of a disc scan into audio and subtitle tracks per title.
        /// 
        /// Every stream starts out selected (IsSelected) and not marked as default output.
        /// A stream flagged "d" by the disc (attribute 38) is the disc default and becomes
        /// the default output. Afterwards each title keeps exactly one default track per type.
        /// </summary>
        private static (Dictionary<int, List<StreamTrackInfo>> audioTracks, Dictionary<int, List<StreamTrackInfo>> subtitleTracks) ParseDetailedStreamInfo(string scanOutput)
        {
            // Results are keyed by title number, and each title's list is sorted and given its
            // default before the method returns.
            var audioTracks = new Dictionary<int, List<StreamTrackInfo>>();
            var subtitleTracks = new Dictionary<int, List<StreamTrackInfo>>();
            
            // Each SINFO line carries a single attribute, so one stream's attributes arrive over
            // many lines. They are merged into one object per (title, stream index) key.
            var allStreams = new Dictionary<(int titleNum, int streamIdx), StreamTrackInfo>();
            // Splitting on all three newline styles handles scan output from any platform, and
            // blank lines are dropped.
            var lines = scanOutput.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var line in lines)
            {
                // Matches lines shaped like SINFO:1,2,3,0,"text". Any line that does not start
                // with SINFO, or whose value contains a double quote, fails the match and is
                // ignored.
                var sinfoMatch = Regex.Match(line, @"^SINFO:(\d+),(\d+),(\d+),(\d+),""([^""]*)""");
                if (sinfoMatch.Success)
                {
                    // The \d+ groups guarantee digits, but a number too large for int makes
                    // int.Parse throw OverflowException out of this method.
                    int titleNum = int.Parse(sinfoMatch.Groups[1].Value);
                    int streamIdx = int.Parse(sinfoMatch.Groups[2].Value);
                    int attributeId = int.Parse(sinfoMatch.Groups[3].Value);
                    string value = sinfoMatch.Groups[5].Value;
                    
                    var key = (titleNum, streamIdx);
                    
                    // The first line seen for a stream creates it as selected and not default.
                    // Later lines fill in the same object.
                    if (!allStreams.ContainsKey(key))
                    {
                        allStreams[key] = new StreamTrackInfo { TitleNumber = titleNum, StreamIndex = streamIdx, IsSelected = true, IsDefaultOutput = false };
                    }
                    
                    var stream = allStreams[key];
                    
                    // Attribute ids not listed here leave the stream unchanged. A repeated id
                    // overwrites the earlier value, so the last line wins.
                    switch (attributeId)
                    {
                        case 1: stream.StreamType = value; break;
                        case 2: stream.ChannelLayout = value; break;
                        case 3: stream.LanguageCode = value; break;
                        case 4: stream.Language = value; break;
                        case 6: stream.Codec = value; break;
                        case 7: stream.CodecLong = value; break;
                        case 13: stream.BitRate = value; break;
                        // A channel count that does not parse as an int leaves Channels as it was.
                        case 14: if (int.TryParse(value, out int ch)) stream.Channels = ch; break;
                        case 17: stream.SampleRate = value; break;
                        case 30: 
                            stream.Description = value; 
                            // The check ignores case, so a description such as "English (Forced)"
                            // sets IsForced. No later line clears it.
                            if (value.Contains("forced only", StringComparison.OrdinalIgnoreCase) || value.Contains("(forced)", StringComparison.OrdinalIgnoreCase)) {
                                stream.IsForced = true;
                            }
                            break;
                        case 38: 
                            // Any value other than exactly "d" clears IsDiscDefault, but it does
                            // not undo an IsDefaultOutput that an earlier "d" line already set.
                            stream.IsDiscDefault = value == "d"; 
                            if (stream.IsDiscDefault)
                                stream.IsDefaultOutput = true;
                            break;
                    }
                }
            }
            
            // Only streams whose type is exactly "Audio" or "Subtitles" are kept. Streams of any
            // other type, and streams that never received attribute 1, are dropped here.
            foreach (var kvp in allStreams)
            {
                var stream = kvp.Value;
                int titleNum = stream.TitleNumber;
                
                if (stream.StreamType == "Audio")
                {
                    if (!audioTracks.ContainsKey(titleNum))
                        audioTracks[titleNum] = new List<StreamTrackInfo>();
                    audioTracks[titleNum].Add(stream);
                }
                else if (stream.StreamType == "Subtitles")
                {
                    if (!subtitleTracks.ContainsKey(titleNum))
                        subtitleTracks[titleNum] = new List<StreamTrackInfo>();
                    subtitleTracks[titleNum].Add(stream);
                }
            }
            
            // Iterating over a snapshot of the keys lets the loop replace each title's list
            // without enumerating the live key collection.
            foreach (var titleNum in audioTracks.Keys.ToList())
            {
                // Dictionary order is not guaranteed, so tracks are sorted by StreamIndex first.
                // TypeIndex is then the track's position among streams of the same type: audio
                // streams 1, 3 and 4 get TypeIndex 0, 1 and 2.
                audioTracks[titleNum] = audioTracks[titleNum].OrderBy(t => t.StreamIndex).ToList();
                for (int i = 0; i < audioTracks[titleNum].Count; i++)
                    audioTracks[titleNum][i].TypeIndex = i;
                
                // This call must come after sorting, because EnsureSingleDefault keeps the default
                // that appears earliest in list order.
                EnsureSingleDefault(audioTracks[titleNum]);
            }
            
            foreach (var titleNum in subtitleTracks.Keys.ToList())
            {
                subtitleTracks[titleNum] = subtitleTracks[titleNum].OrderBy(t => t.StreamIndex).ToList();
                for (int i = 0; i < subtitleTracks[titleNum].Count; i++)
                    subtitleTracks[titleNum][i].TypeIndex = i;
                
                EnsureSingleDefault(subtitleTracks[titleNum]);
            }
            
            return (audioTracks, subtitleTracks);
        }

        /// <summary>
        /// When several tracks are default, the first in list order keeps the flag: if streams 2
        /// and 5 were both flagged "d", only stream 2 stays default. When none is default, the
        /// first selected track becomes default, and if no track is selected the list is left with
        /// no default. A null or empty list is left untouched.
        /// </summary>
        private static void EnsureSingleDefault(List<StreamTrackInfo> tracks)
        {
            if (tracks == null || tracks.Count == 0) return;
            
            var defaults = tracks.Where(t => t.IsDefaultOutput).ToList();
            
            if (defaults.Count > 1)
            {
                for (int i = 1; i < defaults.Count; i++)
                    defaults[i].IsDefaultOutput = false;
            }
            else if (defaults.Count == 0)
            {
                if (tracks.Any(t => t.IsSelected))
                {
                    var firstSelected = tracks.FirstOrDefault(t => t.IsSelected);
                    if (firstSelected != null)
                        firstSelected.IsDefaultOutput = true;
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads the dictionaries built by ParseDetailedStreamInfo and stores each track's Clone
        /// result on titleInfo. If a dictionary is null or has no entry for this title number, that
        /// property is left as it was.
        /// </summary>
        private static void PopulateTitleTrackDetails(TitleInfo titleInfo, 
            Dictionary<int, List<StreamTrackInfo>> audioTracks, 
            Dictionary<int, List<StreamTrackInfo>> subtitleTracks)
        {
            int titleNum = titleInfo.TitleNumber;
            
            if (audioTracks != null && audioTracks.TryGetValue(titleNum, out var audio))
                titleInfo.AudioTrackDetails = audio.Select(t => t.Clone()).ToList();
            
            if (subtitleTracks != null && subtitleTracks.TryGetValue(titleNum, out var subs))
                titleInfo.SubtitleTrackDetails = subs.Select(t => t.Clone()).ToList();
        }

        /// <summary>
        /// This is the value CreateFile returns when it fails to open the file.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const uint GENERIC_READ = 0x80000000;

        /// <summary>
        /// These kernel32 imports are used by FileMonitor.TryGetFileSizeWin32 to read a file's size
        /// through a raw handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileSizeEx(IntPtr hFile, out long lpFileSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
        /// <summary>
        /// activeDrives only ever holds true entries, because SetDriveActive removes a drive
        /// instead of storing false. driveLockObject guards every read and write of it.
        /// </summary>
        private static readonly Dictionary<string, bool> activeDrives = new();
        private static readonly object driveLockObject = new();
        private static Dictionary<string, string> driveLetterMap = new();
        /// <summary>
        /// startedProcesses uses itself as its lock in both TrackProcess and CleanupProcesses.
        /// </summary>
        private static readonly List<Process> startedProcesses = new();

        /// <summary>
        /// True while a rip on the drive runs (from SetDriveActive(drive, true) until false).
        /// </summary>
        public static bool IsDriveActive(string drive)
        {
            lock (driveLockObject)
            {
                return activeDrives.TryGetValue(drive, out var active) && active;
            }
        }

        /// <summary>
        /// Passing false removes the entry, so IsDriveActive returns false both for drives that
        /// finished and for drives never seen.
        /// </summary>
        public static void SetDriveActive(string drive, bool active)
        {
            lock (driveLockObject)
            {
                if (active) activeDrives[drive] = true;
                else activeDrives.Remove(drive);
            }
        }

        /// <summary>
        /// Remembers a process the engine started so CleanupProcesses can end it; exited (or
        /// already disposed) ones are dropped from the list here.
        /// </summary>
        private static void TrackProcess(Process process)
        {
            lock (startedProcesses)
            {
                startedProcesses.RemoveAll(p => { try { return p.HasExited; } catch { return true; } });
                startedProcesses.Add(process);
            }
        }

        /// <summary>
        /// Ends every still-running process the engine started, with its own children, and waits
        /// up to 5 seconds for each to go.
        /// </summary>
        public static async Task CleanupProcesses()
        {
            List<Process> running;
            // The list is copied and cleared under the lock, and killing and waiting happen
            // outside it. This means the await never holds the lock and TrackProcess is not
            // blocked meanwhile. Processes tracked after this point are not ended by this call.
            lock (startedProcesses)
            {
                running = startedProcesses.ToList();
                startedProcesses.Clear();
            }
            foreach (var process in running)
            {
                // An exception from HasExited, Kill or the wait is swallowed for that process
                // only, so the loop still reaches the others.
                try
                {
                    if (process.HasExited) continue;
                    process.Kill(entireProcessTree: true);
                    // After 5000 ms the token cancels and WaitForExitAsync throws
                    // OperationCanceledException. The empty catch swallows it and cleanup moves on
                    // to the next process.
                    using var timeout = new System.Threading.CancellationTokenSource(5000);
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch { }
            }
        }

        /// <summary>
        /// Calculates progress, speed and ETA from the growing output file size
        /// </summary>
        private class ProgressCalculator
        {
            /// <summary>
            /// actualFileSize is the expected final size in bytes. If it is zero or negative,
            /// progress stays 0 and no ETA is produced.
            /// </summary>
            private readonly long actualFileSize;
            private DateTime startTime;
            /// <summary>
            /// Each CalculateProgress call adds one reading, and only the newest 10 are kept. How
            /// much time this covers therefore depends on how often the caller polls.
            /// </summary>
            private readonly List<(DateTime time, long size)> sizeHistory = new();

            public ProgressCalculator(long knownFileSize)
            {
                actualFileSize = knownFileSize;
                startTime = DateTime.Now;
            }

            public (int progress, double speed, TimeSpan? eta, long estimatedFileSize) CalculateProgress(long currentSize)
            {
                DateTime now = DateTime.Now;
                
                // Add to size history (keep last 10 data points)
                sizeHistory.Add((now, currentSize));
                if (sizeHistory.Count > 10)
                    sizeHistory.RemoveAt(0);

                // Calculate speed from recent history (MB/s using 1024*1024)
                double speedMBs = 0;
                // Speed is reported only once three readings exist. It is measured from the oldest
                // to the newest of the last five readings: readings 2 s apart span 8 s, and 80 MiB
                // of growth over that span gives 10 MB/s. If the size did not grow, or no time
                // passed, speed stays 0.
                if (sizeHistory.Count >= 3)
                {
                    var recent = sizeHistory.TakeLast(5).ToList();
                    if (recent.Count >= 2)
                    {
                        double timeDiff = (recent.Last().time - recent.First().time).TotalSeconds;
                        long sizeDiff = recent.Last().size - recent.First().size;
                        
                        if (timeDiff > 0 && sizeDiff > 0)
                        {
                            speedMBs = (sizeDiff / (1024.0 * 1024.0)) / timeDiff; // Convert to MB/s
                        }
                    }
                }

                // Calculate progress from the known file size
                long totalEstimatedSize = actualFileSize;
                // Progress is integer percent of the known size, capped at 98 so it never shows
                // complete from size alone. For example, 500 MiB of 1000 MiB gives 50, and a file
                // at or beyond the known size shows 98.
                int progress = totalEstimatedSize > 0 ? 
                    (int)Math.Min(98, (currentSize * 100) / totalEstimatedSize) : 0;

                // Calculate ETA
                TimeSpan? eta = null;
                // An ETA is produced only above 0.1 MB/s and while bytes remain. For example, 500
                // MiB remaining at 10 MB/s gives 50 seconds.
                if (speedMBs > 0.1 && totalEstimatedSize > currentSize)
                {
                    double remainingMB = (totalEstimatedSize - currentSize) / (1024.0 * 1024.0);
                    double secondsRemaining = remainingMB / speedMBs;
                    eta = TimeSpan.FromSeconds(secondsRemaining);
                }

                return (progress, speedMBs, eta, totalEstimatedSize);
            }
        }

        /// <summary>
        /// Monitors file progress using direct file access
        /// </summary>
        private class FileMonitor
        {
            /// <summary>
            /// lastSize and lastCheckTime hold the last size seen and the time it last changed.
            /// lastErrorState holds the last logged failure, so each distinct failure prints once
            /// until a successful read clears it.
            /// </summary>
            private readonly string filePath;
            private FileInfo cachedFileInfo;
            private DateTime lastCheckTime;
            private long lastSize;
            private readonly ProgressCalculator progressCalc;
            private int stuckCounter = 0;
            private long lastLoggedSize = -1;
            private string lastErrorState = "";
            private DateTime lastStuckLogTime = DateTime.MinValue;

            public FileMonitor(string path, long estimatedSize)
            {
                filePath = path;
                cachedFileInfo = new FileInfo(path);
                lastCheckTime = DateTime.MinValue;
                lastSize = 0;
                progressCalc = new ProgressCalculator(estimatedSize);
            }

            /// <summary>
            /// Try to get file size using Windows API directly
            /// </summary>
            private long? TryGetFileSizeWin32()
            {
                // On other platforms the Win32 fallback gives up at once and returns null.
                if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    return null;

                IntPtr handle = INVALID_HANDLE_VALUE;
                try
                {
                    // Open file with maximum sharing permissions (read, write and delete)
                    handle = CreateFile(filePath, GENERIC_READ, 7u, 
                        IntPtr.Zero, 3u, 0u, IntPtr.Zero);
                    
                    if (handle == INVALID_HANDLE_VALUE)
                        return null;
                    
                    // Get file size
                    if (GetFileSizeEx(handle, out long fileSize))
                        return fileSize;
                }
                catch
                {
                    // Ignore Win32 API errors
                }
                finally
                {
                    // The handle is closed in finally whether or not the size could be read.
                    if (handle != INVALID_HANDLE_VALUE)
                        CloseHandle(handle);
                }
                return null;
            }

            /// <summary>
            /// Returns the size read, whether it grew since the last change, a timestamp, and the
            /// ProgressCalculator results. Every failure path returns the cached size with
            /// madeProgress false, progress 0 and no ETA, and never throws.
            /// </summary>
            public (long currentSize, bool madeProgress, DateTime lastCheck, int progress, double speed, TimeSpan? eta, long estimatedSize) CheckProgress()
            {
                DateTime now = DateTime.Now;
                
                try
                {
                    long currentSize = 0;
                    DateTime currentTime = DateTime.MinValue;
                    bool success = false;
                    string method = "";

                    // Check if file still exists
                    if (!File.Exists(filePath))
                    {
                        if (lastErrorState != "FILE_NOT_FOUND")
                        {
                            Console.WriteLine($"[FileMonitor] File no longer exists: {Path.GetFileName(filePath)}");
                            lastErrorState = "FILE_NOT_FOUND";
                        }
                        // A missing file reports estimatedSize 0. The all-methods-failed path
                        // below reports lastSize instead.
                        return (lastSize, false, lastCheckTime, 0, 0, null, 0);
                    }

                    // Try multiple approaches to get file size
                    
                    // 1. Try FileStream with sharing (primary method)
                    try
                    {
                        // Only an IOException falls through to the fallbacks. Other exceptions,
                        // such as UnauthorizedAccessException, go straight to the outer catch.
                        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            currentSize = fileStream.Length;
                            currentTime = new FileInfo(filePath).LastWriteTime;
                            success = true;
                            method = "FileStream";
                        }
                    }
                    catch (IOException)
                    {
                        // 2. Fallback to FileInfo
                        try
                        {
                            // Refresh makes FileInfo re-read the file's attributes, so Length
                            // reflects the current size.
                            var fileInfo = new FileInfo(filePath);
                            fileInfo.Refresh();
                            currentSize = fileInfo.Length;
                            currentTime = fileInfo.LastWriteTime;
                            success = true;
                            method = "FileInfo";
                        }
                        catch
                        {
                            // 3. Last resort: Windows API
                            var win32Size = TryGetFileSizeWin32();
                            if (win32Size.HasValue)
                            {
                                currentSize = win32Size.Value;
                                currentTime = DateTime.Now;
                                success = true;
                                method = "Win32API";
                            }
                        }
                    }

                    if (!success)
                    {
                        if (lastErrorState != "ALL_METHODS_FAILED")
                        {
                            Console.WriteLine($"[FileMonitor] All methods failed to read {Path.GetFileName(filePath)}, returning cached {lastSize/1048576}MB");
                            lastErrorState = "ALL_METHODS_FAILED";
                        }
                        return (lastSize, false, lastCheckTime, 0, 0, null, lastSize);
                    }

                    // Success - clear error state
                    if (lastErrorState != "")
                    {
                        lastErrorState = "";
                    }

                    // Log size changes
                    if (currentSize != lastLoggedSize)
                    {
                        Console.WriteLine($"[FileMonitor] {Path.GetFileName(filePath)}: {lastSize/1048576}MB → {currentSize/1048576}MB (via {method})");
                        lastLoggedSize = currentSize;
                    }
                    else if (currentSize == lastSize)
                    {
                        // File hasn't grown - only log stuck message every 30 seconds
                        if ((now - lastStuckLogTime).TotalSeconds > 30)
                        {
                            Console.WriteLine($"[FileMonitor] {Path.GetFileName(filePath)} stuck at {currentSize/1048576}MB for {(now - lastCheckTime).TotalSeconds:F0}s");
                            lastStuckLogTime = now;
                        }
                    }

                    // Check if file made progress
                    bool madeProgress = currentSize > lastSize;

                    // Update cache if file changed
                    if (currentSize != lastSize)
                    {
                        lastSize = currentSize;
                        lastCheckTime = now;
                    }
                    
                    // ProgressCalculator receives only successful readings, so failed checks leave
                    // its speed history untouched.
                    var (progress, speed, eta, estimatedSize) = progressCalc.CalculateProgress(currentSize);

                    // On success the third value is the file's last write time (or the current
                    // time on the Win32 path), not lastCheckTime.
                    return (currentSize, madeProgress, currentTime, progress, speed, eta, estimatedSize);
                }
                catch (Exception ex)
                {
                    // Log the actual error for debugging
                    string errorKey = ex.GetType().Name + ":" + ex.Message;
                    // The key includes the exception message, so the same exception type with a
                    // different message is logged again.
                    if (lastErrorState != errorKey)
                    {
                        Console.WriteLine($"[FileMonitor] Exception: {ex.GetType().Name}: {ex.Message}");
                        lastErrorState = errorKey;
                    }
                    
                    // Top-level error handling - fall back to the last known size
                    return (lastSize, false, lastCheckTime, 0, 0, null, 0);
                }
            }

            public bool Exists => File.Exists(filePath);
            public string FilePath => filePath;
        }
    }
}
