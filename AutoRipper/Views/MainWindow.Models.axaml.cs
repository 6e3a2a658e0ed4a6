/*
 * Holds the main window's list models and the lookups around them. The queue row model has a
 * code-built row template. A movie lookup fills the title and year fields and writes to the log.
 * There are response shapes for TVDB and OMDB, and a closing handler that refuses to close while
 * disc scanning or encoding is under way. A view model wraps each scanned `TitleInfo` for display
 * and selection, and it raises change notifications for its display text whenever availability
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using Dispatcher = Avalonia.Threading.Dispatcher;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Styling;
using AutoRipper.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.ComponentModel;
using System.Text.Json;
using AutoRipper.Classes;
using System.Text.Json.Serialization;

namespace AutoRipper.Views {
    public partial class MainWindow : Window {
        /// <summary>
        /// Raises no change notification, so bindings to a queue item don't refresh when `FileName`
        /// or `Status` is set after the row is shown.
        /// </summary>
        public class QueueItem
        {
            public string FileName { get; set; } = "";
            public string Status { get; set; } = "";
        }

        /// <summary>
        /// Each row is a grid with 3:1 star columns: the file name sits in the wide column, trimmed
        /// with an ellipsis, and the status sits in the narrow one. At 400 px wide that gives 300
        /// px and 100 px. A bottom-only border line separates the rows.
        /// </summary>
        private static FuncDataTemplate<QueueItem> BuildQueueItemTemplate() {
            return new FuncDataTemplate<QueueItem>((item, scope) => {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3, GridUnitType.Star)));
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

                var fileNameText = new TextBlock {
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The binding resolves against the row's DataContext, which is the queue item, so
                // the `item` lambda parameter is never read.
                fileNameText.Bind(TextBlock.TextProperty, new Binding("FileName"));
                Grid.SetColumn(fileNameText, 0);
                grid.Children.Add(fileNameText);

                var statusText = new TextBlock {
                    Foreground = Brushes.White
                };
                statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
                Grid.SetColumn(statusText, 1);
                grid.Children.Add(statusText);

                return new Border {
                    BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF555555)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(5, 2, 5, 2),
                    Child = grid
                };
            });
        }

        /// <summary>
        /// Awaits the title and year pair from the one-argument overload, then reports the result
        /// into the given log box.
        /// </summary>
        private async System.Threading.Tasks.Task LookupMovieInfo(string label, TextBox txtLog) {
            var (movieTitle, movieYear) = await LookupMovieInfo(label);

            if (!string.IsNullOrEmpty(movieTitle)) {

                // Removes the characters that are forbidden in Windows file names, so "Mission:
                // Impossible" becomes "Mission Impossible".
                string cleanTitle = Regex.Replace(movieTitle, @"[<>:""/\\|?*]", "");

                // Controls are touched only on the UI thread, because the lookup may resume on
                // another thread.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => {
                    var txtTitle = this.FindControl<TextBox>("txtMovieTitle");
                    var txtYear = this.FindControl<TextBox>("txtMovieYear");

                    // Only empty fields are filled, so a title or year the user already typed is
                    // kept.
                    if (string.IsNullOrWhiteSpace(txtTitle.Text))
                        txtTitle.Text = cleanTitle;
                    if (string.IsNullOrWhiteSpace(txtYear.Text))
                        txtYear.Text = movieYear;

                    // The found values are logged even when neither field was overwritten.
                    txtLog.Text += $"Found: {cleanTitle} ({movieYear})\n";
                });
                
            }
            else {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => {
                    txtLog.Text += $"Movie not found in database\n";
                });
            }
        }

        // TVDB response models
        private class TvdbLoginResponse
        {
            public TvdbLoginData Data { get; set; }
        }

        private class TvdbLoginData
        {
            public string Token { get; set; } = "";
        }

        private class TvdbSearchResponse
        {
            public TvdbSeries[] Data { get; set; }
        }

        private class TvdbSeries
        {
            public string Name { get; set; } = "";
            public string Id { get; set; } = "";
            public string Year { get; set; }
            public string Image_url { get; set; }
        }
        
        // OMDB response models
        private class OmdbSearchResponse
        {
            public OmdbMovie[] Search { get; set; }
        }

        /// <summary>
        /// The close is cancelled first because the event needs its answer before the first await.
        /// The window then closes itself once the checks pass.
        /// </summary>
        private async void OnWindowClosing(object sender, WindowClosingEventArgs e) {
            e.Cancel = true;

            try {
                bool result = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () => {

                    // Scanning is checked before encoding, so only one message box is shown per
                    // attempt.
                    if (OperationsData.CurrentlyRetrieving == true) {
                        await ShowMessageBox("Wait", "Complete all disc scanning before closing");
                        return false;
                    }

                    if (OperationsData.CurrentlyEncoding == true) {
                        await ShowMessageBox("Wait", "Complete all encoding before closing");
                        return false;
                    }

                    return true;
                });

                if (result == true) {
                    // Hidden while the engine's child processes are ended and the show memory saved.
                    this.IsVisible = false;
                    await RippingEngine.CleanupProcesses();
                    _showMemory?.Save();
                    // The handler is detached before `Close()`, or the new closing event would run
                    // it again and cancel once more.
                    this.Closing -= OnWindowClosing;
                    this.Close();
                }
            }
            catch (Exception) {
                // Any failure in the checks or the cleanup still closes the window, without saving
                // the show memory.
                this.Closing -= OnWindowClosing;
                this.Close();
            }
        }
    }

    /// <summary>
    /// Wraps one scanned title for the title list. `IsAvailable` false marks a title as already
    /// taken, and `IsSelected` tracks the list's check state.
    /// </summary>
    public class MovieTitleViewModel : INotifyPropertyChanged {
        private readonly TitleInfo _titleInfo;
        private bool _isAvailable;
        private bool _isSelected;
        public MovieTitleViewModel(TitleInfo titleInfo) {
            _titleInfo = titleInfo;
            // Titles start available and unselected.
            _isAvailable = true;
            _isSelected = false;
        }
        public TitleInfo TitleInfo => _titleInfo;
        public int TitleNumber => _titleInfo.TitleNumber;
        public string Playlist => _titleInfo.Playlist;
        public bool IsAvailable {
            get => _isAvailable;
            set {
                // All three display strings depend on `IsAvailable`, so each is re-announced along
                // with it to make bound text refresh.
                if (_isAvailable != value) {
                    _isAvailable = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayStringLine1));
                    OnPropertyChanged(nameof(DisplayStringLine2));
                    OnPropertyChanged(nameof(DisplayString));
                }
            }
        }
        public bool IsSelected {
            get => _isSelected;
            set {
                if (_isSelected != value) {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }
        public string DisplayStringLine1 {
            get {
                // Minutes are turned into hh:mm:ss, and `TotalHours` is used so lengths over 24
                // hours don't wrap. For example, 135 gives "02:15:00".
                TimeSpan ts = TimeSpan.FromMinutes(_titleInfo.Minutes);
                string duration = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                string source = !string.IsNullOrEmpty(_titleInfo.SourceFileName)
                    ? _titleInfo.SourceFileName
                    : "?";
                // The size is shown in GiB with one decimal, so 4,831,838,208 bytes shows as "4.5
                // GB". The title number is zero-padded, so 7 becomes "007".
                string result = $"Title {_titleInfo.TitleNumber:D3} ({source}): {duration} ({_titleInfo.SizeBytes / 1_073_741_824.0:F1} GB)";
                if (!string.IsNullOrEmpty(_titleInfo.VideoResolution)) result += $" | {_titleInfo.VideoResolution}";
                if (!string.IsNullOrEmpty(_titleInfo.VideoCodec)) result += $" {_titleInfo.VideoCodec}";
                // The prefix is added last so it leads the line even when the resolution and codec
                // were appended.
                if (!IsAvailable) result = "[SELECTED] " + result;
                return result;
            }
        }
        public string DisplayStringLine2 {
            get {
                // Optional parts are skipped when empty, so no empty " | " gaps appear between
                // them.
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(_titleInfo.Chapters)) parts.Add($"Ch: {_titleInfo.Chapters}");
                if (!string.IsNullOrEmpty(_titleInfo.AudioTracks)) parts.Add($"Audio: {_titleInfo.AudioTracks}");
                if (!string.IsNullOrEmpty(_titleInfo.SubtitleTracks)) parts.Add($"Subs: {_titleInfo.SubtitleTracks}");
                if (!string.IsNullOrEmpty(_titleInfo.Playlist)) parts.Add($"Playlist: {_titleInfo.Playlist}");
                if (!string.IsNullOrEmpty(_titleInfo.VideoFrameRate)) parts.Add($"@{_titleInfo.VideoFrameRate}");
                // The segment pattern is added unconditionally, so it always ends the line, even
                // when empty.
                parts.Add($"Seg: {_titleInfo.SegmentPattern}");
                return string.Join(" | ", parts);
            }
        }
        public string DisplayString {
            get {
                // Uses `TitleInfo`'s own `ToString` with the same unavailable prefix that
                // `DisplayStringLine1` uses.
                if (!IsAvailable) return "[SELECTED] " + _titleInfo.ToString();
                return _titleInfo.ToString();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// `CallerMemberName` fills in the calling property's name when no name is passed, as in
        /// the bare `OnPropertyChanged()` calls in the setters.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
