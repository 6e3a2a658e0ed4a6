/*
 * Looks up movie titles in the OMDB search API, fills the title and year boxes from a single hit
 * or from the user's pick in a selection dialog, and appends progress and errors to the log box. A
 * search runs either from PerformMovieSearch or when Enter or Tab is pressed in the title box.
 * Both paths take the same steps against the shared _httpClient and OMDB_API_KEY. A text-change
 * handler keeps the title box equal to what SanitizeFileName returns, and two small helpers list
 * optical drives and ask before exit.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AutoRipper.Services;
using AutoRipper.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace AutoRipper.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds the title, year and log boxes by name on each call, so those names must match the
        /// window markup.
        /// </summary>
        private async Task PerformMovieSearch()
        {
            var txtMovieTitle = this.FindControl<TextBox>("txtMovieTitle");
            string query = txtMovieTitle.Text?.Trim() ?? "";

            // Queries under three characters after trimming return silently with nothing logged.
            // For example, "  Up " becomes "Up", which has length 2.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 3)
            {
                return;
            }

            var txtLog = this.FindControl<TextBox>("txtLog");
            txtLog.Text += "Searching OMDB for: " + query + "...\n";

            try
            {
                // The title is escaped so that spaces and symbols stay inside one query value, and
                // "s=" asks OMDB for a list of matches.
                string url = "http://www.omdbapi.com/?s=" + Uri.EscapeDataString(query) + "&apikey=" + OMDB_API_KEY;
                // Network failures, non-success status codes and malformed JSON all surface as
                // exceptions and reach the catch below. A JSON null body gives a null response
                // instead.
                var response = await _httpClient.GetFromJsonAsync<OmdbSearchResponse>(url);

                if (response?.Search != null && response.Search.Length > 0)
                {
                    // With exactly one match, the title and year boxes are overwritten at once
                    // without asking the user.
                    if (response.Search.Length == 1)
                    {
                        var movie = response.Search[0];
                        var txtMovieYear = this.FindControl<TextBox>("txtMovieYear");
                        txtMovieTitle.Text = movie.Title;
                        txtMovieYear.Text = movie.Year;
                        txtLog.Text += $"Found: {movie.Title} ({movie.Year})\n";
                    }
                    else
                    {
                        txtLog.Text += $"Found {response.Search.Length} results. Please select one...\n";
                        var results = new List<SearchResultItem>();
                        foreach (var movie in response.Search)
                        {
                            var item = new SearchResultItem
                            {
                                Title = movie.Title,
                                Year = movie.Year,
                                AdditionalInfo = movie.Type,
                                PosterUrl = movie.Poster ?? "",
                                OriginalData = movie
                            };

                            // Posters are fetched one at a time and each is awaited, so the dialog
                            // opens only after every poster load has finished.
                            item.PosterBitmap = await SearchResultItem.LoadPosterAsync(item.PosterUrl);
                            results.Add(item);
                        }

                        var selectionDialog = new SearchResultSelectionWindow(results);
                        // The dialog returns a bool?. Only an explicit true with a selection is
                        // applied; false, or null from a closed window, is logged as cancelled.
                        var result = await selectionDialog.ShowDialog<bool?>(this);

                        if (result == true && selectionDialog.SelectedResult != null)
                        {
                            var selected = selectionDialog.SelectedResult;
                            var txtMovieYear = this.FindControl<TextBox>("txtMovieYear");
                            txtMovieTitle.Text = selected.Title;
                            txtMovieYear.Text = selected.Year;
                            txtLog.Text += $"Selected: {selected.Title} ({selected.Year})\n";
                        }
                        else
                        {
                            txtLog.Text += "Selection cancelled\n";
                        }
                    }
                }
                else
                {
                    txtLog.Text += "No results found on OMDB\n";
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the title and year boxes keep their
                // previous text.
                txtLog.Text += "OMDB search error: " + ex.Message + "\n";
            }
        }

        /// <summary>
        /// Rewrites the title box whenever its text differs from what SanitizeFileName returns, so
        /// typed or pasted text is reduced to that form.
        /// </summary>
        private void TxtMovieTitle_TextChanged(object? sender, RoutedEventArgs e)
        {
            if (sender is not TextBox txtMovieTitle) return;

            string currentText = txtMovieTitle.Text ?? "";
            string sanitized = SanitizeFileName(currentText);

            // The text is written back only when sanitizing changed it, which leaves unchanged
            // text and the caret alone on ordinary keystrokes.
            if (sanitized != currentText)
            {
                int caretIndex = txtMovieTitle.CaretIndex;
                txtMovieTitle.Text = sanitized;
                // The caret keeps its place unless the text became shorter than it. For example, a
                // caret at 12 with a 10-character result moves to 10.
                txtMovieTitle.CaretIndex = Math.Min(caretIndex, sanitized.Length);
            }
        }

        /// <summary>
        /// Tab as well as Enter starts a lookup, so leaving the box by keyboard triggers the
        /// search; every other key returns at once.
        /// </summary>
        private async void TxtMovieTitle_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key != Avalonia.Input.Key.Enter && e.Key != Avalonia.Input.Key.Tab) return;
            // Uses the sender as the title box, so results are written to whichever TextBox raised
            // the event.
            if (sender is not TextBox txtMovieTitle) return;

            string query = txtMovieTitle.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(query) || query.Length < 3)
            {
                return;
            }

            var txtLog = this.FindControl<TextBox>("txtLog");
            txtLog.Text += "Searching OMDB for: " + query + "...\n";

            try
            {
                string url = "http://www.omdbapi.com/?s=" + Uri.EscapeDataString(query) + "&apikey=" + OMDB_API_KEY;
                var response = await _httpClient.GetFromJsonAsync<OmdbSearchResponse>(url);

                if (response?.Search != null && response.Search.Length > 0)
                {
                    if (response.Search.Length == 1)
                    {
                        var movie = response.Search[0];
                        var txtMovieYear = this.FindControl<TextBox>("txtMovieYear");
                        txtMovieTitle.Text = movie.Title;
                        txtMovieYear.Text = movie.Year;
                        txtLog.Text += $"Found: {movie.Title} ({movie.Year})\n";
                    }
                    else
                    {
                        txtLog.Text += $"Found {response.Search.Length} results. Please select one...\n";
                        var results = new List<SearchResultItem>();
                        foreach (var movie in response.Search)
                        {
                            var item = new SearchResultItem
                            {
                                Title = movie.Title,
                                Year = movie.Year,
                                AdditionalInfo = movie.Type,
                                PosterUrl = movie.Poster ?? "",
                                OriginalData = movie
                            };

                            item.PosterBitmap = await SearchResultItem.LoadPosterAsync(item.PosterUrl);
                            results.Add(item);
                        }

                        var selectionDialog = new SearchResultSelectionWindow(results);
                        var result = await selectionDialog.ShowDialog<bool?>(this);

                        if (result == true && selectionDialog.SelectedResult != null)
                        {
                            var selected = selectionDialog.SelectedResult;
                            var txtMovieYear = this.FindControl<TextBox>("txtMovieYear");
                            txtMovieTitle.Text = selected.Title;
                            txtMovieYear.Text = selected.Year;
                            txtLog.Text += $"Selected: {selected.Title} ({selected.Year})\n";
                        }
                        else
                        {
                            txtLog.Text += "Selection cancelled\n";
                        }
                    }
                }
                else
                {
                    txtLog.Text += "No results found on OMDB\n";
                }
            }
            catch (Exception ex)
            {
                txtLog.Text += "OMDB search error: " + ex.Message + "\n";
            }
        }

        /// <summary>
        /// Returns two parallel lists in the order the platform service yields drives, where index
        /// i of DisplayNames and index i of Ids describe the same drive.
        /// </summary>
        private (bool Success, List<string> DisplayNames, List<string> Ids, string? Error) EnumerateDrives()
        {
            try
            {
                var drives = _platformService.GetOpticalDrives();
                var displayNames = new List<string>();
                var ids = new List<string>();

                foreach (var drive in drives)
                {
                    displayNames.Add(drive.DisplayName);
                    ids.Add(drive.Id);
                }

                return (true, displayNames, ids, null);
            }
            catch (Exception ex)
            {
                // On any exception, including one raised while iterating the drives, both lists
                // are empty and Error holds the type name, message and stack trace, so callers
                // should check Success first.
                return (false, new List<string>(), new List<string>(), $"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Passes a fixed title and question to ShowConfirmDialog and returns its answer unchanged.
        /// </summary>
        private async Task<bool> ConfirmExit()
        {
            return await ShowConfirmDialog("Confirm Exit", "Close AutoRipper?");
        }
    }
}
