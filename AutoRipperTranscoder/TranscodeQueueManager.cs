using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

public static partial class TranscodeQueueManager
{
    private static string? _queuePathOverride = null;

    /// <summary>
    /// Every process must build the same name, or their locks will not exclude each other.
    /// </summary>
    private static string GetMutexName()
    {
        // Use simple name on macOS/Linux (no Global\ prefix allowed)
        // Windows requires Global\ prefix to share mutex across sessions
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "Global\\AutoRipperQueueFileMutex";
        }
        return "AutoRipperQueueFileMutex";
    }

    public static void SetQueuePathOverride(string path)
    {
        _queuePathOverride = path;
        Console.WriteLine($"[DEBUG] Queue path override set to: {path}");
    }

    public static string GetQueuePath()
    {
        // If override is set, use it
        if (!string.IsNullOrEmpty(_queuePathOverride))
        {
            Directory.CreateDirectory(_queuePathOverride);
            return _queuePathOverride;
        }
        
        try
        {
            // Use temp directory which is always cross-platform
            string tempDir = Path.Combine(Path.GetTempPath(), "AutoRipperTemp");
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[WARNING] Could not create temp directory: " + ex.Message);
        }
        // Final fallback to application directory
        return AppDomain.CurrentDomain.BaseDirectory;
    }

    public static string GetTranscoderMetadataPath()
    {
        // Every queue and lock path access calls this, so the folders are recreated if they were
        // deleted.
        string metadataDir = Path.Combine(GetQueuePath(), "Transcoder");
        Directory.CreateDirectory(metadataDir);
        return metadataDir;
    }

    public static string QueueFile
    {
        get { return Path.Combine(GetTranscoderMetadataPath(), "AutoRipper_TranscodeQueue.txt"); }
    }

    private static string LockFile
    {
        get { return Path.Combine(GetTranscoderMetadataPath(), "AutoRipper_Transcoder.lock"); }
    }

    public static void CreateLockFile()
    {
        try
        {
            // Holds the current process id and overwrites any earlier lock file.
            File.WriteAllText(LockFile, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
        }
        catch (Exception ex)
        {
            Console.WriteLine("[WARNING] Could not create lock file: " + ex.Message);
        }
    }

    public static void RemoveLockFile()
    {
        try
        {
            File.Delete(LockFile);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[WARNING] Could not remove lock file: " + ex.Message);
        }
    }

    /// <summary>
    /// Transcoders run under the process name AutoRipperTranscoder. The lock file only names the
    /// last queue worker started and stays behind when a worker is killed (the watchdog's
    /// Environment.Exit skips its cleanup), so the count comes from the running processes.
    /// </summary>
    public static int GetRunningTranscoderCount()
    {
        return System.Diagnostics.Process.GetProcessesByName("AutoRipperTranscoder").Length;
    }

    /// <summary>
    /// Jobs not yet finished: pending lines and "//PROCESSING:" lines.
    /// </summary>
    public static int GetQueueLength()
    {
        string queueFile = QueueFile;
        if (!File.Exists(queueFile))
            return 0;
        int count = 0;
        foreach (string line in File.ReadAllLines(queueFile))
        {
            if (!string.IsNullOrWhiteSpace(line) && (!line.StartsWith("//") || line.StartsWith("//PROCESSING:")))
                count++;
        }
        return count;
    }

    public static void AddToQueue(
        string mode,
        string preset,
        string inputFile,
        string outputFolder,
        string handBrakePath,
        string fileBotPath,
        string? tvPattern = null,
        string? moviePattern = null,
        string? extrasParentFolder = null)
    {
        // Use defaults if patterns not provided
        if (string.IsNullOrEmpty(tvPattern))
            tvPattern = "{n}/Season {s}/{n} - {s00e00} - {t}";
        if (string.IsNullOrEmpty(moviePattern))
            moviePattern = "{n} ({y})/{n} ({y})";
        
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // One line per job, ten pipe-separated fields. A missing extras folder becomes an empty
        // last field, so the field count never changes. A value containing '|' or a line break
        // would shift the fields.
        string newEntry = $"{timestamp}|{mode}|{preset}|{inputFile}|{outputFolder}|{handBrakePath}|{fileBotPath}|{tvPattern}|{moviePattern}|{extrasParentFolder ?? ""}";
        
        // Use a named mutex for cross-process file locking
        using var mutex = new Mutex(false, GetMutexName());
        try
        {
            // Wait up to 5 seconds for the lock
            if (!mutex.WaitOne(TimeSpan.FromSeconds(5)))
            {
                Console.WriteLine("[ERROR] Could not acquire queue file lock after 5 seconds");
                // On timeout the job is not queued and nothing is thrown to the caller.
                return;
            }
            
            try
            {
                string queueFile = QueueFile;
                Console.WriteLine($"[DEBUG] AddToQueue - Queue file path: {queueFile}");
                Console.WriteLine($"[DEBUG] Adding: {Path.GetFileName(inputFile)}");
                
                // Ensure directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(queueFile)!);
                
                // Read existing entries, add new one, write all back
                List<string> entries = File.Exists(queueFile) 
                    ? new List<string>(File.ReadAllLines(queueFile)) 
                    : new List<string>();
                
                entries.Add(newEntry);
                
                // Write to temp file first, then rename (atomic on most filesystems)
                string tempFile = queueFile + ".tmp";
                File.WriteAllLines(tempFile, entries);
                // Replacing the queue in one move means readers see either the old file or the new
                // one, never a half-written file. The fixed .tmp name is only written while the
                // mutex is held.
                File.Move(tempFile, queueFile, overwrite: true);
                
                Console.WriteLine($"[DEBUG] Queue updated: {entries.Count} total entries");
            }
            finally
            {
                // Only reached after WaitOne succeeded. Release must happen on the acquiring
                // thread, and the finally keeps the mutex from staying held if the read or write
                // throws.
                mutex.ReleaseMutex();
            }
        }
        catch (AbandonedMutexException)
        {
            // Previous holder crashed without releasing mutex - we now own it
            Console.WriteLine("[WARNING] Recovered from abandoned mutex in AddToQueue");
            // A WaitOne that throws this still grants ownership, so the mutex is released here and
            // the entry is added again under a normal lock.
            try { mutex.ReleaseMutex(); } catch { }
            AddToQueue(mode, preset, inputFile, outputFolder, handBrakePath, fileBotPath, tvPattern, moviePattern, extrasParentFolder);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ERROR] AddToQueue exception: " + ex.Message);
        }
    }

    public static void SaveFileBotDestination(string contentId, string destinationFolder)
    {
        try
        {
            // Runs of non-word characters collapse to one underscore, so "Show: S1" becomes
            // "Show_S1". Different ids can map to the same file, as "a b" and "a-b" both do. The
            // save, get and clear methods must keep this same pattern.
            string safeId = Regex.Replace(contentId, @"[^\w\d]+", "_");
            string destFile = Path.Combine(GetTranscoderMetadataPath(), $"{safeId}.filebot_dest.txt");
            File.WriteAllText(destFile, destinationFolder);
            Console.WriteLine($"[DEBUG] Saved FileBot destination for {contentId}: {destinationFolder}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARNING] Failed to save FileBot destination: {ex.Message}");
        }
    }

    public static string? GetFileBotDestination(string contentId)
    {
        try
        {
            string safeId = Regex.Replace(contentId, @"[^\w\d]+", "_");
            string destFile = Path.Combine(GetTranscoderMetadataPath(), $"{safeId}.filebot_dest.txt");
            
            if (File.Exists(destFile))
            {
                string? destination = File.ReadAllText(destFile).Trim();
                // A cached folder that no longer exists gives null, but its file is kept.
                if (!string.IsNullOrEmpty(destination) && Directory.Exists(destination))
                {
                    Console.WriteLine($"[DEBUG] Found cached FileBot destination for {contentId}: {destination}");
                    return destination;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARNING] Failed to get FileBot destination: {ex.Message}");
        }
        return null;
    }

    public static void ClearFileBotDestination(string contentId)
    {
        try
        {
            string safeId = Regex.Replace(contentId, @"[^\w\d]+", "_");
            string destFile = Path.Combine(GetTranscoderMetadataPath(), $"{safeId}.filebot_dest.txt");
            if (File.Exists(destFile))
            {
                File.Delete(destFile);
                Console.WriteLine($"[DEBUG] Cleared FileBot destination cache for {contentId}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARNING] Failed to clear FileBot destination: {ex.Message}");
        }
    }
}
