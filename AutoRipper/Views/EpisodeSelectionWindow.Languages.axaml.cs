/*
 * Drives the language filters and title list of the episode selection dialog. A subtitle language
 * toggle is pushed down to every title's subtitle tracks, and each title's default output is moved
 * off a track that is no longer selected. The audio and subtitle buttons get short captions that
 * summarise their language dictionaries. The m2ts checkbox rebuilds the visible list from the full
 * list of titles. Every change cancels the auto-accept countdown. The static ShowDialog method
 * builds the window, waits for it to close and returns the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace AutoRipper.Views
{
    public partial class EpisodeSelectionWindow : Window
    {
        /// <summary>
        /// Relies on _allTitleViewModels already being filled. The ! only silences the null
        /// warning, so calling this before the form is set up would throw.
        /// </summary>
        private void OnSubtitleLanguageChanged(string language, bool isChecked)
        {
            _subtitleLanguageSelections[language] = isChecked;
            CancelTimer();

            foreach (var titleVm in _allTitleViewModels!)
            {
                if (titleVm.SubtitleTrackDetails == null) continue;
                foreach (var track in titleVm.SubtitleTrackDetails)
                {
                    // Matches languages case-insensitively, so a track tagged "ENG" follows the
                    // "eng" checkbox.
                    if (string.Equals(track.Language, language, StringComparison.OrdinalIgnoreCase))
                        track.IsSelected = isChecked;
                }
            }

            // Move the default output to a selected track if the default was deselected
            foreach (var titleVm in _allTitleViewModels!)
            {
                if (titleVm.SubtitleTrackDetails == null) continue;
                var defaultTrack = titleVm.SubtitleTrackDetails.FirstOrDefault(t => t.IsDefaultOutput);
                if (defaultTrack != null && !defaultTrack.IsSelected)
                {
                    defaultTrack.IsDefaultOutput = false;
                    // The first selected track in list order becomes the new default. If no track
                    // is selected, the title is left with no default output at all.
                    var firstSelected = titleVm.SubtitleTrackDetails.FirstOrDefault(t => t.IsSelected);
                    if (firstSelected != null)
                        firstSelected.IsDefaultOutput = true;
                }
            }

            // The caption is rebuilt only after the tracks are updated, so it matches the
            // dictionary that was just changed.
            UpdateSubtitleLanguageButtonText();
        }

        private void UpdateAudioLanguageButtonText()
        {
            if (_audioLanguageButton == null) return;

            var selected = _audioLanguageSelections.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
            // An empty dictionary and an all-checked one both read "All". With five languages,
            // checking two gives "Audio: eng, fre", while checking four gives "Audio: 4 selected".
            // Languages appear in the dictionary's enumeration order.
            if (selected.Count == 0 && _audioLanguageSelections.Count == 0)
                _audioLanguageButton.Content = "Audio: All";
            else if (selected.Count == _audioLanguageSelections.Count)
                _audioLanguageButton.Content = "Audio: All";
            else if (selected.Count == 0)
                _audioLanguageButton.Content = "Audio: None";
            else if (selected.Count <= 2)
                _audioLanguageButton.Content = "Audio: " + string.Join(", ", selected);
            else
                _audioLanguageButton.Content = $"Audio: {selected.Count} selected";
        }

        private void UpdateSubtitleLanguageButtonText()
        {
            if (_subtitleLanguageButton == null) return;

            var selected = _subtitleLanguageSelections.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
            // Uses the same caption rules as the audio button, with a "Subs:" prefix.
            if (selected.Count == 0 && _subtitleLanguageSelections.Count == 0)
                _subtitleLanguageButton.Content = "Subs: All";
            else if (selected.Count == _subtitleLanguageSelections.Count)
                _subtitleLanguageButton.Content = "Subs: All";
            else if (selected.Count == 0)
                _subtitleLanguageButton.Content = "Subs: None";
            else if (selected.Count <= 2)
                _subtitleLanguageButton.Content = "Subs: " + string.Join(", ", selected);
            else
                _subtitleLanguageButton.Content = $"Subs: {selected.Count} selected";
        }

        // Handle m2ts checkbox changes to filter titles without restarting countdown
        private void ShowM2tsCheckBox_Changed(object? sender, RoutedEventArgs e)
        {
            if (_allTitleViewModels == null) return;

            // A null checkbox or an indeterminate state counts as unchecked, which hides m2ts
            // playlists.
            bool showM2ts = _showM2tsCheckBox?.IsChecked == true;

            // Save preserved selections BEFORE clearing
            var preservedSelections = _titleViewModels
                .Where(vm => vm.IsSelected)
                .Select(vm => vm.TitleNumber)
                .ToHashSet();

            // Selections are gathered only from the titles now visible. A title that was hidden
            // before therefore comes back unselected.
            _titleViewModels.Clear();
            int displayOrder = 0;
            foreach (var titleVm in _allTitleViewModels)
            {
                // Apply filter: hide .m2ts playlists if checkbox is unchecked
                bool isM2ts = !string.IsNullOrEmpty(titleVm.Playlist) &&
                             titleVm.Playlist.EndsWith(".m2ts", StringComparison.OrdinalIgnoreCase);

                if (showM2ts || !isM2ts)
                {
                    // DisplayOrder is renumbered from zero over the visible titles only, so there
                    // are no gaps.
                    titleVm.DisplayOrder = displayOrder++;

                    // Restore selection state
                    titleVm.IsSelected = preservedSelections.Contains(titleVm.TitleNumber);

                    _titleViewModels.Add(titleVm);
                }
            }

            // Cancel countdown since the list has changed
            CancelTimer();
        }

        // Public method to show the dialog and get user selection
        public static async Task<(bool Accepted, List<TitleInfo> SelectedTitles)> ShowDialog(Window parent, List<TitleInfo> titles, string instruction, List<int>? preselectedTitles = null, bool showTwoPartCheckbox = true)
        {
            var dialog = new EpisodeSelectionWindow();
            dialog.ShowTwoPartCheckbox = showTwoPartCheckbox;
            // The auto-selection counts as valid only when a preselection list is passed, even an empty one.
            dialog.SetupForm(titles, instruction, preselectedTitles, autoSelectionValid: preselectedTitles != null);
            await dialog.ShowDialog(parent);
            // A null SelectedTitles becomes an empty list, so callers never get null. They should
            // still check Accepted first.
            return (dialog.DialogResult, dialog.SelectedTitles ?? new List<TitleInfo>());
        }
    }
}
