using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using AutoRipper.Dependencies;
using AutoRipper.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace AutoRipper
{
    public static partial class RippingEngine
    {
        /// <summary>
        /// Files an mkvmerge remux is working on. The search for a freshly ripped episode skips
        /// them, so a file being replaced in the background is never taken for the next rip.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> mkvMergeActiveFiles = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs a MakeMKV rip up to three times, 5 s apart. A run succeeds when MakeMKV reports at
        /// least one saved title and none failed ("Copy complete. 1 titles saved."); the error is
        /// MakeMKV's last message, or the exception text when the run itself throws.
        /// </summary>
        private static async Task<(bool success, string output, string error)> RetryMakeMKVOperationAsync(
            Func<Task<string>> operation, string label, TaskLogger? logger, IProgress<RipProgress>? progress,
            CancellationToken cancellationToken)
        {
            const int maxAttempts = 3;
            string output = "", error = "";
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    output = await operation();
                    cancellationToken.ThrowIfCancellationRequested();
                    var saved = Regex.Match(output, @"(\d+) titles? saved(?:, (\d+) failed)?");
                    if (saved.Success && int.Parse(saved.Groups[1].Value) > 0 && (!saved.Groups[2].Success || saved.Groups[2].Value == "0"))
                        return (true, output, "");
                    // Robot-mode messages look like MSG:code,flags,count,"text",...; plain output
                    // ends with the text itself.
                    var messages = Regex.Matches(output, "^MSG:\\d+,\\d+,\\d+,\"([^\"]*)\"", RegexOptions.Multiline);
                    error = saved.Success ? saved.Value
                        : messages.Count > 0 ? messages[^1].Groups[1].Value
                        : output.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "MakeMKV gave no output";
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                logger?.LogWarning($"{label}: MakeMKV attempt {attempt}/{maxAttempts} failed: {error}");
                if (attempt < maxAttempts)
                {
                    progress?.Report(new RipProgress { StatusMessage = $"{label}: MakeMKV failed, retrying ({attempt + 1}/{maxAttempts})..." });
                    await Task.Delay(5000, cancellationToken);
                }
            }
            return (false, output, error);
        }

        /// <summary>
        /// Shows a modal error box on the UI thread and waits until it is closed.
        /// </summary>
        private static async Task ShowErrorPopupAsync(string title, string message)
        {
            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    MessageBoxManager.GetMessageBoxStandard(title, message, ButtonEnum.Ok, Icon.Error).ShowAsync());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Could not show error popup '{title}': {ex.Message}");
            }
        }

        /// <summary>
        /// Checks a ripped file before it takes an episode name: it must exist, hold data and have
        /// been written after the rip started (an older file is left over from an earlier title).
        /// A file under half the size MakeMKV announced is only logged, as the scan size is an
        /// estimate.
        /// </summary>
        private static bool ValidateRippedFile(string filePath, long expectedSizeBytes, DateTime ripStartTime, TaskLogger? logger)
        {
            var file = new FileInfo(filePath);
            if (!file.Exists || file.Length == 0)
            {
                logger?.LogError($"Validation: {file.Name} is missing or empty");
                return false;
            }
            if (file.LastWriteTime < ripStartTime)
            {
                logger?.LogError($"Validation: {file.Name} was last written {file.LastWriteTime:HH:mm:ss}, before this rip started at {ripStartTime:HH:mm:ss}");
                return false;
            }
            if (expectedSizeBytes > 0 && file.Length < expectedSizeBytes / 2)
            {
                logger?.LogWarning($"Validation: {file.Name} is {file.Length / 1048576}MB, under half the expected {expectedSizeBytes / 1048576}MB");
            }
            logger?.LogInfo($"Validation: {file.Name} {file.Length / 1048576}MB (expected ~{expectedSizeBytes / 1048576}MB), written {file.LastWriteTime:HH:mm:ss}");
            return true;
        }

        /// <summary>
        /// A remux is needed when the user deselected any audio or subtitle track of the title.
        /// </summary>
        private static bool TrackSelectionNeeded(TitleInfo? titleInfo)
        {
            return titleInfo != null &&
                   (titleInfo.AudioTrackDetails?.Any(t => !t.IsSelected) == true ||
                    titleInfo.SubtitleTrackDetails?.Any(t => !t.IsSelected) == true);
        }

        /// <summary>
        /// Reads the percentage of an mkvmerge progress line: "#GUI#progress 45%" with --gui-mode,
        /// "Progress: 45%" without it.
        /// </summary>
        private static bool TryGetMkvMergeProgress(string line, out int percent)
        {
            var match = Regex.Match(line ?? "", @"(?:#GUI#progress|Progress:)\s*(\d+)%");
            percent = match.Success ? int.Parse(match.Groups[1].Value) : 0;
            return match.Success;
        }

        /// <summary>
        /// Applies the track choices of a title (see BackgroundMkvMerge) with the mkvmerge from the
        /// settings.
        /// </summary>
        private static Task<bool> ApplyTrackSelectionWithMkvMerge(string filePath, TitleInfo? titleInfo, TaskLogger? logger,
            IProgress<RipProgress>? progress, MkvMergeJobInfo mkvJob)
        {
            if (titleInfo == null)
                return Task.FromResult(false);
            return BackgroundMkvMerge(filePath,
                titleInfo.SelectedAudioTracks.Select(t => t.StreamIndex.ToString()).ToArray(),
                titleInfo.SelectedSubtitleTracks.Select(t => t.StreamIndex.ToString()).ToArray(),
                titleInfo.DefaultAudioTrack?.StreamIndex.ToString(),
                titleInfo.DefaultSubtitleTrack?.StreamIndex.ToString(),
                AppSettings.Load().MkvMergePath, CancellationToken.None, logger, progress, mkvJob);
        }

        /// <summary>
        /// Remuxes a ripped file with mkvmerge so it keeps only the given audio and subtitle tracks
        /// (MakeMKV stream indexes, which are the track ids of MakeMKV's output) and marks the given
        /// defaults. The result replaces the file. Returns false, keeping the file as ripped, when
        /// mkvmerge fails.
        /// </summary>
        private static async Task<bool> BackgroundMkvMerge(string filePath, string[] audioTracks, string[] subtitleTracks,
            string? defaultAudio, string? defaultSubtitle, string mkvMergePath, CancellationToken cancellationToken,
            TaskLogger? logger, IProgress<RipProgress>? progress, MkvMergeJobInfo mkvJob)
        {
            string mkvmerge = ResolveMacOSExecutablePath(string.IsNullOrEmpty(mkvMergePath) ? "mkvmerge" : mkvMergePath);
            string tempOutput = Path.Combine(Path.GetDirectoryName(filePath) ?? "", Path.GetFileNameWithoutExtension(filePath) + ".mkvmerge_temp.mkv");
            mkvMergeActiveFiles[filePath] = true;
            try
            {
                MkvMergeJobTracker.SetProcessing(mkvJob);

                // Track ids and types as mkvmerge sees them in the ripped file
                string identification;
                using (var identify = Process.Start(new ProcessStartInfo(mkvmerge, $"-J \"{filePath}\"")
                       { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!)
                {
                    identification = await identify.StandardOutput.ReadToEndAsync(cancellationToken);
                    await identify.WaitForExitAsync(cancellationToken);
                }
                var tracks = JsonDocument.Parse(identification).RootElement.GetProperty("tracks").EnumerateArray()
                    .Select(t => (id: t.GetProperty("id").GetInt32(), type: t.GetProperty("type").GetString())).ToList();
                var fileAudio = tracks.Where(t => t.type == "audio").Select(t => t.id).ToList();
                var fileSubtitles = tracks.Where(t => t.type == "subtitles").Select(t => t.id).ToList();

                var state = new MkvMergeRunState
                {
                    mkvJob = mkvJob,
                    selectedAudioIds = audioTracks.Select(int.Parse).ToList(),
                    selectedSubIds = subtitleTracks.Select(int.Parse).ToList(),
                    outputBuilder = new StringBuilder(),
                    errorBuilder = new StringBuilder()
                };
                // A chosen stream that is no audio track of the file means MakeMKV left streams out
                // and the ids no longer line up.
                state.audioMappingFailed = state.selectedAudioIds.Any(id => !fileAudio.Contains(id));
                if (state.audioMappingFailed)
                    logger?.LogWarning($"[TrackSelection] Audio selection [{string.Join(",", audioTracks)}] does not match the audio tracks of {Path.GetFileName(filePath)} [{string.Join(",", fileAudio)}]; keeping all audio");
                var keepAudio = fileAudio.Where(state.KeepAudioTrack).ToList();
                var keepSubtitles = fileSubtitles.Where(state.KeepSubtitleTrack).ToList();

                var args = new StringBuilder($"--gui-mode -o \"{tempOutput}\" ");
                args.Append(keepAudio.Count > 0 ? $"-a {string.Join(",", keepAudio)} " : "-A ");
                args.Append(keepSubtitles.Count > 0 ? $"-s {string.Join(",", keepSubtitles)} " : "-S ");
                if (defaultAudio != null && keepAudio.Contains(int.Parse(defaultAudio)))
                    foreach (int id in keepAudio) args.Append($"--default-track-flag {id}:{(id.ToString() == defaultAudio ? 1 : 0)} ");
                if (defaultSubtitle != null && keepSubtitles.Contains(int.Parse(defaultSubtitle)))
                    foreach (int id in keepSubtitles) args.Append($"--default-track-flag {id}:{(id.ToString() == defaultSubtitle ? 1 : 0)} ");
                args.Append($"\"{filePath}\"");
                logger?.LogInfo($"[TrackSelection] {mkvmerge} {args}");

                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo(mkvmerge, args.ToString())
                    { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true }
                };
                process.OutputDataReceived += state.OnOutputData;
                process.ErrorDataReceived += state.OnErrorData;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                try
                {
                    await process.WaitForExitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    try { process.Kill(); } catch { }
                    throw;
                }

                // mkvmerge exits with 0 on success, 1 when it finished with warnings, 2 on errors.
                if (process.ExitCode > 1 || !File.Exists(tempOutput))
                {
                    logger?.LogError($"[TrackSelection] mkvmerge failed (exit {process.ExitCode}) for {Path.GetFileName(filePath)}: {state.outputBuilder}{state.errorBuilder}");
                    return false;
                }
                File.Move(tempOutput, filePath, true);
                logger?.LogInfo($"[TrackSelection] Remuxed {Path.GetFileName(filePath)}: audio [{string.Join(",", keepAudio)}], subtitles [{string.Join(",", keepSubtitles)}]");
                progress?.Report(new RipProgress { StatusMessage = $"Audio/subtitle selection applied to {Path.GetFileName(filePath)}" });
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError($"[TrackSelection] Remux of {Path.GetFileName(filePath)} failed: {ex.Message}");
                return false;
            }
            finally
            {
                mkvMergeActiveFiles.TryRemove(filePath, out _);
                try { if (File.Exists(tempOutput)) File.Delete(tempOutput); } catch { }
            }
        }

        /// <summary>
        /// Priority 0 of TV matching: each DVDCompare episode, in DVDCompare order, takes the unused
        /// disc title closest to its runtime within five minutes. Titles matched to an entry 1.7x to
        /// 2.3x the median entry length are also returned as 2-part titles, and titles of the
        /// duration window that matched nothing (a "play all" title, say) as excluded.
        /// </summary>
        private static (List<int> matchedTitles, List<int> twoPartTitles, List<int> excludedTitles, string result) MatchEpisodesByDVDCompareRuntime(
            Dictionary<int, double> allTitles, Dictionary<int, double> filtered, List<DVDCompareEpisode> dvdCompareEpisodes, TaskLogger? logger)
        {
            var matched = new List<int>();
            var twoPart = new List<int>();
            var sortedMinutes = dvdCompareEpisodes.Select(e => e.Duration.TotalMinutes).OrderBy(m => m).ToList();
            double medianMinutes = sortedMinutes.Count > 0 ? sortedMinutes[sortedMinutes.Count / 2] : 0;

            foreach (var episode in dvdCompareEpisodes)
            {
                var window = new DvdDurationMatch { dvdMinutes = episode.Duration.TotalMinutes };
                var best = allTitles.Where(t => !matched.Contains(t.Key)).Where(window.IsWithinFiveMinutes)
                    .OrderBy(t => Math.Abs(t.Value - window.dvdMinutes)).ThenBy(t => t.Key)
                    .Select(t => (int?)t.Key).FirstOrDefault();
                if (best == null)
                {
                    logger?.LogInfo($"  \"{episode.Title}\" ({window.dvdMinutes:F1}min) → no title within 5 min");
                    continue;
                }

                matched.Add(best.Value);
                double ratio = medianMinutes > 0 ? window.dvdMinutes / medianMinutes : 0;
                if (ratio >= 1.7 && ratio <= 2.3)
                    twoPart.Add(best.Value);
                logger?.LogInfo($"  \"{episode.Title}\" ({window.dvdMinutes:F1}min) → Title {best} ({allTitles[best.Value]:F1}min){(twoPart.Contains(best.Value) ? " [2-part]" : "")}");
            }

            var excluded = filtered.Keys.Where(t => !matched.Contains(t)).OrderBy(t => t).ToList();
            string result = matched.Count == dvdCompareEpisodes.Count
                ? $"DVDCompare runtime match - {matched.Count} episodes matched to titles [{string.Join(",", matched)}]"
                : $"DVDCompare runtime match incomplete - {matched.Count}/{dvdCompareEpisodes.Count} episodes matched";
            return (matched, twoPart, excluded, result);
        }

        /// <summary>
        /// Finds the season folder FileBot filed the episodes into: the folder of FileBot's own
        /// [MOVE] line, else the newest episode file or season folder of the show in the TV folder.
        /// Five tries, 2 s apart; then TV folder/show/Season N.
        /// </summary>
        private static Task<string> FindFileBotTVDestinationFolderWithRetry(string showTitle, int season, string tvFolder,
            string fileBotOutput, IProgress<RipProgress>? progress, TaskLogger? logger)
        {
            return WaitForFileBotDestinationAsync(ExtractFileBotDestinationFolder(fileBotOutput), tvFolder, "TV", "Waiting for FileBot TV destination", () =>
            {
                foreach (var showFolder in Directory.GetDirectories(tvFolder).Where(d => IsShowFolder(d, showTitle)).OrderByDescending(d => Directory.GetLastWriteTime(d)))
                {
                    string? episodeFile = Directory.GetFiles(showFolder, "*.mkv", SearchOption.AllDirectories)
                        .Where(f => IsShowSeasonFile(f, showTitle, $"Season {season}"))
                        .OrderByDescending(f => File.GetLastWriteTime(f)).FirstOrDefault();
                    string? seasonFolder = episodeFile != null
                        ? Path.GetDirectoryName(episodeFile)
                        : Directory.GetDirectories(showFolder).FirstOrDefault(d => IsSeasonFolder(d, season));
                    if (seasonFolder != null)
                        return seasonFolder;
                }
                return null;
            }, Path.Combine(tvFolder, showTitle, $"Season {season}"), progress, logger);
        }

        /// <summary>
        /// Finds the folder FileBot filed the movie into: the folder of FileBot's own [MOVE] line,
        /// else the newest "Title (Year)" folder or movie file in the movie folder. Five tries, 2 s
        /// apart; then movie folder/Title (Year).
        /// </summary>
        private static Task<string> FindFileBotDestinationFolderWithRetry(string movieTitle, string movieYear, string movieFolder,
            string fileBotOutput, IProgress<RipProgress>? progress, TaskLogger? logger)
        {
            return WaitForFileBotDestinationAsync(ExtractFileBotDestinationFolder(fileBotOutput), movieFolder, "movie", "Waiting for FileBot destination",
                () => Directory.GetDirectories(movieFolder)
                    .Where(d => HasExpectedPrefix(d, $"{movieTitle} ({movieYear})"))
                    .OrderByDescending(d => Directory.GetLastWriteTime(d)).FirstOrDefault()
                    ?? Directory.GetFiles(movieFolder, "*.mkv", SearchOption.AllDirectories)
                        .Where(f => IsMovieFile(f, movieTitle) && ContainsMovieYear(f, movieYear))
                        .OrderByDescending(f => File.GetLastWriteTime(f)).Select(f => Path.GetDirectoryName(f)).FirstOrDefault(),
                Path.Combine(movieFolder, $"{movieTitle} ({movieYear})"), progress, logger);
        }

        /// <summary>
        /// The wait both FileBot destination searches share: the reported folder once it exists,
        /// else what search finds in root. Five tries, 2 s apart; then fallback.
        /// </summary>
        private static async Task<string> WaitForFileBotDestinationAsync(string? reported, string root, string kind, string waitingMessage,
            Func<string?> search, string fallback, IProgress<RipProgress>? progress, TaskLogger? logger)
        {
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                if (!string.IsNullOrEmpty(reported) && Directory.Exists(reported))
                    return reported;
                try
                {
                    string? found = search();
                    if (found != null)
                        return found;
                }
                catch (Exception ex)
                {
                    logger?.LogWarning($"Searching {root} for the FileBot destination failed: {ex.Message}");
                }

                logger?.LogInfo($"FileBot {kind} destination not found yet (attempt {attempt}/5)");
                if (attempt < 5)
                {
                    progress?.Report(new RipProgress { StatusMessage = $"{waitingMessage} ({attempt}/5)..." });
                    await Task.Delay(2000);
                }
            }

            logger?.LogWarning($"FileBot {kind} destination not found, using {fallback}");
            return fallback;
        }

        /// <summary>
        /// On macOS a configured .app bundle (e.g. /Applications/MakeMKV.app) becomes the command-line
        /// tool inside it, and a bare command name its Homebrew location. Anywhere else, or when
        /// nothing is found, the path is returned unchanged.
        /// </summary>
        private static string ResolveMacOSExecutablePath(string path)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || string.IsNullOrWhiteSpace(path))
                return path;
            string bundle = path.TrimEnd('/');
            string? resolved = bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                ? DependencyCatalog.All
                    .Where(d => d.MacCliRelativePath != null && d.MacAppNames.Contains(Path.GetFileName(bundle), StringComparer.OrdinalIgnoreCase))
                    .Select(d => Path.Combine(bundle, d.MacCliRelativePath)).FirstOrDefault(File.Exists)
                : !Path.IsPathRooted(path)
                    ? new[] { "/opt/homebrew/bin", "/usr/local/bin" }.Select(d => Path.Combine(d, path)).FirstOrDefault(File.Exists)
                    : null;
            return resolved ?? path;
        }
    }

    /// <summary>
    /// Progress information for ripping and transcoding operations.
    /// </summary>
    public class RipProgress
    {
        /// <summary>
        /// Percentage complete (0-100).
        /// </summary>
        public int PercentComplete { get; set; }
        
        /// <summary>
        /// Time elapsed since operation started.
        /// </summary>
        public TimeSpan Elapsed { get; set; }
        
        /// <summary>
        /// Estimated time remaining.
        /// </summary>
        public TimeSpan? Remaining { get; set; }
        
        /// <summary>
        /// Current status message.
        /// </summary>
        public string StatusMessage { get; set; }
        
        /// <summary>
        /// Whether this is a ripping operation in progress.
        /// </summary>
        public bool IsRippingProgress { get; set; }
        
        /// <summary>
        /// Ripping progress percentage (0-100).
        /// </summary>
        public int RippingPercent { get; set; }
        
        /// <summary>
        /// Whether this is a transcoding operation in progress.
        /// </summary>
        public bool IsTranscodingProgress { get; set; }
        
        /// <summary>
        /// Transcoding progress percentage (0-100).
        /// </summary>
        public int TranscodingPercent { get; set; }
        
        /// <summary>
        /// Process being used for transcoding.
        /// </summary>
        public Process TranscoderProcess { get; set; }
        
        /// <summary>
        /// Current file size in bytes.
        /// </summary>
        public long CurrentFileSize { get; set; }
        
        /// <summary>
        /// Estimated file size in bytes.
        /// </summary>
        public long EstimatedFileSize { get; set; }
        
        /// <summary>
        /// Speed in megabytes per second.
        /// </summary>
        public double SpeedMBps { get; set; }
        
        /// <summary>
        /// Estimated time remaining.
        /// </summary>
        public TimeSpan? EstimatedTimeRemaining { get; set; }
        
        /// <summary>
        /// Current file name being processed.
        /// </summary>
        public string CurrentFileName { get; set; }
    }
}
