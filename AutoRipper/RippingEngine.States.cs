/*
 * Holds the state objects behind RippingEngine's rip workflow, as lambda-free predicates and
 * helpers over shared fields. Those fields must be assigned before use, since most reference
 * members start as null!. RipContext carries per-rip settings. TitleContext layers title
 * durations, sizes and progress counters on it, and EpisodeRipState and ExtrasContext reach both
 * through their titles field. The two monitor loops poll the temp folders every 500 ms for growing
 * MKV files, report throttled overall progress, and decide when a file is finished. Finished
 * episodes go through an optional mkvmerge remux and are then queued for transcoding by building a
 * space-joined argument string for the transcoding worker.
 */
using System.Diagnostics;
using System.Management;
using System.Text;
using AutoRipper.Services;

namespace AutoRipper;

public static partial class RippingEngine
{
    private sealed partial class FileFilters
    {
        /// <summary>
        /// Identity projection that returns the path unchanged, for places that need a selector
        /// delegate.
        /// </summary>
        internal string SamePath(string f)
        {
            return f;
        }

        /// <summary>
        /// Case-insensitive substring test over the whole path, so "Extras" in any folder or file
        /// name excludes the path, not just a folder named exactly Extras.
        /// </summary>
        internal bool IsNotInExtras(string f)
        {
            return !f.Contains("Extras", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive suffix test that accepts .mkv video plus three subtitle extensions; any
        /// other extension returns false.
        /// </summary>
        internal bool IsMediaOrSubtitleFile(string p)
        {
            return p.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ||
                   p.EndsWith(".srt", StringComparison.OrdinalIgnoreCase) ||
                   p.EndsWith(".ass", StringComparison.OrdinalIgnoreCase) ||
                   p.EndsWith(".sub", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Key selector that yields the title id from a title-id/minutes pair, discarding the
        /// duration.
        /// </summary>
        internal int TitleKey(KeyValuePair<int, double> t)
        {
            return t.Key;
        }
    }

    /// <summary>
    /// Per-run state for one mkvmerge invocation. The selection lists and both builders start as
    /// null! and must be set before KeepAudioTrack, KeepSubtitleTrack or either data handler is
    /// called.
    /// </summary>
    private sealed class MkvMergeRunState
    {
        public MkvMergeJobInfo? mkvJob;
        public List<int> selectedAudioIds = null!;
        public bool audioMappingFailed;
        public List<int> selectedSubIds = null!;
        public StringBuilder outputBuilder = null!;
        public StringBuilder errorBuilder = null!;

        /// <summary>
        /// Audio falls back to keeping everything. With selectedAudioIds {2} and mapping intact,
        /// track 3 is dropped; with an empty list or audioMappingFailed set, track 3 is kept.
        /// </summary>
        internal bool KeepAudioTrack(int id)
        {
            return selectedAudioIds.Contains(id) || selectedAudioIds.Count == 0 || audioMappingFailed;
        }

        /// <summary>
        /// Subtitles have no fallback: an empty selectedSubIds list drops every subtitle track.
        /// </summary>
        internal bool KeepSubtitleTrack(int id)
        {
            return selectedSubIds.Contains(id);
        }

        /// <summary>
        /// Handler for redirected stdout. A null Data marks the end of the stream and is ignored;
        /// every other line is kept in outputBuilder and also parsed for a percentage, which is
        /// forwarded only when a job is attached.
        /// </summary>
        internal void OnOutputData(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;

            outputBuilder.AppendLine(e.Data);
            if (mkvJob != null && TryGetMkvMergeProgress(e.Data, out int percent))
            {
                MkvMergeJobTracker.ReportPercent(mkvJob, percent);
            }
        }

        /// <summary>
        /// Same handling as stdout but collected into errorBuilder, so a progress line on either
        /// stream updates the tracked job.
        /// </summary>
        internal void OnErrorData(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
                return;

            errorBuilder.AppendLine(e.Data);
            if (mkvJob != null && TryGetMkvMergeProgress(e.Data, out int percent))
            {
                MkvMergeJobTracker.ReportPercent(mkvJob, percent);
            }
        }
    }

    /// <summary>
    /// Settings shared by one rip run; TitleContext, EpisodeRipState and the extras types reach it
    /// through their titles.rip chain.
    /// </summary>
    private sealed class RipContext
    {
        public IProgress<RipProgress>? progress;
        public CancellationToken cancellationToken;
        public AppSettings settings = null!;
        public string showTitle = "";
        public bool transcode;
        public string handBrakePreset = "";
        public TaskLogger? logger;

        /// <summary>
        /// True when the file name lacks the "&lt;showTitle&gt; - S" prefix, case-insensitively.
        /// With showTitle "Foo", "Foo - S01E02.mkv" returns false and "title_t00.mkv" returns true.
        /// </summary>
        internal bool IsNotNamedEpisodeFile(string f)
        {
            return !Path.GetFileName(f).StartsWith(showTitle + " - S", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Title data for one disc: allTitles maps title id to minutes, titleSizes maps id to bytes.
    /// The index, count and byte totals feed the progress text and percentages built by the
    /// monitors.
    /// </summary>
    private sealed class TitleContext
    {
        public Dictionary<int, double> allTitles = null!;
        public int minMinutes;
        public int maxMinutes;
        public Dictionary<int, long> titleSizes = null!;
        public int episodeIndex;
        public int episodeCount;
        public string tempPath = "";
        public long episodeBytesToRip;
        public long totalBytesToRip;
        public int extraIndex;
        public List<int>? userSelectedExtras;
        public RipContext rip = null!;

        internal bool HasTitle(int titleId)
        {
            return allTitles.ContainsKey(titleId);
        }

        /// <summary>
        /// Uses the indexer, so a missing id throws KeyNotFoundException; check HasTitle first.
        /// </summary>
        internal double GetTitleMinutes(int titleId)
        {
            return allTitles[titleId];
        }

        /// <summary>
        /// Both bounds are inclusive: with min 20 and max 60, durations 20.0 and 60.0 pass and 60.1
        /// fails.
        /// </summary>
        internal bool IsInDurationRange(KeyValuePair<int, double> t)
        {
            return t.Value >= minMinutes && t.Value <= maxMinutes;
        }

        /// <summary>
        /// Pads the id to three digits and rounds minutes to one decimal, so title 5 at 42.26
        /// minutes gives "Title 005 (42.3min)".
        /// </summary>
        internal string DescribeTitle(int titleId)
        {
            return $"Title {titleId:D3} ({allTitles[titleId]:F1}min)";
        }

        /// <summary>
        /// Falls back to 1,800,000,000 bytes when the title has no recorded size.
        /// </summary>
        internal long GetEpisodeSizeOrDefault(int titleId)
        {
            return titleSizes.ContainsKey(titleId) ? titleSizes[titleId] : 1800000000L;
        }

        /// <summary>
        /// Same lookup as the episode version but with a 1,000,000,000-byte fallback.
        /// </summary>
        internal long GetExtraSizeOrDefault(int titleId)
        {
            return titleSizes.ContainsKey(titleId) ? titleSizes[titleId] : 1000000000L;
        }
    }

    /// <summary>
    /// Wraps one disc-database episode so its playlist name can be matched against a map of title
    /// id to playlist path.
    /// </summary>
    private sealed class MplsEntryMatch
    {
        public TheDiscDBEpisode entry = null!;

        /// <summary>
        /// Matches in three ways: an exact name, a path ending in "/" plus the name, or a path
        /// whose file-name part equals it. For "00800.mpls", the values "00800.mpls" and
        /// "BDMV/PLAYLIST/00800.mpls" both match.
        /// </summary>
        internal bool MatchesMplsFilename(KeyValuePair<int, string> kvp)
        {
            return kvp.Value.Equals(entry.MplsFilename, StringComparison.OrdinalIgnoreCase) ||
                   kvp.Value.EndsWith("/" + entry.MplsFilename, StringComparison.OrdinalIgnoreCase) ||
                   Path.GetFileName(kvp.Value).Equals(entry.MplsFilename, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class OffsetDeviation
    {
        public double avgOffset;

        /// <summary>
        /// Absolute distance, so offsets 2.0 below and 2.0 above an average of 10.0 both give 2.0.
        /// </summary>
        internal double DistanceFromAverage(double offset)
        {
            return Math.Abs(offset - avgOffset);
        }
    }

    /// <summary>
    /// Per-episode rip state. monitoringActive is read on each pass of MonitorRipAsync's loop, so
    /// clearing it from outside ends monitoring at the next check.
    /// </summary>
    private sealed class EpisodeRipState
    {
        public string episodeDisplay = "";
        public long expectedSizeBytes;
        public long totalBytesForMonitoring;
        public long completedBytesBeforeThisEpisode;
        public long totalMBForMonitoring;
        public bool monitoringActive;
        public string makemkvCommand = "";
        public string episodeFilePath = "";
        public int episodeNumberForLog;
        public TitleContext titles = null!;

        /// <summary>
        /// Polls the temp folder every 500 ms and follows the newest incomplete MKV. It reports
        /// overall progress and marks files complete once they stop growing, then moves to the next
        /// file. It returns only when monitoringActive is cleared or cancellation is requested.
        /// </summary>
        internal async Task MonitorRipAsync()
        {
            Console.WriteLine($"[MONITOR START] Episode {titles.episodeIndex}/{titles.episodeCount}: {episodeDisplay}");
            Console.WriteLine($"[MONITOR START] Expected size: {expectedSizeBytes / 1048576}MB, Total to rip: {totalBytesForMonitoring / 1048576}MB");

            // Give MakeMKV a moment to start creating files
            await Task.Delay(500);

            FileMonitor? fileMonitor = null;
            string lastMonitoredFile = "";
            int noGrowthCount = 0;
            int noFileCount = 0;
            long currentExpectedSize = expectedSizeBytes;
            DateTime lastReportTime = DateTime.Now;
            DateTime fileStartTime = DateTime.Now;
            bool hasSeenGrowth = false;
            long lastKnownSize = 0;
            DateTime lastGrowthTime = DateTime.Now;
            long currentSize = 0L;
            double lastKnownSpeed = 0;

            // Track which files we've already monitored and completed
            var completedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Exceptions inside the body are caught and logged below, so an I/O error never ends
            // this loop.
            while (monitoringActive && !titles.rip.cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Recursive scan for .mkv files, skipping any path that contains
                    // "transcoded_temp".
                    var mkvFilesList = Directory.GetFiles(titles.tempPath, "*.mkv", SearchOption.AllDirectories)
                        .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase))
                        .Select(f => new FileInfo(f))
                        .ToList();

                    if (mkvFilesList.Count == 0)
                    {
                        // noFileCount counts 500 ms polls: 4 polls is about 2 s, and each multiple
                        // of 60 is about 30 s.
                        noFileCount++;
                        if (noFileCount == 4) // 2 seconds
                        {
                            Console.WriteLine("[DEBUG] Waiting for MakeMKV to create files in " + titles.tempPath);
                        }
                        if (noFileCount % 60 == 0) // Every 30 seconds
                        {
                            // Converts polls to seconds; for example, 120 polls gives 120 * 500 /
                            // 1000 = 60.
                            int seconds = noFileCount * 500 / 1000;
                            Console.WriteLine($"[DEBUG] Still waiting for files ({seconds}s elapsed)");
                        }
                        if (noFileCount > 600) // 5 minutes
                        {
                            Console.WriteLine("[DEBUG] No files found after 5 minutes, continuing to wait...");
                            // Resetting to 300 keeps the counter bounded. The next five-minute
                            // message then comes after another 301 polls, about 150 s, so later
                            // elapsed-second messages understate real waiting time.
                            noFileCount = 300;
                        }
                        await Task.Delay(500);
                        continue;
                    }

                    // Logs the wait only on the first poll that finds files, then clears the
                    // counter.
                    if (noFileCount > 0)
                    {
                        Console.WriteLine($"[DEBUG] Files found after {noFileCount * 500}ms");
                        noFileCount = 0;
                    }

                    // Get the currently growing file (most recently written, not completed)
                    FileInfo? fileToMonitor = null;

                    // Files already judged complete are excluded, and the rest are ordered
                    // newest-write first.
                    var incompleteFiles = mkvFilesList
                        .Where(f => !completedFiles.Contains(f.FullName))
                        .OrderByDescending(f => f.LastWriteTime)
                        .ToList();

                    if (incompleteFiles.Count > 0)
                    {
                        // Prefer files modified in the last 120 seconds
                        fileToMonitor = incompleteFiles.Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds < 120)
                            .FirstOrDefault();
                        // If nothing was written in the last 120 s, the newest incomplete file is
                        // still followed.
                        if (fileToMonitor == null)
                        {
                            fileToMonitor = incompleteFiles.First();
                        }

                        if (fileToMonitor?.FullName != lastMonitoredFile)
                        {
                            Console.WriteLine($"[DEBUG] Found {mkvFilesList.Count} MKV files ({completedFiles.Count} completed), monitoring: {fileToMonitor?.Name}");
                        }
                    }

                    // Start monitoring the newest file
                    if (fileToMonitor != null && fileToMonitor.FullName != lastMonitoredFile)
                    {
                        // Mark the old file as complete if we finished monitoring it
                        if (!string.IsNullOrEmpty(lastMonitoredFile) && lastKnownSize > 100000000)
                        {
                            // The previous file is recorded as complete only if its last seen size
                            // exceeded 100,000,000 bytes. A smaller one stays eligible and can be
                            // picked again later.
                            completedFiles.Add(lastMonitoredFile);
                            Console.WriteLine($"[DEBUG] Marked as complete: {Path.GetFileName(lastMonitoredFile)} ({lastKnownSize / 1048576}MB)");
                        }

                        // A fresh FileMonitor per file, with all growth tracking reset.
                        // currentExpectedSize is never changed inside the loop, so every file uses
                        // expectedSizeBytes.
                        fileMonitor = new FileMonitor(fileToMonitor.FullName, currentExpectedSize);
                        lastMonitoredFile = fileToMonitor.FullName;
                        noGrowthCount = 0;
                        hasSeenGrowth = false;
                        lastKnownSize = 0;
                        fileStartTime = DateTime.Now;
                        lastGrowthTime = DateTime.Now;
                        Console.WriteLine("[DEBUG] Started monitoring new file: " + fileToMonitor.Name);
                    }

                    if (fileMonitor?.Exists == true)
                    {
                        var (fileBytes, hasGrown, _, _,
                             speedMBps, estimatedTimeRemaining, estimatedTotalBytes) = fileMonitor.CheckProgress();
                        // lastKnownSize keeps the latest sample so the 100,000,000-byte check
                        // above can use it after the loop switches files.
                        currentSize = fileBytes;
                        lastKnownSize = currentSize;

                        // Growth counts only once the file passes 1 MiB, so a few header bytes do
                        // not set hasSeenGrowth.
                        if (hasGrown && currentSize > 1048576)
                        {
                            hasSeenGrowth = true;
                            noGrowthCount = 0;
                            lastGrowthTime = DateTime.Now;
                        }

                        // The displayed speed keeps the last sample above 0.1 MB/s instead of
                        // dropping to zero between samples.
                        if (speedMBps > 0.1)
                        {
                            lastKnownSpeed = speedMBps;
                        }

                        // Calculate overall progress across all episodes
                        long currentTotalBytes = completedBytesBeforeThisEpisode + currentSize;
                        // Example: 3,000,000,000 completed bytes plus a 600,000,000-byte current
                        // file over 7,200,000,000 gives 3,600,000,000 * 100 / 7,200,000,000 = 50.
                        // The multiplication is done in long before the int cast.
                        int overallProgress = (int)(currentTotalBytes * 100 / totalBytesForMonitoring);
                        overallProgress = Math.Min(overallProgress, 99); // Cap at 99% until complete

                        long sizeMB = currentSize / 1048576;
                        long expectedMB = estimatedTotalBytes / 1048576;
                        string speedStr = lastKnownSpeed > 0.1 ? $" ({lastKnownSpeed:F1} MB/s)" : "";
                        string statusUpdate = $"Ripping ({titles.episodeIndex}/{titles.episodeCount}): {episodeDisplay} {sizeMB}MB/{expectedMB}MB{speedStr} - " +
                                              $"Overall: {currentTotalBytes / 1048576}MB/{totalMBForMonitoring}MB {overallProgress}%";

                        // statusUpdate is built on every poll, but a report goes out at most once
                        // per 250 ms.
                        if ((DateTime.Now - lastReportTime).TotalMilliseconds > 250)
                        {
                            titles.rip.progress?.Report(new RipProgress
                            {
                                StatusMessage = statusUpdate,
                                IsRippingProgress = true,
                                RippingPercent = overallProgress,
                                CurrentFileSize = currentSize,
                                EstimatedFileSize = estimatedTotalBytes,
                                SpeedMBps = speedMBps,
                                EstimatedTimeRemaining = estimatedTimeRemaining,
                                CurrentFileName = Path.GetFileName(lastMonitoredFile)
                            });
                            lastReportTime = DateTime.Now;
                            await Task.Yield(); // Allow UI to update
                        }

                        // Check if file has stopped growing - likely complete
                        if (!hasGrown)
                        {
                            // Each poll is about 500 ms, so 300 non-growth polls is roughly 150 s.
                            noGrowthCount++;

                            bool definitelyComplete = false;
                            var totalElapsed = DateTime.Now - fileStartTime;
                            var timeSinceGrowth = DateTime.Now - lastGrowthTime;

                            // All four size branches require hasSeenGrowth and more than 300
                            // polls, and differ only in log text. Any file that grew and then held
                            // still for about 150 s is treated as complete.
                            if (currentSize > 2000000000 && hasSeenGrowth && noGrowthCount > 300)
                            {
                                Console.WriteLine($"[DEBUG] Very large file ({sizeMB}MB) stable for 150s after growth - likely complete");
                                definitelyComplete = true;
                            }
                            else if (currentSize > 1000000000 && hasSeenGrowth && noGrowthCount > 300)
                            {
                                Console.WriteLine($"[DEBUG] Large file ({sizeMB}MB) stable for 150s after growth - likely complete");
                                definitelyComplete = true;
                            }
                            else if (currentSize > 500000000 && hasSeenGrowth && noGrowthCount > 300)
                            {
                                Console.WriteLine($"[DEBUG] Medium file ({sizeMB}MB) stable for 150s after growth - likely complete");
                                definitelyComplete = true;
                            }
                            else if (hasSeenGrowth && noGrowthCount > 300)
                            {
                                Console.WriteLine($"[DEBUG] File ({sizeMB}MB) stable for 150s after growth - likely complete");
                                definitelyComplete = true;
                            }
                            // Never grew - give it 5 minutes for initial growth to start
                            else if (!hasSeenGrowth && totalElapsed.TotalMinutes < 5)
                            {
                                if (noGrowthCount % 60 == 0) // Log every 30 seconds
                                {
                                    Console.WriteLine($"[DEBUG] File {Path.GetFileName(lastMonitoredFile)} waiting for initial growth ({totalElapsed.TotalMinutes:F1} min elapsed)");
                                }
                            }
                            else if (hasSeenGrowth && timeSinceGrowth.TotalMinutes < 5)
                            {
                                if (noGrowthCount % 60 == 0) // Log every 30 seconds
                                {
                                    Console.WriteLine($"[DEBUG] File {Path.GetFileName(lastMonitoredFile)} stalled at {sizeMB}MB (last growth {timeSinceGrowth.TotalMinutes:F1} min ago)");
                                }
                            }
                            else if (timeSinceGrowth.TotalMinutes >= 5)
                            {
                                Console.WriteLine($"[DEBUG] File hasn't grown for 5 minutes at {sizeMB}MB - assuming complete");
                                definitelyComplete = true;
                            }
                            else if (totalElapsed.TotalMinutes > 15)
                            {
                                Console.WriteLine($"[DEBUG] File monitoring timeout after {totalElapsed.TotalMinutes:F1} minutes");
                                definitelyComplete = true;
                            }

                            // continue jumps back to the loop head, skipping the 500 ms delay, so
                            // the next file is searched for immediately.
                            if (definitelyComplete)
                            {
                                // Mark this file as completed so we don't reprocess it
                                completedFiles.Add(lastMonitoredFile);

                                Console.WriteLine("[DEBUG] File complete, looking for next episode to monitor");
                                lastMonitoredFile = "";
                                fileMonitor = null;
                                noGrowthCount = 0;
                                hasSeenGrowth = false;
                                continue;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors such as a missing temp folder from Directory.GetFiles are logged, and
                    // polling resumes after the usual delay.
                    Console.WriteLine("[DEBUG] Monitor exception: " + ex.Message);
                }

                await Task.Delay(500); // Check twice per second
            }
            Console.WriteLine($"[DEBUG] Monitoring task ended - Monitored {completedFiles.Count} files total");
        }

        /// <summary>
        /// Runs MakeMKV with the prebuilt command line and the rip's cancellation token, returning
        /// RunProcessAsync's string result.
        /// </summary>
        internal async Task<string> RunMakeMkvAsync()
        {
            return await RunProcessAsync(titles.rip.settings.MakeMKVPath, makemkvCommand, titles.rip.cancellationToken);
        }

        /// <summary>
        /// Does nothing when transcoding is off or the episode file does not exist. Otherwise each
        /// value is wrapped in double quotes and all arguments are joined with spaces into one
        /// command line.
        /// </summary>
        internal void QueueForTranscode()
        {
            var rip = titles.rip;
            if (!rip.transcode || !File.Exists(episodeFilePath))
            {
                return;
            }

            var args = new List<string>
            {
                "--mode", "tv",
                "--preset", $"\"{rip.handBrakePreset}\"",
                "--file", $"\"{episodeFilePath}\"",
                "--tv-output", $"\"{rip.settings.TVFolder}\"",
                "--handbrake", $"\"{rip.settings.HandBrakePath}\"",
                "--log-file", $"\"{rip.logger?.LogFilePath}\""
            };

            // A queue path is passed only when MaxConcurrentTranscodes is positive. A non-empty
            // TempFolder wins over TranscodeQueueManager's default path.
            if (rip.settings.MaxConcurrentTranscodes > 0)
            {
                var queuePath = !string.IsNullOrEmpty(rip.settings.TempFolder)
                    ? rip.settings.TempFolder
                    : TranscodeQueueManager.GetQueuePath();
                args.AddRange(new[] { "--queue-path", $"\"{queuePath}\"" });
            }

            // Sends either the skip flag or the FileBot path plus any non-empty patterns. Both TV
            // and movie patterns are forwarded even in tv mode.
            if (rip.settings.SkipFileBot)
            {
                args.Add("--skip-filebot");
            }
            else
            {
                args.AddRange(new[]
                {
                    "--filebot", $"\"{rip.settings.FileBotPath}\""
                });

                if (!string.IsNullOrEmpty(rip.settings.FileBotTVPattern))
                {
                    args.AddRange(new[]
                    {
                        "--tv-pattern", $"\"{rip.settings.FileBotTVPattern}\""
                    });
                }

                if (!string.IsNullOrEmpty(rip.settings.FileBotMoviePattern))
                {
                    args.AddRange(new[]
                    {
                        "--movie-pattern", $"\"{rip.settings.FileBotMoviePattern}\""
                    });
                }
            }

            // In queued mode, after the worker starts, the shared transcoder is also started if
            // needed.
            StartTranscodingWorker(string.Join(" ", args), rip.settings, rip.progress);
            if (rip.settings.MaxConcurrentTranscodes > 0)
            {
                TranscodeQueueManager.StartTranscoderIfNeeded();
            }
            Console.WriteLine($"[DEBUG] Queued episode {episodeNumberForLog} for transcoding");
        }
    }

    /// <summary>
    /// Links one episode to its mkvmerge job and the title data used for track selection.
    /// </summary>
    private sealed class EpisodeRemuxState
    {
        public TitleInfo? titleForMerge;
        public MkvMergeJobInfo mkvJob = null!;
        public EpisodeRipState episode = null!;

        /// <summary>
        /// Remuxes the episode, then always completes the job and queues the transcode in finally.
        /// A thrown remux is logged and completes the job with success false, but the episode is
        /// still queued.
        /// </summary>
        internal async Task RemuxAndQueueAsync()
        {
            bool success = false;
            try
            {
                try
                {
                    success = await ApplyTrackSelectionWithMkvMerge(episode.episodeFilePath, titleForMerge, episode.titles.rip.logger, null, mkvJob);
                }
                catch (Exception ex)
                {
                    episode.titles.rip.logger?.LogError($"[TrackSelection] Background remux failed for episode {episode.episodeNumberForLog}: {ex.Message}");
                }
            }
            finally
            {
                MkvMergeJobTracker.Complete(mkvJob, success);
                episode.QueueForTranscode();
            }
        }
    }

    /// <summary>
    /// completedExtrasBytes holds the bytes of finished extras and is added into the overall
    /// progress by MonitorExtraAsync.
    /// </summary>
    private sealed class ExtrasContext
    {
        public string extrasPath = "";
        public long completedExtrasBytes;
        public TitleContext titles = null!;
    }

    private sealed class ExtraRipState
    {
        public long extraExpectedSize;
        public bool extraMonitoringActive;
        public ExtrasContext extras = null!;

        /// <summary>
        /// Simpler variant of the episode monitor. It waits 2 s first, ignores zero-length files,
        /// and keeps no completed-file set. It exits for good via break after about 150 s without
        /// growth, instead of moving on to another file.
        /// </summary>
        internal async Task MonitorExtraAsync()
        {
            await Task.Delay(2000);

            FileMonitor? fileMonitor = null;
            string lastMonitoredFile = "";
            DateTime lastReportTime = DateTime.Now;
            int noGrowthCount = 0;
            double lastKnownSpeed = 0;
            var titles = extras.titles;

            while (extraMonitoringActive && !titles.rip.cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var mkvFiles = Directory.GetFiles(extras.extrasPath, "*.mkv", SearchOption.AllDirectories)
                        .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase))
                        .Select(f => new FileInfo(f))
                        .Where(f => f.Length > 0)
                        .ToList();

                    // Get newest file in extras folder
                    var fileToMonitor = mkvFiles.Where(f => (DateTime.Now - f.LastWriteTime).TotalSeconds < 30)
                        .OrderByDescending(f => f.LastWriteTime)
                        .FirstOrDefault();

                    if (fileToMonitor == null)
                    {
                        fileToMonitor = mkvFiles.OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                    }

                    // Switching to a different file resets the growth counter for it.
                    if (fileToMonitor != null && fileToMonitor.FullName != lastMonitoredFile)
                    {
                        fileMonitor = new FileMonitor(fileToMonitor.FullName, extraExpectedSize);
                        lastMonitoredFile = fileToMonitor.FullName;
                        noGrowthCount = 0;
                        Console.WriteLine("[DEBUG] Monitoring new TV extra file: " + fileToMonitor.FullName);
                    }

                    if (fileMonitor?.Exists == true)
                    {
                        var (fileBytes, hasGrown, _, _,
                             speedMBps, _, _) = fileMonitor.CheckProgress();

                        // An empty sample skips the report and the completion check and goes
                        // straight back to the loop head.
                        if (fileBytes == 0) continue;

                        if (speedMBps > 0.1)
                        {
                            lastKnownSpeed = speedMBps;
                        }

                        long sizeMB = fileBytes / 1048576;
                        long totalMB = extraExpectedSize / 1048576;
                        string speedStr = lastKnownSpeed > 0.1 ? $" ({lastKnownSpeed:F1} MB/s)" : "";
                        // Example: 1,000,000,000 finished extra bytes plus 6,000,000,000 episode
                        // bytes plus a 500,000,000-byte current file over 10,000,000,000 total
                        // gives 75%.
                        long currentOverallProgress = extras.completedExtrasBytes + titles.episodeBytesToRip + fileBytes;
                        int newOverallProgress = (int)(currentOverallProgress * 100 / titles.totalBytesToRip);
                        newOverallProgress = Math.Min(newOverallProgress, 99); // Keep under 100% until transcoding

                        if ((DateTime.Now - lastReportTime).TotalMilliseconds > 250)
                        {
                            Console.WriteLine($"[DEBUG] Reporting extra progress: {newOverallProgress}% - File: {Path.GetFileName(lastMonitoredFile)}");
                            titles.rip.progress?.Report(new RipProgress
                            {
                                StatusMessage = $"Ripping extra {titles.extraIndex}/{titles.userSelectedExtras!.Count}: " +
                                                $"{sizeMB}MB/{totalMB}MB{speedStr} - " +
                                                $"Overall: {currentOverallProgress / 1048576}MB/{titles.totalBytesToRip / 1048576}MB {newOverallProgress}%",
                                IsRippingProgress = true,
                                RippingPercent = newOverallProgress
                            });
                            lastReportTime = DateTime.Now;
                            await Task.Yield();
                        }

                        // Completion detection
                        if (hasGrown)
                        {
                            noGrowthCount = 0;
                        }
                        else
                        {
                            noGrowthCount++;
                            // More than 300 polls without growth, about 150 s, ends the whole
                            // monitor rather than just this file.
                            if (noGrowthCount > 300)
                            {
                                Console.WriteLine("[DEBUG] TV extra file stopped growing");
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[DEBUG] TV extra monitor exception: " + ex.Message);
                }

                await Task.Delay(500);
            }

            Console.WriteLine("[DEBUG] TV extra monitoring task ended");
        }
    }

    /// <summary>
    /// Holds a DVD duration for matching candidate titles against it.
    /// </summary>
    private sealed class DvdDurationMatch
    {
        public double dvdMinutes;

        /// <summary>
        /// Inclusive five-minute window: a 44.0-minute DVD duration matches titles from 39.0
        /// through 49.0 minutes.
        /// </summary>
        internal bool IsWithinFiveMinutes(KeyValuePair<int, double> t)
        {
            return Math.Abs(t.Value - dvdMinutes) <= 5;
        }
    }

    /// <summary>
    /// Settings and progress state for one movie rip, the movie counterpart to RipContext plus
    /// TitleContext.
    /// </summary>
    private sealed class MovieRipContext
    {
        public IProgress<RipProgress>? progress;
        public string movieTitle = "";
        public string movieYear = "";
        public CancellationToken cancellationToken;
        public AppSettings settings = null!;
        public bool transcode;
        public string handBrakePreset = "";
        public TaskLogger? logger;
        public Dictionary<int, long> titleSizes = null!;
        public string movieTempPath = "";
        public long expectedSizeBytes;
        public long totalBytesToRip;
        public string tempFile = "";
        public long movieBytes;
        public List<int>? userSelectedExtras;

        /// <summary>
        /// Uses TryGetValue, so a missing title costs one lookup and falls back to 1,000,000,000
        /// bytes.
        /// </summary>
        internal long GetTitleSizeOrDefault(int titleId)
        {
            return titleSizes.TryGetValue(titleId, out long size) ? size : 1000000000L;
        }

        /// <summary>
        /// Builds the same quoted, space-joined arguments as the episode path but in movie mode
        /// with the movie output folder. It checks only the transcode flag, not whether tempFile
        /// exists, and reports status before queuing and again after starting the transcoder in
        /// queued mode.
        /// </summary>
        internal void QueueMovieForTranscode()
        {
            if (!transcode)
            {
                return;
            }

            progress?.Report(new RipProgress { StatusMessage = "Queuing movie for transcoding..." });

            var args = new List<string>
            {
                "--mode", "movie",
                "--preset", $"\"{handBrakePreset}\"",
                "--file", $"\"{tempFile}\"",
                "--movie-output", $"\"{settings.MovieFolder}\"",
                "--handbrake", $"\"{settings.HandBrakePath}\"",
                "--log-file", $"\"{logger?.LogFilePath}\""
            };

            if (settings.MaxConcurrentTranscodes > 0)
            {
                var queuePath = !string.IsNullOrEmpty(settings.TempFolder)
                    ? settings.TempFolder
                    : TranscodeQueueManager.GetQueuePath();
                args.AddRange(new[] { "--queue-path", $"\"{queuePath}\"" });
            }

            if (settings.SkipFileBot)
            {
                args.Add("--skip-filebot");
            }
            else
            {
                args.AddRange(new[] { "--filebot", $"\"{settings.FileBotPath}\"" });

                if (!string.IsNullOrEmpty(settings.FileBotTVPattern))
                {
                    args.AddRange(new[] { "--tv-pattern", $"\"{settings.FileBotTVPattern}\"" });
                }

                if (!string.IsNullOrEmpty(settings.FileBotMoviePattern))
                {
                    args.AddRange(new[] { "--movie-pattern", $"\"{settings.FileBotMoviePattern}\"" });
                }
            }

            StartTranscodingWorker(string.Join(" ", args), settings, progress);
            if (settings.MaxConcurrentTranscodes > 0)
            {
                TranscodeQueueManager.StartTranscoderIfNeeded();
                progress?.Report(new RipProgress { StatusMessage = "Movie queued, transcoder started" });
            }
        }
    }

    private sealed partial class MovieRipState
    {
        /// <summary>
        /// Flag for stopping a movie monitoring loop; movie holds the shared movie settings.
        /// </summary>
        public bool monitoringActive;
        public string movieMakemkvCommand = "";
        public MovieRipContext movie = null!;
    }
}
