using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoRipper.Services;

namespace AutoRipper
{
    /// <summary>
    /// Remembers the last ripped episode and the DVDCompare URL per show and season.
    /// </summary>
    public class ShowMemory
    {
        private readonly string memoryFile;
        private Dictionary<string, int> lastEpisodes = new Dictionary<string, int>();
        private Dictionary<string, string> dvdCompareUrls = new Dictionary<string, string>();

        public ShowMemory()
        {
            var appDataPath = PlatformServiceFactory.GetPlatformService().GetAppDataPath();
            memoryFile = Path.Combine(appDataPath, "show_memory.json");
        }

        /// <summary>
        /// Loads the stored memory from disk, starting empty on any failure.
        /// </summary>
        public void Load()
        {
            try
            {
                // When the file does not exist, the in-memory dictionaries are left untouched
                // rather than reset.
                if (File.Exists(memoryFile))
                {
                    // A file that holds the JSON literal null deserializes to null and is handled
                    // in the else branch; malformed JSON throws and lands in the catch.
                    var data = JsonSerializer.Deserialize<ShowMemoryData>(File.ReadAllText(memoryFile));
                    if (data != null)
                    {
                        // Either dictionary may be missing from the file, so each falls back to
                        // empty on its own.
                        lastEpisodes = data.LastEpisodes ?? new Dictionary<string, int>();
                        dvdCompareUrls = data.DvdCompareUrls ?? new Dictionary<string, string>();
                    }
                    else
                    {
                        lastEpisodes = new Dictionary<string, int>();
                        dvdCompareUrls = new Dictionary<string, string>();
                    }
                }
            }
            catch
            {
                lastEpisodes = new Dictionary<string, int>();
                dvdCompareUrls = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Saves the memory to disk; failures are ignored.
        /// </summary>
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(memoryFile);
                if (!string.IsNullOrEmpty(directory))
                {
                    // The app data folder may not exist on first run; CreateDirectory does nothing
                    // if it already exists.
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(
                    new ShowMemoryData { LastEpisodes = lastEpisodes, DvdCompareUrls = dvdCompareUrls },
                    new JsonSerializerOptions { WriteIndented = true });
                // The whole file is rewritten each save; any I/O failure is swallowed, so the
                // in-memory state can run ahead of what is on disk.
                File.WriteAllText(memoryFile, json);
            }
            catch
            {
            }
        }

        public int GetLastEpisode(string showName, int season)
        {
            // Keys are the lower-cased show name plus a two-digit season, e.g. "Firefly" season 1
            // becomes "firefly_S01", so lookups ignore case. A null showName throws here.
            var key = $"{showName.ToLower()}_S{season:D2}";
            // A show or season never stored reads as 0, so callers see "no episodes ripped yet"
            // rather than an error.
            return lastEpisodes.GetValueOrDefault(key, 0);
        }

        public void SetLastEpisode(string showName, int season, int lastEpisode)
        {
            var key = $"{showName.ToLower()}_S{season:D2}";
            lastEpisodes[key] = lastEpisode;
            // Every change is written to disk straight away, so a crash after a rip still keeps
            // the last episode number.
            Save();
        }

        public string GetDVDCompareUrl(string showName, int season)
        {
            var key = $"{showName.ToLower()}_S{season:D2}";
            return dvdCompareUrls.GetValueOrDefault(key, "");
        }

        public void SetDVDCompareUrl(string showName, int season, string url)
        {
            // Blank or whitespace URLs are ignored, so an empty field never erases a URL already
            // stored for that season.
            if (string.IsNullOrWhiteSpace(url))
                return;

            var key = $"{showName.ToLower()}_S{season:D2}";
            dvdCompareUrls[key] = url.Trim();
            Save();
        }
    }

    /// <summary>
    /// Cross-platform task logger that creates detailed logs in the temp folder.
    /// Thread-safe, queues entries and writes in background to prevent blocking.
    /// Log files are named as MM.dD.YY-ShowName.log
    /// </summary>
    public class TaskLogger : IDisposable
    {
        private readonly string logFilePath;
        private readonly SemaphoreSlim writeSemaphore = new SemaphoreSlim(1, 1);
        private readonly Queue<string> logQueue = new Queue<string>();
        private readonly Timer flushTimer;
        private DateTime lastProgressLog = DateTime.MinValue;
        private int lastProgressPercent = -1;
        private readonly Dictionary<string, (DateTime LastOccurred, int Count)> errorCounts = new Dictionary<string, (DateTime, int)>();
        private bool disposed;
        private Task writes = Task.CompletedTask;

        // Throttle progress logging to once every 30 seconds or 5% change
        private const int PROGRESS_THROTTLE_SECONDS = 30;
        private const int PROGRESS_PERCENT_THRESHOLD = 5;
        private const int FLUSH_INTERVAL_MS = 1000;

        public string LogFilePath => logFilePath;

        /// <summary>
        /// Creates a new task log file in the Logs folder within the temp directory.
        /// Uses format MM.dd.YY-ShowName.log
        /// </summary>
        /// <param name="tempFolder">The temp folder path</param>
        /// <param name="taskName">Name of the task (typically disc label / show name)</param>
        /// <param name="taskType">Type of task (Disc, ISO, MKV, etc.)</param>
        public TaskLogger(string tempFolder, string taskName, string taskType)
        {
            var logsFolder = Path.Combine(tempFolder, "Logs");
            Directory.CreateDirectory(logsFolder);

            // Generate log filename: MM.dd.YY-ShowName.log
            var datePrefix = DateTime.Now.ToString("MM.dd.yy");
            var sanitized = SanitizeFileName(taskName);
            var baseFileName = $"{datePrefix}-{sanitized}.log";

            // Check for existing files and increment if needed
            logFilePath = GetUniqueLogFilePath(logsFolder, baseFileName);

            // The header is written synchronously before the flush timer starts, so queued entries
            // are always appended after it.
            InitializeLogFile(taskName, taskType);

            // Start flush timer for periodic writes
            flushTimer = new Timer(FlushQueueCallback, null, FLUSH_INTERVAL_MS, FLUSH_INTERVAL_MS);
        }

        /// <summary>
        /// Initialize log file with header.
        /// </summary>
        private void InitializeLogFile(string taskName, string taskType)
        {
            var sb = new StringBuilder();
            sb.AppendLine("================================================================================");
            sb.AppendLine("AutoRipper Task Log");
            sb.AppendLine($"Task: {taskType} - {taskName}");
            sb.AppendLine($"Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Log File: {Path.GetFileName(logFilePath)}");
            sb.AppendLine("================================================================================");
            sb.AppendLine();
            File.WriteAllText(logFilePath, sb.ToString());
        }

        /// <summary>
        /// Gets a unique log file path by checking for duplicates and adding a number if needed.
        /// </summary>
        private string GetUniqueLogFilePath(string directory, string baseFileName)
        {
            var fullPath = Path.Combine(directory, baseFileName);

            if (!File.Exists(fullPath))
            {
                return fullPath;
            }

            // File exists, need to add a number
            var nameWithoutExt = Path.GetFileNameWithoutExtension(baseFileName);
            var extension = Path.GetExtension(baseFileName);
            var counter = 1;

            while (File.Exists(fullPath))
            {
                // Numbering starts at 1 and climbs until a free name turns up, e.g.
                // "01.02.25-Show.log" becomes "01.02.25-Show (1).log", then "(2)".
                var numberedFileName = $"{nameWithoutExt} ({counter}){extension}";
                fullPath = Path.Combine(directory, numberedFileName);
                counter++;
            }

            return fullPath;
        }

        /// <summary>
        /// Sanitizes a filename by removing or replacing invalid characters.
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Every character not allowed in a file name becomes an underscore, so the task name
            // always gives a usable log file name.
            return string.Join("", fileName.Select(c => invalid.Contains(c) ? '_' : c));
        }

        #region Logging Methods

        /// <summary>
        /// Log an informational message.
        /// </summary>
        public void LogInfo(string message)
        {
            QueueLogEntry("INFO", message);
        }

        /// <summary>
        /// Log progress with throttling to prevent excessive log entries.
        /// </summary>
        public void LogProgress(string operation, int percentComplete, string details = "")
        {
            var now = DateTime.Now;
            var timeSinceLastLog = (now - lastProgressLog).TotalSeconds;
            var percentChange = percentComplete - lastProgressPercent;

            // Either condition lets an entry through: 5 points of progress since the last logged
            // value, or 30 seconds since the last entry. The first call always logs because
            // lastProgressPercent starts at -1 and lastProgressLog at DateTime.MinValue.
            if (percentChange >= PROGRESS_PERCENT_THRESHOLD || timeSinceLastLog >= PROGRESS_THROTTLE_SECONDS)
            {
                var message = $"{operation}: {percentComplete}%";
                if (!string.IsNullOrEmpty(details))
                {
                    message += $" - {details}";
                }
                QueueLogEntry("PROGRESS", message);
                lastProgressLog = now;
                // A drop in percent (a new operation restarting at 0) gives a negative change, so
                // it only logs once the 30-second window passes.
                lastProgressPercent = percentComplete;
            }
        }

        /// <summary>
        /// Log an error message with deduplication for repeated errors.
        /// </summary>
        public void LogError(string message, Exception? ex = null)
        {
            var fullMessage = ex != null ? $"{message}: {ex.Message}" : message;
            // Deduplication keys on the message alone, so the same message with different
            // exception text counts as one error.
            var errorKey = message;

            lock (errorCounts)
            {
                if (errorCounts.TryGetValue(errorKey, out var existing))
                {
                    errorCounts[errorKey] = (DateTime.Now, existing.Count + 1);

                    // existing.Count is the count before this call, so the summary line appears on
                    // the 11th, 21st, 31st occurrence and reports 10, 20, 30.
                    if (existing.Count % 10 == 0)
                    {
                        QueueLogEntry("ERROR", $"{fullMessage} (occurred {existing.Count} times)");
                    }
                }
                else
                {
                    errorCounts[errorKey] = (DateTime.Now, 1);
                    QueueLogEntry("ERROR", fullMessage);

                    // The stack trace is written only for the first occurrence of a given message.
                    if (ex != null && !string.IsNullOrEmpty(ex.StackTrace))
                    {
                        QueueLogEntry("ERROR", $"Stack trace: {ex.StackTrace}");
                    }
                }
            }
        }

        /// <summary>
        /// Log a warning message.
        /// </summary>
        public void LogWarning(string message)
        {
            QueueLogEntry("WARNING", message);
        }

        /// <summary>
        /// Log a debug message.
        /// </summary>
        public void LogDebug(string message)
        {
            QueueLogEntry("DEBUG", message);
        }

        /// <summary>
        /// Log a separator line for visual organization.
        /// </summary>
        public void LogSeparator(string sectionName = "")
        {
            if (string.IsNullOrEmpty(sectionName))
            {
                QueueLogEntry("", "----------------------------------------");
            }
            else
            {
                QueueLogEntry("", $"========== {sectionName} ==========");
            }
        }

        /// <summary>
        /// Log process output.
        /// </summary>
        public void LogProcessOutput(string processName, string output, bool isError = false)
        {
            if (string.IsNullOrWhiteSpace(output))
                return;

            var level = isError ? "ERROR" : "PROCESS";
            QueueLogEntry(level, $"{processName}: {output.Trim()}");
        }

        /// <summary>
        /// Log settings/configuration.
        /// </summary>
        public void LogSettings(Dictionary<string, string> settings)
        {
            QueueLogEntry("INFO", "Settings:");
            foreach (var setting in settings)
            {
                QueueLogEntry("INFO", $"  {setting.Key}: {setting.Value}");
            }
        }

        /// <summary>
        /// Log task completion.
        /// </summary>
        public void LogTaskEnd(bool success, TimeSpan elapsed)
        {
            LogSeparator();
            QueueLogEntry("INFO", $"Task {(success ? "COMPLETED" : "FAILED")}");
            QueueLogEntry("INFO", $"Total time: {elapsed.Hours}h {elapsed.Minutes}m {elapsed.Seconds}s");
            QueueLogEntry("INFO", $"Ended: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            LogSeparator("TASK END");

            // Ensure final entries are written
            FlushQueue();
        }

        #endregion

        #region Queue-Based Writing

        /// <summary>
        /// Queue a log entry for background writing.
        /// </summary>
        private void QueueLogEntry(string level, string message)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // An empty level writes the message bare, without timestamp or level, which the
            // separator lines rely on.
            var entry = string.IsNullOrEmpty(level)
                ? message
                : $"[{timestamp}] [{level}] {message}";

            lock (logQueue)
            {
                logQueue.Enqueue(entry);
            }
        }

        /// <summary>
        /// Callback for the flush timer - writes queued entries to disk.
        /// </summary>
        private void FlushQueueCallback(object? state)
        {
            FlushQueue();
        }

        /// <summary>
        /// Write all queued entries to the log file.
        /// </summary>
        private void FlushQueue()
        {
            List<string> entriesToWrite;

            lock (logQueue)
            {
                if (logQueue.Count == 0)
                    return;

                // The queue is copied and cleared under the lock so entries logged during the disk
                // write go into the next batch.
                entriesToWrite = new List<string>(logQueue);
                logQueue.Clear();
            }

            // Run async write in background without awaiting
            var write = Task.Run(async () =>
            {
                // The semaphore lets only one append run at a time, so batches reach the file in
                // the order they were started.
                await writeSemaphore.WaitAsync();
                try
                {
                    await File.AppendAllLinesAsync(logFilePath, entriesToWrite);
                }
                catch (Exception ex)
                {
                    // Log to console as last resort - don't throw
                    Console.WriteLine($"[TaskLogger] Failed to write to log: {ex.Message}");
                }
                finally
                {
                    writeSemaphore.Release();
                }
            });
            lock (logQueue)
            {
                writes = Task.WhenAll(writes, write);
            }
        }

        #endregion

        #region Disposal

        public void Dispose()
        {
            // Dispose runs its body once; later calls return straight away.
            if (disposed)
                return;

            disposed = true;

            // Stop periodic flush timer
            flushTimer?.Dispose();

            // Final flush
            FlushQueue();

            // Wait for every queued write, the final one included
            writes.Wait();

            writeSemaphore?.Dispose();
        }

        #endregion
    }
}
