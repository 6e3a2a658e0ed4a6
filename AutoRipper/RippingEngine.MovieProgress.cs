/*
 * Tracks a rip in progress by polling a temp folder for the .mkv file being written, and turns its
 * size into progress reports; it also holds helpers that start rips, queue transcodes, run a
 * background remux and match paths against show, season and movie names. The three monitor loops
 * share a shape: wait two seconds, pick the newest non-empty .mkv, build a new FileMonitor
 * whenever the picked file changes, and read CheckProgress. Between scans they pause 500 ms,
 * report at most every 250 ms, and stop when the caller's active delegate turns false, when the
 * token is cancelled, or when a no-growth rule fires. The loops differ in how the overall
 * percentage is found and in what counts as finished. Exceptions in a pass are logged and polling
 * goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AutoRipper;

public static partial class RippingEngine
{
    /// <summary>
    /// Monitors a movie file being ripped and reports progress with size-based estimates
    /// </summary>
    private static async Task MonitorMovieRipProgress(
        CancellationToken cancellationToken, 
        IProgress<RipProgress>? progress, 
        string movieTempPath, 
        long expectedSizeBytes, 
        int movieIndex, 
        int totalMovies,
        string movieTitle,
        string movieYear,
        int moviesDone,
        Func<bool> monitoringActive)
    {
        // The first scan happens two seconds after the call; this delay does not take the
        // cancellation token, so a cancel only takes effect after it.
        await Task.Delay(2000);
        
        // Local FileMonitor instance for this method
        FileMonitor? monitor = null;
        // Holds the path the current monitor tracks; when the picked file's path differs, the
        // monitor is replaced.
        string lastMonitoredFile = "";
        int noGrowthCount = 0;
        DateTime lastReportTime = DateTime.Now;

        while (monitoringActive() && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Scans only the top level of the folder and skips any path containing
                // "transcoded_temp" in any case, so transcode output is never mistaken for the
                // rip.
                var allMkvFiles = Directory.GetFiles(movieTempPath, "*.mkv")
                    .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase))
                    .Select(f => new FileInfo(f))
                    .Where(f => f.Length > 0)
                    .ToList();
                    
                var monitoredFile = allMkvFiles
                    .Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds < 30)
                    .OrderByDescending(f => f.LastWriteTime)
                    .FirstOrDefault();

                monitoredFile ??= allMkvFiles.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();

                // Switching files resets the growth counter, and the new monitor is given the same
                // expected size as the previous one.
                if (monitoredFile != null && monitoredFile.FullName != lastMonitoredFile)
                {
                    monitor = new FileMonitor(monitoredFile.FullName, expectedSizeBytes);
                    lastMonitoredFile = monitoredFile.FullName;
                    noGrowthCount = 0;
                }

                if (monitor != null && monitor.Exists)
                {
                    var (currentSize, hasGrown, _, filePercent, speed, _, adjustedEstimate) = monitor.CheckProgress();
                    // This continue skips the trailing 500 ms delay, so the next scan starts at
                    // once.
                    if (currentSize == 0) continue;

                    long sizeMB = currentSize / 1048576;
                    long estMB = adjustedEstimate / 1048576;
                    // Each finished movie counts as 100 points, and the sum is averaged with
                    // integer division; for example, 1 done, 40% through the current file and 3
                    // movies gives 140 / 3 = 46. A totalMovies of zero throws, and the catch logs
                    // it.
                    int overallPercent = (moviesDone * 100 + filePercent) / totalMovies;
                    
                    // Cap at 99% until file is 100% complete
                    overallPercent = Math.Min(overallPercent, 99);

                    // Uses only this pass's speed, so the text disappears on any pass at or below
                    // 0.1 MB/s.
                    string speedInfo = speed > 0.1 ? $" ({speed:F1} MB/s)" : "";

                    // Throttle reports to UI (every 250ms) but keep internal monitoring at 500ms
                    if ((DateTime.Now - lastReportTime).TotalMilliseconds > 250)
                    {
                        // With the 500 ms poll the 250 ms gate is nearly always open, so in
                        // practice most passes send a report.
                        progress?.Report(new RipProgress {
                            StatusMessage = $"Ripping movie {movieIndex}/{totalMovies}: {movieTitle} ({movieYear}) {sizeMB}MB/{estMB}MB{speedInfo}",
                            IsRippingProgress = true,
                            RippingPercent = overallPercent
                        });
                        
                        lastReportTime = DateTime.Now;
                        // Yield to prevent main thread starvation
                        await Task.Yield();
                    }

                    if (hasGrown)
                        noGrowthCount = 0;
                    else
                        noGrowthCount++;
                        
                    // More than 300 passes without growth is about 150 seconds at the 500 ms poll,
                    // but the loop only exits if the file passed 100,000,000 bytes; a smaller
                    // stalled file keeps being polled until the delegate or the token ends the
                    // loop.
                    if (noGrowthCount > 300)
                    {
                        if (currentSize > 100000000) // File has grown substantially (>100MB)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed scan, such as a missing folder, is logged and the loop retries after
                // the usual delay.
                Console.WriteLine($"[DEBUG] Multi-movie monitor exception: {ex.Message}");
            }
            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Like the single-movie loop, but it searches subfolders, keeps state for each file, and
    /// applies several completion rules. Overall progress counts the movie bytes, the extras
    /// already finished and the current file against the total.
    /// </summary>
    private static async Task MonitorMovieExtrasRipProgress(
        string extrasPath, 
        long extraExpectedSize, 
        long completedExtrasBytes,
        int extraIndex,
        CancellationToken cancellationToken, 
        IProgress<RipProgress>? progress, 
        long totalBytesToRip,
        int userSelectedExtrasCount,
        Func<bool> extraMonitoringActive,
        long movieBytes)
    {
        // Same two-second start delay as the other loops; it ignores the token.
        await Task.Delay(2000);
        
        FileMonitor? fileMonitor = null;
        string lastMonitoredFile = "";
        DateTime lastReportTime = DateTime.Now;
        int noGrowthCount = 0;
        DateTime fileStartTime = DateTime.Now;
        // Starts at pick time, so the five-minute stall rule also fires for a file that never grew
        // past 1 MB.
        DateTime lastGrowthTime = DateTime.Now;
        // Set only after growth beyond 1 MB, and required by the 100 MB completion rule.
        bool hasSeenGrowth = false;
        // Not reset when the file changes, so the previous extra's speed can appear until the new
        // file reports a speed above 0.1 MB/s.
        double lastKnownSpeed = 0; // Track last known speed

        while (extraMonitoringActive() && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Look for .mkv files only for movie extras
                var allMkvFiles = Directory.GetFiles(extrasPath, "*.mkv", SearchOption.AllDirectories)
                    .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase))
                    .Select(f => new FileInfo(f))
                    .Where(f => f.Length > 0)
                    .ToList();
                    
                // Look for files modified in the last 2 minutes (longer window for extras)
                var recentFiles = allMkvFiles
                    .Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds < 120)
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                // As fallback, get most recently modified
                recentFiles = recentFiles.Count > 0 ? recentFiles : allMkvFiles.OrderByDescending(f => f.LastWriteTime).ToList();

                // The first entry is the newest file written in the last 120 seconds, or the
                // newest overall if none qualify.
                var currentFile = recentFiles.FirstOrDefault();
                // On a new file, all per-file counters and timestamps restart and the new monitor
                // uses the same expected size for each extra.
                if (currentFile != null && currentFile.FullName != lastMonitoredFile)
                {
                    fileMonitor = new FileMonitor(currentFile.FullName, extraExpectedSize);
                    lastMonitoredFile = currentFile.FullName;
                    noGrowthCount = 0;
                    hasSeenGrowth = false;
                    fileStartTime = DateTime.Now;
                    lastGrowthTime = DateTime.Now;
                    Console.WriteLine($"[DEBUG] Monitoring new extra file: {currentFile.Name}");
                }

                if (fileMonitor != null && fileMonitor.Exists)
                {
                    // The dropped third and fourth tuple items are not used here; timeRemaining is
                    // read but not reported.
                    var (currentSize, hasGrown, _, _, speed, timeRemaining, adjustedEstimate) = fileMonitor.CheckProgress();
                    
                    // Skip if no actual data yet (0 bytes)
                    if (currentSize == 0 && !hasSeenGrowth) continue;

                    // Store the speed (retain last valid speed)
                    if (speed > 0.1) // Only update if speed is meaningful (>0.1 MB/s)
                        lastKnownSpeed = speed;

                    // Track when file actually grows
                    if (hasGrown && currentSize > 1048576) // productive growth past 1MB
                    {
                        hasSeenGrowth = true;
                        noGrowthCount = 0;
                        lastGrowthTime = DateTime.Now;
                    }

                    long sizeMB = currentSize / 1048576;
                    long estMB = (extraExpectedSize) / 1048576;
                    
                    // Calculate overall progress including movie + bonus features
                    long totalCompleted = movieBytes + completedExtrasBytes + currentSize;
                    // For example, movie 4,000,000,000 plus finished extras 500,000,000 plus
                    // current 500,000,000 gives 5,000,000,000 of 10,000,000,000 bytes, which is
                    // 50%. Zero total bytes throws, and the catch logs it.
                    int overallPercent = (int)(totalCompleted * 100 / totalBytesToRip);
                    
                    // Cap at 99% until complete
                    overallPercent = Math.Min(overallPercent, 99);

                    string speedInfo = lastKnownSpeed > 0.1 ? $" ({lastKnownSpeed:F1} MB/s)" : "";

                    // Throttle reports to UI (every 250ms) but keep internal monitoring at 500ms
                    if ((DateTime.Now - lastReportTime).TotalMilliseconds > 250)
                    {
                        progress?.Report(new RipProgress {
                            StatusMessage = $"Ripping movie extra {extraIndex}/{userSelectedExtrasCount}: {sizeMB}MB/{estMB}MB{speedInfo} - " +
                                           $"Overall: {totalCompleted/1048576}MB/{totalBytesToRip/1048576}MB {overallPercent}%",
                            IsRippingProgress = true,
                            RippingPercent = overallPercent
                        });
                        
                        lastReportTime = DateTime.Now;
                        // Yield to prevent main thread starvation
                        await Task.Yield();
                    }
                    
                    // Monitor file growth and completion
                    if (!hasGrown)
                    {
                        noGrowthCount++;
                        
                        var elapsedTime = DateTime.Now - fileStartTime;
                        var timeSinceLastGrowth = DateTime.Now - lastGrowthTime;
                        bool isComplete = false;
                        
                        // Movie extras often have more predictable sizes
                        bool nearingEstimate = currentSize >= (adjustedEstimate * 0.95);
                        // The rules are tried in order: reaching the estimate after more than 300
                        // still passes, then more than 100,000,000 bytes after seen growth, then
                        // five minutes since the last growth, then 15 minutes since the file was
                        // picked.
                        if (nearingEstimate && noGrowthCount > 300)
                        {
                            Console.WriteLine($"[DEBUG] Extra reached expected size - complete");
                            isComplete = true;
                        }
                        // Standard completion detection
                        else if (hasSeenGrowth && currentSize > 100000000 && noGrowthCount > 300)
                        {
                            Console.WriteLine($"[DEBUG] Extra file stopped growing at {sizeMB}MB");
                            isComplete = true;
                        }
                        // Stall detection - no growth for 5 minutes means it's probably done
                        else if (timeSinceLastGrowth.TotalMinutes >= 5)
                        {
                            Console.WriteLine($"[DEBUG] Extra hasn't grown for 5 minutes");
                            isComplete = true;
                        }
                        // Absolute timeout - some extras can be large and slow  
                        else if (elapsedTime.TotalMinutes > 15)
                        {
                            Console.WriteLine($"[DEBUG] Extra monitoring timeout");
                            isComplete = true;
                        }

                        if (isComplete)
                        {
                            // Waits one more second before leaving the loop.
                            await Task.Delay(1000);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Movie extra monitor exception: {ex.Message}");
            }
            
            await Task.Delay(500);
        }
        
        Console.WriteLine($"[DEBUG] Movie extra monitoring task ended");
    }

    /// <summary>
    /// Single-movie monitor: overall progress is the current file's size against totalBytesToRip,
    /// and the report carries the raw size, estimate, speed, time remaining and file name.
    /// </summary>
    private static async Task MonitorMovieProgress(IProgress<RipProgress>? progress, CancellationToken cancellationToken, string movieTempPath, long expectedSizeBytes, Func<bool> monitoringActive, long totalBytesToRip, string movieTitle, string movieYear)
    {
        await Task.Delay(2000);

        // Local FileMonitor instance
        FileMonitor? localFileMonitor = null;
        string lastMonitoredFile = "";
        int noGrowthCount = 0;
        DateTime lastReportTime = DateTime.Now;
        double lastKnownSpeed = 0; // Track last known speed
        // The loop runs while the caller's delegate is true and the token is not cancelled.
        while (monitoringActive() && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                var allFiles = Directory.GetFiles(movieTempPath, "*.mkv")
                    .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase))
                    .Select(f => new FileInfo(f))
                    .Where(f => f.Length > 0)
                    .ToList();
                    
                var file = allFiles
                    .Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds < 30)
                    .OrderByDescending(f => f.LastWriteTime)
                    .FirstOrDefault();

                file ??= allFiles.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();

                // The monitor is rebuilt when the picked path differs or when the tracked path no
                // longer exists on disk.
                if (file != null && (!File.Exists(lastMonitoredFile) || file.FullName != lastMonitoredFile))
                {
                    localFileMonitor = new FileMonitor(file.FullName, expectedSizeBytes);
                    lastMonitoredFile = file.FullName;
                    noGrowthCount = 0;
                    Console.WriteLine($"[DEBUG] Monitoring new file: {file.Name}");
                }

                if (localFileMonitor != null && localFileMonitor.Exists)
                {
                    var (currentSize, hasGrown, _, _, speed, timeRemaining, adjustedEstimate) = localFileMonitor.CheckProgress();
                    // This continue skips the 500 ms delay, like the other loops.
                    if (currentSize == 0) continue;

                    // Store the speed (retain last valid speed)
                    if (speed > 0.1) // Only update if speed is meaningful (>0.1 MB/s)
                        lastKnownSpeed = speed;
                    
                    long movieSizeMB = currentSize / 1048576;
                    long movieEstMB = adjustedEstimate / 1048576;
                    long overallCompleted = currentSize;
                    // Only the current file counts; 3,000,000,000 of 6,000,000,000 bytes gives
                    // 50%.
                    int overallPercent = (int)(overallCompleted * 100 / totalBytesToRip);
                    
                    // Cap at 99% until file is 100% complete
                    overallPercent = Math.Min(overallPercent, 99);

                    // Show speed in message for movies (use last known speed)
                    string speedInfo = lastKnownSpeed > 0.1 ? $" ({lastKnownSpeed:F1} MB/s)" : "";

                    // Throttle reports to UI (every 250ms) but keep internal monitoring at 500ms
                    if ((DateTime.Now - lastReportTime).TotalMilliseconds > 250)
                    {
                        // The message uses the retained speed, but SpeedMBps carries this pass's
                        // raw speed, which can be zero.
                        progress?.Report(new RipProgress {
                            StatusMessage = $"Ripping: {movieTitle} ({movieYear}) {movieSizeMB}MB/{movieEstMB}MB{speedInfo} - " +
                                           $"Overall: {overallCompleted / 1048576}MB/{totalBytesToRip / 1048576}MB {overallPercent}%",
                            IsRippingProgress = true,
                            RippingPercent = overallPercent,
                            CurrentFileSize = currentSize,
                            EstimatedFileSize = adjustedEstimate,
                            SpeedMBps = speed,
                            EstimatedTimeRemaining = timeRemaining,
                            CurrentFileName = Path.GetFileName(lastMonitoredFile)
                        });
                        
                        lastReportTime = DateTime.Now;
                        
                        // Yield to prevent main thread starvation
                        await Task.Yield();
                    }

                    // Any growth resets the counter; counting resumes from zero on the next still
                    // pass.
                    if (hasGrown)
                        noGrowthCount = 0;
                    else
                    {
                        noGrowthCount++;

                        // Movie file completion detection: no growth for 150 seconds
                        bool isComplete = false;
                        // All three branches need the same count above 300 and all set isComplete,
                        // so the size only chooses the log text; any file still for more than 300
                        // passes ends the loop.
                        if (currentSize > 2000000000 && noGrowthCount > 300)
                        {
                            Console.WriteLine($"[DEBUG] Large movie file ({currentSize / 1048576}MB) stable for 150s - likely complete");
                            isComplete = true;
                        }
                        else if (currentSize > 500000000 && noGrowthCount > 300)
                        {
                            Console.WriteLine($"[DEBUG] Medium movie file ({currentSize / 1048576}MB) stable for 150s - likely complete");
                            isComplete = true;
                        }
                        else if (noGrowthCount > 300)
                        {
                            Console.WriteLine($"[DEBUG] Movie file ({currentSize / 1048576}MB) stable for 150s - likely complete");
                            isComplete = true;
                        }

                        if (isComplete)
                        {
                            // The extra log line is written when the file is gone or no larger
                            // than 100,000,000 bytes; the loop breaks either way.
                            if (!File.Exists(lastMonitoredFile) || currentSize <= 100000000)
                                Console.WriteLine("[DEBUG] File likely stalled, exiting monitor");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) 
            { 
                Console.WriteLine($"[DEBUG] Movie monitor exception: {ex.Message}");
            }
            await Task.Delay(500);
        }
        Console.WriteLine($"[DEBUG] Movie monitoring task ended");
    }

    private static async Task<string> RunMovieRipCommand(AppSettings settings, string movieMakemkvCommand, CancellationToken cancellationToken)
    {
        // Runs the configured MakeMKV executable with the whole argument string given by the
        // caller and returns its result.
        return await RunProcessAsync(settings.MakeMKVPath, movieMakemkvCommand, cancellationToken);
    }

    private static async Task<string> RunMovieTitleRip(AppSettings settings, string discArg, int titleNum, string movieTempPath, CancellationToken cancellationToken)
    {
        // Builds the argument string as "mkv", the disc argument, the title number and the quoted
        // temp path; title 2 and the path C:\Temp give mkv <disc> 2 "C:\Temp".
        return await RunProcessAsync(settings.MakeMKVPath, $"mkv {discArg} {titleNum} \"{movieTempPath}\"", cancellationToken);
    }

    /// <summary>
    /// Queues a ripped movie for transcoding when transcoding is enabled
    /// </summary>
    private static void QueueMovieTranscode(AppSettings settings, bool transcode, string handBrakePreset, string finalMoviePath, int movieIndex, IProgress<RipProgress>? progress)
    {
        // Returns without effect when transcoding is off or the ripped file is absent.
        if (!transcode || !File.Exists(finalMoviePath))
            return;

        var tcArgsList = new List<string> {
            "--mode", "movie",
            "--preset", $"\"{handBrakePreset}\"",
            "--file", $"\"{finalMoviePath}\"",
            "--movie-output", $"\"{settings.MovieFolder}\"",
            "--handbrake", $"\"{settings.HandBrakePath}\""
        };
        // A queue path is passed only in parallel mode, and TempFolder is used ahead of the queue
        // manager's default when it is set.
        if (settings.MaxConcurrentTranscodes > 0)
        {
            var queuePath = !string.IsNullOrEmpty(settings.TempFolder) 
                ? settings.TempFolder 
                : TranscodeQueueManager.GetQueuePath();
            tcArgsList.AddRange(new[] { "--queue-path", $"\"{queuePath}\"" });
        }
        // Either tells the worker to skip FileBot, or passes the FileBot path plus the naming
        // pattern when one is set.
        if (settings.SkipFileBot)
        {
            tcArgsList.Add("--skip-filebot");
        }
        else
        {
            tcArgsList.AddRange(new[] { "--filebot", $"\"{settings.FileBotPath}\"" });
            if (!string.IsNullOrEmpty(settings.FileBotMoviePattern))
                tcArgsList.AddRange(new[] { "--movie-pattern", $"\"{settings.FileBotMoviePattern}\"" });
        }
        StartTranscodingWorker(string.Join(" ", tcArgsList), settings, progress);
        
        // In parallel mode, start the transcoder (capped at MaxConcurrentTranscodes)
        if (settings.MaxConcurrentTranscodes > 0)
        {
            TranscodeQueueManager.StartTranscoderIfNeeded(null);
            progress?.Report(new RipProgress { StatusMessage = $"Movie {movieIndex} queued, transcoder started" });
        }
    }

    /// <summary>
    /// Applies track selection with mkvmerge in the background, then runs the follow-up step
    /// </summary>
    private static async Task RemuxWithTrackSelection(string mergePath, TitleInfo titleForMerge, MkvMergeJobInfo mkvJob, TaskLogger? logger, Action onRemuxFinished)
    {
        // Stays false if the remux throws, so the tracker records a failure.
        bool ok = false;
        try
        {
            ok = await ApplyTrackSelectionWithMkvMerge(mergePath, titleForMerge, logger, null, mkvJob);
        }
        catch (Exception ex)
        {
            logger?.LogError("[TrackSelection] Background remux failed: " + ex.Message, null);
        }
        finally
        {
            // The finally block closes the tracked job and then runs the callback whether the
            // remux succeeded, failed or threw; an exception from the callback itself is not
            // caught here.
            MkvMergeJobTracker.Complete(mkvJob, ok);
            onRemuxFinished();
        }
    }

    private static bool IsShowSeasonFile(string filePath, string showTitle, string seasonFolder)
    {
        string fileName = Path.GetFileName(filePath);
        string directory = Path.GetDirectoryName(filePath) ?? "";
        // The title may appear in either the file name or the folder path, but the season folder
        // must appear in the folder path, not followed by another digit ("Season 1" is not
        // "Season 10").
        return (fileName.Contains(showTitle, StringComparison.OrdinalIgnoreCase) || directory.Contains(showTitle, StringComparison.OrdinalIgnoreCase))
            && Regex.IsMatch(directory, Regex.Escape(seasonFolder) + @"(?!\d)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Only the last path segment is checked; a path ending in a separator has an empty last
    /// segment, so it matches no non-empty title.
    /// </summary>
    private static bool IsShowFolder(string directoryPath, string showTitle)
    {
        return Path.GetFileName(directoryPath).Contains(showTitle, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSeasonFolder(string directoryPath, int season)
    {
        // Only the folder's own name is tested, so a parent folder named for the season does not
        // count; the \s* also accepts "Season3".
        string folderName = Path.GetFileName(directoryPath);
        // "Season" must be followed by this season's number ("Season 3", "Season 03", not
        // "Season 13"). The padded form matches "S03" for season 3 and also names such as "S030".
        return Regex.IsMatch(folderName, $@"Season\s*0*{season}(?!\d)", RegexOptions.IgnoreCase)
            || folderName.Contains("S" + season.ToString("D2"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The title may appear in the file name or anywhere in the folder path, in any case.
    /// </summary>
    private static bool IsMovieFile(string filePath, string movieTitle)
    {
        string fileName = Path.GetFileName(filePath);
        string directory = Path.GetDirectoryName(filePath) ?? "";
        return fileName.Contains(movieTitle, StringComparison.OrdinalIgnoreCase) || directory.Contains(movieTitle, StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsMovieYear(string filePath, string movieYear)
    {
        // A plain substring test on the whole path, so the year can match any part of the path,
        // such as a folder or file name.
        return filePath.Contains(movieYear, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasExpectedPrefix(string directoryPath, string expectedPrefix)
    {
        // Tests the prefix against the last path segment only, ignoring case.
        return Path.GetFileName(directoryPath).StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase);
    }
}
