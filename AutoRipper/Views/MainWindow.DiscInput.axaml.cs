/*
 * Fills the main window's disc-input controls. It scans optical drives on a background thread and
 * lists them in the drive combo, derives title, season and disc fields from the selected disc's
 * label, and looks up movie titles and years through the OMDb web API. It also recalls episode
 * numbers and DVDCompare URLs from the show memory and loads HandBrake preset names from the
 * user's presets files. Each method finds its controls by name with FindControl on every call, and
 * work done off the UI thread returns through Dispatcher.UIThread before it touches a control.
 * Auto-filled text boxes are written only while empty, so values the user typed survive repeated
 * runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Globalization;
using System.Text;
using HtmlAgilityPack;

namespace AutoRipper.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the drive combo in three phases: a placeholder with disabled controls on the UI
    /// thread, the scan inside Task.Run, then the results on the UI thread. The method is async
    /// void, so the inner and outer catch blocks turn scan and UI failures into an "Error scanning
    /// drives" entry and a message box. On success _opticalDrives is replaced so that its entry i
    /// is the id for combo entry i.
    /// </summary>
    private async void LoadDrives()
    {
        try
        {
            var cmbDrives = this.FindControl<ComboBox>("cmbDrives")!;
            var btnRefreshDrives = this.FindControl<Button>("btnRefreshDrives")!;

            // Preserve current selection
            var previousSelection = cmbDrives.SelectedItem?.ToString();

            // Update UI on main thread before starting background work
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The placeholder list replaces ItemsSource, so the old entries disappear until
                // the scan ends; that is why the previous selection text is captured before this
                // step.
                var loadingList = new List<string> { "Scanning drives..." };
                cmbDrives.ItemsSource = loadingList;
                // Both controls stay disabled until the final UI step or the outer catch enables
                // them again, so the refresh button can't be pressed while a scan is running.
                cmbDrives.IsEnabled = false;
                btnRefreshDrives.IsEnabled = false;
            });

            // Perform drive scanning on background thread
            var (success, drives, opticalDrives, errorMessage) = await Task.Run(() =>
            {
                // These lists are built on the thread pool and handed back only through the
                // returned tuple; success stays false unless the whole loop finishes, so a failure
                // on any drive discards the partial lists.
                var drives = new List<string>();
                var opticalDrives = new List<string>();
                bool success = false;
                string errorMessage = "";

                try
                {
                    // The platform service lists the drives by MakeMKV id ("disc:N"), which the
                    // engine and eject read; the combo shows its display names.
                    var (listed, displayNames, ids, listError) = EnumerateDrives();
                    if (!listed)
                    {
                        // The enumeration error text becomes errorMessage through the catch below,
                        // and that text is what the message box shows later.
                        throw new Exception(listError);
                    }

                    // Each pass appends exactly one item to opticalDrives and one to drives,
                    // whichever branch runs, which keeps the two lists index-aligned.
                    for (int i = 0; i < ids.Count; i++)
                    {
                        opticalDrives.Add(ids[i]);

                        // Where the drive's root is a mounted drive (e.g. "E:\"), the disc ID and
                        // label are read from the disc's own files; otherwise MakeMKV's entry
                        // stands. IsReady is checked first because VolumeLabel throws on an empty
                        // drive.
                        var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.DriveType == DriveType.CDRom && d.IsReady
                            && displayNames[i].StartsWith(d.Name + " - "));
                        // The match needs the display name to begin with the volume root followed
                        // by " - ", as in "E:\ - MOVIE" for root "E:\"; with no such ready CD-ROM
                        // volume the name is used unchanged.
                        if (drive == null)
                        {
                            drives.Add(displayNames[i]);
                        }
                        else
                        {
                            string discId = "";
                            // The file system's label is the default; only a non-blank
                            // VOLUME_LABEL read from DiscInfo.xml replaces it.
                            string volumeLabel = drive.VolumeLabel;

                            // First try to get volume label and disc ID from XML files
                            var discInfoPath = Path.Combine(drive.Name, "DiscInfo.xml");
                            // DiscInfo.xml takes precedence, and disc.dat is read only when that
                            // file is absent, so a DiscInfo.xml without an id never falls back to
                            // disc.dat.
                            if (File.Exists(discInfoPath))
                            {
                                try
                                {
                                    // The three XPath forms below cover lower-case, upper-case and
                                    // namespaced element names; the first one found supplies the
                                    // label text.
                                    var doc = new HtmlAgilityPack.HtmlDocument();
                                    doc.Load(discInfoPath);

                                    // Get volume label from DiscInfo.xml - look for VOLUME_LABEL element
                                    var volumeLabelText = doc.DocumentNode.SelectSingleNode("//volume_label")?.InnerText
                                        ?? doc.DocumentNode.SelectSingleNode("//VOLUME_LABEL")?.InnerText
                                        ?? doc.DocumentNode.SelectSingleNode("//*[local-name()='VOLUME_LABEL']")?.InnerText;

                                    if (!string.IsNullOrWhiteSpace(volumeLabelText))
                                    {
                                        volumeLabel = volumeLabelText.Trim();
                                    }

                                    // Try to get disc ID from DiscInfo.xml
                                    var discIdNode = doc.DocumentNode.SelectSingleNode("//disc_id");
                                    // A disc_id element's text is used as is, without trimming or
                                    // a hex check; only its absence falls back to the regex scan
                                    // of the raw file.
                                    if (discIdNode != null)
                                    {
                                        discId = discIdNode.InnerText;
                                    }
                                    else
                                    {
                                        discId = ExtractDiscId(discInfoPath);
                                    }
                                }
                                catch
                                {
                                    // Fallback to basic extraction if HtmlAgilityPack fails
                                    discId = ExtractDiscId(discInfoPath);
                                    // Still fall back to drive.VolumeLabel if XML is malformed
                                }
                            }
                            else
                            {
                                var discDataPath = Path.Combine(drive.Name, "disc.dat");
                                if (File.Exists(discDataPath))
                                {
                                    var text = File.ReadAllText(discDataPath);
                                    // Case-insensitive match for "DISC_ID:" followed by hex
                                    // digits, so "DISC_ID: 0A1B" gives 0A1B; any other content
                                    // leaves discId empty.
                                    var match = Regex.Match(text, "DISC_ID:\\s*([A-F0-9]+)", RegexOptions.IgnoreCase);
                                    if (match.Success)
                                    {
                                        discId = match.Groups[1].Value;
                                    }
                                }
                            }

                            // With root E:\ and label MOVIE, no id gives "E:\ - MOVIE" and id 0A1B
                            // gives "E:\ - 0A1B - MOVIE"; UpdateInputFields later takes the text
                            // after the last " - " as the label.
                            var displayName = string.IsNullOrEmpty(discId) ?
                                $"{drive.Name} - {volumeLabel}" :
                                $"{drive.Name} - {discId} - {volumeLabel}";

                            drives.Add(displayName);
                        }
                    }
                    // Reached only after every drive was handled; an exception from any drive,
                    // such as a read error on disc.dat, lands in the catch with success still
                    // false.
                    success = true;
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }

                return (success, drives, opticalDrives, errorMessage);
            });

            // Update UI on main thread with results
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // _opticalDrives and the combo's drive list are changed only here and only on
                // success, so a failed scan leaves the previous ids in place while the combo shows
                // the error entry.
                if (success)
                {
                    _opticalDrives.Clear();
                    _opticalDrives.AddRange(opticalDrives);

                    if (drives.Count > 0)
                    {
                        cmbDrives.ItemsSource = drives;

                        // Try to restore previous selection
                        int newSelection = -1;
                        // previousSelection is whatever was shown before this scan and may itself
                        // be a placeholder such as "No discs found"; a placeholder finds no match
                        // and the first drive is selected.
                        if (previousSelection != null)
                        {
                            // The text before the first '-' is taken as the root: "E:\ - 0A1B -
                            // MOVIE" gives "E:\", and the first new entry containing it is
                            // reselected.
                            var previousDrive = previousSelection.Split('-')[0].Trim();
                            newSelection = drives.FindIndex(item => item.Contains(previousDrive));
                        }

                        // Falls back to index 0 when nothing was selected before or the old root
                        // is no longer listed.
                        cmbDrives.SelectedIndex = newSelection >= 0 ? newSelection : 0;
                    }
                    else
                    {
                        // With no drives the placeholder is the only item and nothing is selected;
                        // _opticalDrives has already been emptied above.
                        var noDrivesList = new List<string> { "No discs found" };
                        cmbDrives.ItemsSource = noDrivesList;
                    }
                }
                else
                {
                    var errorList = new List<string> { "Error scanning drives" };
                    cmbDrives.ItemsSource = errorList;
                }

                cmbDrives.IsEnabled = true;
                btnRefreshDrives.IsEnabled = true;
            });

            // The message box comes after the combo is enabled again and only when the failure
            // carried text.
            if (!success && !string.IsNullOrEmpty(errorMessage))
            {
                await ShowMessageBox("Error", $"Error loading drives:\n{errorMessage}");
            }
        }
        catch (Exception ex)
        {
            // Reached when something outside the background scan throws, such as a dispatcher
            // call; the controls are looked up again because this block cannot use the variables
            // from the try block.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var cmbDrives = this.FindControl<ComboBox>("cmbDrives")!;
                var btnRefreshDrives = this.FindControl<Button>("btnRefreshDrives")!;

                var errorList = new List<string> { "Error scanning drives" };
                cmbDrives.ItemsSource = errorList;
                cmbDrives.IsEnabled = true;
                btnRefreshDrives.IsEnabled = true;
            });

            await ShowMessageBox("Error", $"Unexpected error loading drives:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Reads a disc ID ("DISC_ID", "DiscId", "disc_id" followed by hex digits, as an element,
    /// attribute or "key: value") from the raw text of a disc info file; "" when none is found or
    /// the file cannot be read.
    /// </summary>
    private static string ExtractDiscId(string path)
    {
        try
        {
            // \W* skips any run of non-word characters after the name, so "<DiscId>0A1B",
            // "disc_id="0A1B"" and "DISC_ID: 0A1B" all capture 0A1B; the first match in the file
            // wins and the capture ends at the first non-hex character.
            var match = Regex.Match(File.ReadAllText(path), @"DISC_?ID\W*([A-F0-9]+)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Shows the TV inputs in TV mode and the movie inputs in movie mode unless the multi-movie box
    /// is checked, then passes the selected drive's label to ParseDiscLabel when either mode is on.
    /// </summary>
    private void UpdateInputFields()
    {
        var rdoTVShow = this.FindControl<RadioButton>("rdoTVShow")!;
        var rdoMovie = this.FindControl<RadioButton>("rdoMovie")!;
        var grpTVShowInputs = this.FindControl<Border>("grpTVShowInputs")!;
        var grpMovieInputs = this.FindControl<Border>("grpMovieInputs")!;
        var chkMultiMovieDisc = this.FindControl<CheckBox>("chkMultiMovieDisc")!;
        var cmbDrives = this.FindControl<ComboBox>("cmbDrives")!;

        // A null IsChecked, the indeterminate state, counts as unchecked.
        var isTVShow = rdoTVShow.IsChecked ?? false;
        var isMovie = rdoMovie.IsChecked ?? false;

        // Toggle TV input groups visibility
        grpTVShowInputs.IsVisible = isTVShow;

        // Toggle Movie input group visibility (hide when TV is selected or multi-movie disc is checked)
        grpMovieInputs.IsVisible = isMovie && !(chkMultiMovieDisc.IsChecked ?? false);

        // Show multi-movie disc checkbox only for movies
        chkMultiMovieDisc.IsVisible = isMovie;

        // Parse the selected drive and disc label
        if ((isTVShow || isMovie) && cmbDrives.SelectedItem != null)
        {
            var selectedDrive = cmbDrives.SelectedItem.ToString() ?? "";
            // Text after the last " - " is the label, since entries are "root - discId - label"
            // or "root - label".
            var lastSeparator = selectedDrive.LastIndexOf(" - ", StringComparison.Ordinal);
            // Entries without " - ", such as the "Scanning drives..." and "No discs found"
            // placeholders, are skipped, so a placeholder is never parsed as a label.
            if (lastSeparator >= 0)
            {
                // For "E:\ - 0A1B - MY_SHOW_S1_D2" the label is "MY_SHOW_S1_D2"; the +3 steps past
                // the separator itself.
                var discLabel = selectedDrive.Substring(lastSeparator + 3).Trim();
                // Runs on every call, but ParseDiscLabel fills only empty boxes; in movie mode
                // each call starts a new online lookup and adds a log line.
                ParseDiscLabel(discLabel);
            }
        }
    }

    /// <summary>
    /// Fills the TV fields from patterns in the label, or in movie mode starts an OMDb lookup for
    /// title and year; in both cases only empty text boxes are written.
    /// </summary>
    private void ParseDiscLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return;

        var rdoTVShow = this.FindControl<RadioButton>("rdoTVShow")!;
        var rdoMovie = this.FindControl<RadioButton>("rdoMovie")!;

        if (!(rdoTVShow.IsChecked ?? false) && !(rdoMovie.IsChecked ?? false))
            return;

        // Remove common disc descriptors and location indicators
        var discDescriptors = new[] { "NA", "US", "UK", "USA", "NTSC", "PAL", "R1", "R2", "R3", "R4", "R5", "R6" };
        // A descriptor is stripped only when spaces or underscores precede it and a space,
        // underscore or the end follows, and its leading separator goes with it: "SHOW_S2_D1_NTSC"
        // becomes "SHOW_S2_D1", while a descriptor at the very start stays.
        var cleanLabel = label;
        // "US" inside "_USA" is followed by 'A' and fails the look-ahead, so "USA" is still whole
        // when its own turn comes.
        foreach (var descriptor in discDescriptors)
        {
            // Use word boundaries to avoid false matches
            cleanLabel = Regex.Replace(cleanLabel, $@"[\s_]+{descriptor}(?=[\s_]|$)", "", RegexOptions.IgnoreCase);
        }

        if (rdoTVShow.IsChecked == true)
        {
            var txtTVTitle = this.FindControl<TextBox>("txtTVTitle")!;
            var txtSeason = this.FindControl<TextBox>("txtSeason")!;
            var txtDiscNumber = this.FindControl<TextBox>("txtDiscNumber")!;

            // Group 1 is the shortest run of word characters and spaces before a separator plus
            // SEASON or S and digits; since \w includes '_', for "MY_SHOW_S1_D2" it grows to
            // "MY_SHOW" and group 2 is "1".
            var seasonMatch = Regex.Match(cleanLabel, @"([\w\s]+?)(?:_|\s+)(?:SEASON|S)(?:_|\s*)(\d+)", RegexOptions.IgnoreCase);
            if (seasonMatch.Success)
            {
                // "MY_SHOW" becomes "MY SHOW", and ToTitleCase on the lower-cased text gives "My
                // Show"; lowering first matters because ToTitleCase leaves all-capital words
                // unchanged.
                var title = seasonMatch.Groups[1].Value.Replace('_', ' ').Trim();
                var season = seasonMatch.Groups[2].Value;

                if (string.IsNullOrWhiteSpace(txtTVTitle.Text))
                {
                    // Convert to proper title case
                    txtTVTitle.Text = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(title.ToLower());
                }

                if (string.IsNullOrWhiteSpace(txtSeason.Text))
                {
                    txtSeason.Text = season;
                }
            }

            // Look for disc number
            var discMatch = Regex.Match(cleanLabel, @"(?:DISC|D)(?:_|\s*)(\d+)", RegexOptions.IgnoreCase);
            // Takes the first D or DISC directly followed by digits, with an optional underscore
            // or spaces between and no word boundary needed, so "MY_SHOW_S1_D2" gives "2"; it is
            // set even when no season pattern matched.
            if (discMatch.Success && string.IsNullOrWhiteSpace(txtDiscNumber.Text))
            {
                txtDiscNumber.Text = discMatch.Groups[1].Value;
            }
        }
        else if (rdoMovie.IsChecked == true)
        {
            // Show immediate feedback
            var txtLog = this.FindControl<TextBox>("txtLog")!;
            // Written on the UI thread before the lookup starts, so the user sees activity while
            // the network calls run.
            txtLog.Text += "Looking up movie info...\n";

            // Fire and forget async lookup
            _ = Task.Run(async () =>
            {
                try
                {
                    // The raw label is passed, not cleanLabel, and LookupMovieInfo does its own
                    // cleaning; its result is written back only through the dispatcher.
                    var movieInfo = await LookupMovieInfo(label);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var txtMovieTitle = this.FindControl<TextBox>("txtMovieTitle")!;
                        var txtMovieYear = this.FindControl<TextBox>("txtMovieYear")!;

                        // An empty result writes "" only into boxes that are already blank, so
                        // nothing typed is lost.
                        if (string.IsNullOrWhiteSpace(txtMovieTitle.Text))
                        {
                            txtMovieTitle.Text = movieInfo.Title;
                        }
                        if (string.IsNullOrWhiteSpace(txtMovieYear.Text))
                        {
                            txtMovieYear.Text = movieInfo.Year;
                        }
                        if (!string.IsNullOrWhiteSpace(movieInfo.Title))
                        {
                            txtLog.Text += $"Found: {movieInfo.Title} ({movieInfo.Year})\n";
                        }
                        else
                        {
                            txtLog.Text += "Movie info not found\n";
                        }
                        // Places the caret after the last log text.
                        txtLog.CaretIndex = txtLog.Text.Length;
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions that escape LookupMovieInfo's own catch, such as from the UI
                    // update, end up in the log; nothing is rethrown from this fire-and-forget
                    // task.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var txtLog = this.FindControl<TextBox>("txtLog")!;
                        txtLog.Text += $"Movie lookup error: {ex.Message}\n";
                    });
                }
            });
        }
    }

    /// <summary>
    /// Builds up to two search strings from the disc label and asks OMDb for each in turn, first by
    /// exact title and then by search, returning the first title and year found; no hit or any
    /// exception gives ("", "").
    /// </summary>
    private async Task<(string Title, string Year)> LookupMovieInfo(string discLabel)
    {
        try
        {
            // Clean up disc label for better search results
            // Handle formats like: VOLUME_LABEL_2003, THE_MATRIX_1999, MOVIE_NAME_YYYY
            var searchTerms = new List<string>();

            // First try: Extract movie name with spaces (preserve spaces for better matching)
            var cleanLabel = discLabel;

            // Remove volume/media type words
            var wordsToRemove = new[] { "DVD", "BD", "BLURAY", "BLU-RAY", "4K", "UHD", "DISC", "DISK", "FEATURE" };
            foreach (var word in wordsToRemove)
            {
                // The look-arounds require that no letter or digit touches the word, while
                // underscores and punctuation count as separators, so "THE_MATRIX_DVD" loses "DVD"
                // but "DVDS" is left alone.
                cleanLabel = Regex.Replace(cleanLabel, $@"(?<![^\W_]){word}(?![^\W_])", "", RegexOptions.IgnoreCase);
            }

            // Remove region descriptors
            cleanLabel = Regex.Replace(cleanLabel, @"(?<![^\W_])(NTSC|PAL|R\d|US|UK|NA|USA)(?![^\W_])", "", RegexOptions.IgnoreCase);

            // Remove year at end
            cleanLabel = Regex.Replace(cleanLabel, @"\s*\d{4}\s*$", "");

            // Replace underscores and periods with spaces
            cleanLabel = cleanLabel.Replace('_', ' ').Replace('.', ' ');

            // Normalize spaces
            cleanLabel = Regex.Replace(cleanLabel, @"\s+", " ").Trim();

            // For "THE_MATRIX_1999" the year step leaves "THE_MATRIX_", since \s* cannot take the
            // underscore; underscores then become spaces and trimming gives "THE MATRIX", the
            // first search term.
            if (!string.IsNullOrWhiteSpace(cleanLabel))
            {
                searchTerms.Add(cleanLabel);
            }

            // Second try: Replace underscores with hyphens instead of spaces
            var cleanLabelUnderscores = discLabel;
            // Repeats the same steps but turns underscores into hyphens, so "THE_MATRIX_1999"
            // gives "THE-MATRIX-".
            foreach (var word in wordsToRemove)
            {
                cleanLabelUnderscores = Regex.Replace(cleanLabelUnderscores, $@"(?<![^\W_]){word}(?![^\W_])", "", RegexOptions.IgnoreCase);
            }
            cleanLabelUnderscores = Regex.Replace(cleanLabelUnderscores, @"(?<![^\W_])(NTSC|PAL|R\d|US|UK|NA|USA)(?![^\W_])", "", RegexOptions.IgnoreCase);
            cleanLabelUnderscores = Regex.Replace(cleanLabelUnderscores, @"\s*\d{4}\s*$", "");
            cleanLabelUnderscores = cleanLabelUnderscores.Replace('_', '-').Replace('.', ' ');
            cleanLabelUnderscores = Regex.Replace(cleanLabelUnderscores, @"\s+", " ").Trim();

            // Added only when it differs from the first term, so a label without underscores
            // yields a single search string.
            if (!string.IsNullOrWhiteSpace(cleanLabelUnderscores) && cleanLabelUnderscores != cleanLabel)
            {
                searchTerms.Add(cleanLabelUnderscores);
            }

            // Try each search term with OMDb API
            foreach (var searchTerm in searchTerms)
            {
                // First try exact title search
                var exactUrl = $"http://www.omdbapi.com/?t={Uri.EscapeDataString(searchTerm)}&apikey={OMDB_API_KEY}";
                // GetFromJsonAsync throws on a non-success status or unreadable JSON, and the
                // catch below then returns an empty result without trying the remaining terms.
                var exactResponse = await _httpClient.GetFromJsonAsync<OmdbMovie>(exactUrl);

                // Only a Response value of "True" counts as a hit; a null body or any other value
                // falls through to the broader search.
                if (exactResponse?.Response == "True")
                {
                    return (exactResponse.Title, exactResponse.Year);
                }

                // If exact match fails, try search
                var searchUrl = $"http://www.omdbapi.com/?s={Uri.EscapeDataString(searchTerm)}&apikey={OMDB_API_KEY}";
                var searchResponse = await _httpClient.GetFromJsonAsync<OmdbSearchResponse>(searchUrl);

                // The first search result is taken as is, with no check of its year or type.
                if (searchResponse?.Search != null && searchResponse.Search.Length > 0)
                {
                    var firstResult = searchResponse.Search[0];
                    return (firstResult.Title, firstResult.Year);
                }
            }
        }
        catch (Exception)
        {
            // Silent fail - just return empty
        }

        // Reached when every term missed or an exception was swallowed; the caller treats an empty
        // Title as not found.
        return ("", "");
    }

    /// <summary>
    /// Proposes the next episode number from the show memory: if the last recorded episode for this
    /// title and season is 8, an empty start box becomes 9.
    /// </summary>
    private void UpdateEpisodeStartNumber()
    {
        var txtTVTitle = this.FindControl<TextBox>("txtTVTitle")!;
        var txtSeason = this.FindControl<TextBox>("txtSeason")!;
        var txtEpisodeStart = this.FindControl<TextBox>("txtEpisodeStart")!;

        // The season must parse as a plain integer, so text like "S1" or an empty box skips the
        // lookup.
        if (!string.IsNullOrWhiteSpace(txtTVTitle.Text) && int.TryParse(txtSeason.Text, out int season))
        {
            var lastEpisode = _showMemory.GetLastEpisode(txtTVTitle.Text, season);
            // A last episode of 0 or less leaves the box untouched, as does any value already
            // typed.
            if (lastEpisode > 0 && string.IsNullOrWhiteSpace(txtEpisodeStart.Text))
            {
                txtEpisodeStart.Text = (lastEpisode + 1).ToString();
            }
        }
    }

    /// <summary>
    /// Recalls the DVDCompare URL stored for this title and season and puts it into the URL box
    /// only while that box is blank.
    /// </summary>
    private void UpdateDVDCompareUrl()
    {
        var txtTVTitle = this.FindControl<TextBox>("txtTVTitle")!;
        var txtSeason = this.FindControl<TextBox>("txtSeason")!;
        var txtDVDCompareUrl = this.FindControl<TextBox>("txtDVDCompareUrl")!;

        if (!string.IsNullOrWhiteSpace(txtTVTitle.Text) && int.TryParse(txtSeason.Text, out int season))
        {
            var url = _showMemory.GetDVDCompareUrl(txtTVTitle.Text, season);
            if (!string.IsNullOrEmpty(url) && string.IsNullOrWhiteSpace(txtDVDCompareUrl.Text))
            {
                txtDVDCompareUrl.Text = url;
            }
        }
    }

    /// <summary>
    /// Both lookups are keyed by title and season, so they rerun whenever the season text changes,
    /// each filling only empty boxes.
    /// </summary>
    private void TxtSeason_TextChanged(object? sender, RoutedEventArgs e)
    {
        UpdateEpisodeStartNumber();
        UpdateDVDCompareUrl();
    }

    /// <summary>
    /// Keeps the TheDiscDB data box enabled only while the DVDCompare URL box is blank; clearing
    /// the URL enables it again.
    /// </summary>
    private void TxtDVDCompareUrl_TextChanged(object? sender, RoutedEventArgs e)
    {
        var txtTheDiscDbData = this.FindControl<TextBox>("txtTheDiscDbData")!;
        // The sender is cast rather than looked up, so a sender that is not a TextBox leaves the
        // other box unchanged.
        var txtDVDCompareUrl = sender as TextBox;

        if (txtTheDiscDbData != null && txtDVDCompareUrl != null)
        {
            // Disable TheDiscDB textbox if user manually enters a DVDCompare URL
            var hasManualUrl = !string.IsNullOrWhiteSpace(txtDVDCompareUrl.Text);
            txtTheDiscDbData.IsEnabled = !hasManualUrl;
        }
    }

    /// <summary>
    /// Turning transcoding on reads the preset names from disk again; turning it off empties and
    /// disables the preset list.
    /// </summary>
    private void ChkTranscode_CheckedChanged(object? sender, RoutedEventArgs e)
    {
        try
        {
            var chkTranscode = this.FindControl<CheckBox>("chkTranscode")!;
            var cmbHandBrakePreset = this.FindControl<ComboBox>("cmbHandBrakePreset")!;

            if (chkTranscode.IsChecked ?? false)
            {
                LoadHandBrakePresets();
                cmbHandBrakePreset.IsEnabled = true;
            }
            else
            {
                cmbHandBrakePreset.ItemsSource = new List<string>();
                cmbHandBrakePreset.IsEnabled = false;
            }
        }
        catch (Exception)
        {
            // Silently ignore when form is not fully loaded yet
        }
    }

    /// <summary>
    /// Finds a HandBrake presets source for the current OS, reads preset names from its JSON and
    /// fills the preset combo, selecting the first; problems leave a placeholder item in the combo
    /// and show a message box.
    /// </summary>
    private void LoadHandBrakePresets()
    {
        try
        {
            var cmbHandBrakePreset = this.FindControl<ComboBox>("cmbHandBrakePreset")!;

            // Try different HandBrake presets locations
            string presetsPath = string.Empty;

            // Try XDG config locations on Linux
            var attemptedPaths = new List<string>();
            // Linux candidates are tried in the order added, and the first that exists wins.
            if (OperatingSystem.IsLinux())
            {
                var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                // Try ghb first (newer location)
                attemptedPaths.Add(Path.Combine(homeDir, ".config", "ghb", "presets.json"));

                // Try HandBrake (original location)
                attemptedPaths.Add(Path.Combine(homeDir, ".config", "HandBrake", "presets.json"));

                // Try .handbrake (older location)
                attemptedPaths.Add(Path.Combine(homeDir, ".handbrake", "presets.json"));
            }
            else if (OperatingSystem.IsMacOS())
            {
                // macOS reads every JSON file in this folder and returns early; without the
                // folder, attemptedPaths stays empty and the not-found branch below runs with no
                // paths to list.
                var macPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "HandBrake");
                if (Directory.Exists(macPath))
                {
                    // Read every JSON preset file in the HandBrake folder
                    var presetFiles = Directory.GetFiles(macPath, "*.json");

                    var macPresetList = new List<string>();
                    var successCount = 0;

                    // A file that fails to read or parse is skipped; names are collected across
                    // files without duplicates, in the order first seen.
                    foreach (var file in presetFiles)
                    {
                        try
                        {
                            var fileJson = File.ReadAllText(file);
                            using var fileDoc = JsonDocument.Parse(fileJson);
                            var fileRoot = fileDoc.RootElement;

                            // Names sit two levels down: each PresetList entry is a category whose
                            // ChildrenArray holds presets with a PresetName.
                            if (fileRoot.TryGetProperty("PresetList", out var filePresetList))
                            {
                                foreach (var category in filePresetList.EnumerateArray())
                                {
                                    if (category.TryGetProperty("ChildrenArray", out var children))
                                    {
                                        foreach (var preset in children.EnumerateArray())
                                        {
                                            if (preset.TryGetProperty("PresetName", out var presetName))
                                            {
                                                var name = presetName.GetString();
                                                if (!string.IsNullOrEmpty(name) && !macPresetList.Contains(name))
                                                {
                                                    macPresetList.Add(name);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Also check for built-in presets
                            if (fileDoc.RootElement.TryGetProperty("PresetBuiltin", out var builtin))
                            {
                                // A file with a PresetBuiltin key adds its own top-level
                                // PresetName, when present, as one more name.
                                if (fileRoot.TryGetProperty("PresetName", out var builtinName))
                                {
                                    var name = builtinName.GetString();
                                    if (!string.IsNullOrEmpty(name) && !macPresetList.Contains(name))
                                    {
                                        macPresetList.Add(name);
                                    }
                                }
                            }

                            successCount++;
                        }
                        catch (Exception)
                        {
                            // Continue processing other preset files even if one fails
                        }
                    }

                    // An empty result is shown as a single placeholder item, left unselected.
                    cmbHandBrakePreset.ItemsSource = macPresetList;
                    if (macPresetList.Count > 0)
                    {
                        cmbHandBrakePreset.SelectedIndex = 0;
                    }
                    else
                    {
                        cmbHandBrakePreset.ItemsSource = new List<string> { "No presets found" };
                    }
                    return;
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                // Windows has one candidate under the roaming application data folder; on any
                // other OS the list stays empty.
                attemptedPaths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HandBrake", "presets.json"));
            }

            // Try each path until we find one that exists
            foreach (var path in attemptedPaths)
            {
                if (File.Exists(path))
                {
                    presetsPath = path;
                    break;
                }
            }

            // presetsPath stays empty when no candidate exists, which includes the empty candidate
            // list on other systems.
            if (string.IsNullOrEmpty(presetsPath) || !File.Exists(presetsPath))
            {
                // Show which paths were tried
                var attemptedPathsStr = string.Join("\n", attemptedPaths);
                // Post queues the message box on the UI thread without waiting, so the placeholder
                // is set and the method returns at once.
                Dispatcher.UIThread.Post(async () =>
                {
                    await ShowMessageBox("Error", $"HandBrake presets file not found.\n\nSearched in:\n{attemptedPathsStr}");
                });
                cmbHandBrakePreset.ItemsSource = new List<string> { "No presets file found" };
                return;
            }

            // Read and parse errors from here on go to the outer catch, which shows "Error loading
            // presets" and the exception text.
            var jsonContent = File.ReadAllText(presetsPath);
            using var doc = JsonDocument.Parse(jsonContent);
            var root = doc.RootElement;

            var presetList = new List<string>();

            // Check for new HandBrake format (PresetList array)
            if (root.TryGetProperty("PresetList", out var presetListElement))
            {
                // Same category, ChildrenArray and PresetName walk as for macOS, but names are
                // kept in file order without removing duplicates.
                foreach (var category in presetListElement.EnumerateArray())
                {
                    if (category.TryGetProperty("ChildrenArray", out var children))
                    {
                        foreach (var preset in children.EnumerateArray())
                        {
                            if (preset.TryGetProperty("PresetName", out var nameElement))
                            {
                                var presetName = nameElement.GetString();
                                if (!string.IsNullOrEmpty(presetName))
                                {
                                    presetList.Add(presetName);
                                }
                            }
                        }
                    }
                }
            }

            // If no PresetList, try PresetBuiltin (older format)
            if (presetList.Count == 0 && doc.RootElement.TryGetProperty("PresetBuiltin", out var presetsElement))
            {
                // The older-format fallback runs only when no names were found and reads just the
                // root's own PresetName, so it adds at most one name.
                if (root.TryGetProperty("PresetName", out var nameElement))
                {
                    var presetName = nameElement.GetString();
                    if (!string.IsNullOrEmpty(presetName))
                    {
                        presetList.Add(presetName);
                    }
                }
            }

            cmbHandBrakePreset.ItemsSource = presetList;
            if (presetList.Count > 0)
            {
                cmbHandBrakePreset.SelectedIndex = 0;
            }
            else
            {
                cmbHandBrakePreset.ItemsSource = new List<string> { "No presets found" };
            }
        }
        catch (Exception ex)
        {
            // Guard against null reference exceptions
            var cmb = this.FindControl<ComboBox>("cmbHandBrakePreset");
            // FindControl is used without '!' here, so a missing combo still lets the error
            // message be shown.
            if (cmb != null)
            {
                cmb.ItemsSource = new List<string> { "Error loading presets" };
            }
            // The error box is posted rather than awaited because this method is synchronous.
            Dispatcher.UIThread.Post(async () =>
            {
                await ShowMessageBox("Error", $"Error loading HandBrake presets:\n{ex.Message}");
            });
        }
    }
}
