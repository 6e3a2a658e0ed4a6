/*
 * Rips one movie disc from start to finish. ScanMovieDiscAsync runs a robot-mode info scan and
 * turns its TINFO, SINFO and CINFO lines into TitleInfo rows, per-title sizes, a disc type and the
 * largest title. RipMovieAsync shows those rows in a selection dialog with the largest title
 * preselected. It then rips the chosen main title into a per-movie temp folder, renames it,
 * applies an optional audio/subtitle remux (in the background when transcoding), and rips each
 * chosen extra into an Extras subfolder. After that it ejects, sends a notification, and either
 * leaves the files for the transcode queue or hands them to FileMovieAsync, which files them into
 * the movie folder. Progress goes out through IProgress<RipProgress>, and details go to a
 * TaskLogger that RipMovieAsync creates and disposes.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using AutoRipper.Services;
using MsBox.Avalonia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AutoRipper;

public static partial class RippingEngine
{
    /// <summary>
    /// Runs the robot-mode info scan of the disc and parses it into the titles for the selection
    /// dialog, with their sizes, the disc type and the largest title. A null movieTitle (multi-movie
    /// disc) skips the OMDb runtime hint.
    /// </summary>
    private static async Task<(List<TitleInfo> allTitlesList, Dictionary<int,long> titleSizes, bool isBluray, int largestTitle)> ScanMovieDiscAsync(
        AppSettings settings, string drive, string discArg, string? movieTitle, string movieYear, TaskLogger logger,
        IProgress<RipProgress>? progress, CancellationToken cancellationToken)
    {
        // Resets the shared progress display to zero before the scan, which can take a while with
        // no other report.
        progress?.Report(new RipProgress { PercentComplete = 0, Elapsed = TimeSpan.Zero, StatusMessage = "Scanning disc..." });

        // The whole scan output comes back as one string; every map below is built by matching its
        // lines again, so a scan with no usable lines leaves every map empty and the checks
        // further down decide what to throw.
        string scanOutput = await RunProcessAsync(settings.MakeMKVPath, $"--robot info {discArg}", cancellationToken);

        // Splitting on all three line-ending forms lets the ^-anchored patterns below match
        // whatever line endings the tool writes; blank lines are dropped.
        var lines = scanOutput.Split(new[] {"\r\n", "\n", "\r"}, StringSplitOptions.RemoveEmptyEntries);
        
        // Parse comments (TINFO Field 2)
        var commentMap = new Dictionary<int, string>();
        foreach (var line in lines)
        {
            // TINFO:0,2,0,"Memento_t00"
            var commentMatch = Regex.Match(line, @"^TINFO:(\d+),2,0,\""([^\""]*)\""");
            // When a title has several matching lines, the last one wins, because each assignment
            // overwrites the entry.
            if (commentMatch.Success)
            {
                int titleNum = int.Parse(commentMatch.Groups[1].Value);
                commentMap[titleNum] = commentMatch.Groups[2].Value;
            }
        }
        
        // Parse segment maps (TINFO Field 26) separately
        var segmentMaps = new Dictionary<int, string>();
        foreach (var line in lines)
        {
            // TINFO:0,26,0,"1,2,3" - Field 26 is SegmentMap
            var segmentMatch = Regex.Match(line, @"^TINFO:(\d+),26,0,\""([^\""]*)\""");
            if (segmentMatch.Success)
            {
                int titleNum = int.Parse(segmentMatch.Groups[1].Value);
                segmentMaps[titleNum] = segmentMatch.Groups[2].Value;
            }
        }
        
        // Parse playlist information (TINFO Field 16 - Playlist name)
        var playlistMap = new Dictionary<int, string>();
        // Unlike the comment pattern, this one needs at least one character between the quotes, so
        // an empty playlist name is skipped and the title ends up with "" as its Playlist.
        foreach (var line in lines)
        {
            // TINFO:0,16,0,"00013.mpls"
            var playlistMatch = Regex.Match(line, @"^TINFO:(\d+),16,0,""([^""]+)""");
            if (playlistMatch.Success)
            {
                int titleNum = int.Parse(playlistMatch.Groups[1].Value);
                string playlist = playlistMatch.Groups[2].Value;
                playlistMap[titleNum] = playlist;
            }
        }
        
        // Parse comprehensive title info including video details and source
        var titleInfoMap = new Dictionary<int, Dictionary<string, string>>();
        // Stores every non-empty TINFO value twice: under a generic "Field_N" key and, for the
        // field ids listed in the switch, under a readable name. Only the "Chapters" and
        // "SourceFileName" entries are read later in this method.
        foreach (var line in lines)
        {
            // Parse general TINFO fields including source info
            var tinfoMatch = Regex.Match(line, @"^TINFO:(\d+),(\d+),(\d+),""([^""]+)""");
            if (tinfoMatch.Success)
            {
                int titleNum = int.Parse(tinfoMatch.Groups[1].Value);
                int fieldId = int.Parse(tinfoMatch.Groups[2].Value);
                string value = tinfoMatch.Groups[4].Value;
                
                // Creates the inner dictionary the first time a title number shows up, so the
                // keyed writes below never miss.
                if (!titleInfoMap.ContainsKey(titleNum))
                    titleInfoMap[titleNum] = new Dictionary<string, string>();
                    
                titleInfoMap[titleNum][$"Field_{fieldId}"] = value;
                
                // Map known fields
                switch (fieldId)
                {
                    case 2:  titleInfoMap[titleNum]["Name"] = value; break;
                    case 8:  titleInfoMap[titleNum]["Chapters"] = value; break;
                    case 9:  titleInfoMap[titleNum]["Duration"] = value; break;
                    case 10: titleInfoMap[titleNum]["Size"] = value; break;
                    case 11: titleInfoMap[titleNum]["SizeBytes"] = value; break;
                    case 16: titleInfoMap[titleNum]["FileName"] = value; break;
                    case 19: titleInfoMap[titleNum]["VideoCodec"] = value; break;
                    case 20: titleInfoMap[titleNum]["VideoResolution"] = value; break;
                    case 21: titleInfoMap[titleNum]["VideoAspectRatio"] = value; break;
                    case 22: titleInfoMap[titleNum]["VideoFrameRate"] = value; break;
                    case 26: titleInfoMap[titleNum]["SegmentMap"] = value; break;
                    case 27: titleInfoMap[titleNum]["SourceFileName"] = value; break;
                    case 28: titleInfoMap[titleNum]["AngleInfo"] = value; break;
                    case 30: titleInfoMap[titleNum]["StreamsInfo"] = value; break;
                    case 31: titleInfoMap[titleNum]["AudioTracks"] = value; break;
                    case 32: titleInfoMap[titleNum]["SubtitleTracks"] = value; break;
                    case 33: titleInfoMap[titleNum]["TreeInfo"] = value; break;
                }
            }
        }

        // The license check runs on the raw output after parsing. Any one of these phrases stops
        // the whole rip with a message telling the user to renew the key, before any title is
        // shown.
        if (scanOutput.Contains("evaluation period has expired") || 
            scanOutput.Contains("enter a registration key") ||
            scanOutput.Contains("This application version is too old") ||
            scanOutput.Contains("Use MakeMKV BETA key"))
        {
            throw new Exception("MakeMKV license has expired! Please open MakeMKV and update your beta key from www.makemkv.com/forum/");
        }

        // Output with neither a drive line nor a title line means the disc could not be read at
        // all; this is thrown before the disc-type detection and title parsing below.
        if (!scanOutput.Contains("DRV:") && !scanOutput.Contains("TINFO:"))
        {
            throw new Exception("MakeMKV couldn't read the disc. Possible issues:\n- MakeMKV beta key expired\n- Disc is encrypted and needs updated keys\n- Drive not ready");
        }
        ParseDriveInfo(scanOutput, drive, progress);
        
        // Detect disc type - check CINFO first, then title size
        bool isBluray = false;
        // Stops at the first line that settles the question. A CINFO line naming a Blu-ray media
        // type wins outright; otherwise a field-10 size above 15,000,000,000 also marks the disc
        // as Blu-ray. Only a size written as plain digits in quotes can match that fallback
        // pattern.
        foreach (var line in lines)
        {
            // A "BD-R" substring also appears inside "BD-ROM" and "BD-RE", so that one test
            // already covers those two spellings.
            if (line.Contains("CINFO:") && (line.Contains("BD-ROM") || line.Contains("BD-R") || line.Contains("BD-RE") || line.Contains("Blu-ray disc")))
            {
                isBluray = true;
                break;
            }
            // Fallback: if any title is >15GB, it's definitely a Blu-ray
            if (line.Contains("TINFO:") && line.Contains(",10,0,"))
            {
                var sizeMatch = Regex.Match(line, @"TINFO:\d+,10,0,""(\d+)""");
                if (sizeMatch.Success && long.Parse(sizeMatch.Groups[1].Value) > 15000000000) // >15GB
                {
                    isBluray = true;
                    break;
                }
            }
        }
        
        // Reported once, so the user sees which disc type the selection dialog will be told about.
        progress?.Report(new RipProgress { StatusMessage = $"Detected {(isBluray ? "Blu-ray" : "DVD")} disc content" });

        // Titles enter allTitles only through a field-9 duration in h:mm:ss form. That dictionary
        // decides which titles get sizes and rows below, so a title without a parsable duration is
        // left out entirely.
        Dictionary<int,double> allTitles = new();
        Dictionary<int,long> titleSizes = new();

        foreach (var line in lines)
        {
            var m = Regex.Match(line, @"^TINFO:(\d+),9,0,\""(\d+):(\d+):(\d+)\""");
            if (m.Success)
            {
                int id=int.Parse(m.Groups[1].Value);
                int hrs=int.Parse(m.Groups[2].Value), min=int.Parse(m.Groups[3].Value), sec=int.Parse(m.Groups[4].Value);
                // Converts the duration to fractional minutes. For example, "1:58:30" gives 60 +
                // 58 + 30/60.0 = 118.5.
                double minutes=hrs*60+min+sec/60.0;
                allTitles[id]=minutes;
            }
        }

        // Sizes are kept only for titles that already have a duration; the others are ignored.
        foreach (var line in lines)
        {
            // The unit is optional; a bare number is taken as bytes. Invariant culture makes "4.5"
            // parse with a dot as the decimal separator on any system locale.
            var m = Regex.Match(line, @"^TINFO:(\d+),10,0,\""([\d.]+)\s*(GB|MB|KB)?\""");
            if (m.Success && allTitles.ContainsKey(int.Parse(m.Groups[1].Value)))
            {
                int id = int.Parse(m.Groups[1].Value);
                double size = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                string unit = m.Groups[3].Value.ToUpper();
                
                // Binary multiples are used here. For example, "4.5 GB" becomes 4.5 × 1024³ =
                // 4,831,838,208 bytes, and "700 MB" becomes 734,003,200 bytes.
                long bytes = unit switch
                {
                    "GB" => (long)(size * 1024 * 1024 * 1024),
                    "MB" => (long)(size * 1024 * 1024),
                    "KB" => (long)(size * 1024),
                    _ => (long)size
                };
                
                titleSizes[id] = bytes;
            }
        }

        // Gathers, per title, a "StreamN: value" entry for every matching line whose third number
        // is 1. It matches only lines with three numbers before the quoted value.
        var streamInfoByTitle = new Dictionary<int, List<string>>();
        foreach (var line in lines)
        {
            var m = Regex.Match(line, @"^SINFO:(\d+),(\d+),(\d+),""([^""]+)""");
            if (m.Success)
            {
                int titleId = int.Parse(m.Groups[1].Value);
                int streamId = int.Parse(m.Groups[2].Value);
                int infoType = int.Parse(m.Groups[3].Value);
                string value = m.Groups[4].Value;
                
                if (!streamInfoByTitle.ContainsKey(titleId))
                    streamInfoByTitle[titleId] = new List<string>();
                    
                if (infoType == 1)
                {
                    streamInfoByTitle[titleId].Add($"Stream{streamId}: {value}");
                }
            }
        }

        // Extract audio/video track count and codec per title
        var audioVideoCount = new Dictionary<int, (int audio, int video, string format)>();
        // Unlike the pattern above, this one expects four numbers before the quoted value. The
        // third number is the attribute type, and the fourth is matched but not used.
        foreach (var line in lines)
        {
            var m = Regex.Match(line, @"^SINFO:(\d+),(\d+),(\d+),(\d+),""([^""]+)""");
            if (m.Success)
            {
                int titleId = int.Parse(m.Groups[1].Value);
                int streamId = int.Parse(m.Groups[2].Value);
                int infoType = int.Parse(m.Groups[3].Value); 
                string value = m.Groups[5].Value;
                
                // Each title starts at zero audio, zero video and no codec, and the tuple is
                // replaced rather than mutated, because value tuples stored in a dictionary cannot
                // be changed in place.
                if (!audioVideoCount.ContainsKey(titleId))
                    audioVideoCount[titleId] = (0, 0, "");
                
                var current = audioVideoCount[titleId];
                
                // Only the "Video" and "Audio" type values add to the counts; subtitle and other
                // stream types are counted separately below or not at all.
                if (infoType == 1)
                {  // Stream type (Video, Audio, Subtitles, etc)
                    if (value == "Video")
                        audioVideoCount[titleId] = (current.audio, current.video + 1, current.format);
                    else if (value == "Audio")
                        audioVideoCount[titleId] = (current.audio + 1, current.video, current.format);
                }
                // Type 5 on stream 0 holds the codec, once video has been seen
                else if (infoType == 5)
                {
                    // The codec is kept only if a video stream has already been counted for this
                    // title, so a codec line that comes before that title's "Video" line is
                    // ignored. A later matching line overwrites an earlier one.
                    if (current.video > 0 && streamId == 0)
                    {
                        audioVideoCount[titleId] = (current.audio, current.video, value);
                    }
                }
            }
        }

        // Extract resolution and other video info (SINFO streamId 0 = video stream)
        var videoResolutions = new Dictionary<int, string>();
        // Only stream 0 is read for resolution, and a later matching line for the same title
        // overwrites an earlier one.
        foreach (var line in lines)
        {
            // SINFO:title,0,19,0,"852x480" - Stream 0 (Video), type 19 (Video Resolution), stream number 0
            var resMatch = Regex.Match(line, @"^SINFO:(\d+),0,19,\d+,""([^""]+)""");
            if (resMatch.Success)
            {
                int titleId = int.Parse(resMatch.Groups[1].Value);
                videoResolutions[titleId] = resMatch.Groups[2].Value;
            }
        }

        // Extract subtitle track count (SINFO streamId X where codec indicates subtitle)
        var subtitleCounts = new Dictionary<int, int>();
        // Adds one for each stream whose type value is exactly "Subtitles", so a title with three
        // subtitle streams ends up with a count of 3.
        foreach (var line in lines)
        {
            // SINFO:title,stream,1,0,"Subtitles" - type 1 at stream X (stream number) indicates stream type = subtitles
            var subMatch = Regex.Match(line, @"^SINFO:(\d+),(\d+),1,\d+,""Subtitles""");
            if (subMatch.Success)
            {
                int titleId = int.Parse(subMatch.Groups[1].Value);
                if (!subtitleCounts.ContainsKey(titleId))
                    subtitleCounts[titleId] = 0;
                subtitleCounts[titleId]++;
            }
        }

        // Like the resolution map, this reads type 21 only from stream 0, and the last matching
        // line per title wins.
        var videoFrameRates = new Dictionary<int, string>();
        foreach (var line in lines)
        {
            // SINFO:title,0,21,n,"..." - Stream 0 (Video), type 21
            var frameMatch = Regex.Match(line, @"^SINFO:(\d+),0,21,\d+,""([^""]+)""");
            if (frameMatch.Success)
            {
                int titleId = int.Parse(frameMatch.Groups[1].Value);
                videoFrameRates[titleId] = frameMatch.Groups[2].Value;
            }
        }

        // An empty size map means no title had both a duration and a size, so there is nothing to
        // offer in the dialog.
        if (titleSizes.Count==0) throw new Exception("No valid titles found.");

        // Picks the title with the most bytes. Because OrderByDescending keeps the original order
        // for equal sizes, a tie goes to the title whose size was stored first.
        int largestTitle = titleSizes.OrderByDescending(kv=>kv.Value).First().Key;

        // The online runtime is attached only to the preselected title, as a hint in the selection
        // dialog. Without a movie title (a multi-movie disc) there is no lookup.
        string? omdbRuntime = movieTitle != null ? await FetchOmdbRuntimeAsync(movieTitle, movieYear, progress) : "";

        // Get detailed stream info for all titles
        var (audioDetailed, subDetailed) = ParseDetailedStreamInfo(scanOutput);
        // Logs how many titles got detailed audio and subtitle lists, which makes a mismatch with
        // the dialog rows easier to trace in the log.
        logger.LogInfo($"Parsed detailed stream info: {audioDetailed.Count} titles with audio tracks, {subDetailed.Count} titles with subtitle tracks");

        var allTitlesList = new List<TitleInfo>();
        foreach (var kv in allTitles)
        {
            var titleInfo = new TitleInfo
            {
                TitleNumber = kv.Key,
                Minutes = kv.Value,
                SizeBytes = titleSizes.TryGetValue(kv.Key, out var s) ? s : 0,
                SegmentPattern = segmentMaps.TryGetValue(kv.Key, out var segMap) ? segMap : "<none>",
                Comment = commentMap.TryGetValue(kv.Key, out var comment) ? comment : "<none>",
                Playlist = playlistMap.TryGetValue(kv.Key, out var pl) ? pl : "",
                IsSelected = kv.Key == largestTitle,
                Chapters = (titleInfoMap.ContainsKey(kv.Key) && titleInfoMap[kv.Key].ContainsKey("Chapters")) ? titleInfoMap[kv.Key]["Chapters"] : "?",
                VideoCodec = (audioVideoCount.ContainsKey(kv.Key) && !string.IsNullOrEmpty(audioVideoCount[kv.Key].format)) ? audioVideoCount[kv.Key].format : "?",
                AudioTracks = audioVideoCount.ContainsKey(kv.Key) ? audioVideoCount[kv.Key].audio.ToString() : "0",
                VideoResolution = videoResolutions.ContainsKey(kv.Key) ? videoResolutions[kv.Key] : "?",
                SubtitleTracks = subtitleCounts.ContainsKey(kv.Key) ? subtitleCounts[kv.Key].ToString() : "0",
                SourceFileName = (titleInfoMap.ContainsKey(kv.Key) && titleInfoMap[kv.Key].ContainsKey("SourceFileName")) ? titleInfoMap[kv.Key]["SourceFileName"] : "?",
                VideoFrameRate = videoFrameRates.ContainsKey(kv.Key) ? videoFrameRates[kv.Key] : "?",
                OmdbRuntime = kv.Key == largestTitle && !string.IsNullOrEmpty(omdbRuntime) ? omdbRuntime : ""
            };
            
            // Populate audio and subtitle track details
            PopulateTitleTrackDetails(titleInfo, audioDetailed, subDetailed);
            // The rows are returned together with the size map, because RipMovieAsync uses the
            // sizes to weight its progress bar.
            allTitlesList.Add(titleInfo);
        }

        return (allTitlesList, titleSizes, isBluray, largestTitle);
    }

    /// <summary>
    /// Drives the whole rip for one movie: scan, title selection, main rip with a retry wrapper and
    /// checks, optional remux, extras, eject, notification, then either filing or leaving files for
    /// the transcode queue. Any exception is logged, reported and rethrown, and the drive is always
    /// marked inactive again in finally.
    /// </summary>
    public static async Task RipMovieAsync(
        Window owner,
        string drive,
        string movieTitle,
        string movieYear,
        bool transcode,
        string handBrakePreset,
        AppSettings settings,
        IProgress<RipProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Generate unique movie ID for tracking extras after main movie completes
        string movieId = Regex.Replace(movieTitle, @"[^\w\d]+", "_") + "_" + movieYear;
        
        // Fall back to the system temp folder when no temp folder is configured
        string tempFolder = settings.TempFolder;
        // A configured TempFolder is used as given; only an empty setting falls back to an
        // "AutoRipperTemp" folder in the system temp path.
        if (string.IsNullOrEmpty(tempFolder))
        {
            tempFolder = Path.Combine(Path.GetTempPath(), "AutoRipperTemp");
        }
        
        // These are declared outside the try block so that catch and finally can read them; logger
        // stays null if its constructor throws, which both of them check for.
        TaskLogger? logger = null;
        Stopwatch taskStopwatch = Stopwatch.StartNew();
        bool taskFailed = false;
        Task? backgroundRemux = null;
        
        try
        {
            // The logger's files live under the resolved temp folder and are keyed by the
            // sanitized movie id, for example "The_Matrix_Reloaded_2003" for "The Matrix:
            // Reloaded" and "2003".
            logger = new TaskLogger(tempFolder, movieId, "Movie");
            
            // Initialize transcode queue with custom temp folder if specified
            if (!string.IsNullOrEmpty(settings.TempFolder))
            {
                // Only an explicit TempFolder moves the transcode queue; with the fallback temp
                // folder, the queue keeps its own location.
                TranscodeQueueManager.SetQueuePathOverride(settings.TempFolder);
            }
            
            logger.LogSeparator("TASK START");
            logger.LogSettings(new Dictionary<string, string>
            {
                ["Movie"] = movieTitle,
                ["Year"] = movieYear,
                ["Drive"] = drive,
                ["Transcode"] = transcode.ToString(),
                ["Preset"] = handBrakePreset,
                ["TempFolder"] = tempFolder,
                ["MovieFolder"] = settings.MovieFolder
            });
            logger.LogSeparator("");
            
            // The drive is marked active before any disc access; the finally block clears the mark
            // on every exit, whether the rip succeeds or fails.
            SetDriveActive(drive, true);
            logger.LogInfo("Drive marked as active");
            GetMakeMKVDataPath(drive);
        // This stopwatch times the step counter reported by ReportProgress and is separate from
        // taskStopwatch, which times the whole task for the log.
        var stopwatch = Stopwatch.StartNew();
        // The steps are rip, rename and notification, plus one more when transcoding.
        int totalSteps = transcode ? 4 : 3;
        int currentStep = 0;

        // Create unique temp folder for each movie rip to avoid conflicts with multiple drives
        string safeMovieName = Regex.Replace(movieTitle, @"[^\w\d]+", "_");
        // The temp folder is named after the sanitized title and the year, so rips of different
        // movies on different drives write to separate folders, while two rips of the same title
        // and year share one.
        string movieTempPath = Path.Combine(tempFolder, safeMovieName + "_" + movieYear);
        // This is the default path of the movie file; it is replaced by the renamed file's path
        // after a main title is ripped, and it stays as is when only extras are chosen.
        string tempFile = Path.Combine(movieTempPath, $"{movieTitle} - {movieYear}.mkv");

        // Ensure temp folder exists
        Directory.CreateDirectory(movieTempPath);

        string discArg = drive;
        // The scan throws on a license problem, an unreadable disc or a disc with no titles, so
        // everything below runs only with at least one sized title.
        var (allTitlesList, titleSizes, isBluray, largestTitle) = await ScanMovieDiscAsync(settings, drive, discArg, movieTitle, movieYear, logger, progress, cancellationToken);

        // SHOW TITLE SELECTION DIALOG with movie parameters
        var (userSelectedMovies, userSelectedExtras, _) = await ShowTitleSelectionDialogAsync(owner, allTitlesList, new List<int> { largestTitle }, progress, true, 1, drive, isBluray);
        
        // Rejects a selection with nothing chosen at all; a selection with extras only is allowed.
        if (userSelectedMovies.Count == 0 && (userSelectedExtras == null || userSelectedExtras.Count == 0))
        {
            throw new Exception("Please select at least one title (main movie or extras)");
        }
        // Rejects a selection with more than one main title, since only one main title is ripped
        // per movie.
        if (userSelectedMovies.Count > 1)
        {
            throw new Exception("Please select exactly one main movie title");
        }

        // Uses -1 to mean that no main title was chosen; every main-title step below is skipped in
        // that case.
        int mainTitleNumber = userSelectedMovies.Count > 0 ? userSelectedMovies[0].TitleNumber : -1;

        // Calculate expected size for progress tracking
        long expectedSizeBytes = titleSizes.ContainsKey(mainTitleNumber) 
                                 ? titleSizes[mainTitleNumber] 
                                 : 8_000_000_000L;

        // Calculate total bytes to rip for overall progress
        long movieBytes = (mainTitleNumber >= 0) ? expectedSizeBytes : 0;
        // Each extra without a known size counts as 1,000,000,000 bytes. For example, two extras,
        // one of 2.1 GB and one unknown, add up to 3.1 GB.
        long extrasBytes = userSelectedExtras?.Sum(t => titleSizes.ContainsKey(t) 
                                 ? titleSizes[t] 
                                 : 1_000_000_000L) ?? 0;
        // This total is the denominator for every ripping percentage below. With any selection it
        // is above zero, because either the movie or at least one extra adds bytes.
        long totalBytesToRip = movieBytes + extrasBytes;

        // RIP MOVIE
        currentStep++;
        // Everything up to the extras section applies only when a main title was chosen.
        if (mainTitleNumber >= 0)
        {
            progress?.Report(new RipProgress 
            { 
                StatusMessage = $"Ripping: {movieTitle} ({movieYear}) - 0%",
                IsRippingProgress = true,
                RippingPercent = 0
            });
            
            // Start monitoring task for progress during mkv command
            bool monitoringActive = true;
            // Polls the temp folder while the rip runs and turns the size of the largest top-level
            // .mkv into a share of the total, limited to 90%.
            var monitorTask = Task.Run(async () => {
                // The loop ends when monitoringActive is set to false after the rip; the await
                // below then waits for the poll that is still running.
                while (monitoringActive)
                {
                    try
                    {
                        if (Directory.Exists(movieTempPath))
                        {
                            var largestFile = Directory.GetFiles(movieTempPath, "*.mkv")
                                .OrderByDescending(f => new FileInfo(f).Length)
                                .FirstOrDefault();
                            
                            if (largestFile != null && File.Exists(largestFile))
                            {
                                var fileInfo = new FileInfo(largestFile);
                                if (fileInfo.Length > 0)
                                {
                                    // Calculate movie extraction progress (between 0-90% of total)
                                    long movieProgressBytes = fileInfo.Length;
                                    // For example, a 4,000,000,000-byte file out of 10,000,000,000
                                    // total bytes gives 4e9 × 90 / 10e9 = 36%.
                                    int movieProgressPercent = (int)((movieProgressBytes * 90L) / totalBytesToRip);
                                    
                                    // Clamp to 0-90% range
                                    if (movieProgressPercent < 0) movieProgressPercent = 0;
                                    // This limit keeps the bar from reaching the end during
                                    // extraction, and it also caps the value when the file grows
                                    // beyond the expected size.
                                    if (movieProgressPercent > 90) movieProgressPercent = 90;
                                    
                                    progress?.Report(new RipProgress 
                                    { 
                                        StatusMessage = $"Ripping: {movieTitle} ({movieYear}) - {movieProgressPercent}%",
                                        IsRippingProgress = true,
                                        RippingPercent = movieProgressPercent
                                    });
                                    // Only log progress every 10% to avoid log spam
                                    if (movieProgressPercent >= 10 && movieProgressPercent % 10 == 0)
                                    {
                                        // Polls every 2 seconds, so the same multiple of ten can
                                        // be logged several times while the file grows slowly.
                                        logger.LogInfo($"Debug: Movie extraction progress {movieProgressPercent}% ({fileInfo.Length} bytes) at {DateTime.Now:HH:mm:ss}");
                                    }
                                }
                            }
                        }
                        await Task.Delay(2000); // Update every 2 seconds for better responsiveness
                    }
                    catch 
                    {
                        // Any error during a poll, such as a file vanishing between listing and
                        // sizing, just slows the loop down; it never stops the monitor or the rip.
                        await Task.Delay(5000); // Longer delay on errors
                    }
                }
            }, cancellationToken);
            
            // Track MakeMKV command for debugging
            DateTime ripStartTime = DateTime.Now;
            // Builds the same argument text that is passed to RunProcessAsync below, so the log
            // shows exactly what was run.
            string movieMakemkvCommand = $"mkv {discArg} {mainTitleNumber} \"{movieTempPath}\"";
            logger.LogInfo("MakeMKV command: " + movieMakemkvCommand);
            
            // Launch MakeMKV with retries for stalled/failed processes
            var (success, makemkvOutput, retryError) = await RetryMakeMKVOperationAsync(
                () => RunProcessAsync(settings.MakeMKVPath, $"mkv {discArg} {mainTitleNumber} \"{movieTempPath}\"", cancellationToken),
                $"Movie: {movieTitle} ({movieYear})", logger, progress, cancellationToken);
            
            // The monitor is stopped before the result is checked, so no monitor report can
            // overwrite the error or completion status that follows.
            monitoringActive = false;
            await monitorTask;
            
            // Check if MakeMKV ran for a suspiciously short time (less than 30 seconds)
            TimeSpan ripDuration = DateTime.Now - ripStartTime;
            // A failed run is logged with its full output, shown to the user together with the log
            // path, and then thrown, which ends the task in the catch block.
            if (!success)
            {
                logger.LogSeparator("MAKEMKV ERROR DETECTED");
                logger.LogError("Movie rip error: " + retryError);
                logger.LogError("MakeMKV output:");
                logger.LogError(makemkvOutput);
                logger.LogSeparator("");
                
                await ShowErrorPopupAsync(
                    "MakeMKV Error", 
                    $"Movie rip failed:\n\n{retryError}\n\nCheck log file for details:\n{logger.LogFilePath}");
                
                throw new Exception($"MakeMKV error: {retryError}");
            }
            else if (ripDuration.TotalSeconds < 30)
            {
                logger.LogError($"MakeMKV completed suspiciously fast ({ripDuration.TotalSeconds:F0}s) - likely failed silently");
                throw new Exception($"MakeMKV failed for movie (completed in {ripDuration.TotalSeconds:F0}s)");
            }
            
            // Update to final completion percentage - only count this rip's bytes (movie must succeed)
            int finalPercent = (int)((movieBytes * 100L) / totalBytesToRip);
            progress?.Report(new RipProgress 
            { 
                StatusMessage = "Movie rip complete, renaming...",
                IsRippingProgress = true,
                RippingPercent = finalPercent
            });

            // Search recursively for the most recently written MKV file
            string? movieMakemkvOutput = null;
            // Tries up to five times with a one-second pause before each retry, so the search
            // waits about four seconds in total before it gives up.
            int retryCount = 0;
            int maxRetries = 5;
            
            while (movieMakemkvOutput == null && retryCount < maxRetries)
            {
                if (retryCount > 0)
                {
                    logger.LogInfo($"Retry {retryCount}/{maxRetries}: Searching for ripped movie file...");
                    await Task.Delay(1000); // Wait 1 second for filesystem to catch up
                }
                
                // Extras and transcode temp files are left out, and the newest file by write time
                // is taken as the movie.
                movieMakemkvOutput = Directory.GetFiles(movieTempPath, "*.mkv", SearchOption.AllDirectories)
                    .Where(f => !f.Contains("Extras", StringComparison.OrdinalIgnoreCase))
                    .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                    .FirstOrDefault();
                    
                retryCount++;
            }

            string movieRenamedFile = $"{movieTitle} - {movieYear}.mkv";
            string movieFinalPath = Path.Combine(movieTempPath, movieRenamedFile);

            // The file is renamed to "Title - Year.mkv" in the movie's temp folder, overwriting
            // any file with that name.
            if (movieMakemkvOutput != null && File.Exists(movieMakemkvOutput))
            {
                logger.LogInfo($"Found ripped movie file: {Path.GetFileName(movieMakemkvOutput)} (full path: {movieMakemkvOutput})");
                try
                {
                    File.Move(movieMakemkvOutput, movieFinalPath, overwrite: true);
                    logger.LogInfo("Renamed: " + Path.GetFileName(movieMakemkvOutput) + " → " + movieRenamedFile);
                    progress?.Report(new RipProgress { StatusMessage = "Renamed to: " + movieRenamedFile });
                }
                catch (Exception moveEx)
                {
                    // When the rename fails, the rip is not stopped; the later steps simply use
                    // the file under its original name.
                    logger.LogError("Movie rename failed: " + Path.GetFileName(movieMakemkvOutput) + " → " + movieRenamedFile, moveEx);
                    progress?.Report(new RipProgress { StatusMessage = "Rename error: " + moveEx.Message });
                    movieFinalPath = movieMakemkvOutput;
                }
            }
            else
            {
                // When no file is found, up to ten files from the folder are logged, and the rip
                // ends with FileNotFoundException.
                logger.LogError($"Ripped movie file not found in {movieTempPath} after {maxRetries} attempts");
                logger.LogInfo("Searched in: " + movieTempPath + " (recursive)");
                // Try to list what files ARE there for debugging
                try
                {
                    var allFilesInDir = Directory.GetFiles(movieTempPath, "*.*", SearchOption.AllDirectories);
                    logger.LogInfo($"Files found in directory: {allFilesInDir.Length}");
                    foreach (var file in allFilesInDir.Take(10))
                    {
                        logger.LogInfo("  - " + file);
                    }
                }
                catch { }
                throw new FileNotFoundException("Movie rip failed - could not find ripped file in " + movieTempPath);
            }

            // From here on, tempFile points at the renamed movie, or at the original file if the
            // rename failed.
            tempFile = movieFinalPath;

            // Finishes the rename step before any remux or queueing.
            currentStep++;
            ReportProgress(progress, currentStep, totalSteps, stopwatch);

            // This branch runs only when a main title was chosen, so the list has exactly one
            // entry here.
            var selectedTitleInfo = userSelectedMovies[0];
            bool trackSelectionNeeded = TrackSelectionNeeded(selectedTitleInfo);
            // When transcoding needs a remux first, the remux and the queueing of the transcode
            // run on a background task, so the disc can be ejected and the extras ripped in the
            // meantime.
            if (transcode && trackSelectionNeeded)
            {
                // The values are copied into locals so the background task uses its own copies and
                // not variables that the rest of this method may still change.
                string mergePath = tempFile;
                TitleInfo titleForMerge = selectedTitleInfo;
                MkvMergeJobInfo mkvJob = MkvMergeJobTracker.Add(Path.GetFileName(mergePath));

                progress?.Report(new RipProgress { StatusMessage = "Audio/subtitle remux running in background; disc can be removed." });

                backgroundRemux = Task.Run(async () =>
                {
                    // This runs after the method may already have returned; the finally block
                    // leaves disposing the logger to the end of this job.
                    bool ok = await ApplyTrackSelectionWithMkvMerge(mergePath, titleForMerge, logger, progress, mkvJob);
                    // The job is marked complete with the remux result, and the transcode is then
                    // queued even if the remux failed.
                    MkvMergeJobTracker.Complete(mkvJob, ok);
                    QueueMovieTranscode(settings, transcode, handBrakePreset, mergePath, 1, progress);
                });
            }
            else
            {
                // Without transcoding, or when no remux is needed, any remux runs inline before
                // the disc is ejected.
                if (trackSelectionNeeded)
                {
                    MkvMergeJobInfo mkvJob = MkvMergeJobTracker.Add(Path.GetFileName(tempFile));
                    bool ok = await ApplyTrackSelectionWithMkvMerge(tempFile, selectedTitleInfo, logger, progress, mkvJob);
                    MkvMergeJobTracker.Complete(mkvJob, ok);
                }
                // The disc is ejected here unless extras are still to be ripped; the background
                // remux path and rips with extras leave ejecting to EjectDrive after the extras.
                EjectBeforeTranscode();
                // Queued only when transcoding (after the remux when one was needed).
                QueueMovieTranscode(settings, transcode, handBrakePreset, tempFile, 1, progress);
            }

            // Ejects through the platform service's EjectDrive.
            void EjectBeforeTranscode()
            {
                // Ejects here only when no extras were chosen, because the extras still need the
                // disc in the drive.
                if (userSelectedExtras == null || userSelectedExtras.Count == 0)
                    EjectDrive(drive, progress);
            }
        }

        // RIP EXTRAS
        string extrasPath = Path.Combine(movieTempPath, "Extras");
        // Extras are ripped one after another into the Extras subfolder, each with its own size
        // monitor.
        if (userSelectedExtras != null && userSelectedExtras.Count > 0)
        {
            Directory.CreateDirectory(extrasPath);
            progress?.Report(new RipProgress 
            { 
                StatusMessage = $"Ripping {userSelectedExtras.Count} movie extras...",
                IsRippingProgress = true,
                RippingPercent = (int)((movieBytes * 100L) / totalBytesToRip)
            });
            
            // extraIndex numbers the extras from 1 for their file names and status text;
            // completedExtrasBytes adds up the expected sizes of the extras already done.
            int extraIndex = 0;
            long completedExtrasBytes = 0;
            
            foreach (var extraTitle in userSelectedExtras)
            {
                extraIndex++;
                // Cancellation is checked only between extras; a running rip is stopped through
                // the token passed to RunProcessAsync.
                cancellationToken.ThrowIfCancellationRequested();
                
                // Start monitoring for this extra
                bool extraMonitoringActive = true;
                // A missing size falls back to 1,000,000,000 bytes, the same fallback used when
                // the total was computed.
                long extraExpectedSize = titleSizes.ContainsKey(extraTitle) 
                    ? titleSizes[extraTitle] 
                    : 1_000_000_000L; // 1GB fallback for extras
                
                var extraMonitorTask = Task.Run(async () => {
                    while (extraMonitoringActive)
                    {
                        try
                        {
                            if (Directory.Exists(extrasPath))
                            {
                                var largestFile = Directory.GetFiles(extrasPath, "*.mkv")
                                    .OrderByDescending(f => new FileInfo(f).Length)
                                    .FirstOrDefault();
                                    
                                if (largestFile != null && File.Exists(largestFile))
                                {
                                    var fileInfo = new FileInfo(largestFile);
                                    if (fileInfo.Length > 0)
                                    {
                                        // Calculate extra progress percentage
                                        int extraProgressPercent = (int)((fileInfo.Length * 100.0) / extraExpectedSize);
                                        if (extraProgressPercent > 95) extraProgressPercent = 95;
                                        
                                        // Calculate cumulative progress: completed extras + current extra progress
                                        long cumulativeBytes = completedExtrasBytes + fileInfo.Length;
                                        // The overall percent is computed from the completed
                                        // extras' expected bytes plus the current file's length,
                                        // over the total, and limited to 0–100.
                                        int cumulativePercent = (int)((cumulativeBytes * 100L) / totalBytesToRip);
                                        if (cumulativePercent < 0) cumulativePercent = 0;
                                        if (cumulativePercent > 100) cumulativePercent = 100;
                                        
                                        progress?.Report(new RipProgress 
                                        { 
                                            StatusMessage = $"Ripping extra {extraIndex} - {extraProgressPercent}%",
                                            IsRippingProgress = true,
                                            RippingPercent = cumulativePercent
                                        });
                                    }
                                }
                            }
                            // Polls every second, twice as often as the main-movie monitor.
                            await Task.Delay(1000); // Update every second for better responsiveness
                        }
                        catch 
                        {
                            await Task.Delay(5000); // Longer delay on errors
                        }
                    }
                }, cancellationToken);
                
                // Unlike the main movie, extras have no retry, no duration check and no check of
                // the result; only a file that this rip added is taken as the extra.
                var filesBeforeExtra = Directory.GetFiles(extrasPath, "*.mkv");
                await RunProcessAsync(settings.MakeMKVPath, $"mkv {discArg} {extraTitle} \"{extrasPath}\"", cancellationToken);
                
                // The monitor is stopped and awaited before the folder is read, so no monitor
                // report arrives after the extra has been renamed.
                extraMonitoringActive = false;
                await extraMonitorTask;
                
                // Add this extra's size to completed extras total
                completedExtrasBytes += extraExpectedSize;
                
                // Find the ripped extra file (most recently modified MKV file) - exclude transcode temps
                string? extraMakemkvOutput = Directory.GetFiles(extrasPath, "*.mkv")
                    .Where(f => !f.Contains("transcoded_temp", StringComparison.OrdinalIgnoreCase) && !filesBeforeExtra.Contains(f))
                    .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                    .FirstOrDefault();
                
                // The two-digit index keeps extras in order when sorted by name, for example
                // "Extra 01" through "Extra 12".
                string extraFile = $"{movieTitle} ({movieYear}) - Extra {extraIndex:D2}.mkv";
                string extraPath = Path.Combine(extrasPath, extraFile);
                
                // An extra that produced no new file is skipped without a message; its number is
                // still used up, so later extras keep their numbers.
                if (extraMakemkvOutput != null && File.Exists(extraMakemkvOutput))
                {
                    try
                    {
                        File.Move(extraMakemkvOutput, extraPath, overwrite: true);
                        progress?.Report(new RipProgress { StatusMessage = $"Extra renamed to: {extraFile}" });
                    }
                    catch (Exception moveEx)
                    {
                        progress?.Report(new RipProgress { StatusMessage = $"Extra rename failed: {moveEx.Message}" });
                        // When the rename fails, the extra is queued under its original path.
                        extraPath = extraMakemkvOutput;
                    }
                    
                    progress?.Report(new RipProgress 
                    { 
                        StatusMessage = $"Movie extra {extraIndex} ripped successfully",
                        IsRippingProgress = true,
                        RippingPercent = (int)((movieBytes + completedExtrasBytes) * 100L / totalBytesToRip)
                    });
                    
                    // TRANSCODE EXTRA - add to pending extras file for later processing
                    if (transcode)
                    {
                        // The raw title is stored in the entry, while the file name uses the
                        // sanitized form, which matches the movie id built at the start of the
                        // method.
                        string extraMovieId = movieTitle + "_" + movieYear;
                        // Same folder choice as the queue-path value in the entry below: the
                        // configured TempFolder, or else the transcode queue's own path.
                        string extraTempFolder = !string.IsNullOrEmpty(settings.TempFolder) 
                            ? settings.TempFolder 
                            : TranscodeQueueManager.GetQueuePath();
                        
                        string pendingExtrasPath = Path.Combine(
                            extraTempFolder,
                            Regex.Replace(extraMovieId, @"[^\w\d]+", "_") + ".pending_extras.json"
                        );
                        
                        var extraTranscodeEntry = new Dictionary<string, string>
                        {
                            ["file"] = extraPath,
                            ["preset"] = handBrakePreset,
                            ["movie-output"] = settings.MovieFolder,
                            ["handbrake"] = settings.HandBrakePath,
                            ["log-file"] = logger?.LogFilePath ?? "",
                            ["queue-path"] = !string.IsNullOrEmpty(settings.TempFolder) ? settings.TempFolder : TranscodeQueueManager.GetQueuePath(),
                            ["movie-id"] = extraMovieId,
                            ["movie-title"] = movieTitle,
                            ["movie-year"] = movieYear,
                            ["processed"] = "false"
                        };
                        
                        // Read existing pending extras or create new list
                        List<Dictionary<string, string>> pendingExtras;
                        // Read-modify-write of a shared JSON list; an unreadable or invalid file
                        // is replaced by a new list, which drops any entries it held.
                        if (File.Exists(pendingExtrasPath))
                        {
                            try
                            {
                                string existingContent = File.ReadAllText(pendingExtrasPath);
                                pendingExtras = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(existingContent) ?? new List<Dictionary<string, string>>();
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
                        
                        // Add new extra to list
                        pendingExtras.Add(extraTranscodeEntry);
                        
                        // Write back to file
                        string json = JsonSerializer.Serialize(pendingExtras, new JsonSerializerOptions { WriteIndented = true });
                        // The whole list is rewritten after each extra, so the file always holds
                        // every entry added so far.
                        File.WriteAllText(pendingExtrasPath, json);
                        
                        logger?.LogInfo($"Movie extra {extraIndex} added to pending extras file: {pendingExtrasPath}");
                        logger?.LogInfo("Extra will be queued AFTER main movie transcoding completes");
                        progress?.Report(new RipProgress { StatusMessage = "Bonus features will transcode automatically once the main movie is complete (may take a few minutes to start)" });
                    }
                }
            }
        }

        // Ejects once all ripping is done; with extras chosen, this is the only eject in the
        // method.
        EjectDrive(drive, progress);

        // Notification.
        currentStep++;

        // Send immediate notification that rip is complete.
        try
        {
            // A notification failure is only reported as status text; it never fails the rip.
            var telegramService = new AutoRipper.Services.TelegramNotificationService();
            if (telegramService.IsEnabled)
            {
                // Append the year only when one is known.
                string movieTitleForNotification = !string.IsNullOrEmpty(movieYear)
                    ? movieTitle + " (" + movieYear + ")"
                    : movieTitle;
                await telegramService.SendRipCompleteNotification(movieTitleForNotification, false);
            }
        }
        catch (Exception notifyEx)
        {
            progress?.Report(new RipProgress { StatusMessage = "Telegram notification failed: " + notifyEx.Message });
        }

        // Reports the notification step. When transcoding, this is step 3 of 4, and the fourth
        // step is left to the transcode queue.
        ReportProgress(progress, currentStep, totalSteps, stopwatch);

        // Only a run without transcoding files the movie now; when transcoding, the files stay in
        // the temp folder for the queue.
        if (!transcode)
        {
            await FileMovieAsync(tempFile, movieTempPath, movieTitle, movieYear, settings, logger, progress, cancellationToken);
        }
        }
        catch (Exception ex)
        {
            // Failure is logged here, so the finally block logs no second (successful) end.
            logger?.LogError("Task failed", ex);
            // The failure end is logged here and taskFailed is set, so the finally block only
            // disposes the logger.
            taskStopwatch.Stop();
            logger?.LogTaskEnd(success: false, taskStopwatch.Elapsed);
            taskFailed = true;
            progress?.Report(new RipProgress { StatusMessage = $"[ERROR] {ex.Message}" });
            throw;
        }
        finally
        {
            // Runs on every exit, including failures and cancellation, so the drive is never left
            // marked active.
            SetDriveActive(drive, false);
            if (logger != null)
            {
                taskStopwatch.Stop();
                if (!taskFailed) logger.LogTaskEnd(success: true, taskStopwatch.Elapsed);
                // With a background remux still running, disposing the logger is deferred until
                // that task ends, since the remux keeps writing to it.
                if (backgroundRemux != null) _ = backgroundRemux.ContinueWith(_ => logger.Dispose());
                else logger.Dispose();
            }
        }
    }

    /// <summary>
    /// Files a ripped movie (and its Extras folder, if any) into the movie folder: with FileBot when
    /// set up, else by moving it to MovieFolder/Title (Year)/Title (Year).mkv.
    /// </summary>
    private static async Task FileMovieAsync(string tempFile, string movieTempPath, string movieTitle, string movieYear,
        AppSettings settings, TaskLogger? logger, IProgress<RipProgress>? progress, CancellationToken cancellationToken)
    {
        // NO TRANSCODE - move to movie folder
        if (!settings.SkipFileBot && !string.IsNullOrEmpty(settings.FileBotPath))
        {
            // FileBot is used only when it is not skipped and a path is set; every other case
            // takes the manual branch at the end.
            progress?.Report(new RipProgress { StatusMessage = $"Running FileBot to organize movie..." });
            // Escapes double quotes in the user's naming pattern so it stays one quoted argument
            // on the command line.
            var safeMoviePattern = settings.FileBotMoviePattern.Replace("\"", "\\\"");
            // The movie is moved, replacing any existing file, into a folder that FileBot chooses
            // under MovieFolder; the extras are not passed to it.
            string fbArgs = $"-rename \"{tempFile}\" --db TheMovieDB --format \"{safeMoviePattern}\" --output \"{settings.MovieFolder}\" --action move --conflict replace";
            string fbRes = await RunProcessAsync(settings.FileBotPath, fbArgs, cancellationToken);
            
            // Success is judged only by the absence of the words "Failed" and "Error" anywhere in
            // the output text.
            if (!fbRes.Contains("Failed") && !fbRes.Contains("Error"))
            {
                progress?.Report(new RipProgress { StatusMessage = $"FileBot completed successfully" });
                
                // Double-check: ensure temp file was actually moved
                if (File.Exists(tempFile))
                {
                    // A file still in place after a "successful" run is only reported; the method
                    // does not move it.
                    progress?.Report(new RipProgress { StatusMessage = $"WARNING: Movie file not moved by FileBot" });
                }
                
                // Handle extras with retry - use FileBot destination folder explicitly
                string fileBotExtrasPath = Path.Combine(movieTempPath, "Extras");
                if (Directory.Exists(fileBotExtrasPath))
                {
                    logger?.LogInfo("Finding FileBot destination folder for extras (with retry)...");
                    progress?.Report(new RipProgress { StatusMessage = $"Finding FileBot destination folder for extras..." });
                    // The folder that FileBot chose is looked up by title and year, using the
                    // captured output, so the extras can be placed next to the movie.
                    string fileBotDestinationFolder = await FindFileBotDestinationFolderWithRetry(movieTitle, movieYear, settings.MovieFolder, fbRes, progress, logger);
                    string extrasDestination = Path.Combine(fileBotDestinationFolder, "Extras");
                    logger?.LogInfo("FileBot destination found: " + fileBotDestinationFolder);
                    logger?.LogInfo("Extras will be moved to: " + extrasDestination);
                    Console.WriteLine("[DEBUG] Using FileBot destination for extras: " + extrasDestination);
                    
                    string[] extraFiles = Directory.GetFiles(fileBotExtrasPath, "*.mkv");
                    int successCount = 0;
                    int failCount = 0;
                    foreach (var extra in extraFiles)
                    {
                        // Each extra is moved on its own; a failed move is counted and does not
                        // stop the others.
                        if (await MoveExtraWithRetry(extra, extrasDestination, progress, logger, cancellationToken))
                        {
                            successCount++;
                        }
                        else
                        {
                            failCount++;
                        }
                    }
                    
                    // Report final status to user
                    if (failCount > 0)
                    {
                        logger?.LogWarning($"Extras move complete: {successCount} succeeded, {failCount} failed");
                        progress?.Report(new RipProgress { StatusMessage = $"Extras: {successCount} moved, {failCount} failed (check logs)" });
                    }
                    else
                    {
                        logger?.LogInfo($"All {successCount} extras moved successfully");
                        progress?.Report(new RipProgress { StatusMessage = $"All {successCount} extras moved successfully" });
                    }
                }
            }
            else
            {
                // FileBot failed, manual move
                if (File.Exists(tempFile))
                {
                    progress?.Report(new RipProgress { StatusMessage = $"FileBot failed, using manual organization" });
                    var movieFolderName = $"{movieTitle} ({movieYear})";
                    var movieFolder = Path.Combine(settings.MovieFolder, movieFolderName);
                    Directory.CreateDirectory(movieFolder);
                    var movieDest = Path.Combine(movieFolder, $"{movieTitle} ({movieYear}).mkv");
                    // The destination folder is created first, so the move has a directory to go
                    // into.
                    await SafeMoveAsync(tempFile, movieDest, progress, cancellationToken);
                    progress?.Report(new RipProgress { StatusMessage = $"Moved movie to {movieDest}" });
                    
                    // Move the extras folder to the movie folder
                    string extrasSourcePath = Path.Combine(movieTempPath, "Extras");
                    if (Directory.Exists(extrasSourcePath))
                    {
                        var extrasDest = Path.Combine(movieFolder, "Extras");
                        Directory.CreateDirectory(extrasDest);
                        
                        string[] extraFiles = Directory.GetFiles(extrasSourcePath, "*.mkv");
                        foreach (var extra in extraFiles)
                        {
                            var destPath = Path.Combine(extrasDest, Path.GetFileName(extra));
                            await SafeMoveAsync(extra, destPath, progress, cancellationToken);
                            progress?.Report(new RipProgress { StatusMessage = $"Moved extra: {Path.GetFileName(extra)}" });
                        }
                    }
                }
                else
                {
                    // File was moved (either by FileBot or safety logic), but original location might have failed
                    // Try to find the movie directory for extras using FileBot destination
                    logger?.LogInfo("FileBot moved movie successfully, finding destination for extras...");
                    progress?.Report(new RipProgress { StatusMessage = $"FileBot completed, moving extras..." });
                    string foundMovieDir = await FindFileBotDestinationFolderWithRetry(movieTitle, movieYear, settings.MovieFolder, fbRes, progress, logger);
                    logger?.LogInfo("Found FileBot destination: " + foundMovieDir);
                    
                    // Move the extras folder to the movie folder
                    string extrasSourcePath = Path.Combine(movieTempPath, "Extras");
                    if (Directory.Exists(extrasSourcePath))
                    {
                        var extrasDest = Path.Combine(foundMovieDir, "Extras");
                        Directory.CreateDirectory(extrasDest);
                        
                        string[] extraFiles = Directory.GetFiles(extrasSourcePath, "*.mkv");
                        foreach (var extra in extraFiles)
                        {
                            var destPath = Path.Combine(extrasDest, Path.GetFileName(extra));
                            await SafeMoveAsync(extra, destPath, progress, cancellationToken);
                            progress?.Report(new RipProgress { StatusMessage = $"Moved extra: {Path.GetFileName(extra)}" });
                        }
                    }
                }
            }
        }
        else
        {
            // No FileBot or skipped - manual move
            var movieFolderName = $"{movieTitle} ({movieYear})";
            var movieFolder = Path.Combine(settings.MovieFolder, movieFolderName);
            Directory.CreateDirectory(movieFolder);

            var movieDest = Path.Combine(movieFolder, $"{movieTitle} ({movieYear}).mkv");
            await SafeMoveAsync(tempFile, movieDest, progress, cancellationToken);
            progress?.Report(new RipProgress { StatusMessage = $"Moved movie to {movieDest}" });
            
            // Move extras
            string extrasSourcePath = Path.Combine(movieTempPath, "Extras");
            // Only .mkv files are moved from the Extras folder; anything else stays in the temp
            // folder.
            if (Directory.Exists(extrasSourcePath))
            {
                
                var extrasDest = Path.Combine(movieFolder, "Extras");
                Directory.CreateDirectory(extrasDest);
                
                string[] extraFiles = Directory.GetFiles(extrasSourcePath, "*.mkv");
                foreach (var extra in extraFiles)
                {
                    var destPath = Path.Combine(extrasDest, Path.GetFileName(extra));
                    await SafeMoveAsync(extra, destPath, progress, cancellationToken);
                    progress?.Report(new RipProgress { StatusMessage = $"Moved extra: {Path.GetFileName(extra)}" });
                }
            }
        
            // Clean up temp folder
            try 
            { 
                // Counts the media files that are left, searching recursively; the temp folder is
                // deleted only when none are left, so a failed move never deletes a file that was
                // not filed.
                int remaining = Directory.EnumerateFiles(movieTempPath, "*.*", SearchOption.AllDirectories).Count(p =>
                    p.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ||
                    p.EndsWith(".srt", StringComparison.OrdinalIgnoreCase) ||
                    p.EndsWith(".ass", StringComparison.OrdinalIgnoreCase) ||
                    p.EndsWith(".sub", StringComparison.OrdinalIgnoreCase));
                // Any error while counting or deleting is swallowed, because the movie has already
                // been filed by this point.
                if (remaining == 0)
                    Directory.Delete(movieTempPath, recursive: true); 
            } 
            catch { }
        }
    }
}
