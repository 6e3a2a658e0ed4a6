/*
 * A dialog lists a disc's titles so the user can choose which ones to rip, reorder them by
 * dragging, switch audio-track languages on or off, and launch an MPV preview of a title. The
 * parameterized constructor first runs the default constructor, which builds the controls and
 * wires their events. It then runs SetupForm, which reads the instruction text, builds one row
 * view model per title, moves preselected titles to the top, fills the language checkboxes,
 * attaches the drag handlers and, in some cases, starts a 30-second countdown. Any user
 * interaction calls CancelTimer. If the countdown reaches zero, AutoConfirm runs the same path as
 * the Select button. Callers read SelectedTitles, DialogResult and UserModifiedOrder after the
 * window closes with Close(true) or Close(false).
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AutoRipper.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AutoRipper.Views
{
    public partial class EpisodeSelectionWindow : Window
    {
        /// <summary>
        /// These control fields are assigned by name in InitializeComponent, so the null!
        /// initializers only hold until the constructor has run.
        /// </summary>
        private TextBlock _instructionLabel = null!;
        private ListBox _titlesListBox = null!;
        private ScrollViewer _titlesScroller = null!;
        private Button _selectButton = null!;
        private Button _selectAllButton = null!;
        private Button _cancelButton = null!;
        private TextBlock _countdownLabel = null!;
        private CheckBox _showM2tsCheckBox = null!;
        
        /// <summary>
        /// _titleViewModels is the ListBox's items source and holds the on-screen order.
        /// _allTitleViewModels keeps the rows in title-number order and is what the language
        /// filters, ShowTwoPartCheckbox and the chapter-offset calculation iterate over.
        /// </summary>
        private ObservableCollection<TitleInfoViewModel> _titleViewModels = null!;
        private List<TitleInfoViewModel> _allTitleViewModels = null!;
        
        /// <summary>
        /// Filled only by SelectButton_Click, in current display order. After a cancel it stays the
        /// empty list it starts as.
        /// </summary>
        public List<TitleInfo> SelectedTitles { get; private set; } = new();
        public bool DialogResult { get; private set; }
        /// <summary>
        /// Becomes true only when a drag actually moves a row to a new index. Selecting or
        /// deselecting rows never sets it.
        /// </summary>
        public bool UserModifiedOrder { get; private set; }
        
        // Track the item being dragged
        private TitleInfoViewModel? _draggedItem;
        
        // Track which languages are selected (all selected by default)
        private Dictionary<string, bool> _audioLanguageSelections = new();
        /// <summary>
        /// Keys come from case-insensitive language sets, but the dictionaries themselves use the
        /// default case-sensitive comparer. Every entry is true when PopulateLanguageFilters
        /// creates it.
        /// </summary>
        private Dictionary<string, bool> _subtitleLanguageSelections = new();
        
        // Path to language selector panels
        private StackPanel? _audioLanguagePanel;
        private StackPanel? _subtitleLanguagePanel;
        private Button? _audioLanguageButton;
        private Button? _subtitleLanguageButton;
        
        // Countdown state
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// StartCountdownTimer resets this to 30, so this initializer only matters before a
        /// countdown starts.
        /// </summary>
        private int _remainingSeconds = 30;
        /// <summary>
        /// Once true, this flag makes CancelTimer a no-op on later calls. It also stops a tick that
        /// was already queued. Only StartCountdownTimer sets it back to false.
        /// </summary>
        private bool _timerCancelled;
        
        // Dialog type and expected episode range
        private bool _isExtrasDialog;
        private int _episodeStart = 1;
        private int _expectedEpisodeCount;
        /// <summary>
        /// Each row receives this value when SetupForm creates it. The property setter below pushes
        /// later changes to rows that already exist.
        /// </summary>
        private bool _showTwoPartCheckbox = true;
        
        // MPV preview state
        private string? _discDevice;
        private DiscType _discType;
        private IMpvPreviewService? _mpvPreviewService;
        private bool _mpvAvailable;
        
        /// <summary>
        /// DiscDevice and DiscTypeForPreview must be set by the caller before a preview is clicked.
        /// Otherwise PreviewButton_Click shows an error box instead of launching MPV.
        /// </summary>
        public string? DiscDevice
        {
            get => _discDevice;
            set => _discDevice = value;
        }
        
        public DiscType DiscTypeForPreview
        {
            get => _discType;
            set => _discType = value;
        }
        
        public bool ShowTwoPartCheckbox
        {
            get => _showTwoPartCheckbox;
            set
            {
                _showTwoPartCheckbox = value;
                // Callers may set this after the constructor has built the rows, so the rows follow.
                _allTitleViewModels?.ForEach(vm => vm.ShowTwoPartCheckbox = value);
            }
        }
        
        /// <summary>
        /// Default constructor for XAML
        /// </summary>
        public EpisodeSelectionWindow()
        {
            // Only builds and wires the controls. No rows exist until SetupForm runs.
            InitializeComponent();
        }
        /// <summary>
        /// Parameterized constructor
        /// </summary>
        public EpisodeSelectionWindow(
            List<TitleInfo> titles,
            string instruction,
            List<int>? preselectedTitles = null,
            bool autoSelectionValid = false) : this()
        {
            // SetupForm relies on the control fields that this() has just filled in.
            SetupForm(titles, instruction, preselectedTitles, autoSelectionValid);
        }


        /// <summary>
        /// Builds the window in code and looks up its named controls.
        /// </summary>
        private void InitializeComponent()
        {
            BuildLayout();
            
            // Find controls
            _instructionLabel = this.FindControl<TextBlock>("InstructionLabel")!;
            _titlesListBox = this.FindControl<ListBox>("TitlesListBox")!;
            _titlesScroller = this.FindControl<ScrollViewer>("TitlesScroller")!;
            _selectButton = this.FindControl<Button>("SelectButton")!;
            _selectAllButton = this.FindControl<Button>("SelectAllButton")!;
            _cancelButton = this.FindControl<Button>("CancelButton")!;
            _countdownLabel = this.FindControl<TextBlock>("CountdownLabel")!;
            _showM2tsCheckBox = this.FindControl<CheckBox>("ShowM2tsCheckBox")!;

            _audioLanguageButton = this.FindControl<Button>("AudioLanguageButton")!;
            _subtitleLanguageButton = this.FindControl<Button>("SubtitleLanguageButton")!;
            _audioLanguagePanel = this.FindControl<StackPanel>("AudioLanguagePanel")!;
            _subtitleLanguagePanel = this.FindControl<StackPanel>("SubtitleLanguagePanel")!;
            
            
            // Hook up events
            _selectButton.Click += SelectButton_Click;
            _selectAllButton.Click += SelectAllButton_Click;
            _cancelButton.Click += CancelButton_Click;
            if (_showM2tsCheckBox != null)
            {
                _showM2tsCheckBox.IsCheckedChanged += ShowM2tsCheckBox_Changed;
            }

            // Hook up countdown timer to cancel on any interaction
            this.PointerPressed += OnWindowInteraction;
            this.KeyDown += OnWindowInteraction;
            this.Tapped += OnWindowInteraction;
            _titlesListBox.PointerPressed += OnWindowInteraction; // Cancel on dragging too

            // Also cancel when Select All pressed
            _selectAllButton.Click += (s, e) => CancelTimer();
        }
        
        /// <summary>
        /// Runs once per window. The order matters: rows must exist before the list is bound,
        /// before the language filters are gathered and before the countdown can be cancelled by
        /// row changes.
        /// </summary>
        private void SetupForm(List<TitleInfo> titles, string instruction, List<int>? preselectedTitles, bool autoSelectionValid)
        {
            _instructionLabel.Text = instruction;
            
            // Detect dialog type
            _isExtrasDialog = instruction.Contains("bonus", StringComparison.OrdinalIgnoreCase) || 
                             instruction.Contains("extra", StringComparison.OrdinalIgnoreCase);
            
            // Extract episode range
            var rangeMatch = System.Text.RegularExpressions.Regex.Match(instruction, @"Episode[s]?\s+(\d+)-(\d+)", 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The pattern needs digits joined by a bare hyphen. For example, "Episodes 5-8" gives
            // _episodeStart 5 and a count of 8 - 5 + 1 = 4, while "Episodes 5 - 8" does not match.
            if (rangeMatch.Success)
            {
                _episodeStart = int.Parse(rangeMatch.Groups[1].Value);
                int episodeEnd = int.Parse(rangeMatch.Groups[2].Value);
                _expectedEpisodeCount = episodeEnd - _episodeStart + 1;
            }
            else if (preselectedTitles != null)
            {
                // With no range in the text, the number of preselected titles becomes the expected
                // count. If neither applies, the count stays 0.
                _expectedEpisodeCount = preselectedTitles.Count;
            }
            
            // Create ViewModels for all titles
            _allTitleViewModels = new List<TitleInfoViewModel>();
            _titleViewModels = new ObservableCollection<TitleInfoViewModel>();
            
            // DisplayOrder starts as the position in title-number order and is renumbered if
            // preselected titles are moved up.
            int displayOrder = 0;
            // Sort titles by title number
            var sortedTitles = titles.OrderBy(t => t.TitleNumber).ToList();
            
            foreach (var title in sortedTitles)
            {
                // Check if this title was preselected
                if (preselectedTitles != null && preselectedTitles.Contains(title.TitleNumber))
                {
                    // This sets the flag on the caller's TitleInfo objects. Titles that are not in
                    // the list keep whatever IsSelected value they already had.
                    title.IsSelected = true;
                }
                
                // Each row receives the current _showTwoPartCheckbox value. A later change reaches
                // rows only through the ShowTwoPartCheckbox setter.
                var vm = new TitleInfoViewModel(title, _showTwoPartCheckbox) { DisplayOrder = displayOrder++ };
                
                // Subscribe to property changes
                vm.PropertyChanged += (s, e) =>
                {
                    // Any selection change cancels the countdown. That includes changes made in
                    // code, such as Select All or clearing rows in AutoConfirm, where the timer
                    // has already stopped.
                    if (e.PropertyName == "IsSelected")
                    {
                        CancelTimer();
                    }
                };
                
                _allTitleViewModels.Add(vm);
                _titleViewModels.Add(vm);
                
                // Debug: log auto-checked 2-part episodes
                if (title.IsTwoPartEpisode)
                {
                    // Raising the notification makes the bound two-part checkbox show a value that
                    // was set on the TitleInfo before the row existed.
                    vm.OnPropertyChanged(nameof(TitleInfoViewModel.IsTwoPartEpisode));
                    Console.WriteLine($"[DEBUG] Auto-checked 2-part checkbox for Title {title.TitleNumber}");
                }
            }
            
            // Reorder so preselected/auto-selected titles appear first
            if (preselectedTitles != null && preselectedTitles.Count > 0)
            {
                // Preselected titles come first, in the order the caller listed them, and the rest
                // follow in title-number order. For example, preselection [7, 3] with titles 1–8
                // gives 7, 3, 1, 2, 4, 5, 6, 8. Numbers with no matching title are skipped.
                var reordered = new List<TitleInfoViewModel>();
                foreach (var titleNum in preselectedTitles)
                {
                    var vm = _titleViewModels.FirstOrDefault(v => v.TitleNumber == titleNum);
                    if (vm != null)
                        reordered.Add(vm);
                }
                foreach (var vm in _titleViewModels)
                {
                    if (!reordered.Contains(vm))
                        reordered.Add(vm);
                }
                
                // The collection is cleared and refilled, and DisplayOrder is renumbered from 0 so
                // it matches the new positions.
                _titleViewModels.Clear();
                for (int i = 0; i < reordered.Count; i++)
                {
                    reordered[i].DisplayOrder = i;
                    _titleViewModels.Add(reordered[i]);
                }
            }
            
            // The list is bound only after reordering, so it first appears in its final order.
            _titlesListBox.ItemsSource = _titleViewModels;
            
            // Populate language selector filters
            PopulateLanguageFilters();
            
            // Setup drag and drop
            AddDragDropHandlers();
            
            // Start countdown if we have a valid auto-selection OR it's an extras dialog
            if (autoSelectionValid || _isExtrasDialog)
            {
                // The countdown runs only when the caller says the auto-selection is valid, or
                // when the instruction marks this as an extras dialog.
                StartCountdownTimer();
            }
            else
            {
                _countdownLabel.IsVisible = false;
            }
        }
        
        #region Select All Button
        /// <summary>
        /// Acts as a toggle. If any row is selected, every row is cleared; otherwise every row is
        /// selected. For example, with one of five rows checked, a click clears all five. Each
        /// change also cancels the countdown through the row handlers and the extra Click handler.
        /// </summary>
        private void SelectAllButton_Click(object? sender, RoutedEventArgs e)
        {
            bool anySelected = _titleViewModels.Any(vm => vm.IsSelected);
            
            if (anySelected)
            {
                // Deselect all
                foreach (var vm in _titleViewModels)
                    vm.IsSelected = false;
                _selectAllButton.Content = "Select All";
            }
            else
            {
                // Select all
                foreach (var vm in _titleViewModels)
                    vm.IsSelected = true;
                _selectAllButton.Content = "Deselect All";
            }
        }
        #endregion
        
        #region Countdown Timer
        private void StartCountdownTimer()
        {
            // Restarting resets both the count and the cancel flag, so an earlier cancel does not
            // suppress the new countdown.
            _remainingSeconds = 30;
            _timerCancelled = false;
            _countdownLabel.IsVisible = true;
            
            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // DispatcherTimer raises Tick on the UI thread, so the handler can touch controls
            // directly.
            _countdownTimer.Tick += CountdownTimer_Tick;
            _countdownTimer.Start();
            
            UpdateCountdownDisplay();
        }
        
        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            // Covers a tick that fires after a cancel but before the timer has stopped.
            if (_timerCancelled)
            {
                StopTimer();
                return;
            }
            
            // The first tick, one second in, shows 29. On the thirtieth tick the count reaches 0
            // and the window confirms.
            _remainingSeconds--;
            
            if (_remainingSeconds <= 0)
            {
                StopTimer();
                AutoConfirm();
            }
            else
            {
                UpdateCountdownDisplay();
            }
        }
        
        private void UpdateCountdownDisplay()
        {
            // Posting queues the label update on the UI thread instead of running it inline.
            Dispatcher.UIThread.Post(() =>
            {
                _countdownLabel.Text = $"Auto-selecting in: {_remainingSeconds}s";
            });
        }
        
        private void StopTimer()
        {
            if (_countdownTimer != null)
            {
                _countdownTimer.Stop();
                // Setting the field to null lets StopTimer run any number of times without effect.
                _countdownTimer = null;
            }
        }
        
        private void CancelTimer()
        {
            // The guard keeps repeated interactions from re-posting the label hide.
            if (!_timerCancelled)
            {
                _timerCancelled = true;
                StopTimer();
                Dispatcher.UIThread.Post(() =>
                {
                    _countdownLabel.IsVisible = false;
                });
            }
        }
        
        /// <summary>
        /// The same handler serves the window's PointerPressed, KeyDown and Tapped events and the
        /// list's PointerPressed, since all their argument types derive from EventArgs.
        /// </summary>
        private void OnWindowInteraction(object? sender, EventArgs e)
        {
            CancelTimer();
        }
        
        private void AutoConfirm()
        {
            // In an extras dialog every row is cleared first, so an auto-confirm closes with
            // DialogResult true and an empty SelectedTitles.
            Dispatcher.UIThread.Post(() =>
            {
                // For extras dialog, don't auto-select anything
                if (_isExtrasDialog)
                {
                    foreach (var vm in _titleViewModels)
                    {
                        vm.IsSelected = false;
                    }
                }
                
                // Trigger the select button click event
                SelectButton_Click(this, new RoutedEventArgs());
            });
        }
        #endregion
        
        #region Button Handlers
        /// <summary>
        /// Collects the checked rows in on-screen order, so a drag reorder changes the order of
        /// SelectedTitles. Close(true) passes true as the dialog result to whoever awaits the
        /// window.
        /// </summary>
        private async void SelectButton_Click(object? sender, RoutedEventArgs e)
        {
            SelectedTitles = _titleViewModels
                .Where(vm => vm.IsSelected)
                .Select(vm => vm.TitleInfo)
                .ToList();
            
            DialogResult = true;
            Close(true);
        }
        
        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            // SelectedTitles is not touched here, so after a cancel it stays empty.
            DialogResult = false;
            Close(false);
        }
        #endregion
        
        #region Drag and Drop
        private void AddDragDropHandlers()
        {
            if (_titlesListBox == null) return;
            
            // Passing true for handledEventsToo lets these handlers run even when list items have
            // already marked the pointer events as handled.
            _titlesListBox.AddHandler(InputElement.PointerPressedEvent, ListBox_PointerPressed, 
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            _titlesListBox.AddHandler(InputElement.PointerReleasedEvent, ListBox_PointerReleased, 
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            _titlesListBox.AddHandler(InputElement.PointerMovedEvent, ListBox_PointerMoved, 
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        }
        
        private void ListBox_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(_titlesListBox);
            // Takes the first visual at the pointer and walks up the Parent chain, stopping at the
            // list box, until it finds a control whose DataContext is a row.
            var hitVisual = _titlesListBox.GetVisualsAt(point.Position).FirstOrDefault();
            
            if (hitVisual != null)
            {
                var control = hitVisual as Control;
                while (control != null && control != _titlesListBox)
                {
                    if (control.DataContext is TitleInfoViewModel vm)
                    {
                        // A press on empty list space leaves _draggedItem unchanged; release or a
                        // move without the button clears it.
                        _draggedItem = vm;
                        break;
                    }
                    control = control.Parent as Control;
                }
            }
        }
        
        private void ListBox_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (_draggedItem == null) return;

            var point = e.GetCurrentPoint(_titlesListBox);
            // If the left button is no longer down, for example after a release outside the list,
            // the drag ends here.
            if (!point.Properties.IsLeftButtonPressed)
            {
                _draggedItem = null;
                return;
            }

            // The same parent walk as in the press handler finds the row currently under the
            // pointer.
            var hitVisual = _titlesListBox.GetVisualsAt(point.Position).FirstOrDefault();
            TitleInfoViewModel? targetVm = null;
            
            if (hitVisual != null)
            {
                var control = hitVisual as Control;
                while (control != null && control != _titlesListBox)
                {
                    if (control.DataContext is TitleInfoViewModel vm)
                    {
                        targetVm = vm;
                        break;
                    }
                    control = control.Parent as Control;
                }
            }
            
            // The list reorders live: each move over another row shifts the dragged row to that
            // row's index. For example, dragging A over C in [A, B, C, D] calls Move(0, 2) and
            // gives [B, C, A, D].
            if (targetVm != null && targetVm != _draggedItem)
            {
                int sourceIndex = _titleViewModels.IndexOf(_draggedItem);
                int targetIndex = _titleViewModels.IndexOf(targetVm);
                
                if (sourceIndex >= 0 && targetIndex >= 0 && sourceIndex != targetIndex)
                {
                    _titleViewModels.Move(sourceIndex, targetIndex);
                    
                    for (int i = 0; i < _titleViewModels.Count; i++)
                    {
                        // DisplayOrder is renumbered to match the collection positions after every
                        // move.
                        _titleViewModels[i].DisplayOrder = i;
                    }
                    
                    // Only a real move marks the order as user-modified and stops the countdown.
                    UserModifiedOrder = true;
                    CancelTimer();
                }
            }
        }
        
        private void ListBox_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            _draggedItem = null;
        }
        #endregion
        
        #region MPV Preview
        /// <summary>
        /// Each call creates a new service. Any exception leaves _mpvAvailable false and is only
        /// logged.
        /// </summary>
        public async Task InitializeMpvPreviewAsync()
        {
            try
            {
                _mpvPreviewService = new MpvPreviewService();
                _mpvAvailable = await new MpvLocator().IsMpvAvailableAsync();
                if (!_mpvAvailable)
                {
                    Console.WriteLine("[MPV Preview] MPV not available - Preview buttons will show error when clicked");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[MPV Preview] Initialization failed: " + ex.Message);
                _mpvAvailable = false;
            }
        }
        
        /// <summary>
        /// The button's Tag must be an int title number, or the click is ignored. Its DataContext
        /// row supplies the playlist and chapter count. The service is created on first use, and
        /// the disc device and type must be set before MPV is tried.
        /// </summary>
        private async void PreviewButton_Click(object? sender, RoutedEventArgs e)
        {
            CancelTimer();
            
            if (sender is not Button button)
                return;
            if (button.Tag is not int titleNumber)
                return;
            
            string? playlist = null;
            string? chapters = null;
            TitleInfoViewModel? currentViewModel = null;
            if (button.DataContext is TitleInfoViewModel vm)
            {
                playlist = vm.Playlist;
                chapters = vm.Chapters;
                currentViewModel = vm;
            }
            
            Console.WriteLine($"[MPV Preview] Preview button clicked for title {titleNumber}, playlist: {playlist ?? "N/A"}, chapters: {chapters ?? "N/A"}");
            
            if (_mpvPreviewService == null)
            {
                await InitializeMpvPreviewAsync();
            }
            
            if (string.IsNullOrEmpty(_discDevice))
            {
                await ShowPreviewErrorAsync("Preview not available - disc device not configured.");
                return;
            }
            
            if (_discType == DiscType.Unknown)
            {
                await ShowPreviewErrorAsync("Preview not available - disc type not detected.");
                return;
            }
            
            // Titles sharing one playlist start at a chapter offset
            int? startChapter = null;
            // Only rows whose playlist looks like "name(n)" get a start chapter. Other rows pass
            // null.
            if (currentViewModel != null && IsSharedPlaylist(playlist))
            {
                startChapter = CalculateStartChapter(currentViewModel);
                Console.WriteLine($"[MPV Preview] Shared playlist detected, calculated start chapter: {startChapter}");
            }
            
            try
            {
                // The button is disabled and shows "..." while launching. The finally block
                // restores it even after an error.
                button.IsEnabled = false;
                button.Content = "...";
                
                var result = await _mpvPreviewService!.PreviewTitleAsync(_discDevice, titleNumber, _discType, playlist, startChapter);
                if (!result.Success)
                {
                    await ShowPreviewErrorAsync(result.ErrorMessage ?? "Failed to launch MPV preview.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[MPV Preview] Error: " + ex.Message);
                await ShowPreviewErrorAsync("Preview failed: " + ex.Message);
            }
            finally
            {
                button.IsEnabled = true;
                button.Content = "Preview";
            }
        }
        
        /// <summary>
        /// A playlist counts as shared when it contains "(" and ends with ")", for example
        /// "00800.mpls(2)". Null or empty gives false.
        /// </summary>
        private bool IsSharedPlaylist(string? playlist)
        {
            if (string.IsNullOrEmpty(playlist))
                return false;
            
            return playlist.Contains("(") && playlist.EndsWith(")");
        }
        
        /// <summary>
        /// Returns the text before the first "(", so "00800.mpls(2)" gives "00800.mpls". Without a
        /// parenthesis the whole string is returned.
        /// </summary>
        private string GetBaseMpls(string playlist)
        {
            int parenIndex = playlist.IndexOf("(");
            if (parenIndex < 0)
                return playlist;
            
            return playlist.Substring(0, parenIndex);
        }
        
        /// <summary>
        /// Parses the number between the first "(" and the first ")". If none is found or it is not
        /// an integer, it returns 1; for example, "x(3)" gives 3 and "x()" gives 1.
        /// </summary>
        private int GetSubTitleIndex(string playlist)
        {
            int start = playlist.IndexOf("(") + 1;
            int end = playlist.IndexOf(")");
            if (start > 0 && end > start && int.TryParse(playlist.Substring(start, end - start), out int index))
            {
                return index;
            }
            return 1;
        }
        
        /// <summary>
        /// Finds every title with the same base playlist, orders them by title number and adds up
        /// the chapter counts of those before the current one. For example, titles 2 (12 chapters)
        /// and 3 (10 chapters) before title 5 give an offset of 22 and a start chapter of 23.
        /// Non-numeric chapter counts add 0.
        /// </summary>
        private int CalculateStartChapter(TitleInfoViewModel currentTitle)
        {
            if (_allTitleViewModels == null || string.IsNullOrEmpty(currentTitle.Playlist))
                return 1;
            
            string baseMpls = GetBaseMpls(currentTitle.Playlist);
            var sharingTitles = _allTitleViewModels
                .Where(t => GetBaseMpls(t.Playlist) == baseMpls)
                .OrderBy(t => t.TitleNumber)
                .ToList();
            
            // Sum the chapters of the titles before this one
            int chapterOffset = 0;
            foreach (var title in sharingTitles)
            {
                if (title.TitleNumber == currentTitle.TitleNumber)
                    break;
                
                if (int.TryParse(title.Chapters, out int chapterCount))
                {
                    chapterOffset += chapterCount;
                }
            }
            
            Console.WriteLine($"[MPV Preview] Chapter calculation: baseMpls={baseMpls}, titles sharing={sharingTitles.Count}, chapterOffset={chapterOffset}, startChapter={chapterOffset + 1}");
            return chapterOffset + 1;
        }
        
        /// <summary>
        /// Shows a warning box with a single OK button, centred on the screen, and waits for it to
        /// close.
        /// </summary>
        private async Task ShowPreviewErrorAsync(string message)
        {
            await MessageBoxManager.GetMessageBoxStandard("MPV Preview", message,
                ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Warning, WindowStartupLocation.CenterScreen).ShowAsync();
        }
        
        /// <summary>
        /// Does nothing if no preview service has been created yet.
        /// </summary>
        public void StopAllPreviews()
        {
            _mpvPreviewService?.StopAllPreviews();
        }
        #endregion
        
        #region Language Selector
        /// <summary>
        /// Gathers the distinct track languages case-insensitively, so "eng" and "ENG" collapse
        /// into one entry with the first spelling seen. It then adds one checked checkbox per
        /// language in sorted order, clearing old checkboxes and selection entries first.
        /// </summary>
        private void PopulateLanguageFilters()
        {
            if (_audioLanguagePanel == null || _subtitleLanguagePanel == null)
                return;
            
            // Collect all unique languages from all titles
            var audioLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var subtitleLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var vm in _allTitleViewModels)
            {
                if (vm.AudioTrackDetails != null)
                {
                    foreach (var track in vm.AudioTrackDetails)
                    {
                        if (!string.IsNullOrEmpty(track.Language))
                            audioLanguages.Add(track.Language);
                    }
                }
                if (vm.SubtitleTrackDetails != null)
                {
                    foreach (var track in vm.SubtitleTrackDetails)
                    {
                        if (!string.IsNullOrEmpty(track.Language))
                            subtitleLanguages.Add(track.Language);
                    }
                }
            }
            
            // Clear existing
            _audioLanguagePanel.Children.Clear();
            _audioLanguageSelections.Clear();
            
            // Add audio language checkboxes
            foreach (var lang in audioLanguages.OrderBy(l => l))
            {
                _audioLanguageSelections[lang] = true;
                
                var cb = new CheckBox
                {
                    Content = lang,
                    IsChecked = true,
                    FontSize = 12
                };
                var capturedLang = lang; // Capture for closure
                var capturedCb = cb;
                // The handler reads the checkbox state when the event fires, so it always passes
                // the new value.
                cb.IsCheckedChanged += (s, e) => OnAudioLanguageChanged(capturedLang, capturedCb.IsChecked ?? false);
                _audioLanguagePanel.Children.Add(cb);
            }
            
            // Add subtitle language checkboxes  
            _subtitleLanguagePanel.Children.Clear();
            _subtitleLanguageSelections.Clear();
            
            foreach (var lang in subtitleLanguages.OrderBy(l => l))
            {
                _subtitleLanguageSelections[lang] = true;
                
                var cb = new CheckBox
                {
                    Content = lang,
                    IsChecked = true,
                    FontSize = 12
                };
                var capturedLang = lang; // Capture for closure
                var capturedCb = cb;
                cb.IsCheckedChanged += (s, e) => OnSubtitleLanguageChanged(capturedLang, capturedCb.IsChecked ?? false);
                _subtitleLanguagePanel.Children.Add(cb);
            }
            
            // Update button text to show count
            UpdateAudioLanguageButtonText();
            UpdateSubtitleLanguageButtonText();
        }
        
        private void OnAudioLanguageChanged(string language, bool isChecked)
        {
            // Applies the change to the matching tracks (compared case-insensitively) of every
            // title, not just the checked rows.
            _audioLanguageSelections[language] = isChecked;
            CancelTimer(); // Cancel countdown when user interacts
            
            // Apply to all title ViewModels
            foreach (var vm in _allTitleViewModels)
            {
                if (vm.AudioTrackDetails != null)
                {
                    foreach (var track in vm.AudioTrackDetails)
                    {
                        if (string.Equals(track.Language, language, StringComparison.OrdinalIgnoreCase))
                        {
                            track.IsSelected = isChecked;
                        }
                    }
                }
            }
            
            // Update the default output track for all titles
            // (In case the selected default track was deselected)
            foreach (var vm in _allTitleViewModels)
            {
                if (vm.AudioTrackDetails != null)
                {
                    // If a title's default output track was just deselected, the default moves to
                    // its first selected track in list order. With nothing selected the title has
                    // no default, and re-checking a language later does not restore one, because
                    // no default track exists to trigger this branch. For example, with tracks
                    // [eng (default), fra], unchecking eng makes fra the default.
                    var defaultTrack = vm.AudioTrackDetails.FirstOrDefault(t => t.IsDefaultOutput);
                    if (defaultTrack != null && !defaultTrack.IsSelected)
                    {
                        // Default track was deselected, find new default (first selected track)
                        defaultTrack.IsDefaultOutput = false;
                        var firstSelected = vm.AudioTrackDetails.FirstOrDefault(t => t.IsSelected);
                        if (firstSelected != null)
                        {
                            firstSelected.IsDefaultOutput = true;
                        }
                    }
                }
            }
            
            UpdateAudioLanguageButtonText();
        }
        #endregion
    }
}
