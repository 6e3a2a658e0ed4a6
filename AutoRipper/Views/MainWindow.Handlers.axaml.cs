/*
 * Runs the main window's button, text and progress events, with a rip at the centre of it.
 * Starting a rip checks the chosen drive, sets busy flags, and calls one of the RippingEngine TV,
 * movie or multi-movie paths with a CancellationTokenSource that the cancel button signals.
 * OnRipProgress copies progress onto the UI thread, and the start handler's finally block puts the
 * controls back. Editing the TV title cleans it and refreshes the fields that depend on it, and
 * pressing Enter searches TVDB with a login token kept in a field. The other handlers refresh
 * drives, eject, open sites, open windows and trim the queue file, and two helpers build simple
 * dialogs in code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using AutoRipper.Services;
using AutoRipper.Classes;
using Avalonia.Threading;
using System.Collections;

namespace AutoRipper.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Async void handler, so nothing awaits it; it keeps its own busy state in _isRipping and
    /// resets that state in finally.
    /// </summary>
    private async void BtnStart_Click(object sender, RoutedEventArgs e)
    {

        // Ignores clicks while this window's rip is still awaiting; the flag is cleared only in
        // the finally block below.
        if (_isRipping) return;

        // These lookups run before the try block, so a missing control throws out of the handler
        // instead of reaching the error dialog.
        var cmbDrives = this.FindControl<ComboBox>("cmbDrives") 
            ?? throw new InvalidOperationException("cmbDrives not found");
        var rdoTVShow = this.FindControl<RadioButton>("rdoTVShow")
            ?? throw new InvalidOperationException("rdoTVShow not found");
        var rdoMovie = this.FindControl<RadioButton>("rdoMovie")
            ?? throw new InvalidOperationException("rdoMovie not found");
        var chkTranscode = this.FindControl<CheckBox>("chkTranscode")
            ?? throw new InvalidOperationException("chkTranscode not found");
        var cmbHandBrakePreset = this.FindControl<ComboBox>("cmbHandBrakePreset")
            ?? throw new InvalidOperationException("cmbHandBrakePreset not found");
        var btnStart = this.FindControl<Button>("btnStart")
            ?? throw new InvalidOperationException("btnStart not found");
        var btnCancel = this.FindControl<Button>("btnCancel")
            ?? throw new InvalidOperationException("btnCancel not found");
        var btnEject = this.FindControl<Button>("btnEject")
            ?? throw new InvalidOperationException("btnEject not found");
        var txtLog = this.FindControl<TextBox>("txtLog")
            ?? throw new InvalidOperationException("txtLog not found");


        // Both checks are needed: SelectedIndex is -1 when nothing is picked, and Count is 0 when
        // no drives were found.
        if (cmbDrives.SelectedIndex < 0 || _opticalDrives.Count == 0)
        {
            await ShowMessageBox("Error", "Please select a valid optical drive.");
            return;
        }

        // Relies on the combo items being in the same order as _opticalDrives, so the index picks
        // the matching drive path.
        string drive = _opticalDrives[cmbDrives.SelectedIndex];
        
        // Check if drive is being used by another ripping process
        if (RippingEngine.IsDriveActive(drive))
        {
            await ShowMessageBox("Drive Busy", "This drive is currently being used by another ripping process. Please wait for it to complete or select a different drive.");
            return;
        }
        
        // Busy state is set before the try, so every path through the finally block undoes it;
        // only Cancel stays usable during the rip.
        _isRipping = true;
        OperationsData.CurrentlyRetrieving = true;
        btnStart.IsEnabled = false;
        btnCancel.IsEnabled = true;
        btnEject.IsEnabled = false;
        txtLog.Clear();

        try
        {
            // A null IsChecked counts as unchecked, and no selected preset becomes an empty
            // string.
            bool transcode = chkTranscode.IsChecked ?? false;
            string hbPreset = cmbHandBrakePreset.SelectedItem?.ToString() ?? "";
            // Settings are loaded fresh for each rip, so changes saved in the settings window
            // apply to the next start.
            AppSettings settings = AppSettings.Load();

            // Get cancellation token for operations that support it
            _cancellationTokenSource = new CancellationTokenSource();

            // The TV branch wins if both radios are checked; if neither is checked, both branches
            // are skipped and the log still gets " Done!".
            if (rdoTVShow.IsChecked ?? false)
            {
                // Get TV show inputs
                TextBox txtTVTitle = this.FindControl<TextBox>("txtTVTitle")
                    ?? throw new InvalidOperationException("txtTVTitle not found");
                TextBox txtSeason = this.FindControl<TextBox>("txtSeason")
                    ?? throw new InvalidOperationException("txtSeason not found");
                TextBox txtEpisodeStart = this.FindControl<TextBox>("txtEpisodeStart")
                    ?? throw new InvalidOperationException("txtEpisodeStart not found");
                TextBox txtEpisodeEnd = this.FindControl<TextBox>("txtEpisodeEnd")
                    ?? throw new InvalidOperationException("txtEpisodeEnd not found");
                TextBox txtDiscNumber = this.FindControl<TextBox>("txtDiscNumber")
                    ?? throw new InvalidOperationException("txtDiscNumber not found");
                TextBox txtDVDCompareUrl = this.FindControl<TextBox>("txtDVDCompareUrl")
                    ?? throw new InvalidOperationException("txtDVDCompareUrl not found");
                TextBox txtTheDiscDbData = this.FindControl<TextBox>("txtTheDiscDbData")
                    ?? throw new InvalidOperationException("txtTheDiscDbData not found");

                string title = txtTVTitle.Text?.Trim() ?? "";
                // A failed parse leaves the value at 0, so a season typed as "S1" becomes season 0
                // with no error.
                _ = int.TryParse(txtSeason.Text?.Trim(), out var season);
                _ = int.TryParse(txtEpisodeStart.Text?.Trim(), out var episodeStart);
                _ = int.TryParse(txtEpisodeEnd.Text?.Trim(), out var episodeEnd);
                string discNum = txtDiscNumber.Text?.Trim() ?? "";
                // The ?? "" makes these non-null even though they are declared string?.
                string? dvdCompareUrl = txtDVDCompareUrl.Text?.Trim() ?? "";
                string? theDiscDbData = txtTheDiscDbData.Text?.Trim() ?? "";

                // Rejects a reversed range such as start 5, end 3; two blank episode boxes give 0
                // and 0 and pass. The thrown exception ends up in the error dialog below.
                if (string.IsNullOrEmpty(title) || episodeEnd < episodeStart)
                {
                    throw new Exception("Invalid TV show input.");
                }

                // Awaits the whole TV rip; the memory updates after it run only if it returns
                // without throwing.
                await RippingEngine.RipTVShowAsync(title, season, episodeStart, episodeEnd, drive, discNum,
                    settings, _rippingProgress, _cancellationTokenSource.Token, transcode, hbPreset, this,
                    dvdCompareUrl ?? "", theDiscDbData);
                
                // Save show memory after successful rip
                _showMemory.SetLastEpisode(title, season, episodeEnd);
                
                // Save DVD Compare URL if provided
                if (!string.IsNullOrWhiteSpace(dvdCompareUrl))
                {
                    // Stored per title and season, and only when the URL box held non-whitespace
                    // text.
                    _showMemory.SetDVDCompareUrl(title, season, dvdCompareUrl);
                }
            }
            else if (rdoMovie.IsChecked ?? false)
            {
                // chkMultiMovieDisc is used as a field rather than looked up; == true treats null
                // as unchecked. This path takes no title or year from the form.
                if (chkMultiMovieDisc.IsChecked == true)
                {
                    await RippingEngine.RipMultiMovieDiscAsync(this, drive, transcode, hbPreset, settings,
                        _rippingProgress, _cancellationTokenSource.Token);
                }
                else
                {
                    // Get movie inputs
                    TextBox txtMovieTitle = this.FindControl<TextBox>("txtMovieTitle")
                        ?? throw new InvalidOperationException("txtMovieTitle not found");
                    TextBox txtMovieYear = this.FindControl<TextBox>("txtMovieYear")
                        ?? throw new InvalidOperationException("txtMovieYear not found");

                    // Year may be empty and is passed through as it is; only the title is
                    // required.
                    string title = txtMovieTitle.Text?.Trim() ?? "";
                    string year = txtMovieYear.Text?.Trim() ?? "";

                    if (string.IsNullOrEmpty(title))
                    {
                        throw new Exception("Please enter a movie title.");
                    }

                    await RippingEngine.RipMovieAsync(this, drive, title, year, transcode, hbPreset,
                        settings, _rippingProgress, _cancellationTokenSource.Token);
                }
            }

            // Appended whichever branch ran, including when no branch ran at all.
            txtLog.Text += " Done!\n";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged rather than shown in a dialog.
            txtLog.Text += " Operation cancelled by user.\n";
        }
        catch (Exception ex)
        {
            // Every other failure, including the validation exceptions thrown above, shows only
            // its message text.
            await ShowMessageBox("Error", $"Error:\n{ex.Message}");
        }
        finally
        {
            // Clearing the field means a cancel click after the rip has no token source to signal.
            _cancellationTokenSource = null;
            
            // Nullable lookups here, unlike the ones above, so a missing control skips its reset
            // instead of throwing inside finally.
            var rippingProgressBar = this.FindControl<Avalonia.Controls.ProgressBar>("rippingProgressBar");
            var rippingStatusLabel = this.FindControl<Avalonia.Controls.TextBlock>("rippingStatusLabel");
            if (rippingProgressBar != null) rippingProgressBar.Value = 0;
            if (rippingStatusLabel != null) rippingStatusLabel.Text = "Ready";

            btnStart.IsEnabled = true;
            btnCancel.IsEnabled = false;
            // Clears only this window's flag; other windows keep their own _isRipping.
            _isRipping = false;
            // A rip another window runs on another drive keeps the flag set.
            OperationsData.CurrentlyRetrieving = _opticalDrives.Any(RippingEngine.IsDriveActive);
            btnEject.IsEnabled = true;
        }
    }
    
    /// <summary>
    /// Only signals the token; the rip stops when the engine observes it, and BtnStart's finally
    /// block restores the buttons. With no rip running the field is null, so nothing is cancelled,
    /// but the log line is still added.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel the current operation using the CancellationTokenSource
        _cancellationTokenSource?.Cancel();
        
        // Add to log that cancellation was requested
        var txtLog = this.FindControl<TextBox>("txtLog")
            ?? throw new InvalidOperationException("txtLog not found");
        txtLog.Text += "Cancellation requested...\n";
    }

    /// <summary>
    /// Reloads the drive list and then blanks the whole form.
    /// </summary>
    private void BtnRefreshDrives_Click(object sender, RoutedEventArgs e)
    {
        LoadDrives();

        var rdoTVShow = this.FindControl<RadioButton>("rdoTVShow")
            ?? throw new InvalidOperationException("rdoTVShow not found");
        var rdoMovie = this.FindControl<RadioButton>("rdoMovie")
            ?? throw new InvalidOperationException("rdoMovie not found");
        var txtTVTitle = this.FindControl<TextBox>("txtTVTitle")
            ?? throw new InvalidOperationException("txtTVTitle not found");
        var txtSeason = this.FindControl<TextBox>("txtSeason")
            ?? throw new InvalidOperationException("txtSeason not found");
        var txtEpisodeStart = this.FindControl<TextBox>("txtEpisodeStart")
            ?? throw new InvalidOperationException("txtEpisodeStart not found");
        var txtEpisodeEnd = this.FindControl<TextBox>("txtEpisodeEnd")
            ?? throw new InvalidOperationException("txtEpisodeEnd not found");
        var txtDiscNumber = this.FindControl<TextBox>("txtDiscNumber")
            ?? throw new InvalidOperationException("txtDiscNumber not found");
        var txtDVDCompareUrl = this.FindControl<TextBox>("txtDVDCompareUrl")
            ?? throw new InvalidOperationException("txtDVDCompareUrl not found");
        var txtTheDiscDbData = this.FindControl<TextBox>("txtTheDiscDbData")
            ?? throw new InvalidOperationException("txtTheDiscDbData not found");
        var txtMovieTitle = this.FindControl<TextBox>("txtMovieTitle")
            ?? throw new InvalidOperationException("txtMovieTitle not found");
        var txtMovieYear = this.FindControl<TextBox>("txtMovieYear")
            ?? throw new InvalidOperationException("txtMovieYear not found");

        // With both radios unchecked, a start click runs neither rip branch until a type is chosen
        // again.
        rdoTVShow.IsChecked = false;
        rdoMovie.IsChecked = false;

        txtTVTitle.Text = "";
        txtSeason.Text = "";
        txtEpisodeStart.Text = "";
        txtEpisodeEnd.Text = "";
        txtDiscNumber.Text = "";
        txtDVDCompareUrl.Text = "";
        txtTheDiscDbData.Text = "";
        txtMovieTitle.Text = "";
        txtMovieYear.Text = "";
    }

    /// <summary>
    /// Any failure opening the site shows up as an error dialog rather than escaping the async void
    /// handler.
    /// </summary>
    private async void BtnOpenDVDCompare_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _platformService.OpenUrl("https://dvdcompare.net/");
        }
        catch (Exception ex)
        {
            await ShowMessageBox("Error", $"Failed to open DVDCompare: {ex.Message}");
        }
    }

    private async void BtnOpenTheDiscDb_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _platformService.OpenUrl("https://thediscdb.com/");
        }
        catch (Exception ex)
        {
            await ShowMessageBox("Error", $"Failed to open TheDiscDB: {ex.Message}");
        }
    }

    /// <summary>
    /// Disables the DVDCompare URL box while the TheDiscDB box holds non-whitespace text. The URL
    /// box keeps its text, and BtnStart still reads it either way.
    /// </summary>
    private void TxtTheDiscDbData_TextChanged(object sender, RoutedEventArgs e)
    {
        var txtDVDCompareUrl = this.FindControl<TextBox>("txtDVDCompareUrl");
        // If the sender is not a TextBox, nothing changes.
        var txtTheDiscDbData = sender as TextBox;

        if (txtDVDCompareUrl != null && txtTheDiscDbData != null)
        {
            bool hasText = !string.IsNullOrWhiteSpace(txtTheDiscDbData.Text);
            txtDVDCompareUrl.IsEnabled = !hasText;
        }
    }

    /// <summary>
    /// Does nothing when no drive is selected or the list is empty.
    /// </summary>
    private async void BtnEject_Click(object sender, RoutedEventArgs e)
    {
        var cmbDrives = this.FindControl<ComboBox>("cmbDrives") 
            ?? throw new InvalidOperationException("cmbDrives not found");

        if (cmbDrives.SelectedIndex >= 0 && _opticalDrives.Count > 0)
        {
            string drive = _opticalDrives[cmbDrives.SelectedIndex];
            try
            {
                // Task.Run moves the eject call off the UI thread, and the log update is then sent
                // back to the UI thread through InvokeAsync.
                bool ejected = await Task.Run(async () => await _platformService.EjectDrive(drive));
                
                // Update UI on main thread
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => {
                    var txtLog = this.FindControl<TextBox>("txtLog")
                        ?? throw new InvalidOperationException("txtLog not found");
                    txtLog.Text += ejected ? $"Drive {drive} ejected successfully.\n" : $"Drive {drive} could not be ejected.\n";
                });
            }
            catch (Exception ex)
            {
                await ShowMessageBox("Error", $"Failed to eject drive: {ex.Message}");
            }
        }
    }
    
    /// <summary>
    /// Opens a modal window sharing this window's license and update services; the handler resumes
    /// when it closes.
    /// </summary>
    private async void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        var settingsWindow = new SettingsWindow(_licenseService, _updateService);
        await settingsWindow.ShowDialog(this);
    }
    
    /// <summary>
    /// The new window gets its own rip state. Windows coordinate only through
    /// RippingEngine.IsDriveActive and OperationsData.
    /// </summary>
    private void BtnNewWindow_Click(object sender, RoutedEventArgs e)
    {
        // Create a new MainWindow instance using the Services
        var newWindow = new MainWindow(_licenseService, _updateService);
        
        // Get the current screen and calculate a new position
        var currentScreen = Screens.ScreenFromWindow(this);
        // Cascades by 30 pixels; a window at (100,100) opens the new one at (130,130).
        var newPosition = new PixelPoint(Position.X + 30, Position.Y + 30);
        
        // If there's an available screen, ensure the new window doesn't go off-screen
        if (currentScreen != null)
        {
            var screenBounds = currentScreen.WorkingArea;
            // Example: working area right edge 1920, new X 1430 and Width 600 give 2030 > 1920, so
            // the window moves to the working area's top-left plus 50.
            if (newPosition.X + (int)Width > screenBounds.Right || 
                newPosition.Y + (int)Height > screenBounds.Bottom)
            {
                // If offset would put the window off-screen, place it differently
                newPosition = new PixelPoint(screenBounds.X + 50, screenBounds.Y + 50);
            }
        }
        
        // Set the position before showing
        newWindow.Position = newPosition;
        // Position is assigned before Show, so the window opens at that point.
        newWindow.Show();
        
        // Force the new window to redo its layout
        Dispatcher.UIThread.Post(() => {
            // Posted at Render priority, so this runs after the handler returns and the window has
            // been shown.
            newWindow.InvalidateMeasure();
            newWindow.InvalidateArrange();
        }, DispatcherPriority.Render);
    }    

    /// <summary>
    /// Clears finished merge jobs, then removes finished entries from the transcode queue file and
    /// refreshes the queue display.
    /// </summary>
    private async void BtnClearQueue_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clear finished mkvmerge jobs and refresh the mkvmerge section first.
            MkvMergeJobTracker.ClearFinished();
            // Runs before the file check, so merge jobs are cleared even when the queue file is
            // missing.
            RefreshMkvMergeSection();
            
            string queuePath = TranscodeQueueManager.QueueFile;
            if (File.Exists(queuePath))
            {
                // Read all lines from the queue file
                string[] lines = await File.ReadAllLinesAsync(queuePath);
                
                // Filter out finished items (they begin with double slashes)
                var remainingLines = new List<string>();
                // Keeps every line that does not start with "//" after leading whitespace, plus
                // "//PROCESSING:" lines. For example, "//a.mkv" is dropped, while "  b.mkv" and
                // "//PROCESSING:c.mkv" stay.
                foreach (var line in lines)
                {
                    // Keep the line if it's not a completed item or if it's the processing line
                    if (!line.TrimStart().StartsWith("//") || 
                        line.TrimStart().StartsWith("//PROCESSING:"))
                    {
                        // Remaining lines keep their original order and are written back over the
                        // whole file.
                        remainingLines.Add(line);
                    }
                }
                
                // Write the filtered list back to the queue file
                await File.WriteAllLinesAsync(queuePath, remainingLines);
                
                // Update the queue display
                await UpdateTranscodeQueue();
                
                // Show confirmation to the user
                await ShowMessageBox("Queue Cleaned", "Finished items cleared from queue.");
            }
            else
            {
                // Merge jobs were already cleared above even though this path reports an error.
                await ShowMessageBox("Error", "Transcode queue file not found.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageBox("Error", $"Error clearing queue:\n{ex.Message}");
        }
    }

    /// <summary>
    /// May be called off the UI thread, so all control access is posted to the dispatcher. The
    /// catch covers only the Post call itself; the lambda runs later, outside it.
    /// </summary>
    private void OnRipProgress(RipProgress progress)
    {
        try
        {
            // Single dispatcher call that handles all progress updates
            Dispatcher.UIThread.Post(() => 
            {
                var rippingProgressBar = this.FindControl<Avalonia.Controls.ProgressBar>("rippingProgressBar");
                var rippingStatusLabel = this.FindControl<Avalonia.Controls.TextBlock>("rippingStatusLabel");
                var txtLog = this.FindControl<TextBox>("txtLog")
                    ?? throw new InvalidOperationException("txtLog not found");
                
                // Ripping updates move the bar and label. Other updates only add to the log.
                if (progress.IsRippingProgress)
                {
                    // First priority: Always update the UI progress bar for better user feedback
                    int percentComplete = Math.Min(100, Math.Max(0, progress.RippingPercent));
                    // Clamped to 0..100, so -5 shows 0 and 130 shows 100.
                    if (rippingProgressBar != null) rippingProgressBar.Value = percentComplete;
                    
                    // Update status label if needed
                    if (!string.IsNullOrWhiteSpace(progress.StatusMessage) && 
                        rippingStatusLabel != null)
                    {
                        // The label takes every non-blank message, including speed and percent
                        // text that the log skips.
                        rippingStatusLabel.Text = progress.StatusMessage;
                    }
                    
                    // Second priority: Only update the log for status changes, not progress updates
                    if (!string.IsNullOrWhiteSpace(progress.StatusMessage) && 
                        !progress.StatusMessage.Contains("MB/") && 
                        !progress.StatusMessage.Contains("MB ") && 
                        !progress.StatusMessage.Contains("%"))
                    {
                        // Messages containing "MB/", "MB " or "%" count as progress chatter and
                        // stay out of the log: "Saving 45%" is skipped, while "Title 2 saved" is
                        // logged.
                        txtLog.Text += $"{progress.StatusMessage}{Environment.NewLine}";
                    }

                }
                else
                {
                    // For non-progress updates, always log the message
                    if (!string.IsNullOrWhiteSpace(progress.StatusMessage))
                    {
                        // Every non-blank message outside ripping progress is logged.
                        txtLog.Text += $"{progress.StatusMessage}{Environment.NewLine}";
                    }
                    
                }
                
                // Handle transcoding step if available
                if (progress.TranscoderProcess != null)
                {
                    // Any update carrying a transcoder process hands it to the manager; with no
                    // manager, the call is skipped.
                    _transcodingProgressManager?.StartMonitoring(progress.TranscoderProcess);
                }
            });
        }
        catch (Exception)
        {
            // Silent catch for robustness in production
        }
    }

    // Helper methods for showing dialogs in Avalonia
    private async Task ShowMessageBox(string title, string message)
    {
        // Fixed-size, non-resizable modal centred on this window, built in code with no XAML.
        var messageBox = new Window
        {
            Title = title,
            Width = 400,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 20
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        var okButton = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 80
        };
        okButton.Click += (s, e) => messageBox.Close();
        panel.Children.Add(okButton);

        messageBox.Content = panel;
        // Returns once the window closes, either by OK or by the title bar.
        await messageBox.ShowDialog(this);
    }

    /// <summary>
    /// Returns true only when Yes was clicked.
    /// </summary>
    private async Task<bool> ShowConfirmDialog(string title, string message)
    {
        var messageBox = new Window
        {
            Title = title,
            Width = 400,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        // Starts false, so closing through the title bar counts as No.
        bool result = false;

        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 20
        };

        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10
        };

        var yesButton = new Button
        {
            Content = "Yes",
            Width = 80
        };
        yesButton.Click += (s, e) =>
        {
            result = true;
            messageBox.Close();
        };

        var noButton = new Button
        {
            Content = "No",
            Width = 80
        };
        noButton.Click += (s, e) =>
        {
            result = false;
            messageBox.Close();
        };

        buttonPanel.Children.Add(yesButton);
        buttonPanel.Children.Add(noButton);
        panel.Children.Add(buttonPanel);

        messageBox.Content = panel;
        await messageBox.ShowDialog(this);
        // Read after ShowDialog completes, when one of the click handlers has already set it or it
        // is still false.
        return result;
    }
    
    /// <summary>
    /// Returns null or empty input unchanged. Listed characters are deleted, not replaced; leading
    /// dots are stripped, then dot runs collapse to one.
    /// </summary>
    private static string SanitizeFileName(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        // Define invalid characters for file names
        char[] invalidChars = new char[] { '/', '\\', ':', '*', '?', '"', '\'', '<', '>', '|', '#', '{', '}', '[', ']' };
        
        string sanitized = input;
        
        // Remove or replace invalid characters
        foreach (char c in invalidChars)
        {
            // Example: "Grey's: Part 1...?" loses ' : ? to become "Greys Part 1...", and the dot
            // step below then gives "Greys Part 1.".
            sanitized = sanitized.Replace(c.ToString(), "");
        }
        
        // Remove leading dots and multiple consecutive dots
        sanitized = Regex.Replace(sanitized, @"^\.+", ""); // Remove leading dots
        // Leading dots are removed first, so a run at the start does not survive as a single dot.
        sanitized = Regex.Replace(sanitized, @"\.{2,}", "."); // Replace multiple consecutive dots with single dot
        
        return sanitized;
    }

    /// <summary>
    /// Turns a disc label into search text. Example: "SHOW_NAME_S1_NA_D2" loses "_D2" and then
    /// "_NA", giving "SHOW NAME S1". A real title word at the end that matches a suffix, such as a
    /// final "_F", is removed too.
    /// </summary>
    private string PrepareForDatabaseSearch(string label)
    {
        // Remove/replace characters that confuse database search:
        // - Underscores (DVD disc labels use underscores as separators)
        // - Disc identifiers (_F, _D, _DISC followed by number at end)
        // - Region codes (_NA, _US, _R1, etc.)
        
        string cleaned = label;
        
        // First, remove disc identifiers at the end (including numbers): _F1, _D2, _DISC1, etc.
        cleaned = Regex.Replace(cleaned, @"[_\s]+(F|D|DISC|DISK|FEATURE|MAIN)\d*$", "", RegexOptions.IgnoreCase);
        
        // Then remove common region codes:
        string[] regionCodes = { "NA", "US", "UK", "USA", "NTSC", "PAL", "R1", "R2", "R3", "R4", "R5", "R6" };
        // The lookahead needs a separator or the end after the code, so "_US" does not match
        // inside "_USA"; the USA entry removes that instead.
        foreach (var code in regionCodes)
        {
            // Remove at end or before underscore
            cleaned = Regex.Replace(cleaned, $@"[_\s]+{code}(?=[_\s]|$)", "", RegexOptions.IgnoreCase);
        }
        
        // Replace remaining underscores with spaces
        cleaned = cleaned.Replace('_', ' ');
        
        // Clean up extra spaces
        cleaned = Regex.Replace(cleaned, @"\s+", " ");
        
        // Collapsing whitespace first means the trim leaves single spaces between words.
        return cleaned.Trim();
    }

    // TVDB Authentication
    private async Task<string> GetTvdbToken()
    {
        // A token from an earlier successful login is reused. Failures are not stored, so the next
        // call tries to log in again.
        if (_tvdbToken != null)
            return _tvdbToken;

        try
        {
            // Sent as a JSON body with an apikey property.
            var loginData = new { apikey = TVDB_API_KEY };
            var response = await _httpClient.PostAsJsonAsync(
                $"{TVDB_BASE_URL}/login",
                loginData
            );

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<TvdbLoginResponse>();
                // If the response lacks Data or Token, the field stays null and the method returns
                // "".
                _tvdbToken = result?.Data?.Token;
                return _tvdbToken ?? "";
            }
        }
        catch (Exception)
        {
            // Silently fail
        }

        // Reached after a non-success status or an exception; callers treat "" as failure.
        return "";
    }

    /// <summary>
    /// Assigning the cleaned text raises this handler again. The second pass finds nothing left to
    /// remove, so it stops there.
    /// </summary>
    private void TxtTVTitle_TextChanged(object sender, RoutedEventArgs e)
    {
        var textBox = sender as TextBox;
        if (textBox == null) return;

        // Sanitize the title on TextChanged
        string currentText = textBox.Text ?? "";
        // Runs on every keystroke, so typing ':' at the end of "Lost" with the caret at 5 yields
        // "Lost" and the caret moves to 4.
        string sanitized = SanitizeFileName(currentText);
        
        if (sanitized != currentText)
        {
            int caretIndex = textBox.CaretIndex;
            textBox.Text = sanitized;
            // Adjust caret position after sanitization
            textBox.CaretIndex = Math.Min(caretIndex, sanitized.Length);
        }
        
        // Called after cleaning, so both updates see the sanitized title.
        UpdateEpisodeStartNumber();
        UpdateDVDCompareUrl();
    }

    /// <summary>
    /// Only Enter starts a search; other keys pass through untouched.
    /// </summary>
    private async void TxtTVTitle_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        await PerformTVSearch();
    }

    /// <summary>
    /// Titles shorter than three characters after trimming are ignored without any log line.
    /// </summary>
    private async Task PerformTVSearch()
    {
        var txtTVTitle = this.FindControl<TextBox>("txtTVTitle")
            ?? throw new InvalidOperationException("txtTVTitle not found");
        
        string searchText = txtTVTitle.Text?.Trim() ?? "";
        
        // Basic validation
        if (string.IsNullOrWhiteSpace(searchText) || searchText.Length < 3)
        {
            return;
        }

        // Show searching indicator
        var txtLog = this.FindControl<TextBox>("txtLog")
            ?? throw new InvalidOperationException("txtLog not found");
        txtLog.Text += $"Searching TVDB for: {searchText}...\n";

        try
        {
            // Get TVDB token
            string token = await GetTvdbToken();
            if (string.IsNullOrEmpty(token))
            {
                txtLog.Text += "TVDB authentication failed\n";
                return;
            }

            // Search TVDB for series
            _httpClient.DefaultRequestHeaders.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            
            // The Bearer header set just above stays on the shared client's default headers for
            // later requests. The title is escaped, so "Doctor Who" is sent as "Doctor%20Who".
            string searchUrl = $"{TVDB_BASE_URL}/search?query={Uri.EscapeDataString(searchText)}&type=series";
            var response = await _httpClient.GetFromJsonAsync<TvdbSearchResponse>(searchUrl);

            // A null response, null Data or an empty array all log the not-found message below.
            if (response?.Data != null && response.Data.Length > 0)
            {
                // Only 1 result: auto-fill and show found TV show or series name
                if (response.Data.Length == 1)
                {
                    // Writing the name into the title box triggers the sanitizing handler, so
                    // "Star Trek: Picard" ends up as "Star Trek Picard".
                    var series = response.Data[0];
                    
                    // Always update the title with TVDB's official name
                    txtTVTitle.Text = series.Name;
                    
                    // Show found TV show or series name with year in brackets if available
                    string yearInfo = !string.IsNullOrEmpty(series.Year)
                        ? $" ({series.Year})"
                        : "";
                    txtLog.Text += $"Found: {series.Name}{yearInfo}\n";
                }
                else
                {
                    // Multiple results: show selection dialog with poster art
                    var results = new List<SearchResultItem>();
                    // Posters load one at a time, each awaited, so the dialog opens only after
                    // every poster has loaded or failed.
                    foreach (var item in response.Data)
                    {
                        var searchResult = new SearchResultItem
                        {
                            Title = item.Name,
                            Year = item.Year ?? "",
                            AdditionalInfo = "",
                            PosterUrl = item.Image_url ?? "",
                            OriginalData = item
                        };
                        searchResult.PosterBitmap = await SearchResultItem.LoadPosterAsync(searchResult.PosterUrl);
                        results.Add(searchResult);
                    }

                    var selectionDialog = new SearchResultSelectionWindow(results);
                    // A false or null result, or no selection, leaves the title box as it was.
                    bool? dialogResult = await selectionDialog.ShowDialog<bool?>(this);

                    if (dialogResult == true && selectionDialog.SelectedResult != null)
                    {
                        var selected = selectionDialog.SelectedResult;
                        
                        // Always update the title with TVDB's official name
                        txtTVTitle.Text = selected.Title;
                        
                        // Show found TV show or series name with year in brackets if available
                        string yearInfo = !string.IsNullOrEmpty(selected.Year)
                            ? $" ({selected.Year})"
                            : "";
                        txtLog.Text += $"Selected: {selected.Title}{yearInfo}\n";
                    }
                }
            }
            else
            {
                txtLog.Text += "No results found on TVDB\n";
            }
        }
        catch (Exception ex)
        {
            // Network, HTTP status and JSON errors are logged here instead of being shown in a
            // dialog.
            txtLog.Text += $"TVDB search error: {ex.Message}\n";
        }
    }
}
