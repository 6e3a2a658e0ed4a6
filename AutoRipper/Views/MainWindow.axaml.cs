/*
 * Code-behind for the main window. It stores the services passed to its constructor and waits for
 * the first Opened event before doing any setup. On that event it binds the queue lists and
 * progress bars, wires control events, starts a 500 ms timer and starts the dependency checks in
 * the background. Each timer tick re-reads the transcode queue file and the mkvmerge job tracker,
 * rebuilds the two observable collections behind the list views, and updates the transcoding
 * status label and bar. The shared flag OperationsData.CurrentlyEncoding is set from whether any
 * processing entry still looks alive.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AutoRipper.Services;
using AutoRipper.Classes;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Enums;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AutoRipper.Views;

public partial class MainWindow : Window
{
    #region Services
    private readonly LicenseService _licenseService;
    private readonly UpdateService _updateService;
    private readonly IPlatformService _platformService;
    private readonly AppSettings _settings;
    /// <summary>
    /// Loaded in OnWindowOpened before the drive list is filled.
    /// </summary>
    private readonly ShowMemory _showMemory = new();
    private readonly TelegramNotificationService _telegramService;
    #endregion

    #region Fields
    private readonly HttpClient _httpClient = new();
    private Progress<RipProgress> _rippingProgress;
    private List<string> _opticalDrives = new();
    private Dictionary<string, string> _lastKnownDiscs = new();
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Created in StartDriveMonitoring; each tick stops and restarts it so that refreshes never
    /// overlap.
    /// </summary>
    private DispatcherTimer? _driveMonitorTimer;
    /// <summary>
    /// Bound to listViewQueue in InitializeUI and rebuilt on every timer tick from the queue file.
    /// </summary>
    private ObservableCollection<QueueItem> _queueItems = new();
    /// <summary>
    /// Bound to listViewMkvMerge and rebuilt on every tick from MkvMergeJobTracker.Snapshot().
    /// </summary>
    private ObservableCollection<QueueItem> _mkvMergeItems = new();
    /// <summary>
    /// Created in InitializeUI; it owns the transcoding bar and label and follows transcode log
    /// files.
    /// </summary>
    private TranscodingProgressManager? _transcodingProgressManager;
    private bool _isRipping = false;
    /// <summary>
    /// Set on the first pass through OnWindowOpened so the setup steps cannot run twice.
    /// </summary>
    private bool _isInitialized = false;
    
    // API Keys
    private const string OMDB_API_KEY = "YOUR_OMDB_API_KEY";
    private const string TVDB_API_KEY = "YOUR_TVDB_API_KEY";
    private const string TVDB_BASE_URL = "https://api4.thetvdb.com/v4";
    private string? _tvdbToken;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow()
    {
        // The parameterless path only loads the XAML, so the service fields stay unset and no
        // setup is wired.
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Runs after the base handler, so the window is sized each time it opens.
        WindowSizing.ApplyHalfScreenCentered(this);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class with required services.
    /// </summary>
    /// <param name="licenseService">The license service for authentication.</param>
    /// <param name="updateService">The update service for checking application updates.</param>
    public MainWindow(LicenseService licenseService, UpdateService updateService)
        : this()
    {
        // The chained this() has already run InitializeComponent, so named controls exist. The
        // rest of setup waits for the Opened event.
        _licenseService = licenseService;
        _updateService = updateService;
        _platformService = PlatformServiceFactory.GetPlatformService();
        // These settings are read and saved by the dependency startup checks.
        _settings = AppSettings.Load();
        _telegramService = new TelegramNotificationService();
        
        // Initialize UI after window is opened and shown
        Opened += OnWindowOpened;
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        // Unsubscribing makes this a one-shot handler; the _isInitialized check below is a second
        // guard.
        Opened -= OnWindowOpened;
        
        // Ensure this only runs once, even if called multiple times
        if (_isInitialized)
        {
            return;
        }
        
        _isInitialized = true;
        
        // Order matters: InitializeUI creates the progress manager and binds the lists before the
        // monitor's first immediate tick uses them. An exception skips the remaining steps, but
        // the dependency check below still starts.
        try
        {
            InitializeUI();
            SetupEventHandlers();
            StartDriveMonitoring();
            _showMemory.Load();
            LoadDrives();
        }
        catch (Exception)
        {
        }

        // Not awaited, so the window stays responsive while dependencies are checked.
        _ = RunDependencyStartupChecksAsync();
    }

    private async Task RunDependencyStartupChecksAsync()
    {
        // On the first run the flag is saved before the welcome window is shown, so it is never
        // offered again. That run returns without checking for updates.
        if (!_settings.HasRunDependencySetup)
        {
            _settings.HasRunDependencySetup = true;
            _settings.Save();

            try { await DependencyWelcomeWindow.ShowAsync(this); } catch (Exception) { }
            return;
        }

        if (!_settings.CheckForDependencyUpdatesOnStartup)
        {
            return;
        }

        try
        {
            var checkService = new AutoRipper.Dependencies.DependencyCheckService();
            // Checks every catalog entry concurrently. A failing check becomes a null result, so
            // one failure cannot fault the whole WhenAll.
            var results = await Task.WhenAll(AutoRipper.Dependencies.DependencyCatalog.All.Select(async d =>
            {
                try { return (d, await checkService.CheckAsync(d)); }
                catch { return (d, (AutoRipper.Dependencies.DependencyResult?)null); }
            }));

            var outdated = new List<(AutoRipper.Dependencies.DependencyDescriptor, AutoRipper.Dependencies.DependencyResult)>();
            foreach (var (d, r) in results)
            {
                // Only Outdated results are kept; null results from failed checks are skipped
                // here.
                if (r == null || r.Status != AutoRipper.Dependencies.DependencyStatus.Outdated) continue;
                // Skip the "Remind me" version entirely.
                if (r.LatestVersion != null
                    && _settings.DependencyReminderSkip.TryGetValue(d.Key, out var skippedVersion)
                    && skippedVersion == r.LatestVersion)
                {
                    continue;
                }
                outdated.Add((d, r));
            }

            if (outdated.Count > 0)
            {
                // The notification window is opened through the UI dispatcher, because it is a
                // window owned by this one.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    try
                    {
                        await DependencyUpdatesNotificationWindow.ShowAsync(this, outdated);
                    }
                    catch (Exception) { }
                });
            }
        }
        catch (Exception)
        {
        }
    }
    #endregion

    private void InitializeUI()
    {
        // Initialize services
        _rippingProgress = new Progress<RipProgress>(OnRipProgress);
        // The manager writes directly to this bar and label; UpdateTranscodingProgress also sets
        // them.
        _transcodingProgressManager = new TranscodingProgressManager(
            transcodingProgressBar,
            transcodingStatusLabel
        );
        
        // Initialize UI elements
        listViewQueue.ItemsSource = _queueItems;
        listViewMkvMerge.ItemsSource = _mkvMergeItems;

        // Reset progress bars to default state
        rippingProgressBar.Minimum = 0;
        // A 0–100 range lets the parsed percentages below be assigned to Value as they are.
        rippingProgressBar.Maximum = 100;
        rippingProgressBar.Value = 0;
        
        transcodingProgressBar.Minimum = 0;
        transcodingProgressBar.Maximum = 100;
        transcodingProgressBar.Value = 0;

        // Set up the default state of the movie/TV show input fields
        UpdateInputFields();
    }

    private void SetupEventHandlers()
    {
        // Radio button changes
        rdoTVShow.IsCheckedChanged += (s, e) => UpdateInputFields();
        rdoMovie.IsCheckedChanged += (s, e) => UpdateInputFields();
        chkMultiMovieDisc.IsCheckedChanged += (s, e) => UpdateInputFields();
        chkTranscode.IsCheckedChanged += ChkTranscode_CheckedChanged;

        // Buttons
        btnStart.Click += BtnStart_Click;
        btnCancel.Click += BtnCancel_Click;
        btnRefreshDrives.Click += BtnRefreshDrives_Click;
        btnEject.Click += BtnEject_Click;
        btnSettings.Click += BtnSettings_Click;
        btnNewWindow.Click += BtnNewWindow_Click;
        btnClearQueue.Click += BtnClearQueue_Click;

        // Search buttons
        btnSearchTVShow.Click += (s, e) => PerformTVSearch();
        btnSearchMovie.Click += (s, e) => PerformMovieSearch();

        // DVD Compare and TheDiscDB buttons
        this.FindControl<Button>("btnOpenDVDCompare").Click += BtnOpenDVDCompare_Click;
        this.FindControl<Button>("btnOpenTheDiscDb").Click += BtnOpenTheDiscDb_Click;

        // Text field changes for URL extraction
        txtTVTitle.TextChanged += TxtTVTitle_TextChanged;
        txtTVTitle.KeyDown += TxtTVTitle_KeyDown; // Enter key to search
        txtSeason.TextChanged += TxtSeason_TextChanged;
        txtDVDCompareUrl.TextChanged += TxtDVDCompareUrl_TextChanged;
        txtTheDiscDbData.TextChanged += TxtTheDiscDbData_TextChanged;
        
        var txtMovieTitle = this.FindControl<TextBox>("txtMovieTitle");
        txtMovieTitle.TextChanged += TxtMovieTitle_TextChanged;
        txtMovieTitle.KeyDown += TxtMovieTitle_KeyDown; // Enter key to search

        // Window closing
        Closing += OnWindowClosing;
    }

    private void StartDriveMonitoring()
    {
        // A 500 ms poll; the timer is paused while each refresh runs.
        _driveMonitorTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _driveMonitorTimer.Tick += DriveMonitorTimer_Tick;
        _driveMonitorTimer.Start();
        
        // Also update immediately on start so the queue shows right away
        DriveMonitorTimer_Tick(null, EventArgs.Empty);
    }

    /// <summary>
    /// async void because it is an event handler. The timer is stopped first so a slow file read
    /// cannot start a second overlapping refresh. The finally block restarts it even after an
    /// error.
    /// </summary>
    private async void DriveMonitorTimer_Tick(object? sender, EventArgs e)
    {
        _driveMonitorTimer?.Stop();
        
        try
        {
            // Update queue
            await UpdateTranscodeQueue();
        }
        catch (Exception)
        {
        }
        finally
        {
            _driveMonitorTimer?.Start();
        }
    }

    private async Task UpdateTranscodeQueue()
    {
        try
        {
            // The mkvmerge list is refreshed even when no queue file exists.
            RefreshMkvMergeSection();

            var queueFile = TranscodeQueueManager.QueueFile;
            if (!File.Exists(queueFile))
            {
                // With no queue file nothing is encoding. The queue list is left as it was.
                OperationsData.CurrentlyEncoding = false;
                return;
            }

            var queueEntries = new List<QueueItem>();
            // True when a processing entry's transcoder is alive or its log is still being written.
            bool encoding = false;
            var lines = await File.ReadAllLinesAsync(queueFile);

            // Each non-blank line is pipe-separated; field 3 is the source MKV path and field 4
            // the destination folder. A "//PROCESSING:pid//" prefix marks the active entry, and a
            // bare "//" prefix marks a finished one.
            foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                var status = "Queued";
                var parts = line.Split('|');
                
                if (line.StartsWith("//PROCESSING:"))
                {
                    // For "//PROCESSING:1234//a|b|c|C:\rips\x.mkv|D:\out", pid is 1234 and the
                    // fields after the second "//" are re-split.
                    var processingMatch = Regex.Match(line, @"^//PROCESSING:(\d+)//(.+)");
                    if (processingMatch.Success)
                    {
                        var pid = int.Parse(processingMatch.Groups[1].Value);
                        parts = processingMatch.Groups[2].Value.Split('|');
                        status = "Processing";
                        
                        // Start monitoring this new transcode's log file
                        if (parts.Length >= 4 && _transcodingProgressManager != null)
                        {
                            var mkvFilePath = parts[3];
                            var mkvDir = Path.GetDirectoryName(mkvFilePath);
                            if (!string.IsNullOrEmpty(mkvDir))
                            {
                                var hbLogFile = Path.Combine(mkvDir, $"transcode_{pid}.log");
                                _transcodingProgressManager.StartMonitoringLogFile(hbLogFile);
                            }
                        }
                        
                        // A live process with this pid counts as running. A lookup failure counts
                        // as gone.
                        bool isActuallyRunning = false;
                        try
                        {
                            using var proc = Process.GetProcessById(pid);
                            if (!proc.HasExited)
                            {
                                isActuallyRunning = true;
                            }
                        }
                        catch
                        {
                            // Process doesn't exist anymore
                            isActuallyRunning = false;
                        }

                        // If the process is gone, check whether its log file is still being updated.
                        if (!isActuallyRunning)
                        {
                            // The output path comes from the pid mapping file next to the queue
                            // file. Otherwise it is built from the fields: source C:\rips\x.mkv
                            // and destination D:\out give D:\out\x.mkv, whose log is
                            // D:\out\transcode_1234.log.
                            string outputPath = "";
                            var pidMapping = Path.Combine(Path.GetDirectoryName(TranscodeQueueManager.QueueFile)!, $"AutoRipper_CurrentTranscode_{pid}.txt");
                            if (File.Exists(pidMapping)) 
                            {
                                try { outputPath = File.ReadAllText(pidMapping).Trim(); } catch {}
                            }
                            
                            if (string.IsNullOrEmpty(outputPath) && parts.Length >= 5)
                            {
                                var sourceMkvName = parts[3];
                                var destDir = parts[4];
                                var baseName = Path.GetFileNameWithoutExtension(sourceMkvName);
                                outputPath = Path.Combine(destDir, baseName + ".mkv");
                            }

                            if (!string.IsNullOrEmpty(outputPath))
                            {
                                var logFilePath = Path.Combine(Path.GetDirectoryName(outputPath)!, $"transcode_{pid}.log");
                                if (File.Exists(logFilePath))
                                {
                                    try 
                                    {
                                        var fileInfo = new FileInfo(logFilePath);
                                        // If log modified within last 30 secs, consider it running anyway
                                        if ((DateTime.Now - fileInfo.LastWriteTime).TotalSeconds < 30)
                                        {
                                            isActuallyRunning = true;
                                        }
                                    } catch {}
                                }
                            }
                            
                            // Only mark as stalled if the log is not being updated either
                            if (!isActuallyRunning)
                            {
                                status = "Stalled";
                            }
                        }
                        // Any one live processing entry makes the whole queue count as encoding.
                        encoding |= isActuallyRunning;
                        
                        // Read progress from log file or PID mapping for better accuracy
                        string hbLogTarget = "";
                        // The same mapping-or-fields derivation is repeated to locate the log used
                        // for reading progress.
                        var pidMappingTarget = Path.Combine(Path.GetDirectoryName(TranscodeQueueManager.QueueFile)!, $"AutoRipper_CurrentTranscode_{pid}.txt");
                        if (File.Exists(pidMappingTarget)) 
                        {
                            try { hbLogTarget = File.ReadAllText(pidMappingTarget).Trim(); } catch { }
                        }

                        if (string.IsNullOrEmpty(hbLogTarget) && parts.Length >= 5)
                        {
                            var sourceMkvName = parts[3];
                            var destDir = parts[4];
                            var baseName = Path.GetFileNameWithoutExtension(sourceMkvName);
                            hbLogTarget = Path.Combine(destDir, baseName + ".mkv");
                        }

                        if (!string.IsNullOrEmpty(hbLogTarget))
                        {
                            var hbLogFile = Path.Combine(Path.GetDirectoryName(hbLogTarget)!, $"transcode_{pid}.log");
                            
                            if (File.Exists(hbLogFile))
                            {
                                try
                                {
                                    // FileShare.ReadWrite lets the log be read while the
                                    // transcoder still has it open for writing.
                                    using var fs = new FileStream(hbLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    using var sr = new StreamReader(fs);
                                    var text = sr.ReadToEnd();
                                
                            // Find last progress line
                            var hbLines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            // Scans at most the last 100 lines, newest first, so the latest
                            // progress wins. With 250 lines, i runs from 249 down to 150.
                            for (int i = hbLines.Length - 1; i >= Math.Max(0, hbLines.Length - 100); i--)
                            {
                                var hbLine = hbLines[i];
                                if (hbLine.Contains("##PROGRESS##TRANSCODE_PROGRESS##"))
                                {
                                    // The first pipe field between the markers is the total
                                    // percent; "42.6|..." becomes "43%". A parsed percentage
                                    // replaces both "Processing" and "Stalled".
                                    var progressMatch = Regex.Match(hbLine, @"##PROGRESS##TRANSCODE_PROGRESS##(.+?)##");
                                    if (progressMatch.Success)
                                    {
                                        var progressParts = progressMatch.Groups[1].Value.Split('|');
                                        if (progressParts.Length >= 1 && double.TryParse(progressParts[0], out var totalPercent))
                                        {
                                            status = $"{(int)Math.Round(totalPercent)}%";
                                            break;
                                        }
                                    }
                                }
                            }
                                } catch { }
                            }
                        }
                    }
                }
                else if (line.StartsWith("//"))
                {
                    // Finished lines drop the "//" and keep the same field layout.
                    parts = line.Substring(2).Trim().Split('|');
                    status = "Finished";
                }

                // Lines with fewer than four fields are skipped. The shown name is the file name
                // of field 3.
                if (parts.Length >= 4)
                {
                    var fileName = Path.GetFileName(parts[3]);
                    queueEntries.Add(new QueueItem { FileName = fileName, Status = status });
                }
            }

            OperationsData.CurrentlyEncoding = encoding;

            // Update the ObservableCollection
            _queueItems.Clear();
            foreach (var item in queueEntries)
            {
                _queueItems.Add(item);
            }

            // Update transcoding progress manager with current processing item
            await UpdateTranscodingProgress();

        }
        catch (Exception)
        {
            // Silent error handling
        }
    }

    private void RefreshMkvMergeSection()
    {
        try
        {
            var jobs = MkvMergeJobTracker.Snapshot();
            _mkvMergeItems.Clear();
            foreach (var job in jobs)
            {
                // Jobs in progress show their percent; every other job shows its status text.
                var statusText = job.Status == "Processing" ? $"{job.Percent}%" : job.Status;
                _mkvMergeItems.Add(new QueueItem { FileName = job.FileName, Status = statusText });
            }

            var section = this.FindControl<StackPanel>("mkvMergeSection");
            if (section != null)
            {
                // The mkvmerge section is shown only while the tracker reports at least one job.
                section.IsVisible = _mkvMergeItems.Count > 0;
            }
        }
        catch (Exception)
        {
            // Silent error handling
        }
    }

    private async Task UpdateTranscodingProgress()
    {
        var transcodingStatusLabel = this.FindControl<TextBlock>("transcodingStatusLabel");
        var transcodingProgressBar = this.FindControl<ProgressBar>("transcodingProgressBar");
        
        // Find current processing item to update progress
        var processingItem = _queueItems.FirstOrDefault(q => q.Status == "Processing" || q.Status.Contains("%"));
        
        if (processingItem != null)
        {
            transcodingStatusLabel.Text = $"Transcoding: {processingItem.FileName}";
            
            // Try to parse progress from status if it's a percentage
            if (int.TryParse(processingItem.Status.Replace("%", ""), out var progressValue))
            {
                transcodingProgressBar.Value = progressValue;
            }
        }
        else if (_queueItems.Any())
        {
            // Stalled and percentage entries are in neither count, so the two numbers can add up
            // to less than the list length.
            var queuedCount = _queueItems.Count(q => q.Status == "Queued");
            var finishedCount = _queueItems.Count(q => q.Status == "Finished");
            transcodingStatusLabel.Text = $"Queue: {queuedCount} waiting, {finishedCount} finished";
            transcodingProgressBar.Value = 0;
        }
        else
        {
            // With an empty queue the label goes back to its default text and the bar is reset to
            // zero.
            transcodingStatusLabel.Text = "Transcoding Progress:";
            transcodingProgressBar.Value = 0;
        }
    }
}
