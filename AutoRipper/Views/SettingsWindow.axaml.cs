/*
 * Backs the settings window: the constructor loads AppSettings into the XAML controls, wires the
 * click, selection and text handlers, shows the license status and starts background dependency
 * probes. Each dependency row is a DepRowBinding that ties a catalog descriptor to a button and a
 * path textbox by control name. Results broadcast on DependencyNotificationBus are stored in
 * _depResults and restyle the matching row. Each naming pattern combo box picks from fixed presets
 * or a custom text box, and every change rebuilds a sample output path. LoadSettings must run
 * before SetupEventHandlers, and the bus subscription is dropped when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using AutoRipper.Dependencies;
using AutoRipper.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace AutoRipper.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Both services are assigned only by the two-argument constructor; after the parameterless
        /// constructor they stay null.
        /// </summary>
        private readonly LicenseService _licenseService;
        private readonly UpdateService _updateService;
        private readonly IPlatformService _platformService;
        /// <summary>
        /// Loaded once in the constructor; the controls are filled from it, and SetStringSetting
        /// writes back into this same instance through reflection.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Set on the first SetupEventHandlers call, so a second call returns early instead of
        /// attaching every handler twice.
        /// </summary>
        private bool _eventsWired;

        // Dependency detection service.
        private readonly DependencyCheckService _depCheckService = new DependencyCheckService();

        // Mapping of each dependency descriptor to its row's UI controls.
        private readonly List<DepRowBinding> _depRows = new List<DepRowBinding>
        {
            new DepRowBinding
            {
                // Each ButtonName and PathTextBoxName must equal a control name in the XAML,
                // because FindControl returns null for a missing name and the handlers then skip
                // that row. Incoming results are matched to rows on Descriptor.Key.
                Descriptor = DependencyCatalog.MakeMkv,
                ButtonName = "btnDepMakeMKV",
                PathTextBoxName = "txtMakeMKVPath"
            },
            new DepRowBinding
            {
                Descriptor = DependencyCatalog.HandBrake,
                ButtonName = "btnDepHandBrake",
                PathTextBoxName = "txtHandBrakePath"
            },
            new DepRowBinding
            {
                Descriptor = DependencyCatalog.FileBot,
                ButtonName = "btnDepFileBot",
                PathTextBoxName = "txtFileBotPath"
            },
            new DepRowBinding
            {
                Descriptor = DependencyCatalog.Mpv,
                ButtonName = "btnDepMpv",
                PathTextBoxName = "txtMpvPath"
            },
            new DepRowBinding
            {
                Descriptor = DependencyCatalog.MkvToolNix,
                ButtonName = "btnDepMkvToolNix",
                PathTextBoxName = "txtMkvMergePath"
            },
        };

        // Last check result per dependency key, for the row pills.
        private readonly Dictionary<string, DependencyResult> _depResults = new Dictionary<string, DependencyResult>();

        /// <summary>
        /// Name/pattern pairs shown in the TV combo box in list order. The Custom entry must stay
        /// last, because every custom check compares SelectedIndex with Count - 1 rather than
        /// looking at the pattern text.
        /// </summary>
        private readonly List<(string name, string pattern)> _tvPatterns = new List<(string, string)>
        {
            ("Basic", "{n}/Season {s}/{n} - {s00e00} - {t}"),
            ("Plex (TMDb ID)", "{n} {\"{tmdb-$tmdbid}\"}/Season {s}/{n} - {s00e00} - {t}"),
            ("Custom...", "")
        };

        /// <summary>
        /// Same layout as the TV list, and the Custom entry must likewise stay last.
        /// </summary>
        private readonly List<(string name, string pattern)> _moviePatterns = new List<(string, string)>
        {
            ("Basic", "{n} ({y})/{n} ({y})"),
            ("Plex (TMDb ID)", "{n} ({y}) {\"{tmdb-$tmdbid}\"}/{n} ({y})"),
            ("Custom...", "")
        };

        /// <summary>
        /// Only builds the XAML tree; services and settings stay null, so settings, license and
        /// dependency wiring happen only through the two-argument constructor.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
        }

        // Applies half the screen size after the window handle is real (see WindowSizing).
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            WindowSizing.ApplyHalfScreenCentered(this);
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the controls exist before LoadSettings
        /// and SetupEventHandlers look them up by name.
        /// </summary>
        public SettingsWindow(LicenseService licenseService, UpdateService updateService) : this()
        {
            _licenseService = licenseService;
            _updateService = updateService;
            _platformService = PlatformServiceFactory.GetPlatformService();
            _settings = AppSettings.Load();

            // Controls are filled before any handlers are attached, so setting the combo
            // SelectedIndex values here does not raise the preview handlers.
            LoadSettings();
            SetupEventHandlers();
            // LoadLicenseInfo is async void and is not awaited: the constructor returns while
            // verification is still running, and the label is filled in later.
            LoadLicenseInfo();

            // Kick off dependency probes in the background. Each row updates as
            // its result arrives; settings window opens instantly.
            _ = RefreshAllDependencyRowsAsync();

            // Listen for dependency updates from other parts of the app so our
            // rows stay in sync.
            DependencyNotificationBus.Updated += OnExternalDependencyUpdated;

            // Updated is a static event reached through the type name, so it would keep this
            // window's handler alive past the window unless it is removed here on close.
            Closed += (s, e) =>
            {
                DependencyNotificationBus.Updated -= OnExternalDependencyUpdated;
            };
        }

        /// <summary>
        /// Handles results broadcast from elsewhere in the app. The row lookup runs on the raising
        /// thread and only reads the fixed _depRows list; everything that touches controls or
        /// _depResults is posted to the UI thread.
        /// </summary>
        private void OnExternalDependencyUpdated(DependencyResult result)
        {
            var row = _depRows.Find(r => r.Descriptor.Key == result.Key);
            if (row == null) return; // not a dep we show

            Dispatcher.UIThread.Post(() =>
            {
                var btn = this.FindControl<Button>(row.ButtonName);
                if (btn == null) return;

                // Stored only after the button is found, so a row whose button is missing from the
                // XAML never records a result.
                _depResults[row.Descriptor.Key] = result;
                ApplyResultToButton(btn, result);
                ApplyMissingFieldStyle(row, result);

                // Only the HandBrake row carries the extra GUI note, and it is selected by the
                // literal descriptor key.
                if (row.Descriptor.Key == "handbrake")
                {
                    ApplyHandBrakeGuiNote(result);
                }

                // If install just completed and we know the final path, populate
                // the corresponding textbox and persist to settings.
                if (result.Found && result.InstalledPath != null)
                {
                    // The textbox is filled only if it exists, but PersistResolvedPath is called
                    // either way.
                    var pathBox = this.FindControl<TextBox>(row.PathTextBoxName);
                    if (pathBox != null) pathBox.Text = result.InstalledPath;
                    PersistResolvedPath(row, result.InstalledPath);
                }
            });
        }

        // Helper to get string properties from AppSettings. Tries each candidate
        // name in order until one resolves.
        private string GetStringSetting(params string[] propNames)
        {
            // Example: GetStringSetting("A", "B"), where AppSettings has no public A but has a
            // string property B, returns B's value. The first name that exists as a string
            // property wins even if its value is null, and later names are not tried. Returns null
            // if no name matches.
            foreach (var name in propNames)
            {
                var prop = typeof(AppSettings).GetProperty(name);
                if (prop != null && prop.PropertyType == typeof(string))
                    return (string)prop.GetValue(_settings);
            }
            return null;
        }

        /// <summary>
        /// Mirror of GetStringSetting: writes the value into the first candidate that is a public
        /// string property and stops there. If no name matches, nothing is written and no error is
        /// raised.
        /// </summary>
        private void SetStringSetting(string value, params string[] propNames)
        {
            foreach (var name in propNames)
            {
                var prop = typeof(AppSettings).GetProperty(name);
                if (prop != null && prop.PropertyType == typeof(string))
                {
                    prop.SetValue(_settings, value);
                    return;
                }
            }
        }

        private void LoadSettings()
        {
            // Apart from the dependency-update checkbox, these lookups are not null-checked, so
            // every name here must exist in the XAML or the assignments below throw.
            var txtMakeMKVPath = this.FindControl<TextBox>("txtMakeMKVPath");
            var txtHandBrakePath = this.FindControl<TextBox>("txtHandBrakePath");
            var txtFileBotPath = this.FindControl<TextBox>("txtFileBotPath");
            var txtMpvPath = this.FindControl<TextBox>("txtMpvPath");
            var txtMkvMergePath = this.FindControl<TextBox>("txtMkvMergePath");
            var txtMovieFolder = this.FindControl<TextBox>("txtMovieFolder");
            var txtTVFolder = this.FindControl<TextBox>("txtTVFolder");
            var txtTempFolder = this.FindControl<TextBox>("txtTempFolder");
            var chkSkipFileBot = this.FindControl<CheckBox>("chkSkipFileBot");
            var numMaxTranscodes = this.FindControl<NumericUpDown>("numMaxTranscodes");
            var cmbTVPattern = this.FindControl<ComboBox>("cmbTVPattern");
            var cmbMoviePattern = this.FindControl<ComboBox>("cmbMoviePattern");
            var txtCustomTVPattern = this.FindControl<TextBox>("txtCustomTVPattern");
            var txtCustomMoviePattern = this.FindControl<TextBox>("txtCustomMoviePattern");

            txtMakeMKVPath.Text = _settings.MakeMKVPath;
            txtHandBrakePath.Text = _settings.HandBrakePath;
            txtFileBotPath.Text = _settings.FileBotPath;
            txtMpvPath.Text = _settings.MpvPath ?? "";
            txtMkvMergePath.Text = _settings.MkvMergePath ?? "";
            txtMovieFolder.Text = _settings.MovieFolder;
            txtTVFolder.Text = _settings.TVFolder;
            txtTempFolder.Text = _settings.TempFolder;
            chkSkipFileBot.IsChecked = _settings.SkipFileBot;
            numMaxTranscodes.Value = _settings.MaxConcurrentTranscodes;

            var chkCheckDependencyUpdatesOnStartup = this.FindControl<CheckBox>("chkCheckDependencyUpdatesOnStartup");
            if (chkCheckDependencyUpdatesOnStartup != null)
                chkCheckDependencyUpdatesOnStartup.IsChecked = _settings.CheckForDependencyUpdatesOnStartup;

            // Only the display names go into the combo boxes, so SelectedIndex is the only link
            // back to the tuple lists.
            cmbTVPattern.ItemsSource = _tvPatterns.Select(p => p.name).ToList();
            cmbMoviePattern.ItemsSource = _moviePatterns.Select(p => p.name).ToList();

            // Select the matching pattern from settings
            var tvPatternIndex = _tvPatterns.FindIndex(p => p.pattern == _settings.FileBotTVPattern);
            // The comparison is exact, so a stored pattern that differs from a preset by any
            // character counts as custom. An empty stored pattern matches the Custom entry itself,
            // so Custom is selected but the custom box is neither filled nor shown.
            if (tvPatternIndex >= 0)
            {
                cmbTVPattern.SelectedIndex = tvPatternIndex;
            }
            else
            {
                // Custom pattern
                cmbTVPattern.SelectedIndex = _tvPatterns.Count - 1;
                // Example: a stored TV pattern of "{n}/{s00e00}" matches no preset, so index 2
                // (Custom...) is selected and the text goes into the custom box.
                txtCustomTVPattern.Text = _settings.FileBotTVPattern;
                txtCustomTVPattern.IsVisible = true;
            }

            // Same matching rules as the TV combo box above.
            var moviePatternIndex = _moviePatterns.FindIndex(p => p.pattern == _settings.FileBotMoviePattern);
            if (moviePatternIndex >= 0)
            {
                cmbMoviePattern.SelectedIndex = moviePatternIndex;
            }
            else
            {
                // Custom pattern
                cmbMoviePattern.SelectedIndex = _moviePatterns.Count - 1;
                txtCustomMoviePattern.Text = _settings.FileBotMoviePattern;
                txtCustomMoviePattern.IsVisible = true;
            }
        }

        private void SetupEventHandlers()
        {
            if (_eventsWired) return;
            _eventsWired = true;

            var btnBrowseMakeMKV = this.FindControl<Button>("btnBrowseMakeMKV");
            var btnBrowseHandBrake = this.FindControl<Button>("btnBrowseHandBrake");
            var btnBrowseFileBot = this.FindControl<Button>("btnBrowseFileBot");
            var btnBrowseMpv = this.FindControl<Button>("btnBrowseMpv");
            var btnBrowseMovieFolder = this.FindControl<Button>("btnBrowseMovieFolder");
            var btnBrowseTVFolder = this.FindControl<Button>("btnBrowseTVFolder");
            var btnBrowseTempFolder = this.FindControl<Button>("btnBrowseTempFolder");
            var btnTelegramSetup = this.FindControl<Button>("btnTelegramSetup");
            var btnCheckUpdates = this.FindControl<Button>("btnCheckUpdates");
            var btnSave = this.FindControl<Button>("btnSave");
            var btnCancel = this.FindControl<Button>("btnCancel");

            // Browse buttons also check dependency status after the user
            // picks a path, so the row updates too.
            btnBrowseMakeMKV.Click += async (s, e) =>
            {
                // The key strings passed to RefreshDependencyRowAsync must match the Key values of
                // the descriptors in _depRows. The refresh starts only after the browse call has
                // finished.
                await BrowseForFile("txtMakeMKVPath", "Select MakeMKV executable");
                await RefreshDependencyRowAsync("makemkv");
            };
            btnBrowseHandBrake.Click += async (s, e) =>
            {
                await BrowseForFile("txtHandBrakePath", "Select HandBrake CLI executable");
                await RefreshDependencyRowAsync("handbrake");
            };
            btnBrowseFileBot.Click += async (s, e) =>
            {
                await BrowseForFile("txtFileBotPath", "Select FileBot executable");
                await RefreshDependencyRowAsync("filebot");
            };
            btnBrowseMpv.Click += async (s, e) =>
            {
                await BrowseForFile("txtMpvPath", "Select MPV executable");
                await RefreshDependencyRowAsync("mpv");
            };
            var btnBrowseMkvMerge = this.FindControl<Button>("btnBrowseMkvMerge");
            btnBrowseMkvMerge.Click += async (s, e) =>
            {
                await BrowseForFile("txtMkvMergePath", "Select mkvmerge executable (MKVToolNix)");
                await RefreshDependencyRowAsync("mkvtoolnix");
            };
            // The output folder pickers do not refresh any dependency row. The folder textboxes'
            // TextChanged handlers below rebuild the previews when their text changes.
            btnBrowseMovieFolder.Click += async (s, e) => await BrowseForFolder("txtMovieFolder", "Select Movie Output Folder");
            btnBrowseTVFolder.Click += async (s, e) => await BrowseForFolder("txtTVFolder", "Select TV Show Output Folder");

            // Per-row dependency buttons.
            foreach (var row in _depRows)
            {
                // Each foreach iteration gets a fresh row variable, so every click lambda captures
                // its own binding rather than the last one.
                var btn = this.FindControl<Button>(row.ButtonName);
                if (btn != null)
                {
                    btn.Click += async (s, e) => await OnDependencyButtonClickAsync(row);
                }
            }

            var btnCheckAllDependencies = this.FindControl<Button>("btnCheckAllDependencies");
            if (btnCheckAllDependencies != null)
            {
                btnCheckAllDependencies.Click += async (s, e) => await OnCheckAllDependenciesAsync();
            }

            var btnInstallHandBrakeGui = this.FindControl<Button>("btnInstallHandBrakeGui");
            if (btnInstallHandBrakeGui != null)
            {
                btnInstallHandBrakeGui.Click += async (s, e) => await OnInstallHandBrakeGuiClickedAsync();
            }
            // Removing the handler before adding it means at most one OnBrowseTempFolder
            // subscription exists on this button.
            btnBrowseTempFolder.Click -= OnBrowseTempFolder;
            btnBrowseTempFolder.Click += OnBrowseTempFolder;

            btnTelegramSetup.Click += BtnTelegramSetup_Click;
            btnCheckUpdates.Click += BtnCheckUpdates_Click;
            btnSave.Click += BtnSave_Click;
            btnCancel.Click += (s, e) => Close();

            // Update preview when patterns change
            var cmbTVPattern = this.FindControl<ComboBox>("cmbTVPattern");
            var cmbMoviePattern = this.FindControl<ComboBox>("cmbMoviePattern");
            var txtCustomTVPattern = this.FindControl<TextBox>("txtCustomTVPattern");
            var txtCustomMoviePattern = this.FindControl<TextBox>("txtCustomMoviePattern");
            var txtMovieFolder = this.FindControl<TextBox>("txtMovieFolder");
            var txtTVFolder = this.FindControl<TextBox>("txtTVFolder");

            // The folder text and the custom text both feed the same preview, so a change to
            // either one refreshes it.
            cmbTVPattern.SelectionChanged += OnTVPatternSelectionChanged;
            cmbMoviePattern.SelectionChanged += OnMoviePatternSelectionChanged;
            txtCustomTVPattern.TextChanged += (s, e) => UpdateTVPreview();
            txtCustomMoviePattern.TextChanged += (s, e) => UpdateMoviePreview();
            txtMovieFolder.TextChanged += (s, e) => UpdateMoviePreview();
            txtTVFolder.TextChanged += (s, e) => UpdateTVPreview();
        }

        private void OnTVPatternSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cmbTVPattern = this.FindControl<ComboBox>("cmbTVPattern");
            var txtCustomTVPattern = this.FindControl<TextBox>("txtCustomTVPattern");

            // Custom is recognized purely by position: the last combo item shows the custom text
            // box, and any other index hides it.
            var isCustom = cmbTVPattern.SelectedIndex == _tvPatterns.Count - 1;
            txtCustomTVPattern.IsVisible = isCustom;
            UpdateTVPreview();
        }

        private void OnMoviePatternSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cmbMoviePattern = this.FindControl<ComboBox>("cmbMoviePattern");
            var txtCustomMoviePattern = this.FindControl<TextBox>("txtCustomMoviePattern");

            var isCustom = cmbMoviePattern.SelectedIndex == _moviePatterns.Count - 1;
            txtCustomMoviePattern.IsVisible = isCustom;
            UpdateMoviePreview();
        }

        private void UpdateTVPreview()
        {
            var cmbTVPattern = this.FindControl<ComboBox>("cmbTVPattern");
            var txtCustomTVPattern = this.FindControl<TextBox>("txtCustomTVPattern");
            var txtTVFolder = this.FindControl<TextBox>("txtTVFolder");
            var txtTVPreview = this.FindControl<TextBlock>("txtTVPreview");

            // The pattern comes from the custom box when the last item is selected, from the
            // preset tuple for any other valid index, and stays empty when nothing is selected
            // (SelectedIndex -1).
            string pattern = "";
            if (cmbTVPattern.SelectedIndex == _tvPatterns.Count - 1)
            {
                pattern = txtCustomTVPattern.Text ?? "";
            }
            else if (cmbTVPattern.SelectedIndex >= 0)
            {
                pattern = _tvPatterns[cmbTVPattern.SelectedIndex].pattern;
            }

            // Custom text that is only whitespace also counts as no pattern.
            if (string.IsNullOrWhiteSpace(pattern))
            {
                txtTVPreview.Text = "Preview: (select a pattern)";
                return;
            }

            // Only a null Text falls back to the built-in folder. An empty textbox gives
            // Path.Combine("", ...), which returns the sample path with no folder.
            var baseFolder = txtTVFolder.Text ?? @"T:\TV Shows";
            var example = GenerateTVExample(pattern, baseFolder);
            txtTVPreview.Text = "Preview: " + example;
        }

        private void UpdateMoviePreview()
        {
            var cmbMoviePattern = this.FindControl<ComboBox>("cmbMoviePattern");
            var txtCustomMoviePattern = this.FindControl<TextBox>("txtCustomMoviePattern");
            var txtMovieFolder = this.FindControl<TextBox>("txtMovieFolder");
            var txtMoviePreview = this.FindControl<TextBlock>("txtMoviePreview");

            string pattern = "";
            // Same selection logic as UpdateTVPreview.
            if (cmbMoviePattern.SelectedIndex == _moviePatterns.Count - 1)
            {
                pattern = txtCustomMoviePattern.Text ?? "";
            }
            else if (cmbMoviePattern.SelectedIndex >= 0)
            {
                pattern = _moviePatterns[cmbMoviePattern.SelectedIndex].pattern;
            }

            if (string.IsNullOrWhiteSpace(pattern))
            {
                txtMoviePreview.Text = "Preview: (select a pattern)";
                return;
            }

            var baseFolder = txtMovieFolder.Text ?? @"T:\Movies";
            var example = GenerateMovieExample(pattern, baseFolder);
            txtMoviePreview.Text = "Preview: " + example;
        }

        /// <summary>
        /// Builds a sample path by plain string replacement of FileBot-style tokens with fixed
        /// sample values. Example: the Basic pattern with base folder "TV" gives "TV", a separator,
        /// then "Entourage/Season 4/Entourage - S04E09 - The Young and the Stoned.mkv".
        /// </summary>
        private string GenerateTVExample(string pattern, string baseFolder)
        {
            var example = pattern;
            example = example.Replace("{n}", "Entourage");
            // "{s}" cannot match inside "{s00e00}" because it needs the closing brace right after
            // the s, so this order leaves {s00e00} intact for the next line.
            example = example.Replace("{s}", "4");
            example = example.Replace("{s00e00}", "S04E09");
            example = example.Replace("{t}", "The Young and the Stoned");
            // The whole quoted tmdb expression, braces and quotes included, becomes a literal
            // {tmdb-1940}. Tokens this method does not know stay in the text unchanged.
            example = example.Replace("{\"{tmdb-$tmdbid}\"}", "{tmdb-1940}");
            example = example.Replace("{\"{imdb-$imdbid}\"}", "{imdb-tt0387199}");

            // The extension is always appended, so a pattern that already ends in .mkv would show
            // it twice. Path.Combine adds the platform separator only between the base folder and
            // the pattern and leaves the pattern's forward slashes as written.
            return System.IO.Path.Combine(baseFolder, example + ".mkv");
        }

        /// <summary>
        /// Example: the Basic movie pattern "{n} ({y})/{n} ({y})" becomes "Avatar (2009)/Avatar
        /// (2009)", and then .mkv and the base folder are added as in GenerateTVExample.
        /// </summary>
        private string GenerateMovieExample(string pattern, string baseFolder)
        {
            var example = pattern;
            example = example.Replace("{n}", "Avatar");
            example = example.Replace("{y}", "2009");
            example = example.Replace("({y})", "(2009)");
            example = example.Replace("{\"{tmdb-$tmdbid}\"}", "{tmdb-19995}");
            example = example.Replace("{\"{imdb-$imdbid}\"}", "{imdb-tt0499549}");

            return System.IO.Path.Combine(baseFolder, example + ".mkv");
        }

        /// <summary>
        /// async void so it can be started from the constructor. VerifyLicenseSync runs on a
        /// thread-pool thread through Task.Run, and the label is set after the await.
        /// </summary>
        private async void LoadLicenseInfo()
        {
            var txtLicenseInfo = this.FindControl<TextBlock>("txtLicenseInfo");

            try
            {
                var licenseKey = _licenseService.LoadLicenseKeyFromFile();
                if (!string.IsNullOrEmpty(licenseKey))
                {
                    var result = await Task.Run(() => _licenseService.VerifyLicenseSync(licenseKey));
                    if (result.Valid)
                    {
                        // Only the first eight characters of the key are shown, followed by an
                        // ellipsis.
                        txtLicenseInfo.Text = $"Licensed to: {licenseKey.Substring(0, 8)}...";
                        txtLicenseInfo.Foreground = Brushes.Green;
                    }
                    else
                    {
                        txtLicenseInfo.Text = $"License invalid: {result.Reason}";
                        txtLicenseInfo.Foreground = Brushes.Red;
                    }
                }
                else
                {
                    // An empty or missing key skips verification entirely.
                    txtLicenseInfo.Text = "No license found";
                    txtLicenseInfo.Foreground = Brushes.Red;
                }
            }
            catch
            {
                // The bare catch turns any exception from loading, verifying or formatting the key
                // into an orange status line instead of letting it escape the async void method.
                txtLicenseInfo.Text = "Unable to verify license";
                txtLicenseInfo.Foreground = Brushes.Orange;
            }
        }
    }
}
