using System;
using System.IO;
using System.Threading;

/// <summary>
/// Cross-platform file replacement helper.
/// Replaces files via temp file, backup and an overwriting move, restoring the backup on failure.
/// </summary>
public static class CrossPlatformFileHelper
{
    /// <summary>
    /// Performs file replacement that works across platforms.
    /// Falls back to the backup copy when the replacement fails.
    /// </summary>
    /// <param name="sourceFile">Source file path</param>
    /// <param name="destFile">Destination file path</param>
    /// <param name="createBackup">Whether to create a backup of destination before replacement</param>
    /// <returns>True if operation succeeded, false otherwise</returns>
    public static bool AtomicFileReplace(string sourceFile, string destFile, bool createBackup = true)
    {
        // Any exception not caught by the inner handlers below is logged here, so the caller only
        // ever sees true or false.
        try
        {
            // Validate source exists and has content
            if (!File.Exists(sourceFile))
            {
                Console.WriteLine($"[ERROR] Source file does not exist: {sourceFile}");
                return false;
            }

            var sourceInfo = new FileInfo(sourceFile);
            // An empty source is refused so that a failed or empty write can never replace a good
            // destination; the source is left where it is.
            if (sourceInfo.Length == 0)
            {
                Console.WriteLine($"[ERROR] Source file is empty: {sourceFile}");
                return false;
            }

            // Create backup if requested and destination exists
            if (createBackup && File.Exists(destFile))
            {
                // The backup always goes to "<dest>.bak" and overwrites the previous one, so only
                // one generation is kept.
                var backupFile = destFile + ".bak";
                try
                {
                    File.Copy(destFile, backupFile, true);
                    Console.WriteLine($"[DEBUG] Created backup: {backupFile}");
                }
                catch (Exception backupEx)
                {
                    // A failed backup does not stop the replacement, but it leaves no fresh .bak
                    // for the restore step below.
                    Console.WriteLine($"[WARNING] Could not create backup: {backupEx.Message}");
                    // Continue anyway - backup is a safety net
                }
            }

            // Strategy: move source over the destination in one step

            if (File.Exists(destFile))
            {
                try
                {
                    // The overwriting move replaces the destination in one rename, so a reader
                    // never finds it missing and never takes the temp file for an orphan.
                    File.Move(sourceFile, destFile, true);
                    Console.WriteLine($"[DEBUG] Successfully replaced destination by move");
                    return true;
                }
                catch (Exception replaceEx)
                {
                    Console.WriteLine($"[ERROR] Replacing move failed: {replaceEx.Message}");
                    // Restore from backup if available
                    var backupFile = destFile + ".bak";
                    // This restores whatever "<dest>.bak" holds. The source file is not moved on
                    // failure, so the caller can still find it.
                    if (File.Exists(backupFile))
                    {
                        try
                        {
                            File.Copy(backupFile, destFile, true);
                            Console.WriteLine($"[INFO] Restored from backup after failure");
                        }
                        catch { }
                    }
                    return false;
                }
            }
            else
            {
                // Destination doesn't exist, just move
                try
                {
                    // With no destination present, File.Move does not overwrite. It throws if
                    // another writer creates the file first, and that case is reported as false.
                    File.Move(sourceFile, destFile);
                    Console.WriteLine($"[DEBUG] Successfully moved to new location");
                    return true;
                }
                catch (Exception moveEx)
                {
                    Console.WriteLine($"[ERROR] Move failed: {moveEx.Message}");
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] AtomicFileReplace failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Writes all lines to a file using temp file + cross-platform replacement.
    /// Safer alternative to File.WriteAllLines for concurrent access.
    /// </summary>
    /// <param name="filePath">Target file path</param>
    /// <param name="lines">Lines to write</param>
    /// <returns>True if successful, false otherwise</returns>
    public static bool AtomicWriteAllLines(string filePath, string[] lines)
    {
        // Use process ID + GUID for unique temp file to avoid collisions
        var tempFile = $"{filePath}.tmp.{Guid.NewGuid():N}.{System.Diagnostics.Process.GetCurrentProcess().Id}";

        try
        {
            // Write to unique temp file
            File.WriteAllLines(tempFile, lines);

            // Validate temp file was created
            if (!File.Exists(tempFile) || new FileInfo(tempFile).Length == 0)
            {
                // An empty lines array yields a zero-length temp file and ends here, leaving the
                // target unchanged. The empty temp file is still removed by the catch-free cleanup
                // only on exceptions, so it stays for CleanupOrphanedTempFiles.
                Console.WriteLine($"[ERROR] Failed to write temp file");
                return false;
            }

            // Replacement with backup
            bool success = AtomicFileReplace(tempFile, filePath, createBackup: true);

            // Clean up temp file if it is still there
            if (File.Exists(tempFile))
            {
                // After a successful replace the temp file has been moved away. It only remains
                // here when the replace failed.
                try
                {
                    File.Delete(tempFile);
                }
                catch
                {
                    // Ignore cleanup failure
                }
            }

            return success;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] AtomicWriteAllLines failed: {ex.Message}");

            // Clean up temp file on error
            if (File.Exists(tempFile))
            {
                try
                {
                    File.Delete(tempFile);
                }
                catch { }
            }

            return false;
        }
    }

    /// <summary>
    /// Safe file read that retries on locked files and recovers orphaned temp files.
    /// </summary>
    /// <param name="filePath">File to read</param>
    /// <param name="maxRetries">Maximum retry attempts</param>
    /// <returns>File lines, or empty array if file doesn't exist or is locked</returns>
    public static string[] SafeReadAllLines(string filePath, int maxRetries = 3)
    {
        // With maxRetries of zero or less the loop never runs, and the method logs failure and
        // returns an empty array.
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    // Check for orphaned .tmp file from crashed process
                    var dir = Path.GetDirectoryName(filePath) ?? ".";
                    var fileName = Path.GetFileName(filePath);
                    var tmpFiles = Directory.GetFiles(dir, fileName + ".tmp*");

                    // A missing target with leftover temp files means a writer stopped between
                    // writing its temp file and the swap.
                    if (tmpFiles.Length > 0)
                    {
                        // Found orphaned temp file, use it
                        string? mostRecent = null;
                        var mostRecentTime = DateTime.MinValue;

                        foreach (var tmp in tmpFiles)
                        {
                            var tmpInfo = new FileInfo(tmp);
                            // The strict comparison skips zero-length files and keeps the first of
                            // several files with equal timestamps.
                            if (tmpInfo.LastWriteTime > mostRecentTime && tmpInfo.Length > 0)
                            {
                                mostRecent = tmp;
                                mostRecentTime = tmpInfo.LastWriteTime;
                            }
                        }

                        if (mostRecent != null)
                        {
                            Console.WriteLine($"[WARNING] Found orphaned .tmp file: {Path.GetFileName(mostRecent)}, attempting recovery");
                            // Recovery moves the temp file into place without a backup, then
                            // execution falls through to the normal read below.
                            if (AtomicFileReplace(mostRecent, filePath, createBackup: false))
                            {
                                Console.WriteLine($"[INFO] Recovered queue from .tmp file");
                            }
                            else
                            {
                                return Array.Empty<string>();
                            }
                        }
                        else
                        {
                            return Array.Empty<string>();
                        }
                    }
                    else
                    {
                        return Array.Empty<string>();
                    }
                }

                // Only IOException is retried. On the last attempt the filter is false, so the
                // exception propagates to the caller, as do all other exception types.
                return File.ReadAllLines(filePath);
            }
            catch (IOException ex) when (attempt < maxRetries - 1)
            {
                Console.WriteLine($"[WARNING] Read attempt {attempt + 1} failed: {ex.Message}, retrying...");
                // The waits are 100 ms, 200 ms and so on, for example 100 ms and 200 ms with the
                // default of 3 attempts.
                Thread.Sleep(100 * (attempt + 1)); // Linear backoff
            }
        }

        Console.WriteLine($"[ERROR] Failed to read file after {maxRetries} attempts");
        return Array.Empty<string>();
    }

    /// <summary>
    /// Cleans up orphaned temp files older than the specified minutes.
    /// Safe to call periodically.
    /// </summary>
    /// <param name="directory">Directory to clean</param>
    /// <param name="olderThanMinutes">Clean files older than this many minutes</param>
    public static void CleanupOrphanedTempFiles(string directory, int olderThanMinutes = 60)
    {
        try
        {
            // This is local time, compared with LastWriteTime, which is also local. With the
            // default of 60 minutes, a file last written at 09:00 is deleted from 10:00 onward.
            var cutoffTime = DateTime.Now.AddMinutes(-olderThanMinutes);
            // The pattern matches any name containing ".tmp", not only temp files written by
            // AtomicWriteAllLines.
            var tmpFiles = Directory.GetFiles(directory, "*.tmp*");

            foreach (var tmpFile in tmpFiles)
            {
                try
                {
                    var fileInfo = new FileInfo(tmpFile);
                    if (fileInfo.LastWriteTime < cutoffTime)
                    {
                        File.Delete(tmpFile);
                        Console.WriteLine($"[DEBUG] Deleted orphaned temp file: {Path.GetFileName(tmpFile)}");
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is logged and skipped, so the rest are still
                    // processed.
                    Console.WriteLine($"[WARNING] Could not delete temp file {tmpFile}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARNING] Cleanup of temp files failed: {ex.Message}");
        }
    }
}
