/*
 * Transcodes ripped .mkv files in place with HandBrakeCLI. It then files them into a TV or movie
 * library, either through FileBot or by rules applied to the file names, and routes extras into an
 * Extras folder beside their title. Main either runs one job from command-line arguments through
 * ProcessSingleItem or, with --queue-mode, runs RunQueueMode, which claims lines of a shared queue
 * file under a named mutex, feeds each line to ProcessSingleItem in this same process and then
 * marks it done. Extras whose main title has not been placed yet wait in pending JSON files in the
 * queue folder; ProcessPendingExtrasAsync, ProcessPendingTVExtrasAsync or
 * ScanAndProcessPendingExtrasAsync queue them once a destination folder is known. Progress leaves
 * as ##PROGRESS## markers on stdout and in the job log, routed through the static
 * _progressLogFile, which each job resets.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Every member is static, and _progressLogFile is the only mutable static field. Because
/// RunQueueMode calls ProcessSingleItem repeatedly inside one process, that field, and the
/// queue-path override held by TranscodeQueueManager, carry over from one job to the next unless
/// they are reset.
/// </summary>
class Program
{
    /// <summary>
    /// Every claim, completion and save of the queue file opens a Mutex under this name, so all
    /// transcoder instances on the machine serialize on the same object. On Windows the Global\
    /// prefix places the name in the machine-wide namespace, so processes in other sessions share
    /// it. Other platforms get the bare name.
    /// </summary>
    private static string GetMutexName()
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            return @"Global\AutoRipperQueueFileMutex";
        }
        else
        {
            return "AutoRipperQueueFileMutex";
        }
    }
    
    /// <summary>True when path is non-empty and rooted (absolute).</summary>
    private static bool IsAbsolutePath(string path)
    {
        // ResolveToolPath uses this to decide whether a configured tool path is taken as is.
        // ProcessSingleItem uses it to skip the macOS not-found check when the user configured an
        // absolute HandBrake path.
        return !string.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path);
    }

    /// <summary>
    /// Resolves the on-disk path for a tool that may be given as a bare command name.
    ///
    /// This helper:
    ///   1. Honours an absolute path if the user configured one.
    ///   2. Tries known absolute candidates on macOS (Homebrew arm64 → x86_64 → app bundle).
    ///   3. Falls back to the given bare name if no absolute path was found.
    ///   4. Returns the default tool name so Process.Start still has a chance via PATH.
    /// </summary>
    private static string ResolveToolPath(string userSetting, string[] macCandidates, string fallbackName)
    {
        // If the caller supplied a proper absolute path, trust it.
        if (IsAbsolutePath(userSetting))
        {
            return userSetting;
        }

        // On macOS, probe well-known locations regardless of what PATH might contain.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // Candidates are tried in array order and the first one that exists wins, even over a
            // bare name the user typed. For example, a setting of "HandBrakeCLI" with only the
            // second location present resolves to /usr/local/bin/HandBrakeCLI.
            foreach (var candidate in macCandidates)
            {
                if (File.Exists(candidate))
                {
                    Console.WriteLine($"[MacOS] Resolved {fallbackName} to: {candidate}");
                    return candidate;
                }
            }
            Console.WriteLine($"[MacOS] Could not resolve {fallbackName} to full path, using PATH");
        }

        // Bare name fallback (trust PATH lookup).
        if (!string.IsNullOrWhiteSpace(userSetting))
        {
            // This is reached off macOS, or when no candidate exists. A non-empty bare name comes
            // back unchanged so Process.Start can resolve it through PATH; only an empty or
            // whitespace setting falls through to the default name.
            return userSetting;
        }

        return fallbackName;
    }

    /// <summary>
    /// Only the candidate list and the default name differ from ResolveFileBot. Both may return a
    /// bare command name, so callers cannot assume File.Exists holds for the result.
    /// </summary>
    private static string ResolveHandBrake(string userSetting)
    {
        return ResolveToolPath(userSetting, new[]{
            "/opt/homebrew/bin/HandBrakeCLI",
            "/usr/local/bin/HandBrakeCLI",
            "/Applications/HandBrake.app/Contents/MacOS/HandBrakeCLI",
        }, "HandBrakeCLI");
    }

    private static string ResolveFileBot(string userSetting)
    {
        return ResolveToolPath(userSetting, new[]{
            "/opt/homebrew/bin/filebot",                        // Homebrew Mac ARM
            "/usr/local/bin/filebot",                           // Homebrew Intel Mac
            "/Applications/FileBot.app/Contents/MacOS/filebot", // Official FileBot .app bundle (macOS)
        }, "filebot");
    }

    /// <summary>
    /// HandBrake and FileBot children on macOS sometimes lack Homebrew dirs on PATH.
    /// Appends /opt/homebrew/bin and /usr/local/bin when neither is present.
    /// </summary>
    private static void AugmentMacPath(ProcessStartInfo psi)
    {
        // Off macOS the ProcessStartInfo is left untouched, so the child inherits this process's
        // environment unchanged. Only the child's environment is ever modified, never this
        // process's own PATH.
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)) return;

        string current = Environment.GetEnvironmentVariable("PATH") ?? "";
        string extra = "/opt/homebrew/bin:/usr/local/bin";

        // The presence of either directory, found as a substring, suppresses the change. For
        // example, PATH "/usr/bin:/usr/local/bin" is kept, while "/usr/bin:/bin" becomes
        // "/usr/bin:/bin:/opt/homebrew/bin:/usr/local/bin".
        if (!current.Contains("/opt/homebrew/bin") &&
            !current.Contains("/usr/local/bin"))
        {
            // An empty PATH would leave the child without the standard system directories. In that
            // case they are appended after the two added entries, giving
            // "/opt/homebrew/bin:/usr/local/bin:/usr/bin:/bin:/usr/sbin:/sbin".
            psi.Environment["PATH"] = string.IsNullOrWhiteSpace(current) ? extra + ":/usr/bin:/bin:/usr/sbin:/sbin" : current + ":" + extra;
            Console.WriteLine($"[MacOS] Augmented PATH for child process");
        }
    }

    /// <summary>
    /// Escapes a value for use inside a double-quoted command-line argument.
    /// </summary>
    private static string EscapeArg(string value)
    {
        // Null becomes "" and an empty value is returned as is. Interpolating the result between
        // two quotes therefore yields a quoted argument, possibly an empty one.
        if (string.IsNullOrEmpty(value)) return value ?? "";
        // The regex doubles a run of backslashes only when it precedes a quote or the end of the
        // string, and then adds \" when the match was a quote. So say "hi" becomes say \"hi\", and
        // C:\out\ becomes C:\out\\ so the trailing backslash cannot escape the closing quote.
        // C:\a\b stays unchanged, because under the Windows argument rules backslashes are literal
        // unless a quote follows them.
        return Regex.Replace(value, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value.Length > 0 ? "\\\"" : ""));
    }
    
    /// <summary>
    /// Returns the first existing file from a fixed list of candidates, then falls back to scanning
    /// two directories for JSON files. A null result means no presets file was found, and the
    /// caller then offers built-in presets only.
    /// </summary>
    private static string? FindLinuxPresetsFile()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        
        var possiblePaths = new List<string>();
        
        // When XDG_CONFIG_HOME is set, it is tried before the home-based paths, following the XDG
        // base-directory convention.
        string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (!string.IsNullOrEmpty(configHome))
        {
            possiblePaths.Add(Path.Combine(configHome, "ghb", "presets.json"));
        }
        possiblePaths.Add(Path.Combine(home, ".config", "ghb", "presets.json"));
        possiblePaths.Add(Path.Combine(home, ".config", "HandBrake", "presets.json"));
        // This candidate is the per-application config tree that sandboxed installs keep under
        // ~/.var/app.
        possiblePaths.Add(Path.Combine(home, ".var", "app", "fr.handbrake.ghb", "config", "ghb", "presets.json"));
        
        foreach (string path in possiblePaths)
        {
            if (File.Exists(path))
            {
                return path;
            }
        }
        
        // The second pass finds files whose names differ from presets.json only in case, which the
        // exact-name checks above miss on case-sensitive file systems. Failing that, it takes any
        // JSON file in the directory.
        string[] searchDirs = {
            Path.Combine(home, ".config", "ghb"),
            Path.Combine(home, ".var", "app", "fr.handbrake.ghb", "config", "ghb")
        };
        
        foreach (string dir in searchDirs)
        {
            if (Directory.Exists(dir))
            {
                string[] jsonFiles = Directory.GetFiles(dir, "*.json");
                string? presetsFile = jsonFiles.FirstOrDefault(f => 
                    Path.GetFileName(f).Equals("presets.json", StringComparison.OrdinalIgnoreCase));
                if (presetsFile != null)
                {
                    return presetsFile;
                }
                if (jsonFiles.Length > 0)
                {
                    // Directory.GetFiles guarantees no order, so when several JSON files exist,
                    // which one is returned is not fixed.
                    return jsonFiles[0];
                }
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Non-Linux platforms get a single computed path that may not exist. The per-file loop checks
    /// File.Exists before passing it to HandBrake.
    /// </summary>
    private static string? GetHandBrakePresetsFile()
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
        {
            return FindLinuxPresetsFile();
        }
        else
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HandBrake", "presets.json");
        }
    }

    /// <summary>
    /// Moves source to destination, replacing any existing destination, and retries I/O and access
    /// failures up to ten times. The waits grow by one second each time (1 s, 2 s, … 9 s), about 45
    /// s in total. The tenth failure propagates to the caller unwrapped.
    /// </summary>
    private static async Task MoveFileWithBufferAsync(string source, string destination)
    {
        Exception? lastException = null;
        
        for (int retry = 0; retry < 10; retry++)
        {
            try
            {
                // Path roots are compared to choose a rename over a copy. On Unix every absolute
                // path has the root "/", so this branch handles all absolute paths there. The copy
                // branch runs for differing roots, such as two Windows drive letters.
                if (string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(source, destination, overwrite: true);
                    return;
                }

                // The 1 MiB buffers on both streams and on CopyToAsync cut the number of read and
                // write calls for multi-gigabyte video files. FileMode.Create truncates an
                // existing destination, matching the overwrite of the rename branch.
                using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
                using var dst = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
                await src.CopyToAsync(dst, 1024 * 1024);

                // Both streams are closed explicitly before the pause and the delete, because the
                // using declarations would dispose them only at method exit. On Windows the read
                // handle, shared only for reading, would block the delete of source.
                src.Close();
                dst.Close();

                await Task.Delay(500);

                // If this delete throws, the catch retries the whole move. Since the roots still
                // differ, the copy runs again onto the destination that was already written.
                File.Delete(source);
                return;
            }
            catch (IOException ex) when (retry < 10 - 1)
            {
                // With retry 9 the filter is false, so the tenth IOException is not caught here
                // and escapes as is. Each earlier failure waits 1000 ms times the attempt number
                // before the loop tries again.
                lastException = ex;
                int delay = 1000 * (retry + 1);
                Console.WriteLine($"[DEBUG] MoveFileWithBufferAsync retry {retry + 1}/10: {ex.Message}, waiting {delay}ms...");
                await Task.Delay(delay);
            }
            catch (UnauthorizedAccessException ex) when (retry < 10 - 1)
            {
                // Access-denied failures follow exactly the same schedule and the same
                // last-attempt rule as I/O errors.
                lastException = ex;
                int delay = 1000 * (retry + 1);
                Console.WriteLine($"[DEBUG] MoveFileWithBufferAsync retry {retry + 1}/10: {ex.Message}, waiting {delay}ms...");
                await Task.Delay(delay);
            }
        }
        
        throw new IOException($"Failed to move file after 10 attempts: {lastException?.Message}", lastException);
    }

    /// <summary>
    /// Runs one job end to end and returns its exit code. It returns 1 when there are no input
    /// files, when no file transcodes successfully, or on any exception not handled per file;
    /// otherwise it returns 0 after placement, even if individual moves failed. Per-file failures
    /// are collected and do not stop the batch. RunQueueMode calls this in-process with a
    /// synthesized argument array, so static state carries over between calls.
    /// </summary>
    private static async Task<int> ProcessSingleItem(string[] args)
    {
        string logFile = "";
        // The field is cleared first, so SendProgress calls made before this job's log is chosen
        // are not appended to the previous job's log when RunQueueMode runs several jobs in one
        // process.
        _progressLogFile = "";
        bool inQueueMode = false;
        try
        {
            var argDict = ParseArgs(args);
            // Queue mode is detected only from the presence of --queue-path, which RunQueueMode
            // always passes. It switches the log to a per-PID file, writes the current-transcode
            // marker, and suppresses deletion of source extras.
            inQueueMode = argDict.ContainsKey("queue-path");
            // Mode is lower-cased, so queue lines carrying "MOVIE" or "TV" compare equal to the
            // "movie" and "tv" checks below. Any mode other than "tv" reads --movie-output.
            string mode = argDict.GetValueOrDefault("mode", "tv").ToLower();
            string preset = argDict.GetValueOrDefault("preset", "Very Fast 480p30");
            bool skipFileBot = argDict.ContainsKey("skip-filebot");
            string? fileBot = argDict.GetValueOrDefault("filebot");
            // These default FileBot naming formats are used only when FileBot runs. The caller's
            // value replaces them when given.
            string tvPattern = argDict.GetValueOrDefault("tv-pattern", "{n}/Season {s}/{n} - {s00e00} - {t}");
            string moviePattern = argDict.GetValueOrDefault("movie-pattern", "{n} ({y})/{n} ({y})");
            string? extrasParentFolder = argDict.GetValueOrDefault("extras-parent-folder");
            
            if (!string.IsNullOrEmpty(extrasParentFolder))
            {
                Console.WriteLine($"[DEBUG] Extras parent folder provided: {extrasParentFolder}");
            }
            
            // These early name checks only log. logFile is still empty at this point, so
            // AppendLog's file write fails and the line reaches the console through its fallback
            // path.
            if (argDict.TryGetValue("file", out var singleFile))
            {
                string fileName = Path.GetFileName(singleFile);
                
                // Matches names like "Show S01 D2 - Extra 03.mkv": group 1 is the show and group 2
                // the two-digit season. The same pattern appears throughout the file wherever a TV
                // extra must be told apart from an episode.
                var tvMatch = Regex.Match(fileName, @"^(.*?) S(\d{2}) D\d+ - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                if (tvMatch.Success)
                {
                    AppendLog(logFile, $"[{DateTime.Now}] Detected TV extra: {fileName}");
                }
                
                // Matches names like "Title (2020) - Extra 01.mkv": group 1 is the title and group
                // 2 the four-digit year. This is the movie counterpart used throughout the file.
                var movieMatch = Regex.Match(fileName, @"^(.*?) \((\d{4})\) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                if (movieMatch.Success)
                {
                    AppendLog(logFile, $"[{DateTime.Now}] Detected movie extra: {fileName}");
                }
            }
            
            // FileBot is required unless --skip-filebot is given. RunQueueMode adds that flag
            // whenever a queue line has an empty FileBot path.
            if (!skipFileBot && string.IsNullOrWhiteSpace(fileBot))
            {
                throw new ArgumentException("Missing --filebot");
            }
            
            string? providedLogFile = argDict.GetValueOrDefault("log-file");
            // The override is set before anything reads TranscodeQueueManager paths, such as the
            // marker folder, pending extras and cached destinations. Because it is static, it
            // stays set for later jobs in the same process.
            if (argDict.TryGetValue("queue-path", out var queuePathArg) && !string.IsNullOrWhiteSpace(queuePathArg))
            {
                TranscodeQueueManager.SetQueuePathOverride(queuePathArg);
                Console.WriteLine($"[DEBUG] Using queue-path override: {queuePathArg}");
            }
            
            // The HandBrake value is required. On macOS it is resolved to a full path just below;
            // elsewhere a bare name is left for PATH lookup.
            string handBrake = argDict.GetValueOrDefault("handbrake") ?? throw new ArgumentException("Missing --handbrake");
            
            string output = argDict.GetValueOrDefault(mode == "tv" ? "tv-output" : "movie-output")
                ?? throw new ArgumentException("Missing output folder");

            // Resolve tool paths; on macOS a bare command name is probed at known absolute locations.
            string resolvedHandBrake = ResolveHandBrake(handBrake);
            // The FileBot path is resolved only when one was given. With --skip-filebot the method
            // returns before FileBot would run, so an empty value is never used.
            string resolvedFileBot = string.IsNullOrEmpty(fileBot) ? "" : ResolveFileBot(fileBot);

            // On macOS, a bare name that matched no candidate and does not exist relative to the
            // current directory is rejected up front. An absolute configured path skips this
            // check, so if that path does not exist the failure shows up later as a per-file
            // exception when HandBrake is started.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) &&
                !File.Exists(resolvedHandBrake) && !IsAbsolutePath(handBrake))
            {
                throw new FileNotFoundException(
                    "HandBrakeCLI not found. Tried:\n" +
                    "  /opt/homebrew/bin/HandBrakeCLI\n" +
                    "  /usr/local/bin/HandBrakeCLI\n" +
                    "  /Applications/HandBrake.app/Contents/MacOS/HandBrakeCLI\n" +
                    "  PATH lookup\n" +
                    "Set an absolute path in Settings ? Tools to fix.");
            }
            
            // Input is either a single --file or all .mkv files discovered in --folder.
            string transcodeFolder;
            List<string> inputFiles;
            // --file takes precedence over --folder. A single file's own directory becomes the
            // transcode folder, which also decides where a generated log is placed.
            if (argDict.TryGetValue("file", out var singleFilePath))
            {
                inputFiles = new List<string> { singleFilePath };
                transcodeFolder = Path.GetDirectoryName(singleFilePath) ?? throw new ArgumentException("Cannot infer folder from --file path");
            }
            else
            {
                transcodeFolder = argDict.GetValueOrDefault("folder") ?? throw new ArgumentException("Missing --folder");
                inputFiles = new List<string>();
                // An empty folder is re-read up to three times, 2 s apart. The delay also follows
                // the third empty read, so an empty folder costs about 6 s before the empty check
                // below fails the job. Only top-level *.mkv files are taken, sorted by full path.
                for (int retry = 0; retry < 3; retry++)
                {
                    inputFiles = Directory.GetFiles(transcodeFolder, "*.mkv").OrderBy(f => f).ToList();
                    if (inputFiles.Any())
                        break;
                    await Task.Delay(2000);
                }
            }

            // A provided log is used only if its directory exists. A bare file name has an empty
            // directory part, for which Directory.Exists returns false, so it falls back to a
            // generated name.
            if (!string.IsNullOrEmpty(providedLogFile) && Directory.Exists(Path.GetDirectoryName(providedLogFile)))
            {
                logFile = providedLogFile;
                Console.WriteLine($"[DEBUG] Appending to provided log: {logFile}");
            }
            else
            {
                int workerProcessId = Process.GetCurrentProcess().Id;
                // Queue mode logs to transcode_<pid>.log in the transcode folder. Otherwise the
                // log is named after the first input, so "Movie - 2020.mkv" gives "transcode_Movie
                // - 2020.log", and an empty folder gives "transcode_job.log".
                if (inQueueMode)
                {
                    string queueLogRoot = transcodeFolder;
                    logFile = Path.Combine(queueLogRoot, $"transcode_{workerProcessId}.log");
                }
                else
                {
                    string? firstFile = inputFiles.FirstOrDefault();
                    string fileNameOnly = firstFile != null ? Path.GetFileNameWithoutExtension(firstFile) : "job";
                    logFile = Path.Combine(transcodeFolder, "transcode_" + fileNameOnly + ".log");
                }
                Console.WriteLine($"[DEBUG] Writing log to: {logFile}");
            }

            // From here on, SendProgress also writes every marker into this log.
            _progressLogFile = logFile;
            SendProgress("STATUS", "Starting transcoder");

            AppendLog(logFile, "");
            AppendLog(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ========== TRANSCODING START ==========");
            AppendLog(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ✅ AutoRipperTranscoder started (PID: {Process.GetCurrentProcess().Id})");
            AppendLog(logFile, $"[{DateTime.Now}] ✅ Mode: {mode.ToUpper()}");
            AppendLog(logFile, $"[{DateTime.Now}] ✅ Preset: {preset}");
            AppendLog(logFile, $"[{DateTime.Now}] ✅ Transcode folder: {transcodeFolder}");
            AppendLog(logFile, $"[{DateTime.Now}] ✅ Output folder: {output}");
            AppendLog(logFile, $"[{DateTime.Now}] ✅ Found {inputFiles.Count} files to transcode");

            // TOTAL_FILES is sent before the empty check, so with no input the receiver sees a
            // count of 0 followed by an ERROR marker.
            SendProgress("TOTAL_FILES", inputFiles.Count.ToString());

            if (!inputFiles.Any())
            {
                AppendLog(logFile, $"[{DateTime.Now}] ❌ No .mkv files found in transcode folder");
                SendProgress("ERROR", "No files to transcode");
                return 1;
            }

            foreach (var f in inputFiles)
            {
                AppendLog(logFile, $"[{DateTime.Now}] File: {Path.GetFileName(f)}");
            }

            var successfulFiles = new List<string>();
            var failedFiles = new List<string>();

            for (int i = 0; i < inputFiles.Count; i++)
            {
                var inputFile = inputFiles[i];
                var fileName = Path.GetFileName(inputFile);

                // The CURRENT_FILE data is "index|total|name" with a 1-based index, for example
                // "2|5|Show - S01E02.mkv".
                SendProgress("CURRENT_FILE", $"{i+1}|{inputFiles.Count}|{fileName}");

                AppendLog(logFile, $"[{DateTime.Now}] ===============================================");
                AppendLog(logFile, $"[{DateTime.Now}] ✅ Starting transcode {i+1}/{inputFiles.Count}: {fileName}");

                // In queue mode, the full path of the file being encoded is written to
                // AutoRipper_CurrentTranscode_<pid>.txt in the transcoder metadata folder. The
                // outer finally deletes that marker when the job ends, so it exists only while
                // this job runs or after an abrupt exit.
                if (inQueueMode)
                {
                    string origFullPath = Path.GetFullPath(inputFile);
                    string transcoderMarker = $"AutoRipper_CurrentTranscode_{Process.GetCurrentProcess().Id}.txt";
                    File.WriteAllText(Path.Combine(TranscodeQueueManager.GetTranscoderMetadataPath(), transcoderMarker), origFullPath);
                }

                string inputDir = Path.GetDirectoryName(inputFile) ?? transcodeFolder;
                // The temp output sits beside the input, so the later File.Move replaces the
                // original within one directory. For example, "Movie - 2020.mkv" is encoded to
                // "Movie - 2020.transcoded_temp_<8 hex digits>.mkv", and the random suffix keeps
                // two runs on the same input from sharing a temp name.
                string tempOutputFile = Path.Combine(inputDir, $"{Path.GetFileNameWithoutExtension(inputFile)}.transcoded_temp_{Guid.NewGuid().ToString("N").Substring(0, 8)}.mkv");
                // This flag records whether the catch below still owes a RemoveTranscodingPressure
                // call. It is cleared right after the normal Remove, so the pair never runs twice.
                bool pressureAdded = false;

                try
                {
                    // The input can disappear between listing and processing. It then counts as
                    // failed without HandBrake being started or pressure being added.
                    if (!File.Exists(inputFile))
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ❌ Input file disappeared: {fileName}");
                        failedFiles.Add(inputFile);
                        continue;
                    }

                    // This is paired with the Remove right after HandBrake returns. The catch
                    // block below also calls Remove while it is still added, so a throw during
                    // encoding does not leave the pressure added.
                    MemoryManager.AddTranscodingPressure();
                    pressureAdded = true;
                    DateTime hbStartTime = DateTime.Now;

                    // The presets lookup repeats for every file. Its result only decides whether
                    // --preset-import-file is added; --preset with the requested name is passed
                    // either way.
                    string? presetsFile = GetHandBrakePresetsFile();
                    if (presetsFile != null && File.Exists(presetsFile))
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ✅ Importing HandBrake presets from: {presetsFile}");
                    }
                    else
                    {
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            AppendLog(logFile, $"[{DateTime.Now}] ⚠️ [WARNING] No HandBrake presets file found in known locations; only built-in presets available.");
                        }
                    }

                    // -f av_mkv forces an MKV container. The audio options pass every track
                    // through when its codec is in the copy mask and encode it to AC3 otherwise.
                    // --all-subtitles with --subtitle-burned=none keeps every subtitle track as a
                    // separate stream.
                    string formatOptions = "-f av_mkv";
                    string audioOptions = "--all-audio -E copy --audio-copy-mask aac,ac3,eac3,truehd,dts,dtshd,mp2,mp3,opus,vorbis,flac,alac --audio-fallback ac3";

                    string hbArgs;
                    // File.Exists returns false for null, so a null presetsFile takes the else
                    // branch. The null-forgiving operator below is therefore reached only with an
                    // existing path.
                    if (File.Exists(presetsFile))
                    {
                        hbArgs = $"-i \"{EscapeArg(inputFile)}\" -o \"{EscapeArg(tempOutputFile)}\" {formatOptions} " +
                                 $"--preset-import-file \"{EscapeArg(presetsFile!)}\" --preset \"{EscapeArg(preset)}\" " +
                                 $"--vfr {audioOptions} --all-subtitles --subtitle-burned=none";
                    }
                    else
                    {
                        hbArgs = $"-i \"{EscapeArg(inputFile)}\" -o \"{EscapeArg(tempOutputFile)}\" {formatOptions} " +
                                 $"--preset \"{EscapeArg(preset)}\" --vfr {audioOptions} " +
                                 $"--all-subtitles --subtitle-burned=none";
                    }

                    // fileNumber (i + 1) tags each HandBrake output line as [HB<n>] in the log.
                    // Any non-zero result, including -1 from a monitoring error, marks the file as
                    // failed below.
                    var exitCode = await RunHandBrakeWithProgress(resolvedHandBrake, hbArgs, logFile, i + 1);
                    TimeSpan hbDuration = DateTime.Now - hbStartTime;

                    AppendLog(logFile, $"[{DateTime.Now}] Transcoding took: {hbDuration.TotalMinutes:F1} minutes");
                    MemoryManager.RemoveTranscodingPressure();
                    pressureAdded = false;

                    // On failure the partial temp output is deleted, errors ignored, and the
                    // original input is left exactly as it was.
                    if (exitCode != 0)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ❌ HandBrake failed for {fileName} (exit code: {exitCode})");
                        failedFiles.Add(inputFile);

                        if (File.Exists(tempOutputFile))
                        {
                            try { File.Delete(tempOutputFile); } catch { }
                        }
                        continue;
                    }

                    // Give the OS time to release file handles (longer on macOS)
                    bool isMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                    int fileHandleDelayMs = isMacOS ? 3000 : 1000;
                    AppendLog(logFile, $"[{DateTime.Now}]  Waiting {fileHandleDelayMs}ms for file handles to release...");
                    await Task.Delay(fileHandleDelayMs);
                    
                    AppendLog(logFile, $"[{DateTime.Now}]  Checking for transcoded file at: {tempOutputFile}");
                    bool fileFound = false;
                    int retryCount = 0;
                    // Each failed check waits 1 s times the number of failed checks so far, with
                    // no wait after the last one. macOS gets 10 checks with 1+2+…+9 = 45 s of
                    // waiting on top of the 3 s pause; other platforms get 5 checks with 1+2+3+4 =
                    // 10 s on top of 1 s. A check passes only when the file exists, is non-empty
                    // and opens for reading.
                    int maxRetries = isMacOS ? 10 : 5;
                    
                    while (retryCount < maxRetries && !fileFound)
                    {
                        if (File.Exists(tempOutputFile))
                        {
                            try
                            {
                                var fileInfo = new FileInfo(tempOutputFile);
                                if (fileInfo.Length > 0)
                                {
                                    // Opening and immediately closing the file proves it can be
                                    // read now. An IOException here is logged and counted as one
                                    // failed attempt rather than ending the loop.
                                    using (File.OpenRead(tempOutputFile)) { }
                                    fileFound = true;
                                    AppendLog(logFile, $"[{DateTime.Now}] ✅ Transcoded file verified: {fileInfo.Length / 1024 / 1024}MB");
                                }
                                else
                                {
                                    AppendLog(logFile, $"[{DateTime.Now}]  File exists but is empty, waiting... (attempt {retryCount + 1}/{maxRetries})");
                                }
                            }
                            catch (IOException ex)
                            {
                                AppendLog(logFile, $"[{DateTime.Now}]  File locked or inaccessible: {ex.Message} (attempt {retryCount + 1}/{maxRetries})");
                            }
                        }
                        else
                        {
                            AppendLog(logFile, $"[{DateTime.Now}]  File not found yet (attempt {retryCount + 1}/{maxRetries})");
                        }
                        
                        if (!fileFound)
                        {
                            retryCount++;
                            if (retryCount < maxRetries)
                            {
                                await Task.Delay(1000 * retryCount);
                            }
                        }
                    }

                    // When every check fails, up to ten .mkv names from the input folder are
                    // listed in the log. The file counts as failed, and any temp output that
                    // exists but is empty or locked is left on disk.
                    if (!fileFound)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ❌ Transcoded file not found after {maxRetries} attempts: {fileName}");
                        AppendLog(logFile, $"[{DateTime.Now}]  Expected path: {tempOutputFile}");
                        
                        try
                        {
                            var files = Directory.GetFiles(inputDir, "*.mkv");
                            AppendLog(logFile, $"[{DateTime.Now}]  Files in directory ({files.Length}):");
                            foreach (var f in files.Take(10))
                            {
                                AppendLog(logFile, $"[{DateTime.Now}]    - {Path.GetFileName(f)}");
                            }
                        }
                        catch (Exception ex)
                        {
                            AppendLog(logFile, $"[{DateTime.Now}]  Could not list directory: {ex.Message}");
                        }
                        
                        failedFiles.Add(inputFile);
                        continue;
                    }

                    var outputInfo = new FileInfo(tempOutputFile);
                    var originalInfo = new FileInfo(inputFile);
                    // Output below 1% of the input size is rejected; for example, a 20,000 MB
                    // source needs at least 200 MB of output. The comparison is done in bytes,
                    // while the MB figures logged below are integer-truncated (Length / 1024 /
                    // 1024).
                    if (outputInfo.Length < originalInfo.Length * 0.01)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ❌ Transcoded file suspiciously small: {fileName}");
                        AppendLog(logFile, $"[{DateTime.Now}]    Original: {originalInfo.Length / 1024 / 1024} MB");
                        AppendLog(logFile, $"[{DateTime.Now}]    Transcoded: {outputInfo.Length / 1024 / 1024} MB");
                        failedFiles.Add(inputFile);
                        try { File.Delete(tempOutputFile); 
                            AppendLog(logFile, $"[{DateTime.Now}] ✅ Deleted undersized temp file");
                        }
                        catch (Exception ex) { 
                            AppendLog(logFile, $"[{DateTime.Now}] ⚠️ Could not delete temp file: {ex.Message}");
                        }
                        continue;
                    }

                    AppendLog(logFile, $"[{DateTime.Now}] ✅ Replacing original with transcoded version...");
                    AppendLog(logFile, $"[{DateTime.Now}]  Original size: {originalInfo.Length / 1024 / 1024}MB, Transcoded: {outputInfo.Length / 1024 / 1024}MB");

                    bool moveSucceeded = false;
                    Exception? lastException = null;
                    // File.Move with overwrite puts the transcoded file under the original's name,
                    // so from here on the input path holds the new encode. An IOException on
                    // attempts 1–9 waits 1 s times the attempt number. On the tenth attempt the
                    // filter is false and the general catch below records it. Other exceptions are
                    // retried on the same schedule.
                    for (int attempt = 0; attempt < 10 && !moveSucceeded; attempt++)
                    {
                        try
                        {
                            File.Move(tempOutputFile, inputFile, overwrite: true);
                            moveSucceeded = true;
                            AppendLog(logFile, $"[{DateTime.Now}] ✅ Successfully replaced original with transcoded file");
                            break;
                        }
                        catch (IOException ex) when (attempt < 10 - 1)
                        {
                            lastException = ex;
                            AppendLog(logFile, $"[{DateTime.Now}] ⚠️ Move failed (attempt {attempt + 1}/10): {ex.Message}, retrying...");
                            await Task.Delay(1000 * (attempt + 1));
                        }
                        catch (Exception ex)
                        {
                            lastException = ex;
                            if (attempt < 10 - 1)
                            {
                                AppendLog(logFile, $"[{DateTime.Now}] ⚠️ Unexpected error (attempt {attempt + 1}/10): {ex.Message}, retrying...");
                                await Task.Delay(1000 * (attempt + 1));
                            }
                        }
                    }

                    // When every attempt fails, both the temp file and the original stay on disk
                    // and the file counts as failed. The log records whether each one still
                    // exists.
                    if (!moveSucceeded)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ❌ CRITICAL ERROR: Failed to move transcoded file after 10 attempts!");
                        AppendLog(logFile, $"[{DateTime.Now}]  Last error: {lastException?.Message}");
                        AppendLog(logFile, $"[{DateTime.Now}]  Temp file location: {tempOutputFile}");
                        AppendLog(logFile, $"[{DateTime.Now}]  Temp file still exists: {File.Exists(tempOutputFile)}");
                        AppendLog(logFile, $"[{DateTime.Now}]  Original file exists: {File.Exists(inputFile)}");
                        failedFiles.Add(inputFile);
                        continue;
                    }

                    AppendLog(logFile, $"[{DateTime.Now}] ✅ File replacement completed: {fileName}");
                    // Only files that reach this point go to the placement phase. Their paths are
                    // unchanged, because the encode replaced each original under the original's
                    // own name.
                    successfulFiles.Add(inputFile);

                    long newSize = new FileInfo(inputFile).Length / 1024 / 1024;
                    AppendLog(logFile, $"[{DateTime.Now}] ✅ Successfully transcoded: {fileName} ({newSize} MB)");
                }
                catch (Exception ex)
                {
                    if (pressureAdded) MemoryManager.RemoveTranscodingPressure();
                    AppendLog(logFile, $"[{DateTime.Now}] ❌ Exception transcoding {fileName}: {ex.Message}");
                    AppendLog(logFile, $"[{DateTime.Now}]  Stack trace: {ex.StackTrace}");
                    failedFiles.Add(inputFile);

                    // Any temp output from the failed attempt is deleted, with errors ignored, so
                    // only the original remains.
                    if (File.Exists(tempOutputFile))
                    {
                        try { File.Delete(tempOutputFile); } catch { }
                    }
                }

                // A 2 s pause separates consecutive files and is skipped after the last one.
                if (i < inputFiles.Count - 1)
                {
                    AppendLog(logFile, $"[{DateTime.Now}]  Pausing before next file...");
                    await Task.Delay(2000);
                }

                tempOutputFile = null;
            }

            AppendLog(logFile, $"[{DateTime.Now}] ===============================================");
            AppendLog(logFile, $"[{DateTime.Now}] ✅ TRANSCODING COMPLETE");
            AppendLog(logFile, $"[{DateTime.Now}] ✅ Successful: {successfulFiles.Count}");
            AppendLog(logFile, $"[{DateTime.Now}] ✅ Failed: {failedFiles.Count}");

            // TRANSCODING_COMPLETE carries "successes|failures", for example "3|1". It is sent
            // here, before placement, and again when the skip-FileBot path or the FileBot path
            // finishes.
            SendProgress("TRANSCODING_COMPLETE", $"{successfulFiles.Count}|{failedFiles.Count}");

            if (failedFiles.Any())
            {
                AppendLog(logFile, $"[{DateTime.Now}] ❌ Failed files:");
                foreach (var file in failedFiles)
                {
                    AppendLog(logFile, $"[{DateTime.Now}]    - {Path.GetFileName(file)}");
                }
            }

            // With no successful file nothing is placed and the job returns 1. RunQueueMode still
            // marks the line done.
            if (!successfulFiles.Any())
            {
                AppendLog(logFile, $"[{DateTime.Now}] ❌ No files successfully transcoded. Aborting FileBot rename.");
                SendProgress("STATUS", "No files transcoded successfully");
                return 1;
            }

            // Without FileBot, each file's folder and final name come from its file name alone.
            // This path does no database lookup and no pending-extras handling.
            if (skipFileBot)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Skipping FileBot as per --skip-filebot flag");
                SendProgress("STATUS", "FileBot skipped");

                foreach (var file in successfulFiles)
                {
                    string fileName = Path.GetFileName(file);
                    string targetFolder;
                    string renamedFile = fileName;

                    // For example, "Show S02 D1 - Extra 04.mkv" goes to <output>/Show/Season
                    // 2/Extras, because int.Parse drops the leading zero. When extrasParentFolder
                    // is set, TV extras go to <that folder>/Extras instead.
                    if (mode == "tv")
                    {
                        var tvMatch = Regex.Match(fileName, @"^(.*?) S(\d{2}) D\d+ - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                        if (tvMatch.Success)
                        {
                            string tvShow;
                            if (!string.IsNullOrEmpty(extrasParentFolder))
                            {
                                targetFolder = Path.Combine(extrasParentFolder, "Extras");
                                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using provided extras parent folder for TV extra: {extrasParentFolder}");
                            }
                            else
                            {
                                tvShow = tvMatch.Groups[1].Value;
                                int season = int.Parse(tvMatch.Groups[2].Value);
                                targetFolder = Path.Combine(output, tvShow, $"Season {season}", "Extras");
                            }
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Detected TV extra for manual move: {fileName}");
                        }
                        else
                        {
                            // "Show - S01E05.mkv" and "Show S01E05.mkv" both go to
                            // <output>/Show/Season 1 and keep their names; the episode number is
                            // not used. Anything that matches neither pattern lands directly in
                            // the output folder.
                            var episodeMatch = Regex.Match(fileName, @"^(.*?)\s*-?\s*S(\d{2})E\d{2}\.mkv$", RegexOptions.IgnoreCase);
                            if (episodeMatch.Success)
                            {
                                string showTitle = episodeMatch.Groups[1].Value;
                                int season = int.Parse(episodeMatch.Groups[2].Value);
                                targetFolder = Path.Combine(output, showTitle, $"Season {season}");
                            }
                            else
                            {
                                targetFolder = output;
                            }
                        }
                    }
                    else if (mode == "movie")
                    {
                        // For a movie extra the folder is <output>/Title (Year)/Extras, or
                        // <extrasParentFolder>/Extras when that argument was given. The extra
                        // keeps its file name.
                        var extraMatch = Regex.Match(fileName, @"^(.*?) \((\d{4})\) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                        if (extraMatch.Success)
                        {
                            string movieTitle;
                            string movieYear;
                            if (!string.IsNullOrEmpty(extrasParentFolder))
                            {
                                targetFolder = Path.Combine(extrasParentFolder, "Extras");
                                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using provided extras parent folder for movie extra: {extrasParentFolder}");
                            }
                            else
                            {
                                movieTitle = extraMatch.Groups[1].Value;
                                movieYear = extraMatch.Groups[2].Value;
                                targetFolder = Path.Combine(output, $"{movieTitle} ({movieYear})", "Extras");
                            }
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Detected movie extra for manual move: {fileName}");
                        }
                        else
                        {
                            // A main movie named "Title - 2020.mkv" becomes <output>/Title
                            // (2020)/Title (2020).mkv. Without a trailing "- yyyy" the title is
                            // the whole name, so "Title.mkv" goes to <output>/Title/Title.mkv.
                            string nameOnly = Path.GetFileNameWithoutExtension(fileName);
                            var pattern = Regex.Match(nameOnly, @"^(.+?)\s*-\s*(\d{4})$");
                            string title = pattern.Success ? pattern.Groups[1].Value.Trim() : nameOnly;
                            string year = pattern.Success ? pattern.Groups[2].Value : "";
                            string folderName = string.IsNullOrEmpty(year) ? title : $"{title} ({year})";
                            targetFolder = Path.Combine(output, folderName);
                            renamedFile = string.IsNullOrEmpty(year) ? $"{title}.mkv" : $"{title} ({year}).mkv";
                        }
                    }
                    else
                    {
                        targetFolder = output;
                    }

                    // CreateDirectory does nothing for an existing folder. It runs outside the
                    // try, so an error here ends the whole job through the outer catch.
                    Directory.CreateDirectory(targetFolder);
                    string destPath = Path.Combine(targetFolder, renamedFile);

                    try
                    {
                        // Move errors are logged and reported per file with an ERROR marker, but
                        // they do not change the exit code.
                        await MoveFileWithBufferAsync(file, destPath);
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Moved (skip-filebot): {fileName} → {destPath}");
                        SendProgress("STATUS", $"Moved {fileName} to output");
                    }
                    catch (Exception ex)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ❌ Move error: {ex.Message}");
                        SendProgress("ERROR", $"Move failed: {fileName}");
                    }
                }

                SendProgress("TRANSCODING_COMPLETE", $"{successfulFiles.Count}|{failedFiles.Count}");
                return 0;
            }

            SendProgress("STATUS", "Running FileBot");
            AppendLog(logFile, $"[{DateTime.Now}] Running FileBot on {successfulFiles.Count} files...");

            bool isExtraFile = false;
            string extraFileName = "";
            // Queue jobs carry a single --file, so a queued extra arrives here as the only
            // success. A lone extra bypasses FileBot entirely and is placed by name.
            if (successfulFiles.Count == 1)
            {
                extraFileName = Path.GetFileName(successfulFiles[0]);
                isExtraFile = Regex.IsMatch(extraFileName, @"^(.*?) S(\d{2}) D\d+ - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase) ||
                              Regex.IsMatch(extraFileName, @"^(.*?) \(\d{4}\) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                
                if (isExtraFile)
                {
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Processing single extra file: {extraFileName}");
                }
            }
            
            if (isExtraFile)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Skipping FileBot for extra file");
                
                string extraFilePath = successfulFiles[0];
                string extraFilename = Path.GetFileName(extraFilePath);
                string destFolder = output;
                
                string fileName = Path.GetFileName(extraFilePath);
                
                // In TV mode this path places the extra by its name alone; for example, "Show S01
                // D2 - Extra 03.mkv" goes to <output>/Show/Season 1/Extras. Here
                // --extras-parent-folder is consulted only in movie mode.
                if (mode == "tv")
                {
                    var tvExtraMatch = Regex.Match(fileName, @"^(.*?) S(\d{2}) D\d+ - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                    if (tvExtraMatch.Success)
                    {
                        string tvShow = tvExtraMatch.Groups[1].Value;
                        int season = int.Parse(tvExtraMatch.Groups[2].Value);
                        
                        destFolder = Path.Combine(output, tvShow, $"Season {season}", "Extras");
                    }
                    else
                    {
                        destFolder = Path.Combine(output, "Extras");
                    }
                }
                else if (mode == "movie")
                {
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Attempting to match movie extra pattern for: {fileName}");
                    
                    // When --extras-parent-folder is given, the movie extra goes straight to <that
                    // folder>/Extras without any folder search.
                    if (!string.IsNullOrEmpty(extrasParentFolder))
                    {
                        destFolder = Path.Combine(extrasParentFolder, "Extras");
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using provided extras parent folder for movie extra: {extrasParentFolder}");
                    }
                    else
                    {
                        var movieExtraMatch = Regex.Match(fileName, @"^(.*?) \((\d{4})\) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                        if (movieExtraMatch.Success)
                        {
                            string movieTitle = movieExtraMatch.Groups[1].Value;
                            string movieYear = movieExtraMatch.Groups[2].Value;
                            
                            // FindMovieFolderWithDatabaseId sleeps this thread with Thread.Sleep,
                            // for up to five minutes, while no folder starting with "Title (Year)"
                            // exists in the output.
                            string? fileBotFolder = FindMovieFolderWithDatabaseId(output, movieTitle, movieYear, logFile);
                            if (!string.IsNullOrEmpty(fileBotFolder))
                            {
                                destFolder = Path.Combine(fileBotFolder, "Extras");
                                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Found FileBot folder with database ID: {fileBotFolder}");
                            }
                            else
                            {
                                // Without a found folder, the extra goes to <output>/Title
                                // (Year)/Extras. Directory.CreateDirectory below creates that path
                                // if needed.
                                destFolder = Path.Combine(output, $"{movieTitle} ({movieYear})", "Extras");
                                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using default folder (no database ID found): {destFolder}");
                            }
                        }
                        else
                        {
                            // A name like "Title - Extra 01.mkv" with no year still goes to
                            // <output>/Title/Extras; any other name falls back to <output>/Extras.
                            var altMatch = Regex.Match(fileName, @"^(.*?) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                            if (altMatch.Success)
                            {
                                string movieTitle = altMatch.Groups[1].Value;
                                destFolder = Path.Combine(output, movieTitle, "Extras");
                                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Matched alternate pattern! Movie: {movieTitle}");
                            }
                            else
                            {
                                destFolder = Path.Combine(output, "Extras");
                                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No pattern matched, using fallback: {destFolder}");
                            }
                        }
                    }
                }
                else
                {
                    destFolder = Path.Combine(output, "Extras");
                }

                Directory.CreateDirectory(destFolder);
                string destPath = Path.Combine(destFolder, extraFilename);

                try
                {
                    await MoveFileWithBufferAsync(extraFilePath, destPath);
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Moved extra: {extraFilename} → {destPath}");
                    SendProgress("STATUS", $"Moved extra {extraFilename} to output");
                }
                catch (Exception ex)
                {
                    AppendLog(logFile, $"[{DateTime.Now}] ⚠️ Failed to move extra {extraFilename}: {ex.Message}");
                    SendProgress("ERROR", $"Failed to move extra: {extraFilename}");
                }
            }
            else
            {
                // Episodes and main movies go to FileBot together. Extras are held back and placed
                // by name after FileBot and the pending-extras step have run.
                List<string> episodeFiles = new List<string>();
                List<string> extraFiles = new List<string>();
                
                foreach (var file in successfulFiles)
                {
                    string fileNameOnly = Path.GetFileName(file);
                    if (Regex.IsMatch(fileNameOnly, @"^(.*?) S(\d{2}) D\d+ - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase) ||
                        Regex.IsMatch(fileNameOnly, @"^(.*?) \(\d{4}\) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase))
                    {
                        extraFiles.Add(file);
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Identified as extra: {fileNameOnly}");
                    }
                    else
                    {
                        episodeFiles.Add(file);
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Identified as episode/movie: {fileNameOnly}");
                    }
                }
                
                if (episodeFiles.Count > 0)
                {
                    // Each path is escaped and quoted on its own, and all of them are joined with
                    // spaces into one argument string.
                    string quotedFiles = string.Join(" ", episodeFiles.Select(f => $"\"{EscapeArg(f)}\""));

                    // Only double quotes in the format are escaped, because the format is wrapped
                    // in quotes below. Backslashes in it are passed on unchanged.
                    string filebotPattern = mode == "tv" ? tvPattern.Replace("\"", "\\\"") : moviePattern.Replace("\"", "\\\"");
                    // TV jobs query TheTVDB; every other mode queries TheMovieDB.
                    string fileBotDb = mode == "tv" ? "TheTVDB" : "TheMovieDB";

                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ FileBot pattern (from args): {filebotPattern}");

                    // --action move takes the files out of the transcode folder, and --conflict
                    // replace overwrites existing targets. The check below relies on this: a file
                    // still at its source path was not handled.
                    string filebotArgs = $"-rename {quotedFiles} -non-strict --db {fileBotDb} --format \"{filebotPattern}\" " +
                                         $"--output \"{EscapeArg(output)}\" --action move --conflict replace";

                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ FileBot command: {filebotArgs}");

                    // The 30 is an inactivity limit in minutes, not a total run time. Each output
                    // line, and growth of the destination file FileBot reports, resets it.
                    int filebotExitCode = await RunProcessWithTimeoutAsync(resolvedFileBot, filebotArgs, logFile, "[FileBot]", 30);
                    string? fileBotDestFolder = null;

                    // Any non-zero exit, including -1 after an inactivity kill, sends all episode
                    // files to the name-based fallback, whether or not FileBot had already moved
                    // some of them.
                    if (filebotExitCode != 0)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ FileBot failed (exit {filebotExitCode}). Falling back to manual move for {episodeFiles.Count} file(s).");
                        await ManualMoveEpisodesOrMoviesAsync(episodeFiles, mode, output, logFile);
                    }
                    else
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ FileBot completed. Verifying results...");
                        // Success is judged by which files remain at their source paths, and only
                        // those leftovers go to the fallback.
                        var leftover = episodeFiles.Where(File.Exists).ToList();
                        if (leftover.Count > 0)
                        {
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ {leftover.Count} file(s) not moved by FileBot. Manual fallback for these.");
                            await ManualMoveEpisodesOrMoviesAsync(leftover, mode, output, logFile);
                        }
                        else
                        {
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ All FileBot targets moved successfully.");
                            
                            // After a clean run with a single movie, the created folder is looked
                            // up and cached under the key "Title_Year", for example "Title_2020".
                            // The title and year come from the transcoded name "Title - Year"; a
                            // name of any other shape skips the lookup and the cache.
                            if (mode == "movie" && episodeFiles.Count == 1)
                            {
                                string transcodedFilename = Path.GetFileNameWithoutExtension(episodeFiles[0]);
                                var movieMatch = Regex.Match(transcodedFilename, @"^(.+?)\s*-\s*(\d{4})$");
                                if (movieMatch.Success)
                                {
                                    string movieTitle = movieMatch.Groups[1].Value.Trim();
                                    string movieYear = movieMatch.Groups[2].Value;
                                    
                                    string? fileBotFolder = FindMovieFolderWithDatabaseId(output, movieTitle, movieYear, logFile);
                                    if (!string.IsNullOrEmpty(fileBotFolder))
                                    {
                                        fileBotDestFolder = fileBotFolder;
                                        AppendLog(logFile, $"[{DateTime.Now}] ✅ FileBot destination folder: {fileBotDestFolder}");
                                        
                                        string destKey = $"{movieTitle}_{movieYear}";
                                        TranscodeQueueManager.SaveFileBotDestination(destKey, fileBotDestFolder);
                                        AppendLog(logFile, $"[{DateTime.Now}] ✅ Cached FileBot destination for future extras: {destKey}");
                                    }
                                }
                            }
                            else if (mode == "tv" && episodeFiles.Count > 0)
                            {
                                // Only the first episode's show and season are parsed. The cache
                                // key looks like "Show_S01", with the season zero-padded to two
                                // digits by the D2 format.
                                string transcodedFilename = Path.GetFileNameWithoutExtension(episodeFiles[0]);
                                var tvMatch = Regex.Match(transcodedFilename, @"^(.+?)\s*-?\s*S(\d{2})E\d{2}", RegexOptions.IgnoreCase);
                                if (tvMatch.Success)
                                {
                                    string showTitle = tvMatch.Groups[1].Value.Trim();
                                    int season = int.Parse(tvMatch.Groups[2].Value);
                                    
                                    string? fileBotFolder = FindTVShowFolderWithDatabaseId(output, showTitle, season, logFile);
                                    if (!string.IsNullOrEmpty(fileBotFolder))
                                    {
                                        AppendLog(logFile, $"[{DateTime.Now}] ✅ FileBot TV destination folder: {fileBotFolder}");
                                        
                                        string destKey = $"{showTitle}_S{season:D2}";
                                        TranscodeQueueManager.SaveFileBotDestination(destKey, fileBotFolder);
                                        AppendLog(logFile, $"[{DateTime.Now}] ✅ Cached FileBot destination for future extras: {destKey}");
                                    }
                                }
                            }
                        }
                    }
                    
                    // Pending extras are handled whether FileBot succeeded or fell back.
                    // fileBotDestFolder stays null unless the lookup above found a folder, and in
                    // that case ProcessPendingExtrasAsync reuses it instead of searching again.
                    if (mode == "movie" && episodeFiles.Count == 1)
                    {
                        await ProcessPendingExtrasAsync(episodeFiles[0], output, fileBotDestFolder, logFile);
                    }
                    else if (mode == "tv" && episodeFiles.Count > 0)
                    {
                        // TV pending extras are looked up from the first episode's show and
                        // season, whether FileBot succeeded or fell back.
                        await ProcessPendingTVExtrasAsync(episodeFiles, output, logFile);
                    }
                }
                
                // Extras from a multi-file job use the same name-based placement as the
                // single-extra path above, including the five-minute folder search for movie
                // extras.
                foreach (var extraFilePath in extraFiles)
                {
                    string extraFilename = Path.GetFileName(extraFilePath);
                    string destFolder = output;
                    
                    string fileName = Path.GetFileName(extraFilePath);
                    
                    if (mode == "tv")
                    {
                        var tvExtraMatch = Regex.Match(fileName, @"^(.*?) S(\d{2}) D\d+ - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                        if (tvExtraMatch.Success)
                        {
                            string tvShow = tvExtraMatch.Groups[1].Value;
                            int season = int.Parse(tvExtraMatch.Groups[2].Value);
                            
                            destFolder = Path.Combine(output, tvShow, $"Season {season}", "Extras");
                        }
                        else
                        {
                            destFolder = Path.Combine(output, "Extras");
                        }
                    }
                    else if (mode == "movie")
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Attempting to match movie extra pattern for: {fileName}");
                        
                        if (!string.IsNullOrEmpty(extrasParentFolder))
                        {
                            destFolder = Path.Combine(extrasParentFolder, "Extras");
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using provided extras parent folder for movie extra: {extrasParentFolder}");
                        }
                        else
                        {
                            var movieExtraMatch = Regex.Match(fileName, @"^(.*?) \((\d{4})\) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                            if (movieExtraMatch.Success)
                            {
                                string movieTitle = movieExtraMatch.Groups[1].Value;
                                string movieYear = movieExtraMatch.Groups[2].Value;
                                
                                string? fileBotFolder = FindMovieFolderWithDatabaseId(output, movieTitle, movieYear, logFile);
                                if (!string.IsNullOrEmpty(fileBotFolder))
                                {
                                    destFolder = Path.Combine(fileBotFolder, "Extras");
                                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Found FileBot folder with database ID: {fileBotFolder}");
                                }
                                else
                                {
                                    destFolder = Path.Combine(output, $"{movieTitle} ({movieYear})", "Extras");
                                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using default folder (no database ID found): {destFolder}");
                                }
                            }
                            else
                            {
                                var altMatch = Regex.Match(fileName, @"^(.*?) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                                if (altMatch.Success)
                                {
                                    string movieTitle = altMatch.Groups[1].Value;
                                    destFolder = Path.Combine(output, movieTitle, "Extras");
                                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Matched alternate pattern! Movie: {movieTitle}");
                                }
                                else
                                {
                                    destFolder = Path.Combine(output, "Extras");
                                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No pattern matched, using fallback: {destFolder}");
                                }
                            }
                        }
                    }
                    else
                    {
                        destFolder = Path.Combine(output, "Extras");
                    }
                    
                    Directory.CreateDirectory(destFolder);
                    string destPath = Path.Combine(destFolder, extraFilename);

                    try
                    {
                        await MoveFileWithBufferAsync(extraFilePath, destPath);
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Moved extra: {extraFilename} → {destPath}");
                        
                        // Source extras are deleted only outside queue mode.
                        // MoveFileWithBufferAsync normally removes the source already, and any
                        // error from this delete is ignored.
                        if (!argDict.ContainsKey("queue-path"))
                        {
                            try
                            {
                                File.Delete(extraFilePath);
                                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Deleted source extra: {extraFilename}");
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⚠️ Failed to move extra {extraFilename}: {ex.Message}");
                    }
                }
            }

            SendProgress("STATUS", "Processing completed");

            SendProgress("TRANSCODING_COMPLETE", $"{successfulFiles.Count}|{failedFiles.Count}");

            return 0;
        }
        catch (Exception ex)
        {
            // Errors not handled per file land here, including missing required arguments. The
            // message goes to stderr and out as an ERROR marker, and into the log only if one had
            // been chosen before the failure.
            string errorMsg = $"[{DateTime.Now}] ❌ FATAL ERROR: {ex.Message}";
            Console.Error.WriteLine(errorMsg);

            SendProgress("ERROR", ex.Message);

            try
            {
                if (!string.IsNullOrEmpty(logFile))
                {
                    AppendLog(logFile, errorMsg);
                    AppendLog(logFile, $"[{DateTime.Now}]  Stack trace: {ex.StackTrace}");
                }
            }
            catch { }

            return 1;
        }
        finally
        {
            // The finally runs on every return and every exception, so the per-PID
            // current-transcode marker is removed whenever the job ends normally or through an
            // error.
            if (inQueueMode)
            {
                try
                {
                    string transcoderMarker = $"AutoRipper_CurrentTranscode_{Process.GetCurrentProcess().Id}.txt";
                    string markerPath = Path.Combine(TranscodeQueueManager.GetTranscoderMetadataPath(), transcoderMarker);
                    if (File.Exists(markerPath))
                    {
                        File.Delete(markerPath);
                        Console.WriteLine("[DEBUG] Deleted current transcode marker file");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARNING] Could not delete current transcode marker: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// The marker format is ##PROGRESS##TYPE##data##, for example ##PROGRESS##STATUS##Running
    /// FileBot##; data fields are separated by "|". The log copy uses AppendLogSafe, so a failed
    /// log write never throws out of a progress call.
    /// </summary>
    private static void SendProgress(string type, string data)
    {
        Console.WriteLine($"##PROGRESS##{type}##{data}##");
        // The GUI follows the job's log, not stdout, so the markers go there as well.
        if (!string.IsNullOrEmpty(_progressLogFile))
            AppendLogSafe(_progressLogFile, $"##PROGRESS##{type}##{data}##");
    }

    /// <summary>The log of the job being run, once known.</summary>
    private static string _progressLogFile = "";

    /// <summary>
    /// Starts HandBrakeCLI with the prepared arguments and streams both outputs into the job log
    /// but not the console. It turns progress lines into TRANSCODE_PROGRESS markers and returns the
    /// process exit code. A background monitor warns after 30 minutes without a progress line and
    /// kills the process tree after 60 minutes without any output. A failure of Process.Start is
    /// not caught here and reaches the caller.
    /// </summary>
    private static async Task<int> RunHandBrakeWithProgress(string exe, string args, string logFile, int fileNumber)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Directory.GetCurrentDirectory() // relative paths resolve as they do for this program
        };
        // This must run before Start, because the child's environment is fixed when the process
        // launches.
        AugmentMacPath(psi);

        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

        try
        {
            // Each completion source is set when its stream delivers the null end-of-stream line.
            // Awaiting both after exit ensures every output line has reached the log before the
            // exit code is returned.
            var outputTcs = new TaskCompletionSource<bool>();
            var errorTcs = new TaskCompletionSource<bool>();
            // These three locals are captured by the output handler, which updates them, and by
            // the monitor task, which reads them.
            DateTime lastProgressTime = DateTime.Now;
            DateTime lastOutputTime = DateTime.Now;
            bool warningShown = false;

            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    outputTcs.TrySetResult(true);
                    return;
                }

                lastOutputTime = DateTime.Now;  // Track HandBrake activity

                string logLine = $"[{DateTime.Now:HH:mm:ss}] [HB{fileNumber}] OUT: {e.Data}";
                AppendLogSafe(logFile, logLine);

                // A line such as "Encoding: task 1 of 1, 45.67 % (30.12 fps, avg 29.50 fps, ETA
                // 00h12m34s)" matches, giving task 1, total 1 and progress 45.67. Lines without a
                // decimal percentage do not match.
                var match = Regex.Match(e.Data, @"Encoding: task (\d+) of (\d+), (\d+\.\d+)\s*%");
                if (match.Success)
                {
                    lastProgressTime = DateTime.Now;  // Track HandBrake progress
                    warningShown = false;  // Reset warning when progress resumes
                    
                    int currentTask = int.Parse(match.Groups[1].Value);
                    int totalTasks = int.Parse(match.Groups[2].Value);
                    double progress = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);

                    string encodingPhase;
                    // A two-task run reports its first task as "Scanning subtitles"; every other
                    // task, including the second of two, is labelled "Transcoding".
                    if (currentTask == 1 && totalTasks == 2)
                    {
                        encodingPhase = "Scanning subtitles";
                    }
                    else
                    {
                        encodingPhase = "Transcoding";
                    }

                    // The first "d.d fps" figure on the line is taken, so the example above gives
                    // 30.12, not the average. The ETA 00h12m34s becomes 00:12:34; when a value is
                    // absent, it defaults to "0" or "00:00:00".
                    var fpsMatch = Regex.Match(e.Data, @"(\d+\.\d+)\s*fps");
                    var etaMatch = Regex.Match(e.Data, @"ETA\s*(\d{2}h\d{2}m\d{2}s|\d{2}:\d{2}:\d{2})");

                    string fpsValue = fpsMatch.Success ? fpsMatch.Groups[1].Value : "0";
                    string etaValue = etaMatch.Success ? etaMatch.Groups[1].Value.Replace("h", ":").Replace("m", ":").Replace("s", "") : "00:00:00";

                    // The marker looks like
                    // ##PROGRESS##TRANSCODE_PROGRESS##45.7|30.12|00:12:34|Transcoding##. Unlike
                    // SendProgress, it is written only to the log, not to stdout.
                    string progressMarker = $"##PROGRESS##TRANSCODE_PROGRESS##{progress:F1}|{fpsValue}|{etaValue}|{encodingPhase}##";
                    AppendLogSafe(logFile, progressMarker);
                }
            };

            process.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    errorTcs.TrySetResult(true);
                    return;
                }
                
                lastOutputTime = DateTime.Now;  // Track any output as activity

                string logLine = $"[{DateTime.Now:HH:mm:ss}] [HB{fileNumber}] ERR: {e.Data}";
                AppendLogSafe(logFile, logLine);
            };

            // Asynchronous reading starts right after Start. Without BeginOutputReadLine and
            // BeginErrorReadLine no handler fires, and the child can block once a redirected pipe
            // fills.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Monitor for a stalled process: warn after 30 minutes without progress, stop after 60 minutes without output
            var stallMonitorTask = Task.Run(async () =>
            {
                // The monitor checks once a minute, so the warning and the kill can each come up
                // to a minute after their thresholds.
                while (!process.HasExited)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1));
                    
                    if (process.HasExited) break;
                    
                    var progressTimeout = DateTime.Now - lastProgressTime;
                    var outputTimeout = DateTime.Now - lastOutputTime;
                    
                    // Check for progress stall (no progress updates)
                    if (progressTimeout.TotalMinutes >= 30 && outputTimeout.TotalMinutes < 5 && !warningShown)
                    {
                        // The warning fires once per stall, because warningShown is reset only
                        // when a new progress line arrives. It also requires output within the
                        // last 5 minutes, so a completely silent process is left to the 60-minute
                        // kill.
                        string warningMsg = $"[{DateTime.Now}] WARNING: HandBrake appears stalled - no progress for {progressTimeout.TotalMinutes:F0} minutes, but still responding. Continuing to wait...";
                        AppendLog(logFile, warningMsg);
                        SendProgress("STATUS", $"HandBrake stalled for {progressTimeout.TotalMinutes:F0} minutes - still waiting");
                        warningShown = true;
                        // Only warn and continue
                    }
                    
                    // Check for completely dead process (no output at all for 60 minutes)
                    if (outputTimeout.TotalMinutes >= 60)
                    {
                        // The kill takes the whole process tree. WaitForExitAsync then completes,
                        // and the method returns the killed process's exit code rather than the
                        // monitor's -1.
                        AppendLog(logFile, $"[{DateTime.Now}] ERROR: HandBrake completely unresponsive for 60+ minutes. Terminating process.");
                        try { process.Kill(entireProcessTree: true); } catch { }
                        return -1;
                    }
                }
                return 0;
            });

            try
            {
                // Exit comes first, then both end-of-stream signals, because the exit can be
                // observed before the last buffered lines reach the handlers.
                await process.WaitForExitAsync();
                await Task.WhenAll(outputTcs.Task, errorTcs.Task);
                
                // Wait for the stall monitor to finish
                if (!stallMonitorTask.IsCompleted)
                {
                    // After HandBrake exits, the monitor notices only when its current one-minute
                    // delay ends, so this await can add up to a minute before the method returns.
                    await stallMonitorTask;
                }

                return process.ExitCode;
            }
            catch (Exception ex)
            {
                // A failure while waiting kills the tree and reports -1, which the per-file loop
                // treats as a failed file.
                AppendLog(logFile, $"[{DateTime.Now}] HandBrake process error: {ex.Message}");
                try { process.Kill(entireProcessTree: true); } catch { }
                return -1;
            }
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Keys are matched case-insensitively. For example, "--mode tv --skip-filebot --file a.mkv"
    /// gives mode=tv, skip-filebot=true and file=a.mkv.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // All leading dashes are stripped from a key. The key takes the next token as its
            // value unless that token also starts with "-", in which case the key becomes a flag
            // set to "true". So a value beginning with "-" cannot be passed, a repeated key keeps
            // its last value, and stray tokens without a key are ignored.
            if (arg.StartsWith("-"))
            {
                string key = arg.TrimStart('-');
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    dict[key] = args[i + 1];
                    i++;
                }
                else
                {
                    dict[key] = "true";
                }
            }
        }

        return dict;
    }

    /// <summary>
    /// Runs a tool, mirroring its output to the console and the log, and kills it after
    /// timeoutMinutes of inactivity rather than after a fixed total time. Activity is any output
    /// line; when the prefix contains "FileBot", growth of the destination file parsed from
    /// FileBot's move, copy or rename lines also counts. Returns the exit code, or -1 after an
    /// inactivity kill or a monitoring error.
    /// </summary>
    private static async Task<int> RunProcessWithTimeoutAsync(string exe, string args, string logFile, string prefix = "", int timeoutMinutes = 60)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Directory.GetCurrentDirectory() // relative paths resolve as they do for this program
        };
        AugmentMacPath(psi);

        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

        try
        {
            // RunContinuationsAsynchronously keeps code awaiting these sources from running inline
            // on the thread that raises the stream events.
            var outputTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var errorTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // activityLock guards the three values below, which both stream handlers and the
            // polling loop read or write.
            var activityLock = new object();
            var lastActivityUtc = DateTime.UtcNow;
            string? trackedDestination = null;
            long lastDestinationSize = -1;

            // Always refreshes the activity time. Only for a FileBot prefix and a non-blank line
            // does it also try to extract a destination path; the three patterns are tried in
            // order and the first match wins.
            void TouchActivity(string? rawLine = null)
            {
                lock (activityLock)
                {
                    lastActivityUtc = DateTime.UtcNow;
                    
                    if (!prefix.Contains("FileBot", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(rawLine))
                    {
                        return;
                    }

                    string? candidate = null;

                    // Preferred: FileBot [MOVE] ... to dest OR [COPY] ... to dest
                    var moveCopyMatch = Regex.Match(
                        rawLine,
                        @"\[(MOVE|COPY)\]\s+.+?\s+to\s+(.+)$",
                        RegexOptions.IgnoreCase);
                    
                    // For "[MOVE] from [/in/a.mkv] to [/out/Show/a.mkv]", the lazy middle stops at
                    // the first " to ", and group 2 is "[/out/Show/a.mkv]"; the brackets are
                    // trimmed further down.
                    if (moveCopyMatch.Success)
                    {
                        candidate = moveCopyMatch.Groups[2].Value.Trim();
                    }
                    else
                    {
                        // FileBot "Rename [...] to [...]" lines.
                        var renameMatch = Regex.Match(
                            rawLine,
                            @"Rename\s+\[.+?\]\s+to\s+\[(.+?)\]",
                            RegexOptions.IgnoreCase);
                        
                        // For "Rename [a.mkv] to [/out/Show/a.mkv]", group 1 is the path inside
                        // the second pair of brackets.
                        if (renameMatch.Success)
                        {
                            candidate = renameMatch.Groups[1].Value.Trim();
                        }
                        else
                        {
                            // "from ... to ....mkv" mention in FileBot logs.
                            var inlinePathMatch = Regex.Match(
                                rawLine,
                                @"from\s+.+?\s+to\s+(.+\.mkv)",
                                RegexOptions.IgnoreCase);
                            
                            // This last pattern takes whatever follows "to" in a "from … to ….mkv"
                            // line, up to the final ".mkv".
                            if (inlinePathMatch.Success)
                            {
                                candidate = inlinePathMatch.Groups[1].Value.Trim();
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        // Brackets and quotes are trimmed from both ends. A different path resets
                        // the size baseline, so growth is measured from the first time that file
                        // is seen.
                        candidate = candidate.Trim().Trim('[', ']', '"');
                        if (!string.Equals(trackedDestination, candidate, StringComparison.OrdinalIgnoreCase))
                        {
                            trackedDestination = candidate;
                            lastDestinationSize = -1;
                            AppendLogSafe(logFile, $"[{DateTime.Now}] Monitoring FileBot destination for growth: {trackedDestination}");
                        }
                    }
                }
            }

            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    outputTcs.TrySetResult(true);
                    return;
                }

                TouchActivity(e.Data);
                string logLine = $"[{DateTime.Now:HH:mm:ss}] {prefix} OUT: {e.Data}";
                Console.WriteLine(logLine);
                AppendLogSafe(logFile, logLine);

                // A license message on either stream raises an ERROR marker every time it appears.
                // The process is left running, and its exit code decides the outcome.
                if (prefix.Contains("FileBot", StringComparison.OrdinalIgnoreCase))
                {
                    if (e.Data.Contains("Activate License", StringComparison.OrdinalIgnoreCase) ||
                        e.Data.Contains("license expired", StringComparison.OrdinalIgnoreCase) ||
                        e.Data.Contains("ERR: Activate", StringComparison.OrdinalIgnoreCase))
                    {
                        string warningMsg = $"[{DateTime.Now}] WARNING: FileBot license error detected!";
                        AppendLogSafe(logFile, warningMsg);
                        Console.WriteLine(warningMsg);
                        SendProgress("ERROR", "FileBot license has expired - please renew");
                    }
                }
            };

            process.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    errorTcs.TrySetResult(true);
                    return;
                }

                TouchActivity(e.Data);
                string logLine = $"[{DateTime.Now:HH:mm:ss}] {prefix} ERR: {e.Data}";
                Console.Error.WriteLine(logLine);
                AppendLogSafe(logFile, logLine);

                if (prefix.Contains("FileBot", StringComparison.OrdinalIgnoreCase))
                {
                    if (e.Data.Contains("Activate License", StringComparison.OrdinalIgnoreCase) ||
                        e.Data.Contains("license expired", StringComparison.OrdinalIgnoreCase) ||
                        e.Data.Contains("ERR: Activate", StringComparison.OrdinalIgnoreCase))
                    {
                        string warningMsg = $"[{DateTime.Now}] WARNING: FileBot license error detected!";
                        AppendLogSafe(logFile, warningMsg);
                        Console.WriteLine(warningMsg);
                        SendProgress("ERROR", "FileBot license has expired - please renew");
                    }
                }
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            try
            {
                while (!process.HasExited)
                {
                    // The loop polls every 30 s, so a kill lands between timeoutMinutes and
                    // timeoutMinutes plus 30 s of inactivity; with FileBot's 30 that is 30 to 30.5
                    // minutes.
                    await Task.Delay(TimeSpan.FromSeconds(30));

                    if (process.HasExited)
                        break;

                    // Some tools (FileBot on macOS) can keep writing a destination file while
                    // console output appears sparse/delayed. Treat destination growth as activity.
                    string? destination;
                    // The destination is copied under the lock and sized outside it, so a slow
                    // file-system call never holds up the stream handlers.
                    lock (activityLock)
                    {
                        destination = trackedDestination;
                    }

                    if (!string.IsNullOrWhiteSpace(destination))
                    {
                        try
                        {
                            if (File.Exists(destination))
                            {
                                long currentSize = new FileInfo(destination).Length;
                                lock (activityLock)
                                {
                                    // First observation initializes baseline; growth counts as activity.
                                    if (string.Equals(trackedDestination, destination, StringComparison.OrdinalIgnoreCase) &&
                                        (lastDestinationSize < 0 || currentSize > lastDestinationSize))
                                    {
                                        // A size is stored only if the tracked destination has not
                                        // changed since it was copied, so an old file cannot set
                                        // the baseline for a new one. The first size seen counts
                                        // as activity; after that only strict growth does, and a
                                        // file that stays the same or shrinks leaves the idle time
                                        // running.
                                        lastDestinationSize = currentSize;
                                        lastActivityUtc = DateTime.UtcNow;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Ignore transient file-system errors while tracking.
                        }
                    }

                    TimeSpan idle;
                    lock (activityLock)
                    {
                        idle = DateTime.UtcNow - lastActivityUtc;
                    }

                    if (idle >= TimeSpan.FromMinutes(timeoutMinutes))
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] Process inactive for {timeoutMinutes} minutes " +
                                           $"(no output and no destination file growth). Terminating process.");
                        // After an inactivity kill the method returns -1 at once, without waiting
                        // for the exit or the end of the streams.
                        try { process.Kill(entireProcessTree: true); } catch { }
                        return -1;
                    }
                }

                // After a normal exit, both stream end signals are awaited so no trailing output
                // is lost from the log.
                await process.WaitForExitAsync();
                await Task.WhenAll(outputTcs.Task, errorTcs.Task);

                return process.ExitCode;
            }
            catch (Exception ex)
            {
                AppendLog(logFile, $"[{DateTime.Now}] Process monitoring error: {ex.Message}");
                try 
                { 
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true); 
                } 
                catch { }
                return -1;
            }
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Opens, appends and closes the log on every call, then echoes the message to the console. If
    /// the write fails, the error and the message still reach the console and nothing is thrown.
    /// </summary>
    private static void AppendLog(string logFile, string message)
    {
        try
        {
            File.AppendAllText(logFile, message + Environment.NewLine);
            Console.WriteLine(message);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to write to log: " + ex.Message);
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// This log-only variant drops the line silently on error. It is used inside the stream event
    /// handlers and SendProgress, so a failing write cannot throw out of them.
    /// </summary>
    private static void AppendLogSafe(string logFile, string message)
    {
        try
        {
            File.AppendAllText(logFile, message + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// The entry point runs the polling worker when the first argument is exactly --queue-mode; any
    /// other arguments run one job. The returned int becomes the process exit code.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // Exit when the AutoRipper app is no longer running
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(5000);
                // The check runs every 5 s and goes by process name only. When no process named
                // AutoRipper exists, Environment.Exit(0) ends this worker at once, even in the
                // middle of an encode, with exit code 0; a running HandBrake or FileBot child is
                // not killed by this.
                var processes = Process.GetProcessesByName("AutoRipper");
                if (!processes.Any())
                    Environment.Exit(0);
            }
        });

        // From here on, relative paths in the arguments, and the working directory given to
        // HandBrake and FileBot, resolve against the executable's folder rather than the caller's
        // current directory.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

        if (args.Length >= 1 && args[0] == "--queue-mode")
        {
            // Pre-scan for queue-path override before entering queue mode
            for (int i = 1; i < args.Length - 1; i++)
            {
                // The scan stops one short of the end so args[i + 1] always exists. The match is
                // exact and case-sensitive, unlike ParseArgs, and the first occurrence wins. The
                // override has to be in place before RunQueueMode reads the queue path.
                if (args[i] == "--queue-path")
                {
                    TranscodeQueueManager.SetQueuePathOverride(args[i + 1]);
                    Console.WriteLine($"[DEBUG] Queue-path override: {args[i + 1]}");
                    break;
                }
            }
            return await RunQueueMode();
        }
        else
        {
            return await ProcessSingleItem(args);
        }
    }

    /// <summary>
    /// Deletes every directory under root whose subtree holds nothing but .log files, and the logs
    /// go with it. Root itself is then deleted under the same rule. Sorting by path length, longest
    /// first, puts each child before its parent, and all errors are swallowed.
    /// </summary>
    private static void CleanupEmptyFolders(string root)
    {
        try
        {
            if (!Directory.Exists(root)) return;

            var dirs = Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length);

            foreach (var dir in dirs)
            {
                try
                {
                    var hasNonLogFile = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                        .Any(f => !f.EndsWith(".log", StringComparison.OrdinalIgnoreCase));

                    if (!hasNonLogFile)
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                }
                catch { }
            }

            var nonLogFiles = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (!nonLogFiles.Any() && Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes to &lt;queueFile&gt;.tmp and renames it over the target, so a reader sees either the
    /// old or the new content, never a half-written file. On failure it writes the target directly
    /// as a fallback. The read-back only prints a line count and the first three lines, each cut to
    /// 80 characters.
    /// </summary>
    private static void WriteQueueFileAtomic(string queueFile, List<string> lines)
    {
        try
        {
            // Write to a temp file first, then replace the target
            string tempFile = queueFile + ".tmp";
            File.WriteAllLines(tempFile, lines);
            File.Move(tempFile, queueFile, overwrite: true);

            Console.WriteLine("[DEBUG] Queue file updated successfully");

            // Verify the file is readable
            if (File.Exists(queueFile))
            {
                var verifyLines = File.ReadAllLines(queueFile);
                Console.WriteLine($"[DEBUG] Queue file now contains {verifyLines.Length} lines");
                // Show first 3 lines for debugging
                for (int i = 0; i < Math.Min(3, verifyLines.Length); i++)
                {
                    string line = verifyLines[i].Length > 80 ? verifyLines[i].Substring(0, 80) + "..." : verifyLines[i];
                    Console.WriteLine($"  Line {i}: {line}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ERROR] Failed to update queue file: " + ex.Message);
            try
            {
                File.WriteAllLines(queueFile, lines);
                Console.WriteLine("[DEBUG] Used fallback write method");
            }
            catch (Exception fallbackEx)
            {
                Console.WriteLine("[ERROR] Fallback write also failed: " + fallbackEx.Message);
            }
        }
    }

    /// <summary>
    /// This worker loop never returns on its own. It claims the first pending line of the shared
    /// queue file under the named mutex, runs ProcessSingleItem for it in this process, marks it
    /// done, and sleeps 5 s whenever there is nothing to do. Lines beginning with "//" count as
    /// finished, "//PROCESSING:&lt;pid&gt;//" marks a claim, and "//LOST_FILE//" marks a job whose
    /// file was gone. Only an unexpected exception ends the loop, returning 1.
    /// </summary>
    private static async Task<int> RunQueueMode()
    {
        Console.WriteLine("[DEBUG] RunQueueMode using queue at: " + TranscodeQueueManager.GetQueuePath());
        
        string queueFile = TranscodeQueueManager.QueueFile;
        Console.WriteLine("[DEBUG] Queue file: " + queueFile);
        Console.WriteLine($"[DEBUG] Queue file exists? {File.Exists(queueFile)}");
        
        Console.WriteLine("AutoRipperTranscoder started in queue mode");

        // The lock file is paired with RemoveLockFile in the outer finally, which runs when the
        // loop ends through an exception.
        TranscodeQueueManager.CreateLockFile();

        int consecutiveEmptyChecks = 0;
        // This constant counts 5 s sleeps while the queue file does not exist. At 12 (about 60 s)
        // one INFO line is printed and the count restarts.
        const int MaxEmptyChecks = 12; // 60 seconds without a queue file before logging
        const int EmptyCheckDelayMs = 5000; // 5 seconds between checks

        int myProcessId = Process.GetCurrentProcess().Id;
        // The claim prefix looks like "//PROCESSING:4312//". Because it is PID-based, this loop
        // skips any line claimed under another PID, including claims left by a worker that has
        // exited.
        string processingPrefix = $"//PROCESSING:{myProcessId}//";
        
        try
        {
            while (true)
            {
                if (!File.Exists(queueFile))
                {
                    Console.WriteLine("[DEBUG] Queue file missing – sleeping for 5s before retry");
                    await Task.Delay(EmptyCheckDelayMs);
                    
                    consecutiveEmptyChecks++;
                    if (consecutiveEmptyChecks >= MaxEmptyChecks)
                    {
                        Console.WriteLine("[INFO] No queue file found after 60 seconds. Continuing to wait...");
                        consecutiveEmptyChecks = 0;
                    }
                    continue;
                }

                string? jobLine = null;
                int jobIndex = -1;
                List<string> allLines = null;
                
                // First, claim the job under mutex protection
                using (var mutex = new Mutex(false, GetMutexName()))
                {
                    try
                    {
                        // The lock wait for claiming is 5 s. No await runs while the mutex is
                        // held: a Mutex is owned by the thread that acquired it, and a
                        // continuation after an await may resume on another thread, where
                        // ReleaseMutex throws.
                        if (!mutex.WaitOne(5000)) // Shorter timeout for claiming
                        {
                            Console.WriteLine("[WARNING] Could not acquire queue lock for claiming - retrying");
                            await Task.Delay(1000);
                            continue;
                        }

                        try
                        {
                            allLines = CrossPlatformFileHelper.SafeReadAllLines(queueFile, 3)
                                .ToList();

                            for (int i = 0; i < allLines.Count; i++)
                            {
                                string line = allLines[i];
                                
                                // Skip completed jobs
                                if (line.StartsWith("//") && !line.StartsWith("//PROCESSING:")) continue;
                                
                                // Skip jobs being processed by other instances
                                if (line.StartsWith("//PROCESSING:") && !line.StartsWith(processingPrefix)) continue;
                                
                                // Found unprocessed job
                                if (!line.StartsWith("//"))
                                {
                                    // At claim time a line needs only four fields, because field 3
                                    // is the file whose existence is checked. The seven-field
                                    // check after the claim decides whether the job can run. Lines
                                    // failing this check are skipped but left unmarked, so they
                                    // are examined again on every pass.
                                    string[] parts = line.Split('|');
                                    if (parts.Length < 4)
                                    {
                                        Console.WriteLine($"[ERROR] Malformed queue entry at index {i}, skipping");
                                        continue;
                                    }

                                    string jobFilePath = parts[3];
                                    if (!File.Exists(jobFilePath))
                                    {
                                        Console.WriteLine($"[WARNING] File missing before claim: {Path.GetFileName(jobFilePath)}");
                                        Console.WriteLine("[WARNING] Marking as failed in queue to prevent loss");
                                        // A line whose file is gone is prefixed with
                                        // "//LOST_FILE//" and written back at once. The "//" makes
                                        // every later pass treat it as finished while the original
                                        // text is kept.
                                        allLines[i] = "//LOST_FILE//" + line;
                                        CrossPlatformFileHelper.AtomicWriteAllLines(queueFile, allLines.ToArray());
                                        continue;
                                    }

                                    // Claim this job atomically - mark immediately with our process ID
                                    jobLine = line;
                                    jobIndex = i;
                                    
                                    // Mark as under processing immediately (before releasing lock)
                                    allLines[i] = processingPrefix + line;
                                    // The claim is written before the mutex is released, so the
                                    // next worker to read the file sees the prefix and skips the
                                    // line. If the write fails, nothing counts as claimed and the
                                    // loop takes the idle path.
                                    if (!CrossPlatformFileHelper.AtomicWriteAllLines(queueFile, allLines.ToArray()))
                                    {
                                        Console.WriteLine("[ERROR] Failed to claim job in queue");
                                        jobLine = null;
                                        jobIndex = -1;
                                        break;
                                    }
                                    
                                    Console.WriteLine($"[DEBUG] Successfully claimed job at index {i}: {Path.GetFileName(jobFilePath)}");
                                    Console.WriteLine($"[DEBUG] Verified file exists at: {jobFilePath}");
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // WaitOne throws this when the previous owner exited without releasing the
                        // mutex. This thread then owns it, so it is released before the retry, and
                        // the claim read is skipped for this round.
                        Console.WriteLine("[WARNING] Recovered from abandoned mutex during claim");
                        try { mutex.ReleaseMutex(); } catch { }
                        await Task.Delay(1000);
                        continue;
                    }
                    catch (IOException ex)
                    {
                        // This is reached when reading or writing the queue file throws; the inner
                        // finally has already released the mutex.
                        Console.WriteLine($"[ERROR] Could not claim queue item: {ex.Message}");
                        await Task.Delay(2000);
                        continue;
                    }
                }

                // allLines is non-null here: every path that leaves the using block without
                // reading the file ends in continue, and any other exception goes to the outer
                // catch.
                if (jobLine == null)
                {
                    // No pending work
                    consecutiveEmptyChecks++;
                    
                    // Check if queue has only completed jobs
                    int totalLines = allLines.Count;
                    // Lost, claimed and finished lines all start with "//", so this count covers
                    // all three.
                    int completedLines = allLines.Count(l => l.StartsWith("//"));
                    
                    if (totalLines > 0 && completedLines == totalLines)
                    {
                        Console.WriteLine($"[DEBUG] All {totalLines} queue items completed. Waiting for new items...");
                    }
                    else
                    {
                        Console.WriteLine("[DEBUG] No unfinished jobs in queue – sleeping for 5s");
                    }
                    
                    // Scan for pending extras that may need processing
                    await ScanAndProcessPendingExtrasAsync();
                    
                    // The idle scan for pending extras that runs just before this can add new
                    // lines to the queue; the loop then sleeps 5 s before reading again.
                    await Task.Delay(EmptyCheckDelayMs);
                    continue;
                }

                consecutiveEmptyChecks = 0; // Reset counter when we have work

                // Process the job (outside the lock)
                Console.WriteLine($"[DEBUG] Processing job {jobIndex + 1} of {allLines.Count}");

            // The fields are [1] mode, [2] preset, [3] input file, [4] output folder, [5]
            // HandBrake path and [6] FileBot path (which may be empty). Optional fields are [7] TV
            // format, [8] movie format and [9] extras parent folder; field 0 is not read here. A
            // line with four to six fields passes the claim but is marked done without running.
            var jobFields = jobLine.Split('|');
            if (jobFields.Length < 7)
            {
                Console.WriteLine("[ERROR] Malformed queue entry, marking as done");
                allLines[jobIndex] = "//" + jobLine;
                // SaveQueueFile takes the mutex itself and merges with the file. There the claimed
                // "//PROCESSING:<pid>//line" and this "//line" share a key, so this "//" version
                // replaces the claim.
                SaveQueueFile(queueFile, allLines);
                continue;
            }

            string mode        = jobFields[1];
            string preset      = jobFields[2];
            string filePath    = jobFields[3];
            string output      = jobFields[4];
            string handBrake   = jobFields[5];
            string fileBot     = jobFields[6];
            string tvPattern   = jobFields.Length > 7 ? jobFields[7] : "{n}/Season {s}/{n} - {s00e00} - {t}";
            string moviePattern= jobFields.Length > 8 ? jobFields[8] : "{n} ({y})/{n} ({y})";
            string extrasParentFolder = jobFields.Length > 9 ? jobFields[9] : "";

            Console.WriteLine($"[DEBUG] Processing file: {Path.GetFileName(filePath)}");
            Console.WriteLine($"[DEBUG]   Mode: {mode}");
            Console.WriteLine($"[DEBUG]   Preset: {preset}");
            if (!string.IsNullOrEmpty(extrasParentFolder))
            {
                Console.WriteLine($"[DEBUG]   Extras parent folder: {extrasParentFolder}");
            }

            // This rebuilds a command line for ProcessSingleItem. --queue-path is always added,
            // which is what switches that method into queue mode. The TV or movie output flag is
            // chosen case-insensitively, matching ProcessSingleItem's lower-casing.
            var subArgs = new List<string>
            {
                "--mode", mode,
                "--preset", preset,
                "--file", filePath,
                mode.Equals("tv", StringComparison.OrdinalIgnoreCase) ? "--tv-output" : "--movie-output",
                output,
                "--handbrake", handBrake,
                "--queue-path", TranscodeQueueManager.GetQueuePath()
            };

            // If FileBot path is empty, use --skip-filebot to avoid "Missing --filebot" error
            if (!string.IsNullOrEmpty(fileBot))
            {
                subArgs.Add("--filebot");
                subArgs.Add(fileBot);
            }
            else
            {
                subArgs.Add("--skip-filebot");
            }
            subArgs.Add("--tv-pattern");
            subArgs.Add(tvPattern);
            subArgs.Add("--movie-pattern");
            subArgs.Add(moviePattern);
            
            // Add extras parent folder if provided (for queued extras to go to original movie's folder)
            if (!string.IsNullOrEmpty(extrasParentFolder))
            {
                subArgs.Add("--extras-parent-folder");
                subArgs.Add(extrasParentFolder);
            }

            int exitCode = 0;
            try
            {
                Console.WriteLine($"[DEBUG] Starting ProcessSingleItem for: {Path.GetFileName(filePath)}");
                // ProcessSingleItem runs in this process, and its own catch turns most errors into
                // exit code 1; this catch covers anything that still escapes. The exit code is
                // only printed, because the job is marked done either way.
                exitCode = await ProcessSingleItem(subArgs.ToArray());
                Console.WriteLine($"[DEBUG] ProcessSingleItem completed with exit code: {exitCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Processing failed: {ex.Message}");
                Console.WriteLine($"[ERROR] Stack trace: {ex.StackTrace}");
                exitCode = -1;
            }

            // Mark job as complete (whether success or fail)
            using (var mutex = new Mutex(false, GetMutexName()))
            {
                try
                {
                    // Marking a job complete gets a longer 10 s wait. If the lock is not obtained,
                    // the line stays claimed under this PID.
                    if (!mutex.WaitOne(10000))
                    {
                        Console.WriteLine("[ERROR] Could not acquire queue lock to mark complete");
                    }
                    else
                    {
                        try
                        {
                            var currentLines = CrossPlatformFileHelper.SafeReadAllLines(queueFile, 3).ToList();

                            // Find the processing item with our prefix and mark it complete
                            bool found = false;
                            for (int i = 0; i < currentLines.Count; i++)
                            {
                                // The claim is found by its exact text, prefix plus original line,
                                // rather than by jobIndex, because lines may have been added or
                                // rewritten since the claim was made.
                                if (currentLines[i].StartsWith(processingPrefix) && 
                                    currentLines[i].Substring(processingPrefix.Length) == jobLine)
                                {
                                    currentLines[i] = "//" + jobLine;
                                    found = true;
                                    Console.WriteLine($"[DEBUG] Marked job complete at index {i}");
                                    break;
                                }
                            }
                            
                            if (!found)
                            {
                                Console.WriteLine("[WARNING] Could not find processing item to mark complete");
                            }
                            
                            if (!CrossPlatformFileHelper.AtomicWriteAllLines(queueFile, currentLines.ToArray()))
                            {
                                Console.WriteLine("[ERROR] Failed to mark job as complete in queue");
                            }
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                }
                catch (AbandonedMutexException)
                {
                    Console.WriteLine("[WARNING] Recovered from abandoned mutex when marking complete");
                    try { mutex.ReleaseMutex(); } catch { }
                }
            }

            // After marking complete, check queue status and scan for pending extras
            int remainingJobs = allLines.Count(l => !l.StartsWith("//"));
            // Both counts come from the snapshot read at claim time, where this job's line already
            // carries the claim prefix, not from the file that was just written.
            int completedJobs = allLines.Count(l => l.StartsWith("//"));
            Console.WriteLine($"[DEBUG] Queue status: {remainingJobs} active, {completedJobs} completed");
            
            // Wait for next iteration
            await Task.Delay(2000);
            
            // After processing, scan for pending extras that may now be ready
            await ScanAndProcessPendingExtrasAsync();
            
            // Reset for next iteration
            jobLine = null;
            allLines = null;
        }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Fatal error in RunQueueMode: {ex.Message}");
            Console.WriteLine($"[ERROR] Stack trace: {ex.StackTrace}");
            return 1;
        }
        finally
        {
            // Clean up the lock file when exiting
            TranscodeQueueManager.RemoveLockFile();
        }
    }

    /// <summary>
    /// Scans the queue folder for *.pending_extras.json and *.pending_tv_extras.json files. For
    /// each file whose title folder already exists under the recorded output folder, it queues
    /// every unprocessed extra whose file still exists, with that folder. It uses the non-waiting
    /// folder lookups, so a file whose folder has not appeared yet is left for a later scan. Each
    /// pending file has its own try, so one bad file does not stop the rest.
    /// </summary>
    private static async Task ScanAndProcessPendingExtrasAsync()
    {
        try
        {
            string queuePath = TranscodeQueueManager.GetQueuePath();
            if (!Directory.Exists(queuePath)) return;

            // Check for both pending movie extras and pending TV extras files
            string[] pendingMovieExtrasFiles = Directory.GetFiles(queuePath, "*.pending_extras.json");
            string[] pendingTvExtrasFiles = Directory.GetFiles(queuePath, "*.pending_tv_extras.json");
            int pendingFilesCount = pendingMovieExtrasFiles.Length + pendingTvExtrasFiles.Length;
            
            if (pendingFilesCount == 0) return;

            Console.WriteLine($"[DEBUG] Found {pendingFilesCount} pending extras file(s) to check");
            
            // Process movie extras
            foreach (string pendingFile in pendingMovieExtrasFiles)
            {
                try
                {
                    string json = await File.ReadAllTextAsync(pendingFile);
                    // Each file holds a JSON array of string maps. The keys read here are file,
                    // movie-output (tv-output for TV), preset, handbrake and processed; only the
                    // exact string "true" counts as processed.
                    var pendingExtras = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, string>>>(json);

                    // Null or empty content deletes the file. This delete is not wrapped, so a
                    // failure drops into the per-file catch.
                    if (pendingExtras == null || pendingExtras.Count == 0)
                    {
                        File.Delete(pendingFile);
                        continue;
                    }

                    int unprocessedCount = pendingExtras.Count(e => 
                        e.GetValueOrDefault("processed", "false") != "true");

                    if (unprocessedCount == 0)
                    {
                        try { File.Delete(pendingFile); } catch { }
                        continue;
                    }

                    Console.WriteLine($"[DEBUG] Found {unprocessedCount} unprocessed movie extras in: {Path.GetFileName(pendingFile)}");

                    // Only the first unprocessed entry's name and output folder are used to find
                    // the destination folder; every unprocessed entry in the file is then queued
                    // to that same folder.
                    var firstUnprocessed = pendingExtras.FirstOrDefault(e => 
                        e.GetValueOrDefault("processed", "false") != "true");

                    if (firstUnprocessed == null) continue;

                    string extraFile = firstUnprocessed.GetValueOrDefault("file", "");
                    string movieOutput = firstUnprocessed.GetValueOrDefault("movie-output", "");

                    if (string.IsNullOrEmpty(extraFile) || string.IsNullOrEmpty(movieOutput)) continue;

                    // Extract movie info to find the movie folder
                    var movieMatch = Regex.Match(Path.GetFileName(extraFile), @"^(.*?) \((\d{4})\) - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                    // If that first entry's name does not have the "Title (Year) - Extra nn.mkv"
                    // shape, the whole file is left untouched for now.
                    if (!movieMatch.Success) continue;

                    string movieTitle = movieMatch.Groups[1].Value;
                    string movieYear = movieMatch.Groups[2].Value;

                    string? movieFolder = FindMovieFolderWithDatabaseIdQuick(movieOutput, movieTitle, movieYear);
                    
                    if (string.IsNullOrEmpty(movieFolder)) continue;

                    Console.WriteLine($"[DEBUG] Found movie folder for extras: {Path.GetFileName(movieFolder)}");

                    bool updated = false;
                    for (int i = 0; i < pendingExtras.Count; i++)
                    {
                        var extra = pendingExtras[i];
                        if (extra.GetValueOrDefault("processed", "false") == "true") continue;

                        string file = extra.GetValueOrDefault("file", "");
                        string preset = extra.GetValueOrDefault("preset", "");
                        string handbrake = extra.GetValueOrDefault("handbrake", "");

                        // Entries whose file no longer exists are marked processed so later scans
                        // do not try them again.
                        if (string.IsNullOrEmpty(file) || !File.Exists(file))
                        {
                            pendingExtras[i]["processed"] = "true";
                            updated = true;
                            continue;
                        }

                        Console.WriteLine($"[DEBUG] Queueing orphaned movie extra: {Path.GetFileName(file)}");
                        // The extra is queued with an empty FileBot path and the found movie
                        // folder as the final argument.
                        TranscodeQueueManager.AddToQueue("MOVIE", preset, file, movieOutput, handbrake, "", null, null, movieFolder);
                        pendingExtras[i]["processed"] = "true";
                        updated = true;
                    }

                    if (updated)
                    {
                        string updatedJson = System.Text.Json.JsonSerializer.Serialize(pendingExtras, 
                            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                        // The updated list is written back before the delete check. If the delete
                        // then fails, the next scan finds every entry processed and deletes the
                        // file through the unprocessedCount == 0 branch.
                        await File.WriteAllTextAsync(pendingFile, updatedJson);

                        if (pendingExtras.All(e => e.GetValueOrDefault("processed", "false") == "true"))
                        {
                            try { File.Delete(pendingFile); } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DEBUG] Error checking pending movie extras {Path.GetFileName(pendingFile)}: {ex.Message}");
                }
            }
            
            // Process TV extras
            foreach (string pendingFile in pendingTvExtrasFiles)
            {
                try
                {
                    string json = await File.ReadAllTextAsync(pendingFile);
                    var pendingExtras = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, string>>>(json);

                    if (pendingExtras == null || pendingExtras.Count == 0)
                    {
                        File.Delete(pendingFile);
                        continue;
                    }

                    int unprocessedCount = pendingExtras.Count(e => 
                        e.GetValueOrDefault("processed", "false") != "true");

                    if (unprocessedCount == 0)
                    {
                        try { File.Delete(pendingFile); } catch { }
                        continue;
                    }

                    Console.WriteLine($"[DEBUG] Found {unprocessedCount} unprocessed TV extras in: {Path.GetFileName(pendingFile)}");

                    var firstUnprocessed = pendingExtras.FirstOrDefault(e => 
                        e.GetValueOrDefault("processed", "false") != "true");

                    if (firstUnprocessed == null) continue;

                    string extraFile = firstUnprocessed.GetValueOrDefault("file", "");
                    string tvOutput = firstUnprocessed.GetValueOrDefault("tv-output", "");

                    if (string.IsNullOrEmpty(extraFile) || string.IsNullOrEmpty(tvOutput)) continue;

                    // Extract TV show info to find the show folder
                    var tvMatch = Regex.Match(Path.GetFileName(extraFile), @"^(.*?) S(\d{2}) D\d+ - Extra \d{2}\.mkv$", RegexOptions.IgnoreCase);
                    if (!tvMatch.Success) continue;

                    string showTitle = tvMatch.Groups[1].Value;
                    // The two season digits parse as an integer, so "S03" gives 3; the quick
                    // lookup builds "Season 3" and "S03" from it.
                    int seasonNum = int.Parse(tvMatch.Groups[2].Value);

                    // The result is a season folder, or null when the show or the season has not
                    // appeared yet, which leaves this file for a later scan.
                    string? tvFolder = FindTVShowFolderWithDatabaseIdQuick(tvOutput, showTitle, seasonNum);
                    
                    if (string.IsNullOrEmpty(tvFolder)) continue;

                    Console.WriteLine($"[DEBUG] Found TV folder for extras: {tvFolder}");

                    bool updated = false;
                    for (int i = 0; i < pendingExtras.Count; i++)
                    {
                        var extra = pendingExtras[i];
                        if (extra.GetValueOrDefault("processed", "false") == "true") continue;

                        string file = extra.GetValueOrDefault("file", "");
                        string preset = extra.GetValueOrDefault("preset", "");
                        string handbrake = extra.GetValueOrDefault("handbrake", "");

                        if (string.IsNullOrEmpty(file) || !File.Exists(file))
                        {
                            pendingExtras[i]["processed"] = "true";
                            updated = true;
                            continue;
                        }

                        Console.WriteLine($"[DEBUG] Queueing orphaned TV extra: {Path.GetFileName(file)}");
                        TranscodeQueueManager.AddToQueue("TV", preset, file, tvOutput, handbrake, "", null, null, tvFolder);
                        pendingExtras[i]["processed"] = "true";
                        updated = true;
                    }

                    if (updated)
                    {
                        string updatedJson = System.Text.Json.JsonSerializer.Serialize(pendingExtras, 
                            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                        await File.WriteAllTextAsync(pendingFile, updatedJson);

                        if (pendingExtras.All(e => e.GetValueOrDefault("processed", "false") == "true"))
                        {
                            try { File.Delete(pendingFile); } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DEBUG] Error checking pending TV extras {Path.GetFileName(pendingFile)}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Error scanning for pending extras: {ex.Message}");
        }
    }

    /// <summary>
    /// This is the single-pass, non-blocking form of FindMovieFolderWithDatabaseId. It looks at
    /// folders directly in outputFolder whose names start with "Title (Year)", newest creation time
    /// first. A folder whose full path contains a tag such as "{tmdb-" or "{tt" wins; otherwise the
    /// newest match is returned. Any error gives null.
    /// </summary>
    private static string? FindMovieFolderWithDatabaseIdQuick(string outputFolder, string movieTitle, string movieYear)
    {
        try
        {
            if (!Directory.Exists(outputFolder)) return null;

            // For "Title" and "2020" the prefix is "Title (2020)", which matches both "Title
            // (2020)" and "Title (2020) {tmdb-…}".
            string expectedPrefix = $"{movieTitle} ({movieYear})";
            var matchingFolders = Directory.GetDirectories(outputFolder)
                .Where(d => Path.GetFileName(d).StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => Directory.GetCreationTime(d))
                .ToList();

            if (matchingFolders.Count == 0) return null;

            return matchingFolders.FirstOrDefault(f => 
                f.Contains("{tmdb-", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("{omdb-", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("{imdb-", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("{tt", StringComparison.OrdinalIgnoreCase)) ?? matchingFolders[0];
        }
        catch { return null; }
    }

    /// <summary>
    /// Always returns a season folder or null, never a show folder. The show folder is chosen by
    /// name prefix, preferring one tagged {tvdb-, {tmdb- or {imdb- and otherwise the newest. Inside
    /// it, the first subfolder starting with "Season N", or failing that "S0N", is returned.
    /// Matching is by prefix, so "Season 1" also matches "Season 10". There is no constructed
    /// fallback path.
    /// </summary>
    private static string? FindTVShowFolderWithDatabaseIdQuick(string outputFolder, string showTitle, int season)
    {
        try
        {
            if (!Directory.Exists(outputFolder)) return null;

            var matchingFolders = Directory.GetDirectories(outputFolder)
                .Where(d => Path.GetFileName(d).StartsWith(showTitle, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => Directory.GetCreationTime(d))
                .ToList();

            if (matchingFolders.Count == 0) return null;

            string showFolder = matchingFolders.FirstOrDefault(f => 
                f.Contains("{tvdb-", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("{tmdb-", StringComparison.OrdinalIgnoreCase) ||
                f.Contains("{imdb-", StringComparison.OrdinalIgnoreCase)) ?? matchingFolders[0];

            string expectedSeasonPrefix = $"Season {season}";
            var seasonFolders = Directory.GetDirectories(showFolder)
                .Where(d => Path.GetFileName(d).StartsWith(expectedSeasonPrefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => Directory.GetCreationTime(d))
                .ToList();

            if (seasonFolders.Count == 0)
            {
                string altSeasonPrefix = $"S{season:D2}";
                // The "S0N" list is not sorted by creation time, so with several matches the first
                // one returned by the file system wins.
                seasonFolders = Directory.GetDirectories(showFolder)
                    .Where(d => Path.GetFileName(d).StartsWith(altSeasonPrefix, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }

            return seasonFolders.Count > 0 ? seasonFolders[0] : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Places files by name, used when FileBot fails or leaves files behind. Each file is moved on
    /// its own; a failure is logged and reported with an ERROR marker, and the loop moves on to the
    /// next file.
    /// </summary>
    private static async Task ManualMoveEpisodesOrMoviesAsync(
        IEnumerable<string> files,
        string mode,
        string output,
        string logFile)
    {
        foreach (var file in files)
        {
            string fileName = Path.GetFileName(file);
            string targetFolder = output;
            string renamedFile = fileName;

            if (mode.Equals("tv", StringComparison.OrdinalIgnoreCase))
            {
                // "Show - S01E05.mkv" goes to <output>/Show/Season 1 under its own name. A name
                // that does not match stays directly in the output folder.
                var m = Regex.Match(fileName, @"^(.*?)\s*-?\s*S(\d{2})E\d{2}\.mkv$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    string show = m.Groups[1].Value.Trim();
                    int season = int.Parse(m.Groups[2].Value);
                    targetFolder = Path.Combine(output, show, $"Season {season}");
                }
            }
            else if (mode.Equals("movie", StringComparison.OrdinalIgnoreCase))
            {
                // Both "Title (2020).mkv" and, through the second pattern, "Title - 2020.mkv" end
                // up as <output>/Title (2020)/Title (2020).mkv.
                var m = Regex.Match(Path.GetFileNameWithoutExtension(fileName), @"^(.+?)\s*\((\d{4})\)$");
                if (m.Success)
                {
                    string title = m.Groups[1].Value.Trim();
                    string year = m.Groups[2].Value;
                    targetFolder = Path.Combine(output, $"{title} ({year})");
                    renamedFile = $"{title} ({year}).mkv";
                }
                else
                {
                    var m2 = Regex.Match(Path.GetFileNameWithoutExtension(fileName), @"^(.+?)\s*-\s*(\d{4})$");
                    if (m2.Success)
                    {
                        string title = m2.Groups[1].Value.Trim();
                        string year = m2.Groups[2].Value;
                        targetFolder = Path.Combine(output, $"{title} ({year})");
                        renamedFile = $"{title} ({year}).mkv";
                    }
                    else
                    {
                        var cleanTitle = Path.GetFileNameWithoutExtension(fileName);
                        // Without a year, the file keeps its name and gets a folder of the same
                        // name, so "Title.mkv" goes to <output>/Title/Title.mkv.
                        targetFolder = Path.Combine(output, cleanTitle);
                    }
                }
            }

            Directory.CreateDirectory(targetFolder);
            string dest = Path.Combine(targetFolder, renamedFile);

            try
            {
                await MoveFileWithBufferAsync(file, dest);
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Manual fallback moved: {fileName} → {dest}");
                SendProgress("STATUS", $"Moved {fileName} (fallback)");
            }
            catch (Exception ex)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ❌ Manual move failed for {fileName}: {ex.Message}");
                SendProgress("ERROR", $"Manual move failed: {fileName}");
            }
        }
    }

    /// <summary>
    /// Waits for FileBot's movie folder to appear, with up to 11 checks (retry 0 to 10) and a 30 s
    /// Thread.Sleep between them. That is at most 5 minutes of sleeping, during which the calling
    /// thread is blocked. The first check that finds matches returns at once, preferring a tagged
    /// folder over the newest. It returns null when nothing appears, when outputFolder never
    /// exists, or after an error on the last check.
    /// </summary>
    private static string? FindMovieFolderWithDatabaseId(string outputFolder, string movieTitle, string movieYear, string logFile)
    {
        int fileBotRetryCount = 10;
        int fileBotRetryDelayMs = 30000;
        
        for (int retry = 0; retry <= fileBotRetryCount; retry++)
        {
            try
            {
                if (!Directory.Exists(outputFolder))
                {
                    if (retry == 0)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Output folder doesn't exist: {outputFolder}");
                    }
                    if (retry < fileBotRetryCount)
                    {
                        Thread.Sleep(fileBotRetryDelayMs);
                        continue;
                    }
                    return null;
                }

                string expectedPrefix = $"{movieTitle} ({movieYear})";
                var matchingFolders = Directory.GetDirectories(outputFolder)
                    .Where(d => Path.GetFileName(d).StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => Directory.GetCreationTime(d))
                    .ToList();

                if (matchingFolders.Count > 0)
                {
                    string? folderWithDbId = matchingFolders.FirstOrDefault(folder => 
                        folder.Contains("{tmdb-", StringComparison.OrdinalIgnoreCase) ||
                        folder.Contains("{omdb-", StringComparison.OrdinalIgnoreCase) ||
                        folder.Contains("{imdb-", StringComparison.OrdinalIgnoreCase) ||
                        folder.Contains("{tt", StringComparison.OrdinalIgnoreCase));

                    if (folderWithDbId != null)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Found folder with database ID: {Path.GetFileName(folderWithDbId)}");
                        return folderWithDbId;
                    }

                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Found folder without database ID: {Path.GetFileName(matchingFolders[0])}");
                    return matchingFolders[0];
                }

                if (retry < fileBotRetryCount)
                {
                    if (retry == 0)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No matching folder found for pattern: {expectedPrefix}*");
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Waiting for main movie to be organized by FileBot (will retry up to {fileBotRetryCount} times)...");
                    }
                    else
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Retry {retry}/{fileBotRetryCount}: Still waiting for folder '{expectedPrefix}*' to appear...");
                    }
                    Thread.Sleep(fileBotRetryDelayMs);
                }
                else
                {
                    // 10 × 30000 ms / 60000 = 5 minutes, the total sleep across the ten waits.
                    int totalWaitMinutes = (fileBotRetryCount * fileBotRetryDelayMs) / (60 * 1000);
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No matching folder found after {fileBotRetryCount} retries ({totalWaitMinutes} minutes)");
                    return null;
                }
            }
            catch (Exception ex)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Error searching for movie folder (retry {retry}): {ex.Message}");
                if (retry < fileBotRetryCount)
                {
                    Thread.Sleep(fileBotRetryDelayMs);
                }
                else
                {
                    return null;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Hands a movie's waiting extras to the queue once the main movie has been placed. The pending
    /// file is located from the main movie's transcoded name, which must be "Title - Year". The
    /// extras go to the passed FileBot folder, else one found by the blocking search, else
    /// &lt;output&gt;/Title (Year).
    /// </summary>
    private static async Task ProcessPendingExtrasAsync(string mainMovieFile, string outputFolder, string? fileBotDestFolder, string logFile)
    {
        try
        {
            string transcodedFilename = Path.GetFileNameWithoutExtension(mainMovieFile);
            var movieMatch = Regex.Match(transcodedFilename, @"^(.+?)\s*-\s*(\d{4})$");
            if (!movieMatch.Success)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Cannot extract movie info from filename: {transcodedFilename}");
                return;
            }

            string movieTitle = movieMatch.Groups[1].Value.Trim();
            string movieYear = movieMatch.Groups[2].Value;

            // Runs of non-word characters collapse to a single underscore, so "Mr. Smith" with
            // 2020 gives "Mr_Smith_2020" and the file "Mr_Smith_2020.pending_extras.json";
            // whatever writes these files must produce the same name.
            string sanitizedTitle = Regex.Replace(movieTitle + "_" + movieYear, @"[^\w\d]+", "_");
            string queuePath = TranscodeQueueManager.GetQueuePath();
            string pendingExtrasFile = Path.Combine(queuePath, $"{sanitizedTitle}.pending_extras.json");

            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Checking for pending extras: {pendingExtrasFile}");

            if (!File.Exists(pendingExtrasFile))
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No pending extras file found for this movie");
                return;
            }

            string json = await File.ReadAllTextAsync(pendingExtrasFile);
            var pendingExtras = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, string>>>(json);

            if (pendingExtras == null || pendingExtras.Count == 0)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Pending extras file is empty");
                File.Delete(pendingExtrasFile);
                return;
            }

            int unprocessedCount = pendingExtras.Count(e => 
                e.GetValueOrDefault("processed", "false") != "true");

            if (unprocessedCount == 0)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ All {pendingExtras.Count} extras already processed");
                try { File.Delete(pendingExtrasFile); } catch { }
                return;
            }

            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Found {unprocessedCount} unprocessed extra(s) of {pendingExtras.Count} total");

            string? destinationFolder = fileBotDestFolder;
            
            if (string.IsNullOrEmpty(destinationFolder))
            {
                destinationFolder = FindMovieFolderWithDatabaseId(outputFolder, movieTitle, movieYear, logFile);
            }
            
            if (string.IsNullOrEmpty(destinationFolder))
            {
                destinationFolder = Path.Combine(outputFolder, $"{movieTitle} ({movieYear})");
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using default folder for extras: {destinationFolder}");
            }
            else
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using FileBot folder for extras: {destinationFolder}");
            }

            string extrasFolder = Path.Combine(destinationFolder, "Extras");

            // The Extras folder is created now, before any extra is transcoded. The queued extras
            // receive destinationFolder, not this Extras path.
            Directory.CreateDirectory(extrasFolder);
            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Created extras folder: {extrasFolder}");

            int queuedCount = 0;
            bool updatedPendingExtras = false;

            for (int i = 0; i < pendingExtras.Count; i++)
            {
                var extra = pendingExtras[i];

                if (extra.GetValueOrDefault("processed", "false") == "true")
                {
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Skipping already processed extra: {extra.GetValueOrDefault("file", "unknown")}");
                    continue;
                }

                string extraFile = extra.GetValueOrDefault("file", "");
                string preset = extra.GetValueOrDefault("preset", "");
                string movieOutput = extra.GetValueOrDefault("movie-output", "");
                string handbrake = extra.GetValueOrDefault("handbrake", "");

                if (string.IsNullOrEmpty(extraFile) || !File.Exists(extraFile))
                {
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Extra file not found, marking as processed: {extraFile}");
                    pendingExtras[i]["processed"] = "true";
                    updatedPendingExtras = true;
                    continue;
                }

                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Queueing extra: {Path.GetFileName(extraFile)}");
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️   Destination: {destinationFolder}");

                // Each extra is queued with its own stored preset, output folder and HandBrake
                // path; only the destination folder is shared by all of them.
                TranscodeQueueManager.AddToQueue("MOVIE", preset, extraFile, movieOutput, handbrake, "", null, null, destinationFolder);

                pendingExtras[i]["processed"] = "true";
                updatedPendingExtras = true;
                queuedCount++;
            }

            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Queued {queuedCount} extra(s) for transcoding");

            if (updatedPendingExtras)
            {
                try
                {
                    string updatedJson = System.Text.Json.JsonSerializer.Serialize(pendingExtras, 
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    // The updated list is written back whenever any entry changed, so a later call
                    // or scan skips the extras already queued.
                    await File.WriteAllTextAsync(pendingExtrasFile, updatedJson);
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Updated pending extras file with processed markers");

                    if (pendingExtras.All(e => e.GetValueOrDefault("processed", "false") == "true"))
                    {
                        try
                        {
                            File.Delete(pendingExtrasFile);
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ All extras processed, deleted pending extras file");
                        }
                        catch (Exception ex)
                        {
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Warning: Could not delete pending extras file: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Warning: Could not update pending extras file: {ex.Message}");
                }
            }

            if (queuedCount > 0)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Queued {queuedCount} movie extras for transcoding");
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Extras will be processed by queue loop on next iteration");
                SendProgress("STATUS", $"Queued {queuedCount} movie extras for transcoding");
            }
        }
        catch (Exception ex)
        {
            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Error processing pending extras: {ex.Message}");
            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Stack trace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Finds the pending TV extras files for the show and season parsed from the first episode
    /// name. It then resolves the season folder, waiting for it if needed, and queues every
    /// unprocessed extra whose file exists in those files with that folder.
    /// </summary>
    private static async Task ProcessPendingTVExtrasAsync(List<string> episodeFiles, string outputFolder, string logFile)
    {
        try
        {
            // Use the first episode file to extract show and season info
            // All episodes from the same job should be in the same season
            if (episodeFiles.Count == 0)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No episode files to extract TV info from");
                return;
            }
            
            string firstEpisodeFilename = Path.GetFileNameWithoutExtension(episodeFiles[0]);
            // For "Show - S01E05" the title is "Show" and the season 1. The pattern is not
            // anchored at the end, so text after the episode number is allowed.
            var tvMatch = Regex.Match(firstEpisodeFilename, @"^(.+?)\s*-?\s*S(\d{2})E\d{2}", RegexOptions.IgnoreCase);
            if (!tvMatch.Success)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Cannot extract TV info from filename: {firstEpisodeFilename}");
                return;
            }

            string showTitle = tvMatch.Groups[1].Value.Trim();
            int season = int.Parse(tvMatch.Groups[2].Value);

            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Checking for pending TV extras for: {showTitle} Season {season}");

            // Find pending TV extras files for this show and season
            string queuePath = TranscodeQueueManager.GetQueuePath();
            // Sanitize show title for filename matching
            string sanitizedTitle = Regex.Replace(showTitle, @"[^\w\d]+", "_");
            // For "The Show" and season 1 this gives "The_Show_S01_*.pending_tv_extras.json", so
            // any suffix after the season part matches.
            string pendingExtrasPattern = $"{sanitizedTitle}_S{season:D2}_*.pending_tv_extras.json";
            
            // This throws if the queue folder does not exist; the outer catch then logs the error
            // and nothing is queued.
            var pendingExtrasFiles = Directory.GetFiles(queuePath, pendingExtrasPattern);
            
            if (pendingExtrasFiles.Length == 0)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No pending TV extras files found (pattern: {pendingExtrasPattern})");
                return;
            }

            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Found {pendingExtrasFiles.Length} pending TV extras file(s)");

            // Find the TV show folder in the output directory
            string? tvDestFolder = FindTVShowFolderWithDatabaseId(outputFolder, showTitle, season, logFile);
            
            // The search above can block for up to five minutes. It returns null only when no show
            // folder appears; a show without a season folder yields a constructed <show>/Season N
            // path instead.
            if (string.IsNullOrEmpty(tvDestFolder))
            {
                // Fallback to default FileBot pattern
                tvDestFolder = Path.Combine(outputFolder, showTitle, $"Season {season}");
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using default folder for TV extras: {tvDestFolder}");
            }
            else
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using FileBot folder for TV extras: {tvDestFolder}");
            }

            // Create Extras subfolder within the season folder
            string extrasFolder = Path.Combine(tvDestFolder, "Extras");
            Directory.CreateDirectory(extrasFolder);
            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Created TV extras folder: {extrasFolder}");

            int totalQueuedCount = 0;

            foreach (string pendingExtrasFile in pendingExtrasFiles)
            {
                try
                {
                    string json = await File.ReadAllTextAsync(pendingExtrasFile);
                    var pendingExtras = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, string>>>(json);

                    if (pendingExtras == null || pendingExtras.Count == 0)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Pending extras file is empty: {Path.GetFileName(pendingExtrasFile)}");
                        File.Delete(pendingExtrasFile);
                        continue;
                    }

                    int unprocessedCount = pendingExtras.Count(e => 
                        e.GetValueOrDefault("processed", "false") != "true");

                    if (unprocessedCount == 0)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ All extras in {Path.GetFileName(pendingExtrasFile)} already processed");
                        try { File.Delete(pendingExtrasFile); } catch { }
                        continue;
                    }

                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Processing {unprocessedCount} unprocessed extra(s) from: {Path.GetFileName(pendingExtrasFile)}");

                    bool updatedPendingExtras = false;

                    for (int i = 0; i < pendingExtras.Count; i++)
                    {
                        var extra = pendingExtras[i];

                        if (extra.GetValueOrDefault("processed", "false") == "true")
                        {
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Skipping already processed TV extra: {extra.GetValueOrDefault("file", "unknown")}");
                            continue;
                        }

                        string extraFile = extra.GetValueOrDefault("file", "");
                        string preset = extra.GetValueOrDefault("preset", "");
                        string tvOutput = extra.GetValueOrDefault("tv-output", "");
                        string handbrake = extra.GetValueOrDefault("handbrake", "");

                        if (string.IsNullOrEmpty(extraFile) || !File.Exists(extraFile))
                        {
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ TV extra file not found, marking as processed: {extraFile}");
                            pendingExtras[i]["processed"] = "true";
                            updatedPendingExtras = true;
                            continue;
                        }

                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Queueing TV extra: {Path.GetFileName(extraFile)}");
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️   Destination: {tvDestFolder}");

                        // Use the FileBot destination folder (tvDestFolder) instead of the extras folder
                        TranscodeQueueManager.AddToQueue("TV", preset, extraFile, tvOutput, handbrake, "", null, null, tvDestFolder);

                        pendingExtras[i]["processed"] = "true";
                        updatedPendingExtras = true;
                        totalQueuedCount++;
                    }

                    if (updatedPendingExtras)
                    {
                        try
                        {
                            string updatedJson = System.Text.Json.JsonSerializer.Serialize(pendingExtras, 
                                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                            await File.WriteAllTextAsync(pendingExtrasFile, updatedJson);
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Updated pending extras file with processed markers");

                            if (pendingExtras.All(e => e.GetValueOrDefault("processed", "false") == "true"))
                            {
                                try
                                {
                                    File.Delete(pendingExtrasFile);
                                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ All extras processed, deleted pending extras file: {Path.GetFileName(pendingExtrasFile)}");
                                }
                                catch (Exception ex)
                                {
                                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Warning: Could not delete pending extras file: {ex.Message}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Warning: Could not update pending extras file: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Error processing pending extras file {Path.GetFileName(pendingExtrasFile)}: {ex.Message}");
                }
            }

            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Queued {totalQueuedCount} TV extra(s) for transcoding");

            if (totalQueuedCount > 0)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Queued {totalQueuedCount} TV extras for transcoding");
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Extras will be processed by queue loop on next iteration");
                SendProgress("STATUS", $"Queued {totalQueuedCount} TV extras for transcoding");
            }
        }
        catch (Exception ex)
        {
            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Error processing pending TV extras: {ex.Message}");
            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Stack trace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Uses the same wait schedule as the movie search: 11 checks, 30 s apart, blocking the thread.
    /// It first needs a show folder whose name starts with showTitle, preferring {tvdb-, {tmdb- or
    /// {imdb- tags and otherwise the newest, and then a season folder. If the show appears but the
    /// season folder never does, the last check returns &lt;show&gt;/Season N without creating it.
    /// </summary>
    private static string? FindTVShowFolderWithDatabaseId(string outputFolder, string showTitle, int season, string logFile)
    {
        int fileBotRetryCount = 10;
        int fileBotRetryDelayMs = 30000;
        
        for (int retry = 0; retry <= fileBotRetryCount; retry++)
        {
            try
            {
                if (!Directory.Exists(outputFolder))
                {
                    if (retry == 0)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ TV output folder doesn't exist: {outputFolder}");
                    }
                    if (retry < fileBotRetryCount)
                    {
                        Thread.Sleep(fileBotRetryDelayMs);
                        continue;
                    }
                    return null;
                }

                // Look for TV show folders starting with the show title
                var matchingShowFolders = Directory.GetDirectories(outputFolder)
                    .Where(d => Path.GetFileName(d).StartsWith(showTitle, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => Directory.GetCreationTime(d))
                    .ToList();

                if (matchingShowFolders.Count == 0)
                {
                    if (retry < fileBotRetryCount)
                    {
                        if (retry == 0)
                        {
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No matching show folder found for pattern: {showTitle}*");
                            AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Waiting for FileBot to organize episodes...");
                        }
                        Thread.Sleep(fileBotRetryDelayMs);
                        continue;
                    }
                    return null;
                }

                // Prefer folders with database ID
                string? showFolder = matchingShowFolders.FirstOrDefault(folder => 
                    folder.Contains("{tvdb-", StringComparison.OrdinalIgnoreCase) ||
                    folder.Contains("{tmdb-", StringComparison.OrdinalIgnoreCase) ||
                    folder.Contains("{imdb-", StringComparison.OrdinalIgnoreCase));

                if (showFolder == null)
                {
                    showFolder = matchingShowFolders[0];
                }

                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Found show folder: {Path.GetFileName(showFolder)}");

                // Now look for season folder within the show folder
                string expectedSeasonPrefix = $"Season {season}";
                var matchingSeasonFolders = Directory.GetDirectories(showFolder)
                    .Where(d => Path.GetFileName(d).StartsWith(expectedSeasonPrefix, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => Directory.GetCreationTime(d))
                    .ToList();

                // The alternative prefix zero-pads the season, so season 1 is looked for as "S01".
                if (matchingSeasonFolders.Count == 0)
                {
                    // Try alternate pattern (S01 instead of Season 1)
                    string altSeasonPrefix = $"S{season:D2}";
                    matchingSeasonFolders = Directory.GetDirectories(showFolder)
                        .Where(d => Path.GetFileName(d).StartsWith(altSeasonPrefix, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(d => Directory.GetCreationTime(d))
                        .ToList();
                }

                if (matchingSeasonFolders.Count > 0)
                {
                    string seasonFolder = matchingSeasonFolders[0];
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Found season folder: {Path.GetFileName(seasonFolder)}");
                    return seasonFolder;
                }

                if (retry < fileBotRetryCount)
                {
                    if (retry == 0)
                    {
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ No season folder found in {Path.GetFileName(showFolder)}");
                        AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Waiting for FileBot to create season folder...");
                    }
                    Thread.Sleep(fileBotRetryDelayMs);
                }
                else
                {
                    // If we can't find the season folder, fall back to the default FileBot pattern
                    string fallbackFolder = Path.Combine(showFolder, $"Season {season}");
                    AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Using fallback season folder: {fallbackFolder}");
                    return fallbackFolder;
                }
            }
            catch (Exception ex)
            {
                AppendLog(logFile, $"[{DateTime.Now}] ⏭️ Error searching for TV folder (retry {retry}): {ex.Message}");
                if (retry < fileBotRetryCount)
                {
                    Thread.Sleep(fileBotRetryDelayMs);
                }
                else
                {
                    return null;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the caller's lines merged with what the file holds now, under the queue mutex, so
    /// entries added since the caller's snapshot are kept. The caller's lines keep their order and
    /// come first, and file-only lines are appended after them, so the file's order can change. An
    /// empty merged result is never written.
    /// </summary>
    private static void SaveQueueFile(string queueFile, List<string> lines)
    {
        using (var mutex = new Mutex(false, GetMutexName()))
        {
            try
            {
                if (!mutex.WaitOne(10000))
                {
                    Console.WriteLine("[ERROR] Could not acquire queue file lock after 10 seconds");
                    return;
                }

                try
                {
                    // Re-read current state and merge any new entries to prevent overwriting entries added by tray
                    var currentLines = new List<string>();
                    if (File.Exists(queueFile))
                    {
                        try
                        {
                            currentLines = File.ReadAllLines(queueFile).ToList();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[ERROR] Failed to re-read queue for merge: {ex.Message}");
                        }
                    }
                    
                    // Build merged list - start with the lines we're trying to save
                    var mergedLines = new List<string>();
                    mergedLines.AddRange(lines);
                    
                    // Add any entries from current file that aren't in our save list
                    foreach (var currentLine in currentLines)
                    {
                        // Lines are compared by a key with the leading slashes stripped, trimmed,
                        // and compared case-insensitively. So "//TV|a|b" written by this process
                        // and "TV|a|b" still in the file count as the same entry, and only the
                        // caller's version is kept, unless the caller's is still pending and the
                        // file's has been claimed or closed since. A "//PROCESSING:<pid>//" claim
                        // is stripped too, so a claimed line is not kept beside the "//" one.
                        string currentKey = Regex.Replace(currentLine, @"^//PROCESSING:\d+//", "").TrimStart('/').Trim();
                        
                        // Check if this line is already in our save list
                        bool alreadyInOurList = false;
                        foreach (var ourLine in lines)
                        {
                            string ourKey = ourLine.TrimStart('/').Trim();
                            if (currentKey.Equals(ourKey, StringComparison.OrdinalIgnoreCase))
                            {
                                alreadyInOurList = true;
                                // For example, the caller holds "TV|a|b" while the file now has
                                // "//PROCESSING:77//TV|a|b". The keys match, so the file's claimed
                                // line replaces the caller's pending one and the claim is not
                                // undone. IndexOf replaces only the first equal caller line.
                                if (!ourLine.StartsWith("//") && currentLine.StartsWith("//"))
                                    mergedLines[mergedLines.IndexOf(ourLine)] = currentLine;
                                break;
                            }
                        }
                        
                        // If not in our list and not blank, preserve it
                        if (!alreadyInOurList && !string.IsNullOrWhiteSpace(currentLine))
                        {
                            mergedLines.Add(currentLine);
                            Console.WriteLine($"[DEBUG] Preserving new queue entry: {currentLine.Substring(0, Math.Min(80, currentLine.Length))}...");
                        }
                    }
                    
                    // Safety check - don't save empty queue
                    if (mergedLines.Count == 0)
                    {
                        // An empty merge is never written, which keeps the file's current contents
                        // in place.
                        Console.WriteLine("[WARNING] Attempted to save empty queue - aborting save");
                        return;
                    }
                    
                    // Use atomic write with retry to prevent corruption
                    if (!CrossPlatformFileHelper.AtomicWriteAllLines(queueFile, mergedLines.ToArray()))
                    {
                        Console.WriteLine("[ERROR] Failed to save queue file");
                        return;
                    }
                    
                    Console.WriteLine($"[DEBUG] Queue saved: {mergedLines.Count} lines, {mergedLines.Count(l => !l.StartsWith("//"))} active");
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            catch (AbandonedMutexException)
            {
                Console.WriteLine("[WARNING] Recovered from abandoned mutex");
                try { mutex.ReleaseMutex(); } catch { }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] SaveQueueFile exception: {ex.Message}");
            }
        }
    }
}
