/*
 * Rips one TV disc into per-episode MKV files. A single MakeMKV robot-mode scan is parsed into
 * per-title dictionaries (duration, size, chapters, playlist, streams). A chain of priorities then
 * picks the episode titles: TheDiscDB playlists, DVDCompare runtimes, chapter-count groups,
 * duration outliers, and finally TheTVDB durations. A selection dialog confirms the order, the
 * two-part flags and any extras, and each confirmed title is ripped in turn with a background size
 * monitor, then validated, renamed and either remuxed in the background or queued for transcoding.
 * Extras go to an Extras subfolder; without transcoding, FileBot or a manual fallback moves
 * everything into the TV folder. TitleContext, RipContext, MkvMergeJobTracker and the drive-active
 * flag carry shared state, and the finally block always calls SetDriveActive(drive, false).
 */
using System;
using System.Text.RegularExpressions;
using System.Diagnostics;
using MsBox.Avalonia;
using MsBox.Avalonia.Models;
using MsBox.Avalonia.Enums;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;

namespace AutoRipper;

public static partial class RippingEngine
{
    /// <summary>
    /// Runs the whole disc workflow in one awaited call: scan, title matching, dialog, episode
    /// rips, extras, organisation, eject and notification. Background remuxes and queued transcodes
    /// may still be running when it returns. Any exception escaping the main try is logged and
    /// rethrown. Failures from TheDiscDB, DVDCompare, TheTVDB, file validation and Telegram are
    /// caught and reported, so the rip carries on. epStart and epEnd form an inclusive range that
    /// sets the expected episode count, and progress may be null throughout.
    /// </summary>
    public static async Task RipTVShowAsync(
        string showTitle,
        int season,
        int epStart,
        int epEnd,
        string drive,
        string discLabel,
        AppSettings settings,
        IProgress<RipProgress>? progress,
        CancellationToken cancellationToken,
        bool transcode = false,
        string handBrakePreset = "HQ 1080p30 Surround",
        Window? owner = null,
        string? dvdCompareUrl = null,
        string? theDiscDbData = null)
    {
        // Use per-disc-drive temp folder directly to allow parallel rips
        string seasonPadded = season.ToString("D2");
        // The log name joins title, zero-padded season and disc label with no separators, so
        // "Show", 3 and "2" give "ShowS03D2". The label is used as passed in, before the
        // empty-label default applied further down.
        string logBaseName = $"{showTitle}S{seasonPadded}D{discLabel}";
        // The configured temp folder is both the log folder and the root of the per-disc rip
        // folder built later. An empty setting falls back to AutoRipperTemp under the system temp
        // path.
        string logTempPath = settings.TempFolder;
        if (string.IsNullOrEmpty(logTempPath))
        {
            logTempPath = Path.Combine(Path.GetTempPath(), "AutoRipperTemp");
        }
        // Declared outside the try so the catch and finally can reach it. It stays null if
        // TaskLogger construction throws, which is why both of them test for null.
        TaskLogger? logger = null;
        // Times the whole task, including dialogs, retries and file moves. Its elapsed value is
        // written once by LogTaskEnd, from either the catch or the finally.
        var totalStopwatch = Stopwatch.StartNew();
        // Only the catch sets this, so the finally writes a success end record only when no
        // exception escaped the try.
        bool taskFailed = false;
        
        try
        {
            // The logger is created before anything touches the drive, so license errors,
            // unreadable discs and matching failures all end up in this task's log file.
            logger = new TaskLogger(logTempPath, logBaseName, "TV Show");
            // The transcode queue location is pointed at the temp folder only when one is
            // configured. With an empty setting no override is made here.
            if (!string.IsNullOrEmpty(settings.TempFolder))
            {
                TranscodeQueueManager.SetQueuePathOverride(settings.TempFolder);
            }
            logger.LogSeparator("TASK START");
            logger.LogSettings(new Dictionary<string, string>
            {
                ["Show"] = showTitle,
                ["Season"] = season.ToString(),
                ["Episodes"] = $"{epStart}-{epEnd}",
                ["Disc"] = discLabel,
                ["Drive"] = drive,
                ["Transcode"] = transcode.ToString(),
                ["Preset"] = handBrakePreset,
                ["TempFolder"] = logTempPath,
                ["TVFolder"] = settings.TVFolder
            });
            logger.LogSeparator("");
            
            // Mark this drive as actively ripping (safe for multiple drives)
            SetDriveActive(drive, true);
            logger.LogInfo($"Drive marked as active");
            
            GetMakeMKVDataPath(drive);

            // Calculate expected episode count (for validation, not ripping)
            int episodeCount = epEnd - epStart + 1;
            // The season stays unpadded for folder names such as "Season 3", while seasonPadded
            // feeds the S03 part of file names and cache keys.
            string seasonNumber = season.ToString();
            // An empty or whitespace label becomes "1", so the Disc folder, the extra names and
            // the pending-extras id never hold an empty disc part.
            if (string.IsNullOrWhiteSpace(discLabel))
            {
                discLabel = "1";
            }

            // Create temp folder once for all episodes
            // Structure: temp-parallelrips/ShowTitle/Season 1/Disc 1/
            string tempPath = Path.Combine(logTempPath, showTitle, $"Season {seasonNumber}", $"Disc {discLabel}");
            // Creating this path also creates every missing parent. Episodes land directly in it
            // and extras in an Extras subfolder, so rips of different shows, seasons or disc
            // labels on other drives use separate folders.
            Directory.CreateDirectory(tempPath);

            string mkvDrive = drive;

            // Setup estimation
            var scanStopwatch = Stopwatch.StartNew();
            // Step estimate for the scan-phase progress: one step per episode, doubled when
            // transcoding, plus five fixed steps. For example, 4 episodes with transcoding give 4
            // × 2 + 5 = 13.
            int estimatedSteps = episodeCount * (transcode ? 2 : 1) + 5;
            int currentStep = 0;
            
            progress?.Report(new RipProgress 
            { 
                PercentComplete = 0, 
                Elapsed = TimeSpan.Zero, 
                StatusMessage = "Scanning disc..."
            });

            // Get disc info
            logger.LogInfo($"Starting disc scan on drive {mkvDrive}");
            // Robot mode makes MakeMKV print prefixed machine-readable lines (DRV, CINFO, TINFO,
            // SINFO and messages). Every parser below works on this one captured string, so the
            // disc is scanned only once before ripping.
            string drivesOut = await RunProcessAsync(settings.MakeMKVPath, $"--robot info {mkvDrive}", cancellationToken);
            logger.LogInfo("Disc scan complete");
            
            // Log disc info summary
            logger.LogSeparator("DISC SCAN RESULTS");
            
            // Collect title names/comments (attribute 2) for all titles
            var allCommentsInOutput = new Dictionary<int, string>();
            // Splitting on single CR or LF characters with empties removed means CRLF endings
            // leave no blank entries between lines.
            var commentLines = drivesOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in commentLines)
            {
                // This pattern allows an empty quoted name, unlike the general attribute parser
                // further down. A later line for the same title overwrites an earlier one.
                var commentMatch = Regex.Match(line, @"^TINFO:(\d+),2,0,\""([^\""]*)\""");
                if (commentMatch.Success)
                {
                    int titleNum = int.Parse(commentMatch.Groups[1].Value);
                    allCommentsInOutput[titleNum] = commentMatch.Groups[2].Value;
                }
            }
            
            // Parse playlist files (attribute 16 - output file name like 00799.mpls, 00800.mpls)
            var titlePlaylistMap = new Dictionary<int, string>();
            // Playlist names from attribute 16 are later compared with TheDiscDB .mpls filenames
            // and shown in the dialog. Titles without the attribute get an empty Playlist there.
            foreach (var line in drivesOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // TINFO:x,16,0,"00799.mpls"
                var playlistMatch = Regex.Match(line, "^TINFO:(\\d+),16,0,\"([^\"]+)\"");
                if (playlistMatch.Success)
                {
                    int titleNum = int.Parse(playlistMatch.Groups[1].Value);
                    titlePlaylistMap[titleNum] = playlistMatch.Groups[2].Value;
                }
            }
            
            // The log lists at most the ten lowest title numbers, followed by a count of the rest.
            if (allCommentsInOutput.Count > 0)
            {
                logger.LogInfo($"Found {allCommentsInOutput.Count} titles with comments:");
                foreach (var kvp in allCommentsInOutput.OrderBy(k => k.Key).Take(10))
                {
                    logger.LogInfo($"  Title {kvp.Key}: {kvp.Value}");
                }
                if (allCommentsInOutput.Count > 10)
                {
                    logger.LogInfo($"  ... and {allCommentsInOutput.Count - 10} more titles");
                }
            }
            
            // License problems are recognised only through these fixed English substrings in
            // MakeMKV's output. They end the task before any title is parsed.
            if (drivesOut.Contains("evaluation period has expired") || 
                drivesOut.Contains("enter a registration key") ||
                drivesOut.Contains("This application version is too old") ||
                drivesOut.Contains("Use MakeMKV BETA key"))
            {
                logger.LogError("MakeMKV license has expired");
                throw new Exception("MakeMKV license has expired! Please open MakeMKV and update your beta key from www.makemkv.com/forum/");
            }

            // Check if MakeMKV found any titles (may indicate disc read error)
            if (!drivesOut.Contains("DRV:") && !drivesOut.Contains("TINFO:"))
            {
                // The scan counts as unreadable only when neither a DRV nor a TINFO line appears
                // anywhere. A single DRV line is enough to pass this check.
                logger.LogError("MakeMKV couldn't read the disc - no DRV or TINFO data");
                throw new Exception(
                    "MakeMKV couldn't read the disc. Possible issues:\n" +
                    "- MakeMKV beta key expired\n" +
                    "- Disc is encrypted and needs updated keys\n" +
                    "- Drive not ready");
            }

            // Parse drive info for temp path drive
            ParseDriveInfo(drivesOut, drive, progress);
            
            // Detect disc type (DVD vs Blu-ray)
            bool isBluRay = false;
            // The first qualifying line decides the disc type and stops the loop. The type only
            // changes log text, the status message and the dialog argument, because the duration
            // range below is the same for both.
            var infoLines = drivesOut.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in infoLines)
            {
                // CINFO for disc type
                if (line.Contains("CINFO:"))
                {
                    // Any CINFO line containing one of these markers means Blu-ray. "BD-R" on its
                    // own already matches text that contains "BD-ROM" or "BD-RE".
                    if (line.Contains("BD-ROM") || line.Contains("BD-R") || line.Contains("BD-RE") || line.Contains("Blu-ray disc"))
                    {
                        isBluRay = true;
                        break;
                    }
                }
                
                // TINFO attribute 10 for title size - Blu-ray titles are typically much larger
                if (line.Contains("TINFO:") && line.Contains(",10,0,"))
                {
                    // This size test accepts only a value made purely of digits, so a size written
                    // with a unit, such as "4.2 GB", never triggers it. A plain byte count above
                    // 15,000,000,000 does.
                    var sizeMatch = Regex.Match(line, @"TINFO:\d+,10,0,""(\d+)""");
                    if (sizeMatch.Success && long.Parse(sizeMatch.Groups[1].Value) > 15000000000)
                    {
                        // Title > 15GB is definitely Blu-ray quality
                        isBluRay = true;
                        break;
                    }
                }
            }
            
            // Duration radar: 5-120 minutes for both disc types
            int minMinutes = 5;
            // Titles are episode candidates only when their duration lies between 5 and 120
            // minutes. That filtered set drives chapter grouping, segment data and the size table
            // used for rip progress.
            int maxMinutes = 120;
            
            logger.LogInfo($"Detected {(isBluRay ? "Blu-ray" : "DVD")} disc content (min={minMinutes}, max={maxMinutes} minutes)");
            progress?.Report(new RipProgress 
            { 
                StatusMessage = $"Detected {(isBluRay ? "Blu-ray" : "DVD")} disc content"
            });
            
            // First, capture ALL titles with their durations for comparison
            var allTitles = new Dictionary<int, double>();
            // allTitles keeps every title with an H:MM:SS duration, converted to minutes. This
            // lets the dialog and the runtime matchers see extras and long Play All titles that
            // the range filter drops.
            foreach (var line in drivesOut.Split(new[]{ "\r\n","\n","\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var durationMatch = Regex.Match(line, "^TINFO:(\\d+),9,0,\\\"(\\d+):(\\d+):(\\d+)\\\"");
                if (durationMatch.Success)
                {
                    int titleNum = int.Parse(durationMatch.Groups[1].Value);
                    int hours = int.Parse(durationMatch.Groups[2].Value);
                    int mins = int.Parse(durationMatch.Groups[3].Value);
                    int secs = int.Parse(durationMatch.Groups[4].Value);
                    // Seconds become fractional minutes: "1:02:30" gives 60 + 2 + 30/60 = 62.5.
                    double totalMinutes = hours * 60 + mins + secs / 60.0;
                    allTitles[titleNum] = totalMinutes;
                }
            }
            
            // Parse file sizes for ALL titles first (before filtering by duration)
            var allTitleSizes = new Dictionary<int, long>();
            // These byte sizes cover every title and feed the dialog rows, the scan log and the
            // DVDCompare/TVDB hybrid matcher.
            foreach (var line in drivesOut.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The number may carry a decimal point and an optional GB, MB or KB suffix after
                // optional spaces. With no suffix the unit group is empty and the value is taken
                // as bytes.
                var sizeMatch = Regex.Match(line, "^TINFO:(\\d+),10,0,\\\"([\\d.]+)\\s*(GB|MB|KB)?\\\"");
                if (sizeMatch.Success)
                {
                    int titleNum = int.Parse(sizeMatch.Groups[1].Value);
                    double value = double.Parse(sizeMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    string unit = sizeMatch.Groups[3].Value.ToUpper();
                    
                    // Binary multiples are used: "1.5 GB" gives 1.5 × 1024³ = 1,610,612,736 bytes
                    // and "700 MB" gives 734,003,200. The cast to long drops any fraction of a
                    // byte.
                    long bytes = unit switch
                    {
                        "GB" => (long)(value * 1024 * 1024 * 1024),
                        "MB" => (long)(value * 1024 * 1024),
                        "KB" => (long)(value * 1024),
                        _ => (long)value
                    };
                    
                    allTitleSizes[titleNum] = bytes;
                }
            }
            
            // Titles within the duration radar
            var filtered = new Dictionary<int, double>();
            // Same duration parse as for allTitles, repeated so that only titles inside the range
            // enter filtered.
            foreach (var line in drivesOut.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var durationMatch = Regex.Match(line, "^TINFO:(\\d+),9,0,\\\"(\\d+):(\\d+):(\\d+)\\\"");
                if (durationMatch.Success)
                {
                    int titleNum = int.Parse(durationMatch.Groups[1].Value);
                    int hours = int.Parse(durationMatch.Groups[2].Value);
                    int mins = int.Parse(durationMatch.Groups[3].Value);
                    int secs = int.Parse(durationMatch.Groups[4].Value);
                    double totalMinutes = hours * 60 + mins + secs / 60.0;
                    
                    // Both bounds are inclusive, so exactly 5.0 and 120.0 minutes pass, while 4
                    // min 59 s (4.98) does not.
                    if (totalMinutes >= minMinutes && totalMinutes <= maxMinutes)
                    {
                        filtered[titleNum] = totalMinutes;
                    }
                }
            }

            // This first step marks the end of scan parsing. Later steps come one per ripped
            // episode and one after all episodes, all timed from scanStopwatch.
            currentStep++;
            ReportProgress(progress, currentStep, estimatedSteps, scanStopwatch, "Scan complete.");

            logger.LogInfo($"Found {filtered.Count} valid titles (need {episodeCount} episodes)");
            
            // Show ALL titles on disc before filtering - helps debug extra features vs episodes
            logger.LogSeparator("ALL TITLES ON DISC");
            logger.LogInfo($"Total titles found: {allTitles.Count}");
            foreach (var t in allTitles.OrderBy(t => t.Key))
            {
                // In this log, size shows 0 MB when no size line was parsed for the title. [VALID]
                // marks membership in the duration-filtered set.
                long fileSizeMB = allTitleSizes.TryGetValue(t.Key, out var sizeVal) ? sizeVal / (1024 * 1024) : 0;
                string validMarker = filtered.ContainsKey(t.Key) ? "[VALID]" : "";
                logger.LogInfo($"  Title {t.Key}: {t.Value:F1} min, {fileSizeMB}MB {validMarker}");
            }
            logger.LogSeparator("");
            
            // Finding too few in-range titles only warns. Matching still runs, and the dialog lets
            // the user pick titles by hand.
            if (filtered.Count < episodeCount)
            {
                logger.LogWarning($"Auto-detection found {filtered.Count} titles, expected {episodeCount} - will require manual selection");
                progress?.Report(new RipProgress 
                { 
                    StatusMessage = $"Found {filtered.Count} valid titles, need {episodeCount} episodes - manual selection required"
                });
            }
            else
            {
                progress?.Report(new RipProgress 
                { 
                    StatusMessage = $"Found {filtered.Count} titles, need {episodeCount} episodes"
                });
            }

            // Parse file sizes of valid titles (needed for ripping progress)
            var titleSizes = new Dictionary<int, long>();
            Console.WriteLine($"[DEBUG] Found {filtered.Count} valid titles:");
            foreach (var vt in filtered.Take(5))
            {
                Console.WriteLine($"[DEBUG] Title {vt.Key}: {vt.Value:F1} minutes");
            }
            // titleSizes repeats the size parse but keeps only in-range titles. The rip loop reads
            // its sizes from here, so a title chosen outside the range uses the fixed fallback
            // size instead of its scanned size.
            foreach (var line in drivesOut.Split(new[]{ "\r\n","\n","\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Match any number format with optional .### decimal and unit (GB/MB/KB) or plain bytes
                var sizeMatch = Regex.Match(line, "^TINFO:(\\d+),10,0,\"([\\d.]+)\\s*(GB|MB|KB)?\"");
                if (sizeMatch.Success && filtered.ContainsKey(int.Parse(sizeMatch.Groups[1].Value)))
                {
                    int titleNum = int.Parse(sizeMatch.Groups[1].Value);
                    double value = double.Parse(sizeMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    string unit = sizeMatch.Groups[3].Value.ToUpper();
                    
                    // Convert all sizes to bytes for consistent comparison
                    long bytes = unit switch
                    {
                        "GB" => (long)(value * 1024 * 1024 * 1024),  // GB to bytes
                        "MB" => (long)(value * 1024 * 1024),         // MB to bytes
                        "KB" => (long)(value * 1024),                // KB to bytes
                        _ => (long)value                              // Assume bytes if no unit
                    };
                    
                    titleSizes[titleNum] = bytes;
                }
            }
            Console.WriteLine($"[DEBUG] Parsed title sizes:");
            foreach (var kvp in titleSizes.Take(5))
            {
                long mb = kvp.Value / (1024 * 1024);
                Console.WriteLine($"[DEBUG] Title {kvp.Key}: {mb}MB");
            }

            // Parse segment patterns
            var segmentNumbers = new Dictionary<int, string>(); // Some DVDs have segment info like "0,1,2,3" or "1"
            foreach (var line in drivesOut.Split(new[]{ "\r\n","\n","\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var segmentMatch = Regex.Match(line, "^TINFO:(\\d+),26,0,\"([^\"]+)\"");
                if (segmentMatch.Success && filtered.ContainsKey(int.Parse(segmentMatch.Groups[1].Value)))
                {
                    int titleNum = int.Parse(segmentMatch.Groups[1].Value);
                    segmentNumbers[titleNum] = segmentMatch.Groups[2].Value;
                }
            }

            // Count audio and video streams per title (attribute 1 = stream type)
            // and keep the codec (attribute 5) of the first video stream
            var titleTrackCounts = new Dictionary<int, (int AudioCount, int VideoCount, string VideoCodec)>();
            // Stream lines carry title, stream, attribute, a numeric code and a quoted value.
            // Attribute 1 holds the stream type, and attribute 5 is read as the codec.
            foreach (var line in drivesOut.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var streamTypeMatch = Regex.Match(line, @"^SINFO:(\d+),(\d+),(\d+),(\d+),""([^""]+)""");
                if (streamTypeMatch.Success)
                {
                    int titleNum = int.Parse(streamTypeMatch.Groups[1].Value);
                    int streamNum = int.Parse(streamTypeMatch.Groups[2].Value);
                    int attrCode = int.Parse(streamTypeMatch.Groups[3].Value);
                    string value = streamTypeMatch.Groups[5].Value;
                    
                    // Every title with any SINFO line gets a zeroed tuple first, so the rebuilds
                    // below can always read the current counts.
                    if (!titleTrackCounts.ContainsKey(titleNum))
                    {
                        titleTrackCounts[titleNum] = (0, 0, "");
                    }
                    
                    var counts = titleTrackCounts[titleNum];
                    // Only "Video" and "Audio" type values are counted here. Subtitle streams are
                    // counted by a separate pass further down.
                    if (attrCode == 1)
                    {
                        if (value == "Video")
                        {
                            titleTrackCounts[titleNum] = (counts.AudioCount, counts.VideoCount + 1, counts.VideoCodec);
                        }
                        else if (value == "Audio")
                        {
                            titleTrackCounts[titleNum] = (counts.AudioCount + 1, counts.VideoCount, counts.VideoCodec);
                        }
                    }
                    else if (attrCode == 5 && counts.VideoCount > 0 && streamNum == 0)
                    {
                        // The codec is taken only for stream 0, and only after a video stream has
                        // been counted for that title. That makes it depend on the type line
                        // coming before the codec line in the output. A later matching line
                        // replaces an earlier codec.
                        titleTrackCounts[titleNum] = (counts.AudioCount, counts.VideoCount, value);
                    }
                }
            }

            // One shared split serves the resolution, subtitle, frame-rate and attribute parsers
            // that follow.
            var parsedInfoLines = drivesOut.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            // Parse stream info for resolution
            var resolutionInfo = new Dictionary<int, string>();
            // Only attribute 19 of stream 0 is read for resolution, and the last matching line per
            // title wins. Titles without it show "?" in the dialog.
            foreach (var line in parsedInfoLines)
            {
                // SINFO:x,0,19,4,"1080p" (video format with pixel dimensions)
                var resMatch = Regex.Match(line, @"^SINFO:(\d+),0,19,\d+,""([^""]+)""");
                if (resMatch.Success)
                {
                    int titleNum = int.Parse(resMatch.Groups[1].Value);
                    resolutionInfo[titleNum] = resMatch.Groups[2].Value;
                }
            }

            // Detect subtitle streams: Type 1 with value "Subtitles"
            var subtitleStreams = new Dictionary<int, int>(); // Title -> subtitle count
            // Counts, per title, every stream whose type attribute is exactly "Subtitles",
            // whatever its stream number. Titles with none show "0".
            foreach (var line in parsedInfoLines)
            {
                var subMatch = Regex.Match(line, @"^SINFO:(\d+),(\d+),1,\d+,""Subtitles""");
                if (subMatch.Success)
                {
                    int titleNum = int.Parse(subMatch.Groups[1].Value);
                    if (!subtitleStreams.ContainsKey(titleNum))
                        subtitleStreams[titleNum] = 0;
                    subtitleStreams[titleNum]++;
                }
            }

            // Parse frame rate from SINFO:x,0,21 (video frame rate)
            var frameRateInfo = new Dictionary<int, string>();
            // Frame-rate text from attribute 21 of stream 0 is kept verbatim for display, fraction
            // and scan suffix included.
            foreach (var line in parsedInfoLines)
            {
                // SINFO:x,0,21,2,"23.976 (24000/1001) fps non"
                var frameMatch = Regex.Match(line, @"^SINFO:(\d+),0,21,\d+,""([^""]+)""");
                if (frameMatch.Success)
                {
                    int titleNum = int.Parse(frameMatch.Groups[1].Value);
                    frameRateInfo[titleNum] = frameMatch.Groups[2].Value;
                }
            }

            // Parse title information attributes
            var discInfo = new Dictionary<int, Dictionary<string, string>>();
            // Builds a name-keyed attribute bag per title for every TINFO line with a non-empty
            // value. Chapters and SourceFileName are later read from it.
            foreach (var line in parsedInfoLines)
            {
                // TINFO:x,2,0,"name", TINFO:x,8,0,"chapters", TINFO:x,9,0,"duration", TINFO:x,10,0,"size"
                var infoMatch = Regex.Match(line, @"^TINFO:(\d+),(\d+),(\d+),""([^""]+)""");
                if (infoMatch.Success)
                {
                    int titleNum = int.Parse(infoMatch.Groups[1].Value);
                    int attrCode = int.Parse(infoMatch.Groups[2].Value);
                    string value = infoMatch.Groups[4].Value;

                    if (!discInfo.ContainsKey(titleNum))
                        discInfo[titleNum] = new Dictionary<string, string>();

                    // Codes without a name are stored under "Field" plus the number, so no
                    // attribute is lost. Only the Chapters and SourceFileName entries are read in
                    // this method.
                    string infoType = attrCode switch
                    {
                        2 => "Name",
                        8 => "Chapters",
                        9 => "Duration",
                        10 => "Size",
                        11 => "SizeBytes",
                        16 => "FileName",
                        19 => "VideoCodec",
                        20 => "VideoResolution",
                        21 => "VideoAspectRatio",
                        22 => "VideoFrameRate",
                        27 => "SourceFileName",
                        31 => "AudioTracks",         // Audio track count
                        32 => "SubtitleTracks",       // Subtitle track count
                        _ => $"Field{attrCode}"
                    };

                    discInfo[titleNum][infoType] = value;
                }
            }

            // Extract chapter counts from discInfo using TINFO attribute 8
            var chapterMap = new Dictionary<int, int>();
            // Chapter counts are taken only for in-range titles. A missing or non-integer
            // attribute 8 leaves the title out of every chapter group, and its dialog row shows
            // "?".
            foreach (var titleNum in filtered.Keys)
            {
                if (discInfo.ContainsKey(titleNum) && discInfo[titleNum].ContainsKey("Chapters"))
                {
                    if (int.TryParse(discInfo[titleNum]["Chapters"], out int chapterCount))
                    {
                        chapterMap[titleNum] = chapterCount;
                    }
                }
            }

            logger.LogInfo($"Parsed chapter counts for {chapterMap.Count} titles");
            if (chapterMap.Count > 0)
            {
                foreach (var kvp in chapterMap.OrderBy(c => c.Key).Take(10))
                {
                    logger.LogInfo($"  Title {kvp.Key}: {kvp.Value} chapters");
                }
            }

            // ========== CHAPTER-BASED EPISODE DETECTION ==========
            // Expected episodes = double-chapter titles + dominant episode chapter count
            
            // Step 1: Group titles by chapter count
            var chapterGroups = new Dictionary<int, List<int>>();
            // Groups in-range titles by chapter count. For example, titles 1–4 with 6 chapters and
            // title 5 with 12 give {6: [1, 2, 3, 4], 12: [5]}.
            foreach (var kvp in chapterMap)
            {
                int chapterCount = kvp.Value;
                if (!chapterGroups.ContainsKey(chapterCount))
                    chapterGroups[chapterCount] = new List<int>();
                chapterGroups[chapterCount].Add(kvp.Key);
            }
            
            logger.LogInfo($"Found {chapterGroups.Count} distinct chapter count groups:");
            foreach (var group in chapterGroups.OrderByDescending(g => g.Value.Count))
            {
                logger.LogInfo($"  {group.Value.Count} titles with {group.Key} chapters: [{string.Join(",", group.Value.OrderBy(t => t).Take(10))}]");
            }
            
            // Step 2: Identify dominant episode chapter count (most titles)
            var episodeChapterGroup = chapterGroups.Count > 0 ? chapterGroups.OrderByDescending(g => g.Value.Count).First() : new KeyValuePair<int, List<int>>(0, new List<int>());
            int dominantChapterCount = episodeChapterGroup.Key;
            int dominantCount = episodeChapterGroup.Value?.Count ?? 0;
            
            logger.LogInfo($"Dominant chapter count: {dominantChapterCount} chapters ({dominantCount} titles)");
            Console.WriteLine($"[DEBUG] Dominant: {dominantChapterCount} chapters, {dominantCount} titles");
            
            // Step 3: Look for double-chapter titles (2x dominant count)
            int doubleChapter = dominantChapterCount * 2;
            // A title with twice the dominant chapter count is treated as a possible two-part
            // episode; a dominant count of 6 looks for 12-chapter titles. With no such group both
            // the count and the list stay empty.
            var doubleChapterCount = 0;
            var doubleChapterTitles = new List<int>();
            var detectedTwoPartTitles = new List<int>();
            
            if (chapterGroups.ContainsKey(doubleChapter))
            {
                doubleChapterCount = chapterGroups[doubleChapter].Count;
                doubleChapterTitles = chapterGroups[doubleChapter];
                logger.LogInfo($"Found {doubleChapterCount} titles with {doubleChapter} chapters (potential 2-part episodes)");
                Console.WriteLine($"[DEBUG] Found {doubleChapterCount} double-chapter titles ({doubleChapter} chapters)");
            }
            
            // Step 4: Try different combinations to reach expected episode count
            List<int> initialTitles = new();
            // matchFound and matchReason carry the result of the priority chain. Later code tests
            // matchReason for the text "Priority 0A", so that prefix must stay in the reason
            // string.
            bool matchFound = false;
            string matchReason = "";
            
            // Use TheDiscDB data if provided (highest priority)
            if (!string.IsNullOrEmpty(theDiscDbData))
            {
                // Any exception from TheDiscDB parsing is caught below and only reported.
                // matchFound then stays false, so the later priorities still run.
                try
                {
                    progress?.Report(new RipProgress { StatusMessage = "Parsing TheDiscDB data..." });
                    logger.LogInfo("=== ATTEMPTING PRIORITY 0A: TheDiscDB PLAYLIST MATCHING ===");
                    logger.LogInfo($"TheDiscDB data provided ({theDiscDbData.Length} chars)");
                    
                    var discDbService = new Services.TheDiscDBService();
                    var discDbEntries = await discDbService.ParseDiscDBDataAsync(theDiscDbData);
                    
                    // A null or empty parse result only logs a warning and leaves the selection to
                    // the later priorities.
                    if (discDbEntries != null && discDbEntries.Count > 0)
                    {
                        logger.LogInfo($"TheDiscDB: Parsed {discDbEntries.Count} entries");
                        
                        // Log full TheDiscDB list
                        foreach (var entry in discDbEntries)
                        {
                            logger.LogInfo($"  Order {entry.OrderIndex}: {entry.MplsFilename} - {entry.Title} ({entry.Duration})");
                        }
                        
                        logger.LogInfo($"MakeMKV playlist map has {titlePlaylistMap.Count} entries");
                        foreach (var kvp in titlePlaylistMap.OrderBy(k => k.Key))
                        {
                            logger.LogInfo($"  Title {kvp.Key}: {kvp.Value}");
                        }
                        
                        // Match by .mpls filename (most reliable)
                        var playlistMatches = new List<(int Order, int TitleNum, string Mpls, string Title)>();
                        
                        foreach (var entry in discDbEntries)
                        {
                            // When nothing matches, FirstOrDefault on the dictionary yields a
                            // default pair whose Value is null, and the test below checks for
                            // exactly that. A playlist matches on the exact name, on a path ending
                            // in "/name", or on its file-name part, all case-insensitive.
                            var matchingTitle = titlePlaylistMap.FirstOrDefault(kvp =>
                                kvp.Value.Equals(entry.MplsFilename, StringComparison.OrdinalIgnoreCase) ||
                                kvp.Value.EndsWith($"/{entry.MplsFilename}", StringComparison.OrdinalIgnoreCase) ||
                                Path.GetFileName(kvp.Value).Equals(entry.MplsFilename, StringComparison.OrdinalIgnoreCase));
                            
                            if (matchingTitle.Value != null)
                            {
                                playlistMatches.Add((entry.EpisodeNumber, matchingTitle.Key, entry.MplsFilename, entry.Title));
                                // The duration difference is only logged. A title missing from
                                // allTitles counts as 0 minutes here and does not block the match.
                                double discMinutes = allTitles.ContainsKey(matchingTitle.Key) ? allTitles[matchingTitle.Key] : 0;
                                double discDbMinutes = entry.Duration.TotalMinutes;
                                double diff = Math.Abs(discMinutes - discDbMinutes);
                                logger.LogInfo($"TheDiscDB match: {entry.MplsFilename} (E{entry.EpisodeNumber:D2} '{entry.Title}') → Title {matchingTitle.Key}, diff: {diff:F1} min");
                            }
                            else
                            {
                                logger.LogWarning($"  ✗ No match for: {entry.MplsFilename} (E{entry.EpisodeNumber:D2} '{entry.Title}')");
                            }
                        }
                        
                        // Check if all TheDiscDB entries matched
                        if (playlistMatches.Count == discDbEntries.Count)
                        {
                            // Sort by TheDiscDB order
                            var sortedMatches = playlistMatches.OrderBy(m => m.Order).ToList();
                            
                            // Reached only when every TheDiscDB entry found a title. A single
                            // unmatched entry drops the whole playlist match and leaves the later
                            // priorities to run.
                            logger.LogInfo($"All {discDbEntries.Count} TheDiscDB entries matched successfully");
                            logger.LogInfo($"Sorted by TheDiscDB order: [{string.Join(", ", sortedMatches.Select(t => $"Title {t.TitleNum}"))}]");
                            
                            // Take only the episodeCount needed
                            initialTitles = sortedMatches
                                .Take(episodeCount)
                                .Select(t => t.TitleNum)
                                .ToList();
                            
                            // Titles are ordered by the episode number stored in the Order field
                            // and cut to episodeCount, so entries beyond the range are dropped.
                            // Fewer entries leave initialTitles shorter than episodeCount.
                            matchFound = true;
                            matchReason = $"Priority 0A: TheDiscDB playlist matching - {initialTitles.Count} episodes matched by .mpls filename";
                            
                            // Log each mapping
                            for (int i = 0; i < initialTitles.Count && i < sortedMatches.Count; i++)
                            {
                                // Logs the pairing the dialog receives as its default: the i-th
                                // title becomes epStart + i before any two-part shift, so epStart
                                // 5 gives E05, E06 and onward.
                                int episodeNum = epStart + i;
                                var match = sortedMatches[i];
                                logger.LogInfo($"  E{episodeNum:D2} → Title {match.TitleNum} ({match.Mpls}) \"{match.Title}\"");
                            }
                            
                            progress?.Report(new RipProgress { StatusMessage = matchReason });
                            logger.LogInfo($"✓ PRIORITY 0A SUCCESS: {matchReason}");
                        }
                        else
                        {
                            logger.LogWarning($"TheDiscDB playlist matching incomplete: {playlistMatches.Count}/{discDbEntries.Count} entries matched");
                            logger.LogInfo("Falling back to DVDCompare/chapter-based matching");
                        }
                    }
                    else
                    {
                        logger.LogWarning("TheDiscDB: No entries parsed from data");
                    }
                }
                catch (Exception dbEx)
                {
                    logger.LogWarning($"TheDiscDB parsing failed: {dbEx.Message}");
                    progress?.Report(new RipProgress { StatusMessage = $"TheDiscDB error: {dbEx.Message}" });
                }
            }
            
            // Fetch DVDCompare data if URL provided (separate from TVDB for offset sorting)
            List<Services.DVDCompareEpisode>? dvdCompareEpisodes = null;
            // Fetched whatever TheDiscDB produced. The list feeds Priority 0B, offset sorting and
            // the hybrid TVDB matcher, and it stays null when no URL is given or the fetch throws.
            if (!string.IsNullOrEmpty(dvdCompareUrl))
            {
                try
                {
                    progress?.Report(new RipProgress { StatusMessage = "Fetching DVDCompare episode data..." });
                    logger.LogInfo($"DVDCompare URL provided: {dvdCompareUrl}");
                    logger.LogInfo($"Using DIRECT DVDCompare parsing for Disc {discLabel} (no TVDB filtering)");
                    
                    var dvdService = new Services.DVDCompareService();
                    // Episodes are requested for this disc label. The result may be null or empty;
                    // both cases only log a warning.
                    dvdCompareEpisodes = await dvdService.ParseDVDCompareUrl(dvdCompareUrl, discLabel);
                    
                    if (dvdCompareEpisodes != null && dvdCompareEpisodes.Count > 0)
                    {
                        logger.LogInfo($"DVDCompare: Found {dvdCompareEpisodes.Count} episodes for Disc {discLabel}");
                        foreach (var ep in dvdCompareEpisodes)
                        {
                            // Durations under an hour are logged as MM:SS, longer ones as H:MM:SS.
                            string durStr = ep.Duration.Hours > 0 
                                ? $"{ep.Duration.Hours}:{ep.Duration.Minutes:D2}:{ep.Duration.Seconds:D2}"
                                : $"{ep.Duration.Minutes:D2}:{ep.Duration.Seconds:D2}";
                            logger.LogInfo($"  \"{ep.Title}\" ({durStr})");
                        }
                    }
                    else
                    {
                        logger.LogWarning($"DVDCompare: No episodes found for Disc {discLabel}");
                    }
                }
                catch (Exception dvdEx)
                {
                    logger.LogWarning($"DVDCompare fetch failed: {dvdEx.Message}");
                    progress?.Report(new RipProgress { StatusMessage = $"DVDCompare error: {dvdEx.Message}" });
                }
            }
            
            // Priority 0B: DVDCompare runtime matching (if available and no TheDiscDB match)
            if (!matchFound && dvdCompareEpisodes != null && dvdCompareEpisodes.Count > 0)
            {
                logger.LogInfo($"=== ATTEMPTING PRIORITY 0B: DVDCompare RUNTIME MATCHING ===");
                logger.LogInfo($"DVDCompare has {dvdCompareEpisodes.Count} episodes, trying direct runtime match");
                
                // Runs only when no TheDiscDB match was made. The call returns the matched titles,
                // titles to treat as two-part, titles excluded as possible Play All, and a summary
                // text.
                var (directMatches, directMatchTwoPartTitles, directMatchExcludedTitleNumbers, directMatchResult) = MatchEpisodesByDVDCompareRuntime(
                    allTitles, filtered, dvdCompareEpisodes, logger);
                
                // Accepted only when it matched as many titles as DVDCompare lists episodes, a
                // number that need not equal episodeCount.
                if (directMatches.Count == dvdCompareEpisodes.Count)
                {
                    initialTitles = directMatches;
                    matchFound = true;
                    matchReason = $"Priority 0: {directMatchResult}";
                    // Two-part titles from this match are collected without duplicates, so the
                    // dialog rows can be pre-marked later.
                    foreach (int titleNum in directMatchTwoPartTitles)
                    {
                        if (!detectedTwoPartTitles.Contains(titleNum))
                        {
                            detectedTwoPartTitles.Add(titleNum);
                        }
                    }

                    if (directMatchExcludedTitleNumbers.Count > 0)
                    {
                        logger.LogInfo($"Priority 0 excluded {directMatchExcludedTitleNumbers.Count} title(s) as possible Play All:");
                        foreach (int excludedTitle in directMatchExcludedTitleNumbers)
                        {
                            // An excluded title outside the duration range is logged as 0.0
                            // minutes, because only filtered is consulted here.
                            double excludedMinutes = filtered.ContainsKey(excludedTitle) ? filtered[excludedTitle] : 0;
                            logger.LogInfo($"  Title {excludedTitle}: {excludedMinutes:F1} min (no DVDCompare runtime match)");
                        }
                    }

                    progress?.Report(new RipProgress { StatusMessage = matchReason });
                    logger.LogInfo($"✓ PRIORITY 0 SUCCESS: {matchReason}");
                }
                else
                {
                    logger.LogInfo($"Priority 0 FAILED: {directMatchResult}");
                    logger.LogInfo("Falling back to chapter-based matching (Priorities 1-4)");
                }
            }
            
            // Priorities 1–3 form one if/else chain tested in order, each requiring matchFound to
            // still be false. The dominant group's titles are added in list order and put in
            // episode order later by offset or title-number sorting.
            if (!matchFound && dominantCount == episodeCount)
            {
                // Priority 1: Dominant group alone - e.g., 4 titles with 23 chapters
                initialTitles.AddRange(episodeChapterGroup.Value);
                matchFound = true;
                matchReason = $"Priority 1: Dominant group ({dominantCount} titles with {dominantChapterCount} chapters) exactly matches expected count";
                logger.LogInfo($"✓ PRIORITY 1 MATCH: {dominantCount} titles = {episodeCount} episodes");
                Console.WriteLine($"[DEBUG] ✓ PRIORITY 1: Dominant group alone matches - Initial titles: [{string.Join(",", initialTitles)}]");
            }
            else if (!matchFound && dominantCount + doubleChapterCount == episodeCount)
            {
                // Priority 2: Dominant + double-chapter - e.g., 10 + 5 = 15
                initialTitles.AddRange(episodeChapterGroup.Value);
                // Priority 2 appends the double-chapter titles after the dominant ones and does
                // not mark them two-part, so each one gets a single episode number when ripped.
                initialTitles.AddRange(doubleChapterTitles);
                matchFound = true;
                matchReason = $"Priority 2: {dominantCount} standard + {doubleChapterCount} extended episodes = {episodeCount} total";
                logger.LogInfo($"✓ PRIORITY 2 MATCH: {dominantCount} + {doubleChapterCount} (extended) = {episodeCount}");
                logger.LogInfo($"  Treating {doubleChapterCount} double-chapter title(s) as single extended episode(s)");
                Console.WriteLine($"[DEBUG] ✓ PRIORITY 2: Extended episodes - Initial titles: [{string.Join(",", initialTitles)}]");
            }
            else if (!matchFound && dominantCount + (doubleChapterCount * 2) == episodeCount)
            {
                // Priority 3: Dominant + 2x double-chapter - e.g., 10 + (3 × 2) = 16
                initialTitles.AddRange(episodeChapterGroup.Value);
                // Priority 3 adds the same titles as Priority 2 but counts each double-chapter
                // title as two episodes. It does not add them to detectedTwoPartTitles, so marking
                // them two-part depends on the later deficit check or on the dialog.
                initialTitles.AddRange(doubleChapterTitles);
                matchFound = true;
                matchReason = $"Priority 3: {dominantCount} standard + {doubleChapterCount} 2-part episodes = {episodeCount} total";
                logger.LogInfo($"✓ PRIORITY 3 MATCH: {dominantCount} + ({doubleChapterCount} × 2) = {episodeCount}");
                logger.LogInfo($"  Treating {doubleChapterCount} double-chapter title(s) as 2-part episode(s)");
                Console.WriteLine($"[DEBUG] ✓ PRIORITY 3: 2-part episodes - Initial titles: [{string.Join(",", initialTitles)}]");
            }
            else
            {
                // No direct chapter-based match - try duration-based detection
                logger.LogWarning($"✗ NO CHAPTER MATCH:");
                logger.LogWarning($"  Priority 1: {dominantCount} ≠ {episodeCount}");
                logger.LogWarning($"  Priority 2: {dominantCount} + {doubleChapterCount} = {dominantCount + doubleChapterCount} ≠ {episodeCount}");
                logger.LogWarning($"  Priority 3: {dominantCount} + ({doubleChapterCount} × 2) = {dominantCount + (doubleChapterCount * 2)} ≠ {episodeCount}");
                
                // Step 4: Check for duration-based 2-part episodes within the same dominant group
                logger.LogInfo("--- STEP 4: Checking for duration-based 2-part episodes within same chapter count ---");
                // Step 4 takes the dominant group's durations from allTitles and runs only when at
                // least three are available.
                var dominantGroupDurations = episodeChapterGroup.Value
                    .Where(t => allTitles.ContainsKey(t))
                    .Select(t => allTitles[t])
                    .ToList();
                
                if (dominantGroupDurations.Count >= 3)
                {
                    // Calculate median duration in dominant group
                    var sortedDurations = dominantGroupDurations.OrderBy(d => d).ToList();
                    // This is the upper median, the element at Count/2 of the sorted list. So [42,
                    // 43, 44, 88] gives 44, and 88/44 = 2.0 falls inside the two-part band.
                    double medianDuration = sortedDurations[sortedDurations.Count / 2];
                    
                    logger.LogInfo($"Median duration in dominant group ({dominantChapterCount} chapters): {medianDuration:F1} min");
                    
                    // Find any superlong titles (1.7x to 2.3x median - suspicious of 2 episodes)
                    double twoPartMin = 1.7;  // 102 minutes for 60 min median
                    double twoPartMax = 2.3;  // 138 minutes for 60 min median (allows some variance)
                    
                    detectedTwoPartTitles = new List<int>();
                    foreach (var titleNum in episodeChapterGroup.Value)
                    {
                        if (allTitles.ContainsKey(titleNum))
                        {
                            double duration = allTitles[titleNum];
                            double ratio = duration / medianDuration;
                            
                            // A ratio from 1.7 to 2.3 inclusive flags a title. With a 44-minute
                            // median, that means 74.8 to 101.2 minutes.
                            if (ratio >= twoPartMin && ratio <= twoPartMax)
                            {
                                detectedTwoPartTitles.Add(titleNum);
                                logger.LogInfo($"  Title {titleNum}: {duration:F1}min ({ratio:F2}x median) - POTENTIAL 2-PART");
                            }
                        }
                    }
                    
                    // If we have exactly 1 superlong title, likely a 2-part episode detected by duration
                    if (detectedTwoPartTitles.Count == 1)
                    {
                        int superlongTitle = detectedTwoPartTitles[0];
                        int regularEpisodes = dominantCount - 1;
                        
                        // With exactly one flagged title, the group is accepted when the other
                        // titles plus two episodes for the long one give the expected count. For
                        // example, 5 titles with one long one give 4 + 2 = 6 for six episodes.
                        if (regularEpisodes + 2 == episodeCount)  // 1 superlong + regular episodes = expected total
                        {
                            // The whole dominant group, long title included, becomes the
                            // selection. The long title stays in detectedTwoPartTitles, so its
                            // dialog row is marked two-part.
                            initialTitles.Clear();
                            initialTitles.AddRange(episodeChapterGroup.Value);
                            matchFound = true;
                            matchReason = $"Priority 4: Duration-based 2-part detection - Title {superlongTitle} is {allTitles[superlongTitle]/medianDuration:F1}x median";
                            logger.LogInfo($"✓ PRIORITY 4 MATCH: {regularEpisodes} regular + 1 duration-based 2-parter = {episodeCount}");
                            logger.LogInfo($"  2-part title: {superlongTitle} ({allTitles[superlongTitle]:F1}min vs median {medianDuration:F1}min)");
                            Console.WriteLine($"[DEBUG] ✓ PRIORITY 4: Duration-based 2-part detection");
                            progress?.Report(new RipProgress { StatusMessage = matchReason });
                        }
                        else
                        {
                            logger.LogWarning($"Duration-based detection: {regularEpisodes} regular + 1 two-parter = {regularEpisodes + 2} ≠ {episodeCount}");
                        }
                    }
                    else if (detectedTwoPartTitles.Count > 1)
                    {
                        // Several outliers only produce warnings and a status message. No
                        // selection is built from them, and matchFound stays as it was.
                        logger.LogWarning($"Found {detectedTwoPartTitles.Count} duration outliers - manual selection recommended:");
                        foreach (var st in detectedTwoPartTitles)
                        {
                            logger.LogWarning($"  Title {st}: {allTitles[st]:F1}min ({allTitles[st]/medianDuration:F2}x median)");
                        }
                        
                        // Report to UI for manual review
                        string twoPartTitles = string.Join(", ", detectedTwoPartTitles.Select(t => t.ToString("D3")));
                        progress?.Report(new RipProgress 
                        { 
                            StatusMessage = $"⚠ Warning: {detectedTwoPartTitles.Count} possible 2-part episodes: [{twoPartTitles}]"
                        });
                    }
                }
                
                // While nothing has matched, the TheTVDB and DVDCompare duration matching further
                // down decides the selection.
                if (!matchFound)
                {
                    logger.LogInfo("Will fall back to TVDB/DVDCompare duration-based matching");
                    Console.WriteLine($"[DEBUG] ✗ NO CHAPTER MATCH - Falling back to TVDB/DVDCompare");
                    progress?.Report(new RipProgress { StatusMessage = $"No chapter match found, using TVDB/DVDCompare duration matching" });
                }
            }
            
            if (matchFound)
            {
                string titlesStr = string.Join(", ", initialTitles.Select(t => t.ToString("D3")));
                logger.LogInfo($"✓ CHAPTER MATCH: Found {initialTitles.Count} titles: [{titlesStr}]");
                logger.LogInfo($"  Reason: {matchReason}");
                progress?.Report(new RipProgress { StatusMessage = matchReason });
            }
            
            // Step 5: If we correctly identified the titles, apply episode offset sorting
            // This sorts titles by runtime to match chronological DVDCompare order
            // Skip if TheDiscDB order was already used (it's authoritative)
            if (matchReason.Contains("Priority 0A"))
            {
                // This branch catches Priority 0A first, so TheDiscDB's order also skips the
                // title-number sorting in the last branch below.
                logger.LogInfo("TheDiscDB order already applied: skipping DVDCompare offset sorting");
            }
            else if (matchFound && dvdCompareEpisodes != null && dvdCompareEpisodes.Count > 0 && initialTitles.Count == dvdCompareEpisodes.Count)
            {
                logger.LogInfo("--- APPLYING DVDCOMPARE OFFSET SORTING TO CHAPTER-SELECTED TITLES ---");

                // Offset sorting pairs the i-th title of each candidate order with the i-th
                // DVDCompare episode and measures disc minus DVDCompare runtime in seconds. The
                // order whose offsets are most uniform and smallest wins.
                int sortedTitleCount = initialTitles.Count;
                var sortedBestPermutation = new int[sortedTitleCount];
                double sortedBestDifference = double.MaxValue;
                int sortedBestMonotoneScore = -1;

                // Each ordering yielded by GetPermutations is scored on its own, and the
                // sortedBest variables hold the best one so far.
                foreach (var permutation in GetPermutations(initialTitles, sortedTitleCount))
                {
                    var sortedOffsets = new List<double>();
                    bool allTitlesMapped = true;

                    for (int i = 0; i < sortedTitleCount; i++)
                    {
                        int currentTitle = permutation[i];
                        if (!allTitles.ContainsKey(currentTitle))
                        {
                            allTitlesMapped = false;
                            break;
                        }

                        // Disc minutes become seconds. A 44.5-minute title against a 44:20
                        // DVDCompare runtime gives 2670 − 2660 = 10 s.
                        double discRuntimeSeconds = allTitles[currentTitle] * 60;
                        double dvdCompareRuntimeSeconds = dvdCompareEpisodes[i].Duration.TotalSeconds;
                        double offsetSeconds = discRuntimeSeconds - dvdCompareRuntimeSeconds;
                        sortedOffsets.Add(offsetSeconds);
                    }

                    // An ordering that uses a title missing from allTitles is skipped entirely.
                    if (!allTitlesMapped || sortedOffsets.Count != sortedTitleCount)
                    {
                        continue;
                    }

                    double sortedAverageOffset = sortedOffsets.Average();
                    double sortedMaxDeviation = sortedOffsets.Max(o => Math.Abs(o - sortedAverageOffset));
                    double sortedMaxAbsoluteOffset = sortedOffsets.Max(Math.Abs);

                    // An ordering is rejected when any offset lies more than 4 s from the mean
                    // offset, or exceeds 10 s in absolute size. Offsets [3, 5, 4] pass, with mean
                    // 4, deviation 1 and maximum 5.
                    if (sortedMaxDeviation > 4.0 || sortedMaxAbsoluteOffset > 10.0)
                    {
                        continue;
                    }

                    // The monotone score counts adjacent pairs in ascending title-number order. It
                    // only breaks near-ties in cost.
                    int monotoneScore = 0;
                    for (int i = 0; i + 1 < sortedTitleCount; i++)
                    {
                        if (permutation[i] < permutation[i + 1])
                        {
                            monotoneScore++;
                        }
                    }

                    // Two titles whose durations differ by less than 0.02 min (1.2 s) score a
                    // point when the lower title number comes first. Runtimes that cannot be told
                    // apart therefore lean toward disc order.
                    int identicalDurationScore = 0;
                    for (int i = 0; i < sortedTitleCount; i++)
                    {
                        int currentTitle = permutation[i];
                        double currentDuration = allTitles[currentTitle];
                        for (int k = i + 1; k < sortedTitleCount; k++)
                        {
                            int nextTitle = permutation[k];
                            double nextDuration = allTitles[nextTitle];
                            if (Math.Abs(currentDuration - nextDuration) < 0.02 && currentTitle < nextTitle)
                            {
                                identicalDurationScore++;
                            }
                        }
                    }

                    // Deviation weighs most in the cost, then magnitude, with a small bonus for
                    // ordered identical-length pairs. Offsets [3, 5, 4] with no identical pairs
                    // cost 1 × 100 + 5 × 10 = 150.
                    double sortedDifference = sortedMaxDeviation * 100 + sortedMaxAbsoluteOffset * 10 - identicalDurationScore * 0.5;

                    if (identicalDurationScore > 0)
                    {
                        logger.LogInfo(
                            $"[Chapter DVDCompare Sort] Permutation [{string.Join(",", permutation)}]: " +
                            $"cost={sortedDifference:F2}, monotone={monotoneScore}/{sortedTitleCount - 1}, " +
                            $"identicalDurationScore={identicalDurationScore}");
                    }

                    bool sortedIsBetter = sortedDifference < sortedBestDifference;
                    // Costs within 0.01 of the best count as a tie, and the tie goes to the higher
                    // monotone score. The winner is copied into the best-so-far array instead of
                    // keeping a reference to the permutation.
                    if (!sortedIsBetter && Math.Abs(sortedDifference - sortedBestDifference) <= 0.01 && monotoneScore > sortedBestMonotoneScore)
                    {
                        sortedIsBetter = true;
                    }

                    if (sortedIsBetter)
                    {
                        sortedBestDifference = sortedDifference;
                        sortedBestMonotoneScore = monotoneScore;
                        Array.Copy(permutation, sortedBestPermutation, sortedTitleCount);
                    }
                }

                // The winning order replaces initialTitles below and is logged next to the
                // DVDCompare episode it was paired with.
                var sortedInitialTitles = new List<int>(sortedBestPermutation);

                logger.LogInfo($"DVDCompare offset sorting: cost={sortedBestDifference:F2}, monotone={sortedBestMonotoneScore}/{sortedTitleCount - 1}");
                logger.LogInfo($"Original chapter order: [{string.Join(",", initialTitles)}]");
                logger.LogInfo($"DVDCompare sorted order: [{string.Join(",", sortedInitialTitles)}]");

                for (int vi = 0; vi < sortedTitleCount; vi++)
                {
                    int title = sortedInitialTitles[vi];
                    var episode = dvdCompareEpisodes[vi];
                    double discRuntime = allTitles[title];
                    double dvdRuntime = episode.Duration.TotalMinutes;
                    // The logged offset is the minute difference times 60, so 44.5 against 44.3
                    // minutes logs about 12 s.
                    double offset = (discRuntime - dvdRuntime) * 60;
                    logger.LogInfo($"  Title {title} ({discRuntime:F1}min) → \"{episode.Title}\" ({dvdRuntime:F1}min) [Offset: {offset:F0}s]");
                }

                initialTitles = sortedInitialTitles;
                matchReason += " + DVDCompare offset sorting";
                progress?.Report(new RipProgress { StatusMessage = matchReason });
            }
            else if (matchFound)
            {
                // When offset sorting cannot run, chapter-selected titles fall back to ascending
                // title number. That order is what the selection dialog receives.
                if (dvdCompareEpisodes == null || dvdCompareEpisodes.Count == 0)
                {
                    initialTitles = initialTitles.OrderBy(t => t).ToList();
                    logger.LogInfo("No DVDCompare data available, sorting chapter-selected titles by title number");
                    string titleNumberOrder = string.Join(", ", initialTitles.Select(t => t.ToString("D3")));
                    logger.LogInfo($"Title number sorted order: [{titleNumberOrder}]");
                }
                else if (initialTitles.Count != dvdCompareEpisodes.Count)
                {
                    initialTitles = initialTitles.OrderBy(t => t).ToList();
                    logger.LogWarning($"DVDCompare episode count ({dvdCompareEpisodes.Count}) doesn't match chapter selection ({initialTitles.Count}), falling back to title number sorting");
                }
            }
            
            // Step 5: Try to fetch TVDB data for confirmation
            // Skip if chapter-based match already found
            var actualEpisodeDurations = new Dictionary<int, double>();
            // matchMethod and matchDetails record how selectedTitles was reached. A
            // "Chapter-Supersize" prefix marks a Priority 5 result and stops the hybrid matching
            // below.
            string matchMethod = "";
            string matchDetails = "";
            var selectedTitles = new List<int>();

            // A match from any priority above is used as is, and TheTVDB is not queried at this
            // point.
            if (matchFound)
            {
                // Use chapter-perfect match
                selectedTitles = initialTitles;
                matchMethod = "Chapter-Perfect";
                matchDetails = $"Chapter-based selection: {dominantCount} standard + {doubleChapterCount} 2-part episodes";
                logger.LogInfo($"Skipping TVDB/DVDCompare matching - using chapter-based selection");
            }
            else
            {
                // Fall back to TVDB/DVDCompare matching
                try
                {
                    // Reached only when no priority matched. The durations fetched here serve both
                    // Priority 5B and the duration matchers.
                    progress?.Report(new RipProgress { StatusMessage = "Querying TheTVDB for episode data..." });
                    logger.LogInfo($"Querying TheTVDB for episode durations");
                
                    // Call TVDB API to get episode durations
                    actualEpisodeDurations = await new Services.TheTVDBService(new HttpClient())
                        .GetEpisodeDurationsAsync(showTitle, season, epStart, epEnd);
                
                    if (actualEpisodeDurations.Count > 0)
                    {
                        logger.LogInfo($"TheTVDB: Retrieved {actualEpisodeDurations.Count} episode durations");
                        foreach (var kvp in actualEpisodeDurations.OrderBy(k => k.Key))
                        {
                            logger.LogInfo($"  Episode {kvp.Key}: {kvp.Value:F0} minutes");
                        }
                    
                        // Log as one-liner for UI
                        string episodeList = string.Join(", ", actualEpisodeDurations.OrderBy(k => k.Key).Select(kvp => $"E{kvp.Key:D2}: {kvp.Value:F0}min"));
                        progress?.Report(new RipProgress { StatusMessage = $"TheTVDB episodes: {episodeList}" });
                    }
                    else
                    {
                        logger.LogWarning("TheTVDB: No episode durations found (show may not be in database)");
                    }

                    // Priority 5: Check for supersize/double-part disc
                    if (!matchFound && dominantCount > 0 && initialTitles.Count == 0)
                    {
                        // Priority 5 runs only with a non-empty dominant group and nothing
                        // selected yet. It tests whether every dominant title holds two episodes.
                        logger.LogInfo("--- STEP 5: Checking for supersize disc (all titles are 2-part episodes) ---");
                        
                        // METHOD A: Check DVDCompare count first (if available)
                        if (dvdCompareEpisodes != null && dvdCompareEpisodes.Count > 0)
                        {
                            // Method A requires twice the dominant count to equal both the
                            // DVDCompare count and the expected episode count. For example: 4
                            // titles, 8 DVDCompare episodes and an 8-episode range.
                            int dvdEpisodeCount = dvdCompareEpisodes.Count;
                            
                            // Supersize doubles: (dominantCount × 2) should equal expected episodes
                            if (dominantCount * 2 == dvdEpisodeCount && dvdEpisodeCount == episodeCount)
                            {
                                initialTitles.Clear();
                                initialTitles.AddRange(episodeChapterGroup.Value);
                                matchFound = true;
                                matchReason = $"Priority 5A: DVDCompare supersize disc - {dominantCount} titles cover {dvdEpisodeCount} episodes (all 2-part)";
                                
                                // Every dominant title is marked two-part, so the rip loop gives
                                // each one two episode numbers.
                                detectedTwoPartTitles = new List<int>(episodeChapterGroup.Value);
                                logger.LogInfo($"✓ PRIORITY 5A MATCH: {dominantCount} titles × 2 = {dvdEpisodeCount} DVDCompare episodes");
                                logger.LogInfo($"  All {dominantCount} titles are 2-part episodes");
                                logger.LogInfo($"  Auto-checking 2-part for titles: [{string.Join(",", detectedTwoPartTitles)}]");
                                Console.WriteLine($"[DEBUG] ✓ PRIORITY 5A: Supersize disc detected via DVDCompare count");
                                progress?.Report(new RipProgress { StatusMessage = matchReason });

                                // Setting selectedTitles and a Chapter-Supersize method here makes
                                // the hybrid matching block below skip itself.
                                selectedTitles = initialTitles;
                                matchMethod = "Chapter-Supersize-DVDCompare";
                                matchDetails = matchReason;
                                logger.LogInfo("Skipping TVDB/DVDCompare matching - using Priority 5A supersize detection");
                            }
                            else
                            {
                                logger.LogInfo($"Priority 5A: DVDCompare count mismatch: {dominantCount} titles × 2 = {dominantCount * 2} ≠ {dvdEpisodeCount} DVDCompare episodes");
                            }
                        }

                        // METHOD B: Check TVDB duration ratio
                        if (!matchFound && actualEpisodeDurations.Count > 0)
                        {
                            // Method B runs only when Method A did not match and TheTVDB returned
                            // at least one duration.
                            logger.LogInfo("--- STEP 5B: Checking TVDB duration ratios for supersize disc ---");
                            // Get TVDB median duration
                            var tvdbDurations = actualEpisodeDurations.Values.ToList();
                            // Both medians are upper medians, the element at Count/2. TheTVDB [42,
                            // 43, 45] gives 43 and disc [86, 88, 90] gives 88, a ratio of about
                            // 2.05.
                            double tvdbMedianDuration = tvdbDurations.OrderBy(d => d).ElementAt(tvdbDurations.Count / 2);

                            // Get disc median duration for dominant chapter group
                            var discDominantDurations = episodeChapterGroup.Value
                                .Where(t => allTitles.ContainsKey(t))
                                .Select(t => allTitles[t])
                                .ToList();

                            if (discDominantDurations.Count > 0)
                            {
                                double discMedianDuration = discDominantDurations.OrderBy(d => d).ElementAt(discDominantDurations.Count / 2);
                                double durationRatio = discMedianDuration / tvdbMedianDuration;

                                logger.LogInfo($"TVDB median: {tvdbMedianDuration:F1}min, Disc median: {discMedianDuration:F1}min, Ratio: {durationRatio:F2}");

                                // PRIORITY 5B: If disc is 1.7-2.3× longer AND counts match, likely supersize
                                if (durationRatio >= 1.7 && durationRatio <= 2.3 && dominantCount * 2 == episodeCount)
                                {
                                    // Accepted when the ratio lies within 1.7–2.3 and the dominant
                                    // count doubled equals the expected episodes. With 4 titles
                                    // and 8 episodes, the example above matches.
                                    initialTitles.Clear();
                                    initialTitles.AddRange(episodeChapterGroup.Value);
                                    matchFound = true;
                                    matchReason = $"Priority 5B: TVDB supersize disc - {dominantCount} titles are {durationRatio:F2}x TVDB duration (all 2-part)";

                                    detectedTwoPartTitles = new List<int>(episodeChapterGroup.Value);
                                    logger.LogInfo($"✓ PRIORITY 5B MATCH: {dominantCount} titles × 2 = {episodeCount} episodes");
                                    logger.LogInfo($"  Disc median ({discMedianDuration:F1}min) is {durationRatio:F2}x TVDB median ({tvdbMedianDuration:F1}min)");
                                    logger.LogInfo($"  Auto-checking 2-part for titles: [{string.Join(",", detectedTwoPartTitles)}]");
                                    Console.WriteLine($"[DEBUG] ✓ PRIORITY 5B: Supersize disc detected via TVDB duration ratio");
                                    progress?.Report(new RipProgress { StatusMessage = matchReason });

                                    selectedTitles = initialTitles;
                                    matchMethod = "Chapter-Supersize-TVDB";
                                    matchDetails = matchReason;
                                    logger.LogInfo("Skipping TVDB/DVDCompare matching - using Priority 5B supersize detection");
                                }
                                else
                                {
                                    logger.LogInfo($"Priority 5B: Ratio or count mismatch (ratio={durationRatio:F2}, {dominantCount} × 2 = {dominantCount * 2} vs {episodeCount})");
                                }
                            }
                        }
                    }

                    // Try hybrid DVDCompare + TVDB matching first (if DVDCompare data available and no supersize detected)
                    if (!matchFound || string.IsNullOrEmpty(matchMethod) || !matchMethod.StartsWith("Chapter-Supersize"))
                    {
                        // Hybrid matching needs both DVDCompare episodes and TheTVDB durations. It
                        // receives every title with its size, not only the in-range ones.
                        if (dvdCompareEpisodes != null && dvdCompareEpisodes.Count > 0 && actualEpisodeDurations.Count > 0)
                        {
                            var (hybridSelectedTitles, hybridMatchMethod, hybridMatchDetails) = MatchEpisodesByDVDCompareAndTVDB(
                                allTitles, allTitleSizes, dvdCompareEpisodes, actualEpisodeDurations, epStart, epEnd, logger);
                            
                            selectedTitles = hybridSelectedTitles;
                            matchMethod = hybridMatchMethod;
                            matchDetails = hybridMatchDetails;
                            
                            // If hybrid matching fails, fall back to TVDB-only
                            if (selectedTitles.Count < episodeCount)
                            {
                                // A hybrid result short of episodeCount is replaced by the
                                // TheTVDB-only result, which is used even if it is also short.
                                logger?.LogWarning($"DVDCompare hybrid matching incomplete ({selectedTitles.Count}/{episodeCount}), falling back to TVDB-only");
                                var (tvdbSelectedTitles, tvdbMatchMethod, tvdbMatchDetails) = MatchEpisodesByDuration(
                                    allTitles, actualEpisodeDurations, titleSizes, epStart, epEnd);
                                
                                selectedTitles = tvdbSelectedTitles;
                                matchMethod = tvdbMatchMethod;
                                matchDetails = tvdbMatchDetails;
                            }
                        }
                        else if (actualEpisodeDurations.Count > 0)
                        {
                            // No DVDCompare data, use TVDB-only matching
                            var (tvdbSelectedTitles, tvdbMatchMethod, tvdbMatchDetails) = MatchEpisodesByDuration(
                                allTitles, actualEpisodeDurations, titleSizes, epStart, epEnd);
                            
                            // TheTVDB-only matching gets allTitles for durations but the in-range
                            // titleSizes table for sizes.
                            selectedTitles = tvdbSelectedTitles;
                            matchMethod = tvdbMatchMethod;
                            matchDetails = tvdbMatchDetails;
                            
                            // Log matching details
                            logger.LogInfo($"Match method: {matchMethod}");
                            logger.LogInfo($"Match details: {matchDetails}");
                            logger.LogInfo($"Selected titles: [{string.Join(", ", selectedTitles)}]");
                            
                            string titleList = string.Join(", ", selectedTitles.Select(t => t.ToString("D3")));
                            progress?.Report(new RipProgress { StatusMessage = matchDetails ?? "" }); // Show match method in console
                            progress?.Report(new RipProgress { StatusMessage = $"Selected titles: {titleList} (ordered by TVDB)" });
                            
                            Console.WriteLine($"[DEBUG] TVDB matching result: {matchMethod}");
                            Console.WriteLine($"[DEBUG] Selected titles: [{string.Join(",", selectedTitles)}]");
                        }
                        else
                        {
                            // No TVDB data available, use title number sorting
                            var sorted = allTitles.Where(t => t.Value > minMinutes)
                                .OrderBy(t => t.Key)
                                .Take(episodeCount);
                            
                            // With no duration source, the lowest-numbered titles longer than 5
                            // minutes are taken, with no upper bound. For example, titles {1: 3,
                            // 2: 44, 3: 150, 4: 45} minutes and two episodes select titles 2 and
                            // 3.
                            selectedTitles = sorted.Select(t => t.Key).ToList();
                            matchMethod = "TitleNumber-Fallback";
                            matchDetails = "No TVDB/DVDCompare data, sorting by title # instead";
                            
                            logger.LogWarning(matchDetails);
                            progress?.Report(new RipProgress { StatusMessage = matchDetails });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A TheTVDB failure is only logged. selectedTitles keeps whatever it held, and
                    // if that is empty the check below ends the task.
                    logger.LogWarning($"TVDB query failed: {ex.Message}");
                    Console.WriteLine($"[DEBUG] TheTVDB error: {ex.Message}");
                }
            }
            
            // No titles could be identified
            if (selectedTitles == null || selectedTitles.Count == 0)
            {
                // Reaching here with no titles aborts before the dialog opens. The exception goes
                // through the outer catch, which logs it and rethrows.
                throw new Exception($"Could not identify {episodeCount} episodes. Try adjusting episode count or check disc content.");
            }
            
            // Validate selected titles against TVDB if available
            var titleConfidence = new Dictionary<int, (double ExpectedDuration, int ConfidenceScore, string MatchQuality)>();
            
            // TheTVDB is queried a second time only to score the selection. Any failure here is
            // caught, and the rip continues without confidence values.
            try
            {
                // Query TheTVDB as additional validation (non-blocking - continue even if it fails)
                var tvdbDurations = await new Services.TheTVDBService(new HttpClient())
                    .GetEpisodeDurationsAsync(showTitle, season, epStart, epEnd);
                
                if (tvdbDurations.Count > 0)
                {
                    logger.LogInfo($"TheTVDB: Retrieved {tvdbDurations.Count} episode durations");
                    
                    // Match selected titles with expected durations
                    var sortedSelectedTitles = selectedTitles.OrderBy(t => t).ToList();
                    // Titles are paired with episodes by ascending title number, not by selection
                    // order. The lowest selected title is scored against epStart, the next against
                    // epStart + 1.
                    for (int vi = 0; vi < sortedSelectedTitles.Count && vi < episodeCount; vi++)
                    {
                        int discTitle = sortedSelectedTitles[vi];
                        int expectedEpisode = epStart + vi;
                        
                        if (allTitles.ContainsKey(discTitle) && tvdbDurations.ContainsKey(expectedEpisode))
                        {
                            double discDuration = allTitles[discTitle];
                            double expectedDuration = tvdbDurations[expectedEpisode];
                            double durationDifference = Math.Abs(discDuration - expectedDuration);
                            
                            // Calculate confidence score (0-100)
                            int confidenceScore;
                            string quality;
                            
                            // Confidence bands use the absolute difference in minutes. Up to 1.5
                            // scores 100; up to 3.0 falls linearly from 100 to 70; beyond that, 10
                            // points are lost per minute, down to 0.
                            if (durationDifference <= 1.5)
                            {
                                confidenceScore = 100;
                                quality = "Good";
                            }
                            else if (durationDifference <= 3.0)
                            {
                                // A difference of 2.0 gives 70 + (1.0 / 1.5) × 30 = 90.
                                confidenceScore = (int)(70 + ((3.0 - durationDifference) / (3.0 - 1.5)) * 30);
                                quality = "Acceptable";
                            }
                            else
                            {
                                // A difference of 5.0 gives 70 − 2.0 × 10 = 50; a difference of 10
                                // minutes or more gives 0.
                                confidenceScore = Math.Max(0, (int)(70 - ((durationDifference - 3.0) * 10)));
                                quality = "Poor";
                            }
                            
                            titleConfidence[discTitle] = (expectedDuration, confidenceScore, quality);
                            logger.LogInfo($"  Episode {expectedEpisode}: Title {discTitle} = {discDuration:F1}min, Expected = {expectedDuration:F1}min, Confidence = {confidenceScore}% ({quality})");
                        }
                    }
                }
                else
                {
                    logger.LogInfo("TheTVDB: No episode durations found (show may not be in database)");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning($"TheTVDB validation failed (continuing without validation): {ex.Message}");
                Console.WriteLine($"[DEBUG] TheTVDB validation error: {ex.Message}");
                // Continue - don't fail just because TVDB API is unavailable
            }

            // Auto-detect 2-part episodes for shows with deficit (e.g., 14 titles for 16 episodes = deficit of 2)
            var twoPartEpisodeTitles = new List<int>();
            
            // Two-part auto-detection runs only when fewer titles were selected than episodes
            // expected. For example, 5 titles for 6 episodes give a deficit of 1.
            if (selectedTitles.Count > 0 && selectedTitles.Count < episodeCount)
            {
                int deficit = episodeCount - selectedTitles.Count;
                
                logger.LogInfo($"--- AUTO-DETECTING 2-PART EPISODES ---");
                logger.LogInfo($"Deficit detected: {selectedTitles.Count} titles for {episodeCount} episodes (deficit: {deficit})");
                
                // Find outliers ~2x median duration
                var selectedDurations = selectedTitles.Where(t => allTitles.ContainsKey(t))
                    .Select(t => allTitles[t])
                    .OrderBy(d => d)
                    .ToList();
                
                // At least two known durations are needed. The median is again the element at
                // Count/2 of the sorted list.
                if (selectedDurations.Count >= 2)
                {
                    // Calculate median duration (middle of sorted durations)
                    double medianDuration = selectedDurations[selectedDurations.Count / 2];
                    
                    logger.LogInfo($"Median duration of selected titles: {medianDuration:F1} min");
                    
                    // Find titles that are roughly 2x the median (1.7x to 2.3x range for tolerance)
                    var twoPartCandidates = new List<int>();
                    
                    foreach (var title in selectedTitles)
                    {
                        if (allTitles.ContainsKey(title))
                        {
                            double titleDuration = allTitles[title];
                            // With a 45-minute median, a 90-minute title gives 2.0 and becomes a
                            // candidate; the 1.7–2.3 band spans 76.5 to 103.5 minutes.
                            double multiplier = titleDuration / medianDuration;
                            
                            if (multiplier >= 1.7 && multiplier <= 2.3)
                            {
                                twoPartCandidates.Add(title);
                                logger.LogInfo($"  Title {title}: {titleDuration:F1}min ({multiplier:F2}x median) - POTENTIAL 2-PART");
                            }
                        }
                    }
                    
                    // If we found exactly `deficit` candidates, auto-check them
                    if (twoPartCandidates.Count == deficit)
                    {
                        // Candidates are accepted only when their count equals the deficit
                        // exactly, since each two-part title supplies one missing episode number.
                        twoPartEpisodeTitles.AddRange(twoPartCandidates);
                        logger.LogInfo($"✓ AUTO-DETECT SUCCESS: {deficit} two-part episode(s) cover the deficit");
                        var checkedList = string.Join(", ", twoPartEpisodeTitles.Select(t => t.ToString("D3")));
                        logger.LogInfo($"  Auto-checked as 2-part: {checkedList}");
                        var twoPartList = string.Join(", ", twoPartEpisodeTitles.Select(t => $"Title {t:D3}"));
                        progress?.Report(new RipProgress { StatusMessage = $"Auto-detected {deficit} two-part episode(s): {twoPartList}" });
                    }
                    else if (twoPartCandidates.Count > 0)
                    {
                        logger.LogWarning($"Found {twoPartCandidates.Count} potential 2-parters but deficit is {deficit} - not auto-checking");
                    }
                    else
                    {
                        logger.LogWarning($"No duration-based 2-part episodes detected (deficit: {deficit})");
                    }
                }
            }

            // Merge priority-detected 2-part titles into the 2-part list (if not already auto-detected)
            foreach (int title in detectedTwoPartTitles)
            {
                // Titles flagged by Priority 0B, Step 4 or Priority 5 are added here without
                // duplicates. This list sets IsTwoPartEpisode on the dialog rows.
                if (!twoPartEpisodeTitles.Contains(title))
                {
                    twoPartEpisodeTitles.Add(title);
                    logger.LogInfo($"Merged Priority 5 detected 2-part title {title} into UI list");
                }
            }

            // Per-title audio and subtitle track details are parsed from the same scan output and
            // copied into each dialog row by PopulateTitleTrackDetails.
            var (detailedAudioInfo, detailedSubtitleInfo) = ParseDetailedStreamInfo(drivesOut);
            Console.WriteLine($"[DEBUG TRACKS] ParseDetailedStreamInfo found audio for titles: [{string.Join(", ", detailedAudioInfo.Keys.OrderBy(k => k))}]");
            Console.WriteLine($"[DEBUG TRACKS] ParseDetailedStreamInfo found subs for titles: [{string.Join(", ", detailedSubtitleInfo.Keys.OrderBy(k => k))}]");
            foreach (var kvp in detailedAudioInfo)
            {
                Console.WriteLine($"[DEBUG TRACKS]   Title {kvp.Key}: {kvp.Value.Count} audio tracks");
            }
            logger.LogInfo($"Parsed detailed stream info: {detailedAudioInfo.Count} titles with audio tracks, {detailedSubtitleInfo.Count} titles with subtitle tracks");

            // Build TitleInfo list for dialog
            var titleInfoList = new List<TitleInfo>();
            foreach (var t in allTitles)
            {
                var titleInfo = new TitleInfo
                {
                    TitleNumber = t.Key,
                    Minutes = t.Value,
                    SizeBytes = allTitleSizes.TryGetValue(t.Key, out var sizeBytes) ? sizeBytes : 0,
                    SegmentPattern = segmentNumbers.TryGetValue(t.Key, out var seg) ? seg : "<none>",
                    Comment = allCommentsInOutput.TryGetValue(t.Key, out var comment) ? comment : "<none>",
                    Playlist = titlePlaylistMap.TryGetValue(t.Key, out var playlist) ? playlist : "",
                    IsSelected = selectedTitles.Contains(t.Key),
                    Chapters = discInfo.ContainsKey(t.Key) && discInfo[t.Key].ContainsKey("Chapters") ? discInfo[t.Key]["Chapters"] : "?",
                    VideoCodec = titleTrackCounts.ContainsKey(t.Key) && !string.IsNullOrEmpty(titleTrackCounts[t.Key].VideoCodec) ? titleTrackCounts[t.Key].VideoCodec : "?",
                    AudioTracks = titleTrackCounts.ContainsKey(t.Key) ? titleTrackCounts[t.Key].AudioCount.ToString() : "0",
                    VideoResolution = resolutionInfo.ContainsKey(t.Key) ? resolutionInfo[t.Key] : "?",
                    SubtitleTracks = subtitleStreams.TryGetValue(t.Key, out int subCount) ? subCount.ToString() : "0",
                    SourceFileName = discInfo.ContainsKey(t.Key) && discInfo[t.Key].ContainsKey("SourceFileName") ? discInfo[t.Key]["SourceFileName"] : "?",
                    VideoFrameRate = frameRateInfo.ContainsKey(t.Key) ? frameRateInfo[t.Key] : "?",
                    
                    // TVDB confidence data (already calculated above)
                    TvdbExpectedDuration = titleConfidence.TryGetValue(t.Key, out var conf) ? conf.ExpectedDuration : 0,
                    ConfidenceScore = titleConfidence.TryGetValue(t.Key, out conf) ? conf.ConfidenceScore : 0,
                    MatchQuality = titleConfidence.TryGetValue(t.Key, out conf) ? conf.MatchQuality : "",
                    IsTwoPartEpisode = twoPartEpisodeTitles.Contains(t.Key)
                };
                PopulateTitleTrackDetails(titleInfo, detailedAudioInfo, detailedSubtitleInfo);
                titleInfoList.Add(titleInfo);
            }

            // Final safety: Remove any duplicate titles from auto-selection
            var deduplicatedTitles = selectedTitles.Distinct().ToList();
            // Distinct keeps the first occurrence of each title, so the pre-selection order
            // survives while repeated titles are dropped before the dialog sees them.
            if (deduplicatedTitles.Count != selectedTitles.Count)
            {
                logger?.LogWarning($"Removed {selectedTitles.Count - deduplicatedTitles.Count} duplicate title(s) from auto-selection");
                Console.WriteLine($"[DEBUG] Filtered duplicates: {selectedTitles.Count} → {deduplicatedTitles.Count} unique titles");
            }

            // Show title selection dialog with pre-selected titles
            var (filteredTitles, extraTitles, shouldRip) = await ShowTitleSelectionDialogAsync(
                owner, titleInfoList, deduplicatedTitles, progress, false, episodeCount, drive, isBluRay);

            // The TitleInfo list the dialog returns fixes the episode order. Its rows' track
            // selections and two-part flags drive the rip loop and the background remux.
            List<int>? userSelectedExtras = extraTitles; // user-selected extras to rip
            
            // Create a dictionary for episode order tracking
            var titleInfoByNumber = new Dictionary<int, TitleInfo>();
            // Rows are indexed by title number, so the loop can read the two-part flag and the
            // chosen tracks for each title it rips.
            foreach (var titleInfo in filteredTitles)
            {
                titleInfoByNumber[titleInfo.TitleNumber] = titleInfo;
            }
            
            // Convert TitleInfo list back to ordered list
            var finalSelectedTitles = filteredTitles.Select(t => t.TitleNumber).ToList();
            
            // ALWAYS use user-selected order - no warnings, no reordering afterward
            string titlesOrdered = string.Join(", ", finalSelectedTitles.Select(t => t.ToString("D3")));
            logger.LogInfo($"User selected {finalSelectedTitles.Count} episodes in order: [{string.Join(",", finalSelectedTitles)}]");
            logger.LogInfo($"Ripping with episode order [{titlesOrdered}]");
            progress?.Report(new RipProgress { StatusMessage = $"Ripping with episode order [{titlesOrdered}]" });
            
            if (userSelectedExtras != null && userSelectedExtras.Count > 0)
            {
                logger.LogInfo($"User selected {userSelectedExtras.Count} extras: [{string.Join(",", userSelectedExtras)}]");
            }
            
            Console.WriteLine($"[DEBUG] Ripping order (user-specified): [{string.Join(",", finalSelectedTitles)}]");

            // Rip each selected title (extras will be ripped separately after)
            int episodeIndex = 0;
            // currentEpisode advances by one per title, or by two for a two-part title, whether or
            // not that title's rip succeeds.
            int currentEpisode = epStart;
            long completedBytes = 0;

            // Totals for the ripping bar use scanned sizes from titleSizes. When a title has no
            // in-range size, they fall back to 1,800,000,000 bytes per episode and 1,000,000,000
            // per extra.
            long episodeBytesToRip = finalSelectedTitles.Sum(t => titleSizes.ContainsKey(t) ? titleSizes[t] : 1800000000);
            long extraBytesToRip = userSelectedExtras?.Sum(t => titleSizes.ContainsKey(t) ? titleSizes[t] : 1000000000) ?? 0;
            long totalBytesToRip = episodeBytesToRip + extraBytesToRip;
            long totalMB = totalBytesToRip / (1024 * 1024);
            
            progress?.Report(new RipProgress { 
                StatusMessage = $"Total to rip: {totalMB}MB " +
                              $"(Eps: {episodeBytesToRip / (1024 * 1024)}MB, Extras: {extraBytesToRip / (1024 * 1024)}MB)",
                IsRippingProgress = true,
                RippingPercent = 0
            });

            // Shared with the episode and extra monitors below
            var titleContext = new TitleContext
            {
                allTitles = allTitles, minMinutes = minMinutes, maxMinutes = maxMinutes, titleSizes = titleSizes,
                episodeCount = episodeCount, tempPath = tempPath, episodeBytesToRip = episodeBytesToRip,
                totalBytesToRip = totalBytesToRip, userSelectedExtras = userSelectedExtras,
                rip = new RipContext
                {
                    progress = progress, cancellationToken = cancellationToken, settings = settings, showTitle = showTitle,
                    transcode = transcode, handBrakePreset = handBrakePreset, logger = logger
                }
            };

            // Titles are ripped strictly in dialog order, one MakeMKV call at a time on this
            // drive.
            foreach (var tnum in finalSelectedTitles)
            {
                episodeIndex++;
                // Cancellation is checked before each title. The same token also flows into
                // MakeMKV and the size monitor.
                cancellationToken.ThrowIfCancellationRequested();
                
                int episodeNumber = currentEpisode;
                
                // Check if this title is a 2-part episode
                bool isTwoPartEpisode = titleInfoByNumber.ContainsKey(tnum) && titleInfoByNumber[tnum].IsTwoPartEpisode;
                
                // Example: with epStart 3 and a two-part first title, that title is named E03E04
                // and the next title E05.
                if (isTwoPartEpisode)
                {
                    // 2-part episode: one file spanning two episode numbers
                    currentEpisode += 2;
                    logger.LogInfo($"Title {tnum} is 2-part: will span E{episodeNumber:D2}-E{episodeNumber+1:D2}");
                }
                else
                {
                    // Regular episode: increment by 1
                    currentEpisode += 1;
                }
                
                // Get title size from the selected title info to set target progress
                long titleSize = titleSizes.ContainsKey(tnum) ? titleSizes[tnum] : 1800000000;
                
                // Format episode numbers properly for 2-part episodes
                string episodeLabel;
                string episodeDisplay;
                string fileName;
                
                // Two-part files carry both episode numbers, as in "Show - S01E03E04.mkv".
                // episodeLabel is reused when the ripped file is renamed below.
                if (isTwoPartEpisode)
                {
                    int epNum1 = episodeNumber;
                    int epNum2 = episodeNumber + 1;
                    episodeLabel = $"{epNum1:D2}E{epNum2:D2}";
                    episodeDisplay = $"{showTitle} S{seasonPadded}E{epNum1:D2}E{epNum2:D2}";
                    fileName = $"{showTitle} - S{seasonPadded}E{epNum1:D2}E{epNum2:D2}.mkv";
                }
                else
                {
                    episodeLabel = $"{episodeNumber:D2}";
                    episodeDisplay = $"{showTitle} S{seasonPadded}E{episodeNumber:D2}";
                    fileName = $"{showTitle} - S{seasonPadded}E{episodeLabel}.mkv";
                }
                
                long expectedSizeBytes = titleSize;
                
                logger.LogInfo($"Starting episode {episodeIndex}/{episodeCount}: Title {tnum} → {episodeDisplay}");
                logger.LogInfo($"Expected size: {titleSize / (1024 * 1024)}MB, Output: {fileName}");
                // RippingPercent is the share of bytes from titles already done: 2 GB done out of
                // 8 GB reports 25.
                progress?.Report(new RipProgress 
                { 
                    StatusMessage = $"Ripping ({episodeIndex}/{episodeCount}): {episodeDisplay} 0MB/{expectedSizeBytes / (1024 * 1024)}MB",
                    IsRippingProgress = true,
                    RippingPercent = (int)((completedBytes * 100) / totalBytesToRip)
                });

                progress?.Report(new RipProgress 
                { 
                    StatusMessage = $"Starting episode {episodeIndex}/{episodeCount}: {episodeDisplay}",
                    IsRippingProgress = true,
                    RippingPercent = (int)((completedBytes * 100) / totalBytesToRip)
                });

                // Calculate base bytes BEFORE this episode
                long completedBytesBeforeThisEpisode = completedBytes;
                // The monitor watches the output file grow while MakeMKV runs; it stops once
                // monitoringActive is cleared after the call and is awaited then.
                titleContext.episodeIndex = episodeIndex;
                // The monitor reads the shared titleContext, whose episodeIndex was just set, plus
                // the bytes done before this episode. That lets it report overall progress while
                // the output file grows.
                var episodeMonitor = new EpisodeRipState
                {
                    episodeDisplay = episodeDisplay, expectedSizeBytes = expectedSizeBytes,
                    totalBytesForMonitoring = totalBytesToRip, completedBytesBeforeThisEpisode = completedBytesBeforeThisEpisode,
                    totalMBForMonitoring = totalMB, monitoringActive = true, titles = titleContext
                };
                // The monitor runs on the thread pool during the MakeMKV call. Clearing
                // monitoringActive after the call and then awaiting the task stops it before the
                // next title starts.
                var monitorTask = Task.Run(episodeMonitor.MonitorRipAsync, cancellationToken);

                // Log per-command details for tracking
                logger.LogSeparator($"RIPPING EPISODE {episodeIndex}/{episodeCount}");
                logger.LogInfo($"Title: {tnum}");
                logger.LogInfo($"Episode: {episodeDisplay}");
                logger.LogInfo($"Expected size: {titleSize / (1024*1024)}MB");
                
                // Build and log full MakeMKV command
                string makemkvCommand = $"mkv {mkvDrive} {tnum} \"{tempPath}\"";
                logger.LogInfo($"Command: {makemkvCommand}");

                // This wall-clock start time is used both for the too-fast check and for file
                // validation below.
                DateTime makemkvStartTime = DateTime.Now;
                // RetryMakeMKVOperationAsync wraps the mkv command for this title and returns a
                // success flag together with output and error text.
                var (success, output, error) = await RetryMakeMKVOperationAsync(
                    () => RunProcessAsync(settings.MakeMKVPath, makemkvCommand, cancellationToken),
                    $"Episode {episodeIndex} ({episodeDisplay})",
                    logger,
                    progress,
                    cancellationToken
                );
                episodeMonitor.monitoringActive = false;
                await monitorTask;
                TimeSpan makemkvDuration = DateTime.Now - makemkvStartTime;
                
                // Check if MakeMKV failed
                if (!success)
                {
                    // A failed rip is logged with its full output, shown in an awaited dialog, and
                    // skipped. Its episode numbers stay used, and its bytes are not added to
                    // completedBytes.
                    logger.LogSeparator("MAKEMKV ERROR DETECTED");
                    logger.LogError($"Episode {episodeIndex}: {error}");
                    logger.LogError($"MakeMKV output:");
                    logger.LogError(output);
                    logger.LogSeparator("");
                    
                    // Show error dialog to user
                    await ShowErrorPopupAsync(
                        "MakeMKV Error",
                        $"Episode {episodeIndex} ({episodeDisplay}) failed to rip:\n\n" +
                        $"{error}\n\n" +
                        $"Check log file for details:\n" +
                        $"{logger.LogFilePath}"
                    );
                    
                    // Continue with next episode, don't abort entire rip
                    continue;
                }
                
                // Check if rip duration is suspicious (MakeMKV failed silently)
                if (makemkvDuration.TotalSeconds < 30)
                {
                    // A rip that finishes in under 30 seconds is treated as failed and skipped
                    // without searching for its file, even when MakeMKV reported success.
                    logger.LogError($"MakeMKV completed suspiciously fast ({makemkvDuration.TotalSeconds:F0}s) - likely failed silently");
                    progress?.Report(new RipProgress 
                    { 
                        StatusMessage = $"ERROR: MakeMKV failed for episode {episodeIndex} (completed in {makemkvDuration.TotalSeconds:F0}s)" 
                    });
                    continue;  // Skip to next episode
                }
                
                logger.LogInfo($"Episode {episodeIndex} ripped in {makemkvDuration.TotalMinutes:F1} minutes");
                
                // Find and rename the ripped file
                logger.LogSeparator("FILE VALIDATION");
                string? rippedFile = null;
                // Up to five searches run one second apart, the first with no delay, giving the
                // new file time to appear in the folder listing.
                int validationAttempts = 5;
                
                for (int attempt = 0; rippedFile == null && attempt < validationAttempts; attempt++)
                {
                    if (attempt > 0)
                    {
                        logger.LogInfo($"Retry {attempt}/{validationAttempts}: Searching for ripped file...");
                        await Task.Delay(1000);
                    }
                    
                    // Picks the most recently written MKV in the disc folder, searching subfolders
                    // but skipping Extras paths, transcode and mkvmerge temp paths, and any path
                    // in mkvMergeActiveFiles. Earlier renamed episodes lose to the new file by
                    // write time.
                    rippedFile = Directory.GetFiles(tempPath, "*.mkv", SearchOption.AllDirectories)
                        .Where(f => !f.Contains("Extras", StringComparison.OrdinalIgnoreCase))
                        .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase))
                        .Where(f => !f.Contains(".mkvmerge_temp", StringComparison.OrdinalIgnoreCase))
                        .Where(f => !mkvMergeActiveFiles.ContainsKey(f))
                        .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                        .FirstOrDefault();
                }
                
                // Final name for this episode
                string expectedFileName = $"{showTitle} - S{seasonPadded}E{episodeLabel}.mkv";
                string targetPath = Path.Combine(tempPath, expectedFileName);
                
                if (rippedFile != null && File.Exists(rippedFile))
                {
                    logger.LogInfo($"Found ripped file: {Path.GetFileName(rippedFile)} (full path: {rippedFile})");
                    
                    // Validate file BEFORE rename
                    logger.LogInfo($"Validating ripped file...");
                    // Validation receives the expected size and the MakeMKV start time. A failing
                    // file is deleted and its episode skipped, without stopping later titles.
                    if (!ValidateRippedFile(rippedFile, expectedSizeBytes, makemkvStartTime, logger))
                    {
                        logger.LogSeparator("VALIDATION FAILURE");
                        logger.LogError($"File validation FAILED for episode {episodeIndex}");
                        
                        // Log temp folder for recovery
                        logger.LogInfo($"TEMP FOLDER CONTENTS AT FAILURE:");
                        try
                        {
                            var tempFiles = Directory.GetFiles(tempPath, "*.*", SearchOption.AllDirectories);
                            logger.LogInfo($"Total files: {tempFiles.Length}");
                            foreach (var f in tempFiles)
                            {
                                var fi = new FileInfo(f);
                                logger.LogInfo($"  - {Path.GetFileName(f)}: {fi.Length / (1024*1024)}MB, Created: {fi.CreationTime:HH:mm:ss}, Modified: {fi.LastWriteTime:HH:mm:ss}");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning($"Could not list temp folder contents: {ex.Message}");
                        }
                        
                        logger.LogInfo($"RECOVERY SUGGESTIONS:");
                        logger.LogInfo($"  1. Check if previous episode's file was reused (check timestamps)");
                        logger.LogInfo($"  2. Verify MakeMKV actually ripped a new file (check creation time)");
                        logger.LogInfo($"  3. If issue persists, manually clean temp folder before next disc");
                        logger.LogSeparator("");
                        
                        progress?.Report(new RipProgress 
                        { 
                            StatusMessage = $"ERROR: Episode {episodeIndex} validation failed - see log for details"
                        });
                        
                        // Delete invalid file and skip to next episode (don't abort entire rip)
                        try
                        {
                            File.Delete(rippedFile);
                            logger.LogInfo($"Deleted invalid file: {Path.GetFileName(rippedFile)}");
                            continue;  // Skip to next episode
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning($"Could not delete invalid file: {ex.Message}");
                            continue;  // Skip to next episode
                        }
                    }
                    
                    logger.LogInfo($"✓ File validation PASSED for episode {episodeIndex}");
                    
                    // Now rename
                    try
                    {
                        // Moving with overwrite replaces any file with the same episode name
                        // already in the disc folder.
                        File.Move(rippedFile, targetPath, true);
                        logger.LogInfo($"Renamed: {Path.GetFileName(rippedFile)} → {expectedFileName}");
                        Console.WriteLine($"[DEBUG] Renamed to: {expectedFileName}");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError($"Rename failed: {Path.GetFileName(rippedFile)} → {expectedFileName}", ex);
                        progress?.Report(new RipProgress { StatusMessage = $"Rename error: {ex.Message}" });
                        // If the rename fails, the file keeps its MakeMKV name, and that path is
                        // the one remuxed and queued.
                        targetPath = rippedFile;  // Keep original name if rename fails
                    }
                }
                else
                {
                    // No file found after all attempts skips the episode. Errors while listing the
                    // folder for the log are ignored.
                    logger.LogError($"Ripped file not found for episode {episodeIndex} in {tempPath} after {validationAttempts} attempts");
                    logger.LogInfo($"Searched in: {tempPath} (recursive)");
                    
                    // Try to list what IS in the directory
                    try
                    {
                        var dirFiles = Directory.GetFiles(tempPath, "*.*", SearchOption.AllDirectories);
                        logger.LogInfo($"Files found in directory: {dirFiles.Length}");
                        foreach (var df in dirFiles.Take(10))
                        {
                            logger.LogInfo($"  - {df}");
                        }
                    }
                    catch { }
                    
                    progress?.Report(new RipProgress { StatusMessage = $"ERROR: Could not find ripped file for episode {episodeIndex}" });
                    continue;
                }

                // Check for unknown streams (needs track selection)
                titleInfoByNumber.TryGetValue(tnum, out var currentTitleInfo);
                // TrackSelectionNeeded decides from the dialog row whether a remux with the chosen
                // tracks is needed. A title missing from the rows passes null.
                bool needsTrackSelection = TrackSelectionNeeded(currentTitleInfo);
                string episodeFilePath = targetPath;
                // The path and index are copied into locals, so the background remux and the queue
                // call capture values that later iterations leave unchanged.
                int episodeNumberForLog = episodeIndex;

                // Queued for transcoding once the file is final: after the background remux, or now.
                var episodeForQueue = new EpisodeRipState { episodeFilePath = episodeFilePath, episodeNumberForLog = episodeNumberForLog,
                    titles = new TitleContext { rip = new RipContext { progress = progress, settings = settings, transcode = transcode, handBrakePreset = handBrakePreset, logger = logger } } };

                // ========== BACKGROUND AUDIO/SUBTITLE REMUX ==========
                // Do NOT block next episode. Run the remux in the background.
                if (needsTrackSelection && File.Exists(episodeFilePath))
                {
                    // The job is registered under the file name before the task starts. The wait
                    // loop before the non-transcode moves looks for unfinished jobs whose file
                    // still exists in this disc folder.
                    var job = MkvMergeJobTracker.Add(Path.GetFileName(episodeFilePath));
                    progress?.Report(new RipProgress 
                    { 
                        StatusMessage = $"Episode {episodeNumberForLog}: audio/subtitle remux running in background."
                    });

                    // Not awaited: the loop moves on to the next title while mkvmerge works.
                    // Because foreach gives each lambda its own tnum, every task reads its own
                    // title's row.
                    _ = Task.Run(async () =>
                    {
                        bool remuxOk = false;
                        try
                        {
                            // Selected audio streams are passed in TypeIndex order and subtitles
                            // in row order, both as stream indexes. The default audio is the first
                            // row flagged IsDefaultOutput.
                            var audioTracks = titleInfoByNumber.ContainsKey(tnum) 
                                ? titleInfoByNumber[tnum].AudioTrackDetails
                                    .Where(a => a.IsSelected)
                                    .OrderBy(a => a.TypeIndex)
                                    .Select(a => a.StreamIndex.ToString()).ToArray()
                                : Array.Empty<string>();
                            var subtitleTracks = titleInfoByNumber.ContainsKey(tnum) 
                                ? titleInfoByNumber[tnum].SubtitleTrackDetails
                                    .Where(s => s.IsSelected)
                                    .Select(s => s.StreamIndex.ToString()).ToArray()
                                : Array.Empty<string>();
                            var defaultAudio = titleInfoByNumber.ContainsKey(tnum) 
                                ? titleInfoByNumber[tnum].AudioTrackDetails
                                    .Where(a => a.IsDefaultOutput)
                                    .OrderBy(a => a.TypeIndex)
                                    .Select(a => a.StreamIndex.ToString()).FirstOrDefault()
                                : null;
                            string? defaultSubtitle = titleInfoByNumber.ContainsKey(tnum) 
                                ? titleInfoByNumber[tnum].SubtitleTrackDetails
                                    .Where(s => s.IsDefaultOutput)
                                    .Select(s => s.StreamIndex.ToString()).FirstOrDefault()
                                : null;
                            
                            remuxOk = await BackgroundMkvMerge(episodeFilePath, audioTracks, subtitleTracks, defaultAudio, defaultSubtitle, settings.MkvMergePath, cancellationToken, logger, progress, job);
                        }
                        finally
                        {
                            // Runs even when the remux fails or throws, so the job is always
                            // completed and the episode is still handed to QueueForTranscode.
                            MkvMergeJobTracker.Complete(job, remuxOk);
                            episodeForQueue.QueueForTranscode();
                        }
                    });
                }
                else
                {
                    // Without a remux, the renamed file is handed to QueueForTranscode straight
                    // away.
                    episodeForQueue.QueueForTranscode();
                }
                
                // completedBytes grows by the estimated size rather than the actual file size, and
                // only for titles that got this far.
                completedBytes += titleSize;
                
                // The per-episode message uses index over episodeCount, so 3 of 4 gives 75%, while
                // the live bar uses bytes.
                int overallPercent = (episodeIndex * 100) / episodeCount;
                progress?.Report(new RipProgress { 
                    StatusMessage = $"Completed episode {episodeIndex}/{episodeCount} - Overall: {overallPercent}%",
                    IsRippingProgress = true,
                    RippingPercent = overallPercent
                });

                // Delay between MakeMKV commands to let MakeMKV fully release drive and clean up
                if (episodeIndex < episodeCount)
                {
                    // The half-second pause between MakeMKV calls is skipped after the episode
                    // whose index reaches episodeCount.
                    await Task.Delay(500);
                }
                
                currentStep++;
                ReportProgress(progress, currentStep, estimatedSteps, scanStopwatch, null);
            }

            progress?.Report(new RipProgress { StatusMessage = "Ripping complete", IsRippingProgress = true, RippingPercent = 100 });
            // Checked once more after the last episode, so a cancel during the final title stops
            // the extras and file moves.
            cancellationToken.ThrowIfCancellationRequested();
            logger.LogInfo("All episodes renamed individually");
            currentStep++;
            ReportProgress(progress, currentStep, estimatedSteps, scanStopwatch, null);
            
            // Rip selected extras
            int extraIndex = 0;
            if (userSelectedExtras != null && userSelectedExtras.Count > 0)
            {
                // Created only when extras were chosen. completedBytesBeforeExtras lets each
                // extra's monitor count the extra bytes done so far separately from the episode
                // bytes.
                string extrasPath = Path.Combine(tempPath, "Extras");
                Directory.CreateDirectory(extrasPath);
                
                long completedBytesBeforeExtras = completedBytes;
                
                foreach (var extraTitle in userSelectedExtras)
                {
                    extraIndex++;
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // Extras use their scanned in-range size or a fixed 1,000,000,000-byte
                    // fallback, the same figure used in the total computed before ripping.
                    long extraExpectedSize = titleSizes.ContainsKey(extraTitle) ? titleSizes[extraTitle] : 1000000000;
                    string extraDisplay = $"{showTitle} S{seasonPadded} D{discLabel} - Extra {extraIndex:D2}";
                    
                    progress?.Report(new RipProgress 
                    { 
                        StatusMessage = $"Starting extra {extraIndex}/{userSelectedExtras.Count}: {extraDisplay}",
                        IsRippingProgress = true,
                        RippingPercent = (int)((completedBytes * 100) / totalBytesToRip)
                    });
                    
                    // Extras go into their own subfolder, which the episode file search above
                    // excludes by name. The monitor adds the extras done so far to all episode
                    // bytes and stops once extraMonitoringActive is cleared.
                    titleContext.extraIndex = extraIndex;
                    var extraMonitor = new ExtraRipState
                    {
                        extraExpectedSize = extraExpectedSize, extraMonitoringActive = true,
                        extras = new ExtrasContext { extrasPath = extrasPath, completedExtrasBytes = completedBytes - completedBytesBeforeExtras, titles = titleContext }
                    };
                    var extraMonitorTask = Task.Run(extraMonitor.MonitorExtraAsync, cancellationToken);
                    
                    // Rip extra to Extras folder
                    await RunProcessAsync(settings.MakeMKVPath, $"mkv {mkvDrive} {extraTitle} \"{extrasPath}\"", cancellationToken);

                    // Clearing the flag and then awaiting the monitor ensures it has stopped
                    // before the extra's file is looked up and renamed.
                    extraMonitor.extraMonitoringActive = false;
                    await extraMonitorTask;
                    
                    completedBytes += extraExpectedSize;
                    
                    // Rename extra file to proper naming scheme
                    var extraFiles = Directory.GetFiles(extrasPath, "*.mkv")
                        .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(f => new FileInfo(f).CreationTime)
                        .ToList();
                    
                    // Only top-level MKVs in the Extras folder are considered, and the newest by
                    // creation time is taken as this extra. If none exists, renamedPath stays
                    // empty and the extra is neither renamed nor queued.
                    string renamedPath = "";
                    if (extraFiles.Count > 0)
                    {
                        string oldPath = extraFiles[0];
                        // Extras are numbered by their position in the user's list, for example
                        // "Show S01 D2 - Extra 03.mkv".
                        string newExtraFileName = $"{showTitle} S{seasonPadded} D{discLabel} - Extra {extraIndex:D2}.mkv";
                        renamedPath = Path.Combine(extrasPath, newExtraFileName);
                        
                        try
                        {
                            File.Move(oldPath, renamedPath, true);
                            progress?.Report(new RipProgress { StatusMessage = $"Extra renamed to: {newExtraFileName}" });
                        }
                        catch (Exception rnEx)
                        {
                            progress?.Report(new RipProgress { StatusMessage = $"Extra rename failed: {rnEx.Message}" });
                            renamedPath = oldPath;  // Keep original if rename fails
                        }
                    }
                    
                    // ========== IMMEDIATE TRANSCODING FOR TV EXTRAS ==========
                    // Queue for transcoding immediately if destination can be determined.
                    if (transcode && !string.IsNullOrEmpty(renamedPath) && File.Exists(renamedPath))
                    {
                        // Try to determine the FileBot destination immediately
                        string cacheKey = $"{showTitle}_S{seasonPadded}";  // Cache key for TV shows
                        // FileBot destinations are looked up per show and season, for example
                        // "Show_S01". A hit lets this extra be queued now, with that folder as its
                        // extras parent.
                        string? cachedDestination = TranscodeQueueManager.GetFileBotDestination(cacheKey);
                        
                        if (!string.IsNullOrEmpty(cachedDestination))
                        {
                            // We already know the destination from first episode
                            logger?.LogInfo($"Found cached FileBot destination for {cacheKey}: {cachedDestination}");
                            logger?.LogInfo($"Queueing TV extra {extraIndex} immediately with correct destination");
                            
                            TranscodeQueueManager.AddToQueue(
                                mode: "TV",
                                preset: handBrakePreset,
                                inputFile: renamedPath,
                                outputFolder: settings.TVFolder,
                                handBrakePath: settings.HandBrakePath,
                                fileBotPath: "",
                                extrasParentFolder: cachedDestination);
                            
                            progress?.Report(new RipProgress { StatusMessage = $"TV extra {extraIndex} queued immediately (destination known)" });
                            
                            // Ensure the transcoder service is running to pick up the extra
                            if (settings.MaxConcurrentTranscodes > 0)
                            {
                                // Don't need keyFor delegate since destination is already known and passed directly
                                TranscodeQueueManager.StartTranscoderIfNeeded(keyFor: null);
                            }
                        }
                        else
                        {
                            // Fallback: defer queueing until first episode is transcoded
                            string tvId = $"{showTitle}_S{seasonPadded}_D{discLabel}";
                            // Without a cached destination, the extra is appended to a pending
                            // JSON file in the queue folder. There is one such file per show,
                            // season and disc.
                            string transcodeQueuePath = !string.IsNullOrEmpty(settings.TempFolder) ? settings.TempFolder : TranscodeQueueManager.GetQueuePath();
                            // Runs of characters other than letters, digits and underscore become
                            // one underscore, so "My Show_S01_D2" gives
                            // "My_Show_S01_D2.pending_tv_extras.json".
                            string pendingPath = Path.Combine(transcodeQueuePath, $"{Regex.Replace(tvId, @"[^\w\d]+", "_")}.pending_tv_extras.json");
                            
                            var pendingExtra = new Dictionary<string, string>
                            {
                                ["file"] = renamedPath,
                                ["preset"] = handBrakePreset,
                                ["tv-output"] = settings.TVFolder,
                                ["handbrake"] = settings.HandBrakePath,
                                ["log-file"] = logger?.LogFilePath ?? "",
                                ["queue-path"] = !string.IsNullOrEmpty(settings.TempFolder) ? settings.TempFolder : TranscodeQueueManager.GetQueuePath(),
                                ["tv-id"] = tvId,
                                ["show-title"] = showTitle,
                                ["season"] = season.ToString()
                            };
                            
                            List<Dictionary<string, string>> pendingExtras;
                            // The file is read, appended to and rewritten in full. An unreadable
                            // or invalid file is replaced by a list holding only this extra.
                            if (File.Exists(pendingPath))
                            {
                                try
                                {
                                    pendingExtras = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, string>>>(
                                        File.ReadAllText(pendingPath)) ?? new List<Dictionary<string, string>>();
                                }
                                catch
                                {
                                    pendingExtras = new List<Dictionary<string, string>>();
                                }
                            }
                            else
                            {
                                pendingExtras = new List<Dictionary<string, string>>();
                            }
                            
                            pendingExtras.Add(pendingExtra);
                            string json = System.Text.Json.JsonSerializer.Serialize(pendingExtras, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                            File.WriteAllText(pendingPath, json);
                            
                            logger?.LogInfo($"TV extra {extraIndex} added to pending extras file: {pendingPath}");
                            logger?.LogInfo("Extra will be queued AFTER first episode is transcoded and organized by FileBot");
                            progress?.Report(new RipProgress { StatusMessage = "Bonus features will transcode automatically once the episodes are complete (may take a few minutes to start)" });
                        }
                    }
                    
                    // Extras advance currentStep without calling ReportProgress. Their percentage
                    // comes from bytes done over the total instead.
                    currentStep++;
                    // Integer division truncates: 7 GB done out of 8 GB reports 87.
                    int extraOverallPercent = (int)((completedBytes * 100) / totalBytesToRip);
                    progress?.Report(new RipProgress { 
                        StatusMessage = $"Completed extra {extraIndex}/{userSelectedExtras.Count} - Overall: {extraOverallPercent}%",
                        IsRippingProgress = true,
                        RippingPercent = extraOverallPercent
                    });
                }
            }

            // With transcoding, files are moved and cleaned up after HandBrake runs
            if (!transcode)
            {
                // Background remuxes of this disc's episodes finish before the files are moved
                while (MkvMergeJobTracker.Snapshot().Any(j => j.CompletedAt == null && File.Exists(Path.Combine(tempPath, j.FileName))))
                    await Task.Delay(500, cancellationToken);

                // NO transcode - run FileBot now and clean up temp folder
                if (!settings.SkipFileBot && !string.IsNullOrEmpty(settings.FileBotPath))
                {
                    // FileBot is used only when it is not skipped in settings and a path is
                    // configured. Otherwise the last branch moves files to Show/Season N under the
                    // TV folder.
                    progress?.Report(new RipProgress { StatusMessage = "Running FileBot to organize files..." });

                    // Step 1: Move main episode files
                    var mkvFiles = Directory.GetFiles(tempPath, "*.mkv");
                    // Only top-level MKVs are passed to FileBot. Extras stay in their subfolder
                    // and are moved separately once a destination is known.
                    var mainEpisodeFiles = mkvFiles.Where(f => !f.Contains("Extras", StringComparison.OrdinalIgnoreCase)).ToList();
                    string mkvArgs = string.Join(" ", mainEpisodeFiles.Select(f => $"\"{f}\""));

                    // Double quotes in the user's format pattern are backslash-escaped, so the
                    // pattern stays one quoted argument.
                    string escapedPattern = settings.FileBotTVPattern.Replace("\"", "\\\"");
                    string filebotArgs = $"-rename {mkvArgs} -non-strict --db TheTVDB --format \"{escapedPattern}\" " +
                                       $"--output \"{settings.TVFolder}\" --action move --conflict replace";

                    // FileBot runs against TheTVDB with non-strict matching, the move action and
                    // replace on conflict, writing into the TV folder.
                    var filebotResult = await RunProcessAsync(settings.FileBotPath, filebotArgs, cancellationToken);

                    // Success is judged only by the absence of "Failed" and "Error" anywhere in
                    // the output, ignoring case.
                    if (!filebotResult.Contains("Failed", StringComparison.OrdinalIgnoreCase) &&
                        !filebotResult.Contains("Error", StringComparison.OrdinalIgnoreCase))
                    {
                        progress?.Report(new RipProgress { StatusMessage = "FileBot completed successfully" });

                        // Verify all episode files were moved
                        foreach (var mkvFile in mainEpisodeFiles)
                        {
                            // Episode files still present after a reported success only produce a
                            // warning; they are not retried.
                            if (File.Exists(mkvFile))
                            {
                                progress?.Report(new RipProgress { 
                                    StatusMessage = $"WARNING: {Path.GetFileName(mkvFile)} not moved"
                                });
                            }
                        }

                        // Step 2: Move extras to FileBot's destination folder
                        string extrasFolder = Path.Combine(tempPath, "Extras");
                        if (Directory.Exists(extrasFolder))
                        {
                            logger?.LogInfo($"Finding FileBot TV destination folder for extras (with retry)...");
                            progress?.Report(new RipProgress { StatusMessage = $"Finding FileBot TV destination for extras..." });
                            
                            // The extras destination is found from FileBot's output and the TV
                            // folder by a search that retries.
                            string fileBotDestFolder = await FindFileBotTVDestinationFolderWithRetry(showTitle, season, settings.TVFolder, filebotResult, progress, logger);

                            // Create Extras subfolder inside the TV destination folder
                            string tvExtrasDestFolder = Path.Combine(fileBotDestFolder, "Extras");
                            
                            logger?.LogInfo($"FileBot TV destination found: {fileBotDestFolder}");
                            logger?.LogInfo($"TV extras will be moved to: {tvExtrasDestFolder}");
                            System.Console.WriteLine($"[DEBUG] Using FileBot destination for TV extras: {tvExtrasDestFolder}");

                            var extrasFiles = Directory.GetFiles(extrasFolder, "*.mkv");
                            // Sorting by name keeps already numbered extras in their order, since
                            // two-digit numbers sort correctly up to 99. Numbering then restarts
                            // from 01.
                            var sortedExtrasFiles = extrasFiles.OrderBy(f => f).ToList();
                            int successCount = 0;
                            int failureCount = 0;

                            for (int extraIdx = 0; extraIdx < sortedExtrasFiles.Count; extraIdx++)
                            {
                                string renamedExtraFileName = $"{showTitle} S{seasonPadded} D{discLabel} - Extra {extraIdx + 1:D2}.mkv";
                                string renamedPath = Path.Combine(extrasFolder, renamedExtraFileName);

                                try
                                {
                                    // A file that already has its target name is not moved. If the
                                    // rename fails, the file is moved under its current name.
                                    if (sortedExtrasFiles[extraIdx] != renamedPath)
                                    {
                                        File.Move(sortedExtrasFiles[extraIdx], renamedPath, true);
                                    }
                                }
                                catch
                                {
                                    // If rename fails, use original path
                                    renamedPath = sortedExtrasFiles[extraIdx];
                                }

                                // Each extra is moved with retries into an Extras folder inside
                                // the FileBot destination. Outcomes are only counted and reported.
                                bool moveSucceeded = await MoveExtraWithRetry(renamedPath, tvExtrasDestFolder, progress, logger, cancellationToken);
                                
                                if (moveSucceeded)
                                {
                                    successCount++;
                                }
                                else
                                {
                                    failureCount++;
                                }
                            }
                            
                            if (failureCount > 0)
                            {
                                logger?.LogWarning($"TV extras move complete: {successCount} succeeded, {failureCount} failed");
                                progress?.Report(new RipProgress { StatusMessage = $"TV extras: {successCount} moved, {failureCount} failed (check logs)" });
                            }
                            else
                            {
                                logger?.LogInfo($"All {successCount} TV extras moved successfully");
                                progress?.Report(new RipProgress { StatusMessage = $"All {successCount} TV extras moved successfully" });
                            }
                        }
                    }
                    else
                    {
                        // When FileBot's output looks like a failure, episodes move by hand into
                        // TVFolder/Show/Season N under their ripped names, and extras are
                        // renumbered into an Extras subfolder.
                        progress?.Report(new RipProgress { StatusMessage = "FileBot failed, using manual organization" });

                        // Fallback: manual move
                        string targetShowPath = Path.Combine(settings.TVFolder, showTitle, $"Season {seasonNumber}");
                        Directory.CreateDirectory(targetShowPath);

                        var fallbackFiles = Directory.GetFiles(tempPath, "*.mkv");
                        foreach (var mkvFile in fallbackFiles.Where(f => !f.Contains("Extras", StringComparison.OrdinalIgnoreCase)))
                        {
                            string dest = Path.Combine(targetShowPath, Path.GetFileName(mkvFile));
                            await SafeMoveAsync(mkvFile, dest, progress, cancellationToken);
                            progress?.Report(new RipProgress { StatusMessage = $"Moved {Path.GetFileName(mkvFile)} to {targetShowPath}" });
                        }

                        // Move extras with sequential naming to extras subfolder
                        string extrasPath = Path.Combine(tempPath, "Extras");
                        if (Directory.Exists(extrasPath))
                        {
                            string extrasDestPath = Path.Combine(targetShowPath, "Extras");
                            Directory.CreateDirectory(extrasDestPath);
                            
                            var fallbackExtrasFiles = Directory.GetFiles(extrasPath, "*.mkv");
                            var sortedFallbackExtrasFiles = fallbackExtrasFiles.OrderBy(f => f).ToList();
                            
                            for (int extraIdx = 0; extraIdx < sortedFallbackExtrasFiles.Count; extraIdx++)
                            {
                                string renamedExtraFileName = $"{showTitle} S{seasonPadded} D{discLabel} - Extra {extraIdx + 1:D2}.mkv";
                                string extraDestFile = Path.Combine(extrasDestPath, renamedExtraFileName);
                                await SafeMoveAsync(sortedFallbackExtrasFiles[extraIdx], extraDestFile, progress, cancellationToken);
                                progress?.Report(new RipProgress { StatusMessage = $"Moved extra: {renamedExtraFileName}" });
                            }
                        }
                    }
                    
                }
                else
                {
                    // FileBot skipped - just organize without renaming
                    string targetShowPath = Path.Combine(settings.TVFolder, showTitle, $"Season {seasonNumber}");
                    // With FileBot skipped, files keep their ripped names and only change folders.
                    // Extras are not renumbered here.
                    Directory.CreateDirectory(targetShowPath);

                    var mkvFiles = Directory.GetFiles(tempPath, "*.mkv");
                    foreach (var mkvFile in mkvFiles.Where(f => !f.Contains("Extras", StringComparison.OrdinalIgnoreCase)))
                    {
                        string dest = Path.Combine(targetShowPath, Path.GetFileName(mkvFile));
                        await SafeMoveAsync(mkvFile, dest, progress, cancellationToken);
                        progress?.Report(new RipProgress { StatusMessage = $"Moved {Path.GetFileName(mkvFile)} to {targetShowPath}" });
                    }

                    // Move extras to extras subfolder
                    string extrasPath = Path.Combine(tempPath, "Extras");
                    if (Directory.Exists(extrasPath))
                    {
                        string extrasDestPath = Path.Combine(targetShowPath, "Extras");
                        Directory.CreateDirectory(extrasDestPath);
                        
                        var extraFiles = Directory.GetFiles(extrasPath, "*.mkv");
                        for (int extraIdx = 0; extraIdx < extraFiles.Length; extraIdx++)
                        {
                            string extraFile = extraFiles[extraIdx];
                            string destPath = Path.Combine(extrasDestPath, Path.GetFileName(extraFile));
                            await SafeMoveAsync(extraFile, destPath, progress, cancellationToken);
                            progress?.Report(new RipProgress { StatusMessage = $"Moved extra {Path.GetFileName(extraFile)}" });
                        }
                    }
                }
                
                // Cleanup temp folder
                try
                {
                    // The disc folder is deleted only when no .mkv, .srt, .ass or .sub file
                    // remains anywhere inside it. Any error is ignored, so the task still goes on
                    // to eject the disc.
                    var remainingFiles = Directory.EnumerateFiles(tempPath, "*.*", SearchOption.AllDirectories);
                    if (!remainingFiles.Any(f => f.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".srt", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ass", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".sub", StringComparison.OrdinalIgnoreCase)))
                    {
                        Directory.Delete(tempPath, true);
                    }
                    else
                    {
                        progress?.Report(new RipProgress { StatusMessage = "MKV files remain, not cleaning up" });
                    }
                }
                catch { }
            }

            // The drive is ejected in both transcode and non-transcode modes, once all ripping and
            // any moves have finished.
            EjectDrive(drive, progress);

            // Send Telegram notification
            try
            {
                // Notification failures are only reported as a status message and never fail the
                // task.
                var telegramService = new Services.TelegramNotificationService();
                if (telegramService.IsEnabled)
                {
                    await telegramService.SendRipCompleteNotification(
                        showTitle,
                        isTV: true,
                        discNumber: discLabel,
                        season: season
                    );
                }
            }
            catch (Exception tgEx)
            {
                progress?.Report(new RipProgress { StatusMessage = $"Telegram notification failed: {tgEx.Message}" });
            }
            
            if (transcode)
            {
                progress?.Report(new RipProgress { StatusMessage = "All episodes and extras have been queued for transcoding" });
            }
        }
        catch (Exception ex)
        {
            // Logs the failure and the task end with elapsed time, then rethrows, so the caller
            // receives the original exception.
            logger?.LogError("Task failed", ex);
            totalStopwatch.Stop();
            logger?.LogTaskEnd(false, totalStopwatch.Elapsed);
            taskFailed = true;
            throw;
        }
        finally
        {
            // Mark drive as no longer actively ripping (cleanup on success, error, or cancellation)
            SetDriveActive(drive, false);
            
            // The success record is written here only when the catch has not already written a
            // failure record. The logger is disposed in either case.
            if (logger != null)
            {
                totalStopwatch.Stop();
                if (!taskFailed) logger.LogTaskEnd(true, totalStopwatch.Elapsed);
                logger.Dispose();
            }
        }
    }
}
