using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AutoRipper;

/// <summary>
/// Manages transcoding progress monitoring and UI updates based on stdout parsing
/// </summary>
public class TranscodingProgressManager
{
    private readonly ProgressBar progressBar;
    private readonly TextBlock statusLabel;
    private Process? transcoderProcess;
    private int totalFiles;
    private int currentFile;
    private string currentFileName = "";
    private CancellationTokenSource? cancellationTokenSource;
    private string logFilePath = "";
    private string currentLogFilePath = "";
    private long lastLogPosition = 0;
    
    // Cache last update values to avoid redundant UI updates
    private double lastProgress = -1;
    private string lastStatus = "";
    private bool currentFileComplete = false;
    private bool isMonitoringLogFile = false;
    private bool isMonitoringStdout = false;

    public TranscodingProgressManager(ProgressBar progressBar, TextBlock statusLabel)
    {
        this.progressBar = progressBar;
        this.statusLabel = statusLabel;
    }

    /// <summary>
    /// Start monitoring transcoding progress from stdout of the process
    /// </summary>
    public void StartMonitoring(Process process)
    {
        // Only one source is followed at a time; whichever mode started first blocks the other
        // until Stop clears its flag.
        if (isMonitoringLogFile)
        {
            Console.WriteLine($"[DEBUG] Already monitoring log file, not starting stdout monitoring");
            return;
        }
        
        isMonitoringStdout = true;
        this.transcoderProcess = process;
        // Exited is raised only when EnableRaisingEvents is set, so this must come before the
        // handler is relied on.
        this.transcoderProcess.EnableRaisingEvents = true;
        
        // Subscribe to stdout events
        this.transcoderProcess.OutputDataReceived += OnTranscoderOutput;
        this.transcoderProcess.Exited += OnTranscoderExited;
        
        // Begin async reading of stdout
        this.transcoderProcess.BeginOutputReadLine();
        
        UpdateUI("Transcode started", 0);
    }

    /// <summary>
    /// Start monitoring transcoding progress from log file (for queue-based transcoding)
    /// </summary>
    public void StartMonitoringLogFile(string logPath)
    {
        if (isMonitoringStdout)
        {
            Console.WriteLine($"[DEBUG] Already monitoring stdout, not starting log file monitoring");
            return;
        }
        
        // A log that is still being followed is not restarted; a new path is accepted only once
        // the current one has been marked complete or none has been set.
        if (!string.IsNullOrEmpty(currentLogFilePath) && !currentFileComplete)
        {
            // Already monitoring, don't restart
            return;
        }
        
        // Check if log already shows completion
        if (IsLogFileComplete(logPath))
        {
            Console.WriteLine($"[DEBUG] Skipping already-complete log: {Path.GetFileName(logPath)}");
            currentLogFilePath = "";
            currentFileComplete = true;
            return;
        }
        
        Console.WriteLine($"[DEBUG] Starting monitoring: {Path.GetFileName(logPath)}");
        // Stop clears both mode flags and cancels any earlier poll before the log-file flags and a
        // new token source are set.
        Stop(); // Stop any existing monitoring
        
        isMonitoringLogFile = true;
        currentLogFilePath = logPath;
        currentFileComplete = false;
        logFilePath = logPath;
        lastLogPosition = 0;
        cancellationTokenSource = new CancellationTokenSource();
        var token = cancellationTokenSource.Token;
        
        // Start polling log file
        Task.Run(() => PollLogFileAsync(token));
        
        UpdateUI("Transcode started (monitoring log)", 0);
    }
    
    /// <summary>
    /// Read errors are logged and reported as not complete, so the log is then followed.
    /// </summary>
    private bool IsLogFileComplete(string logPath)
    {
        if (!File.Exists(logPath)) return false;
        
        try
        {
            // Only the last 50 lines are checked, so a completion marker further back is not
            // found. Reverse still reads the whole file first.
            var lines = File.ReadLines(logPath).Reverse().Take(50);
            
            foreach (var line in lines)
            {
                // A queue worker appends every job to one log, so a later job's start outranks an
                // earlier job's completion.
                if (line.Contains("========== TRANSCODING START ==========")) return false;
                if (line.Contains("##PROGRESS##COMPLETE##") || 
                    line.Contains("##PROGRESS##TRANSCODING_COMPLETE##"))
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DEBUG] Error checking log completion: {ex.Message}");
        }
        
        return false;
    }
    
    private async Task PollLogFileAsync(CancellationToken cancellationToken)
    {
        Console.WriteLine($"[DEBUG] Started log file monitoring: {logFilePath}");
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (File.Exists(logFilePath))
                {
                    // FileShare.ReadWrite lets the log be opened while the transcoder still has it
                    // open for writing; without it the open can fail each poll and no progress is
                    // read.
                    using var fileStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    
                    // Seek to last read position
                    if (lastLogPosition > 0 && lastLogPosition < fileStream.Length)
                    {
                        fileStream.Seek(lastLogPosition, SeekOrigin.Begin);
                    }
                    
                    using var reader = new StreamReader(fileStream);
                    string? line;
                    string? lastOtherMarkerType = null;
                    string? lastOtherMarkerValue = null;
                    bool foundCompletion = false;
                    string? lastTranscodeProgress = null;
                    string? lastTranscodeProgressValue = null;
                    
                    // All new lines are scanned before the UI is touched, so one poll yields at
                    // most one progress update, the latest in the batch, rather than one per
                    // marker.
                    while ((line = reader.ReadLine()) != null)
                    {
                        // The next job of the same worker starts in this log: it is not complete.
                        if (line.Contains("========== TRANSCODING START ==========")) foundCompletion = false;
                        // Look for our special format: ##PROGRESS##TYPE##VALUE##
                        var match = Regex.Match(line, @"##PROGRESS##(.+?)##(.+?)##");
                        if (match.Success)
                        {
                            var type = match.Groups[1].Value;
                            var data = match.Groups[2].Value;
                            
                            // Check for completion in this batch
                            if (type == "COMPLETE" || type == "TRANSCODING_COMPLETE")
                            {
                                foundCompletion = true;
                            }
                            
                            // Parse CURRENT_FILE immediately
                            if (type == "CURRENT_FILE")
                            {
                                var parts = data.Split('|');
                                if (parts.Length >= 3)
                                {
                                    // int.Parse throws on a non-numeric field; the exception
                                    // reaches the poll loop's catch, which logs it, and the
                                    // remaining lines of that batch are not scanned.
                                    currentFile = int.Parse(parts[0]);
                                    totalFiles = int.Parse(parts[1]);
                                    currentFileName = parts[2];
                                }
                            }
                            
                            // Track TRANSCODE_PROGRESS and the latest other marker of the batch
                            // Prefer TRANSCODE_PROGRESS as it's more recent and accurate
                            if (type == "TRANSCODE_PROGRESS")
                            {
                                lastTranscodeProgress = type;
                                lastTranscodeProgressValue = data;
                            }
                            else if (lastTranscodeProgress == null)
                            {
                                // Only use another marker if no TRANSCODE_PROGRESS found
                                lastOtherMarkerType = type;
                                lastOtherMarkerValue = data;
                            }
                        }
                    }
                    
                    // Saving the stream position makes the next poll read only lines appended
                    // since this one. For example, a 4,000-byte log read fully gives a position of
                    // 4000, and the next poll seeks there.
                    lastLogPosition = fileStream.Position;
                    
                    // Parse last transcode progress (most recent)
                    if (lastTranscodeProgress != null && lastTranscodeProgressValue != null)
                    {
                        ParseProgress(lastTranscodeProgress, lastTranscodeProgressValue);
                    }
                    // Fallback to the latest other marker if no transcode progress found
                    else if (lastOtherMarkerType != null && lastOtherMarkerValue != null)
                    {
                        ParseProgress(lastOtherMarkerType, lastOtherMarkerValue);
                    }
                    
                    // Handle completion
                    if (foundCompletion)
                    {
                        Console.WriteLine($"[DEBUG] Detected completion for {Path.GetFileName(logFilePath)}");
                        
                        // Mark as complete
                        currentFileComplete = true;
                        UpdateUI("Transcoding complete", 100);
                        await Task.Delay(2000);
                        
                        // Exit this monitoring session
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Log polling error: {ex.Message}");
            }
            
            // Passing the token lets Stop end the wait at once; the resulting cancellation
            // exception is raised outside the try block, so the final log line is skipped in that
            // case.
            await Task.Delay(1000, cancellationToken);
        }
        
        Console.WriteLine($"[DEBUG] Stopped log file monitoring");
    }

    private void OnTranscoderOutput(object? sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Data)) return;
        
        // If already monitoring log file, ignore stdout
        if (isMonitoringLogFile) return;

        // Parse our special markers from stdout
        var match = Regex.Match(e.Data, @"##PROGRESS##(.+?)##(.+?)##");
        if (match.Success)
        {
            var type = match.Groups[1].Value;
            var data = match.Groups[2].Value;
            
            ParseProgress(type, data);
        }
    }

    /// <summary>
    /// Unknown marker types are ignored. Called from both the stdout event thread and the polling
    /// task.
    /// </summary>
    private void ParseProgress(string type, string data)
    {
        switch (type)
        {
            case "STATUS":
                // During transcoding, show simple status with overall progress
                // Don't overwrite file-specific status
                if (string.IsNullOrEmpty(currentFileName))
                {
                    UpdateUI(data, lastProgress >= 0 ? lastProgress : 0);
                }
                break;
                
            case "TOTAL_FILES":
                if (int.TryParse(data, out totalFiles))
                {
                    UpdateUI($"Found {totalFiles} files to transcode", 0);
                }
                break;
                
            case "CURRENT_FILE":
                // Data shows which file is being transcoded
                var parts = data.Split('|');
                if (parts.Length >= 3)
                {
                    currentFile = int.Parse(parts[0]);
                    totalFiles = int.Parse(parts[1]);
                    currentFileName = parts[2];
                    // Will be updated with actual progress in TRANSCODE_PROGRESS
                }
                break;
                
            case "TRANSCODE_PROGRESS":
                // Transcode itself reports current file's actual progress (0-100%)
                var progressParts = data.Split('|');
                if (progressParts.Length > 0 && double.TryParse(progressParts[0], out double currentFilePercent))
                {
                    // The fraction is cut off, not rounded: 42.9 shows as 42.
                    var percentInt = (int)currentFilePercent;
                    var status = !string.IsNullOrEmpty(currentFileName) 
                        ? $"Transcoding: {currentFileName}" 
                        : "Transcoding";
                    UpdateUI(status, percentInt);
                }
                break;
                
            case "TRANSCODING_COMPLETE":
                var completeParts = data.Split('|');
                if (completeParts.Length >= 2)
                {
                    // The first two fields are shown as the success and failure counts; a marker
                    // with fewer fields changes nothing.
                    UpdateUI($"Transcoding complete - {completeParts[0]} successful, {completeParts[1]} failed", 100);
                }
                break;
                
            case "COMPLETE":
                // Always show complete
                UpdateUI("All processing complete", 100);
                break;
                
            case "ERROR":
                // Don't override if we're in the middle of a file
                if (string.IsNullOrEmpty(currentFileName))
                {
                    UpdateUI($"Error: {data}", lastProgress >= 0 ? lastProgress : 0);
                }
                break;
        }
    }

    private void OnTranscoderExited(object? sender, EventArgs e)
    {
        UpdateUI("Transcoding finished", 100);
        // The process is disposed here, so Stop sees null afterwards and does not try to kill it.
        transcoderProcess?.Dispose();
        transcoderProcess = null;
    }

    /// <summary>
    /// Progress is clamped to 0..100 before being compared and stored, so lastProgress always lies
    /// in that range once set.
    /// </summary>
    private void UpdateUI(string status, double progress)
    {
        // Ensure progress is within bounds
        progress = Math.Min(100, Math.Max(0, progress));
        
        // Only update if values actually changed
        if (status == lastStatus && Math.Abs(progress - lastProgress) < 0.1)
        {
            return;
        }
        
        lastStatus = status;
        lastProgress = progress;
        
        // Marshal to the UI thread
        Dispatcher.UIThread.Invoke(() =>
        {
            statusLabel.Text = status;
            progressBar.Value = progress;
        });
    }

    /// <summary>
    /// Stop monitoring and clean up resources
    /// </summary>
    public void Stop()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
        
        isMonitoringLogFile = false;
        currentLogFilePath = "";
        
        // Kill is attempted only on a process that has not exited; an exception if it exits (or is
        // disposed by the exit handler) in between is ignored.
        var process = transcoderProcess;
        if (process != null)
        {
            try
            {
                if (!process.HasExited) process.Kill();
            }
            catch
            {
                // Process may have already exited
            }
        }
        
        isMonitoringStdout = false;
    }
}
