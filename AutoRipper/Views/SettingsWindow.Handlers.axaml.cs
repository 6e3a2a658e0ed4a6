/*
 * Event handlers and helpers for the settings window. They fill path boxes from file and folder
 * pickers, save the Telegram setup, check for app updates, and validate and save the whole form
 * into the shared _settings object. The dependency helpers run _depCheckService for each row and
 * store each result in _depResults. They then pass that result to the button, text-box and
 * HandBrake-note helpers, so a row's button and path field always show its latest check. Detected
 * paths are written into _settings and saved at once, without waiting for the Save button. Message
 * and confirm dialogs are built in code and shown modally over this window.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoRipper.Dependencies;
using AutoRipper.Services;

namespace AutoRipper.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Opens a single-file picker and writes the chosen path into the named TextBox. On Windows the
    /// filter offers "*.exe" first, then "All Files"; other platforms get only "All Files". If the
    /// picker is cancelled it returns an empty list, and the box keeps its old text.
    /// </summary>
    private async Task BrowseForFile(string textBoxName, string title)
    {
        var textBox = this.FindControl<TextBox>(textBoxName);
        var fileOptions = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        };

        if (_platformService.IsWindows)
        {
            fileOptions.FileTypeFilter = new[]
            {
                new FilePickerFileType("Executable") { Patterns = new[] { "*.exe" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*" } }
            };
        }
        else
        {
            fileOptions.FileTypeFilter = new[]
            {
                new FilePickerFileType("All Files") { Patterns = new[] { "*" } }
            };
        }

        var files = await StorageProvider.OpenFilePickerAsync(fileOptions);

        if (files.Count > 0)
        {
            // TryGetLocalPath can return null, so the URI's LocalPath is used as a fallback.
            // Either way the box receives a plain file-system path.
            var path = files[0].TryGetLocalPath() ?? files[0].Path.LocalPath;
            textBox.Text = path;
        }
    }

    /// <summary>
    /// Works like BrowseForFile, but with a folder picker and no type filter. Cancelling leaves the
    /// TextBox unchanged.
    /// </summary>
    private async Task BrowseForFolder(string textBoxName, string title)
    {
        var textBox = this.FindControl<TextBox>(textBoxName);
        var folderOptions = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        };

        var folders = await StorageProvider.OpenFolderPickerAsync(folderOptions);

        if (folders.Count > 0)
        {
            var path = folders[0].TryGetLocalPath() ?? folders[0].Path.LocalPath;
            textBox.Text = path;
        }
    }

    private async void OnBrowseTempFolder(object? sender, RoutedEventArgs e)
    {
        await BrowseForFolder("txtTempFolder", "Select Temp Folder");
    }

    private async void BtnTelegramSetup_Click(object? sender, RoutedEventArgs e)
    {
        // Each click creates a new notification service and passes it to the setup dialog. The
        // tuple reports whether the dialog was confirmed, along with the entered token, chat id
        // and enabled flag.
        var telegramService = new TelegramNotificationService();
        var (result, token, chatId, enabled) = await TelegramSetupWindow.ShowDialog(this, telegramService);

        // If the dialog was not confirmed, the method returns before any setting is changed or
        // saved.
        if (!result) return;

        // Save settings
        _settings.TelegramBotToken = token ?? "";
        // A null token or chat id is stored as an empty string. The status check below then treats
        // it as "Not configured".
        _settings.TelegramChatId = chatId ?? "";
        _settings.TelegramEnabled = enabled;
        _settings.Save();

        // Update status text
        var statusText = this.FindControl<TextBlock>("txtTelegramStatus");
        if (statusText != null)
        {
            // Both token and chat id must be non-blank to count as configured. For example, a
            // token with an empty chat id gives "Not configured", even if enabled is true.
            statusText.Text = string.IsNullOrWhiteSpace(_settings.TelegramBotToken) || string.IsNullOrWhiteSpace(_settings.TelegramChatId)
                ? "Not configured"
                : enabled
                    ? $"Configured (enabled)"
                    : "Configured (disabled)";
            // The text is green once configured and red while not configured.
            statusText.Foreground = statusText.Text == "Not configured" ? Avalonia.Media.Brushes.Red : Avalonia.Media.Brushes.Green;
        }
    }

    private async void BtnCheckUpdates_Click(object? sender, RoutedEventArgs e)
    {
        // The button is disabled and relabelled while the check runs, so it cannot be clicked
        // again mid-check. The finally block restores it on every path, including the early return
        // when there is no download URL.
        var btn = this.FindControl<Button>("btnCheckUpdates");
        try
        {
            btn.IsEnabled = false;
            btn.Content = "Checking...";

            // A null result means no newer version than AppVersion.Current. Any other value is the
            // update to offer.
            var updateInfo = await _updateService.CheckForUpdateAsync(AppVersion.Current);

            if (updateInfo != null)
            {
                // The three-argument overload is used with no checkbox text, so the dialog shows
                // no checkbox and its second value is ignored.
                var (confirm, _) = await ShowConfirmDialog(
                    "Update Available",
                    $"A new version ({updateInfo.version}) is available.\nUpdate now?",
                    null);
                if (confirm)
                {
                    var url = UpdateService.GetUrlForCurrentOs(updateInfo);
                    if (string.IsNullOrEmpty(url))
                    {
                        await ShowMessageBox("Update Unavailable", "No download is available for this operating system yet.");
                        return;
                    }

                    // Install failures are caught here and shown as "Update Failed". They do not
                    // reach the outer catch, which only reports errors from the check step.
                    try
                    {
                        await UpdateProgressWindow.RunAsync(this, updateInfo, url);
                    }
                    catch (Exception ex)
                    {
                        await ShowMessageBox("Update Failed", ex.Message);
                    }
                }
            }
            else
            {
                await ShowMessageBox("No Updates", "You are running the latest version.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageBox("Error", $"Failed to check for updates:\n{ex.Message}");
        }
        finally
        {
            btn.IsEnabled = true;
            btn.Content = "Check for Updates";
        }
    }

    /// <summary>
    /// The checks run in a fixed order and stop at the first failure. Settings are only assigned
    /// after every check has passed, so a failed save leaves _settings as it was. Output
    /// directories, however, are created before the transcode count is checked. An invalid count
    /// can therefore still leave new folders behind.
    /// </summary>
    private async void BtnSave_Click(object? sender, RoutedEventArgs e)
    {
        // Validate inputs
        var txtMakeMKVPath = this.FindControl<TextBox>("txtMakeMKVPath");
        var txtHandBrakePath = this.FindControl<TextBox>("txtHandBrakePath");
        var txtFileBotPath = this.FindControl<TextBox>("txtFileBotPath");
        var txtMovieFolder = this.FindControl<TextBox>("txtMovieFolder");
        var txtTVFolder = this.FindControl<TextBox>("txtTVFolder");
        var txtTempFolder = this.FindControl<TextBox>("txtTempFolder");
        var chkSkipFileBot = this.FindControl<CheckBox>("chkSkipFileBot");
        var numMaxTranscodes = this.FindControl<NumericUpDown>("numMaxTranscodes");

        if (string.IsNullOrWhiteSpace(txtMakeMKVPath.Text))
        {
            await ShowMessageBox("Validation Error", "Please specify the MakeMKV path.");
            return;
        }

        if (string.IsNullOrWhiteSpace(txtHandBrakePath.Text))
        {
            await ShowMessageBox("Validation Error", "Please specify the HandBrake path.");
            return;
        }

        // The FileBot path is only required when "Skip FileBot" is unchecked. An indeterminate
        // checkbox (null) counts as unchecked.
        if (!(chkSkipFileBot.IsChecked ?? false) && string.IsNullOrWhiteSpace(txtFileBotPath.Text))
        {
            await ShowMessageBox("Validation Error", "Please specify the FileBot path or enable 'Skip FileBot'.");
            return;
        }

        if (string.IsNullOrWhiteSpace(txtMovieFolder.Text))
        {
            await ShowMessageBox("Validation Error", "Please specify the Movie output folder.");
            return;
        }

        if (string.IsNullOrWhiteSpace(txtTVFolder.Text))
        {
            await ShowMessageBox("Validation Error", "Please specify the TV Show output folder.");
            return;
        }

        // Validate paths exist
        if (_platformService.IsWindows)
        {
            // Existence checks run only on Windows. A bare command name (makemkvcon or
            // HandBrakeCLI, in any letter case) skips the file check. A missing file only warns,
            // and "Yes" continues with the save.
            if (!File.Exists(txtMakeMKVPath.Text) && !txtMakeMKVPath.Text.Equals("makemkvcon", StringComparison.OrdinalIgnoreCase))
            {
                if (!await ShowConfirmDialog("Warning", "MakeMKV executable not found at specified path. Save anyway?"))
                    return;
            }

            if (!File.Exists(txtHandBrakePath.Text) && !txtHandBrakePath.Text.Equals("HandBrakeCLI", StringComparison.OrdinalIgnoreCase))
            {
                if (!await ShowConfirmDialog("Warning", "HandBrake executable not found at specified path. Save anyway?"))
                    return;
            }
        }

        // Create output directories
        try
        {
            // CreateDirectory does nothing for a folder that already exists. The temp folder is
            // optional and is only created when its box is non-blank.
            Directory.CreateDirectory(txtMovieFolder.Text);
            Directory.CreateDirectory(txtTVFolder.Text);
            if (!string.IsNullOrWhiteSpace(txtTempFolder.Text))
            {
                Directory.CreateDirectory(txtTempFolder.Text);
            }
        }
        catch (Exception ex)
        {
            await ShowMessageBox("Error", $"Failed to create output directories:\n{ex.Message}");
            return;
        }

        // Validate max concurrent transcodes
        int maxConcurrentTranscodes = (int)numMaxTranscodes.Value.GetValueOrDefault();
        // A null control value becomes 0 and is rejected here. The decimal is truncated by the int
        // cast, so 2.7 is saved as 2.
        if (maxConcurrentTranscodes < 1)
        {
            await ShowMessageBox("Validation Error", "Max Concurrent Transcodes must be at least 1.");
            return;
        }

        // Save Temp folder path
        _settings.TempFolder = txtTempFolder.Text;

        // Save settings
        _settings.MakeMKVPath = txtMakeMKVPath.Text;
        _settings.HandBrakePath = txtHandBrakePath.Text;
        _settings.FileBotPath = txtFileBotPath.Text;
        var txtMpvPath = this.FindControl<TextBox>("txtMpvPath");
        // A blank mpv path is stored as null, while a blank mkvmerge path is stored as an empty
        // string.
        _settings.MpvPath = string.IsNullOrWhiteSpace(txtMpvPath.Text) ? null : txtMpvPath.Text;
        var txtMkvMergePath = this.FindControl<TextBox>("txtMkvMergePath");
        _settings.MkvMergePath = txtMkvMergePath.Text ?? "";
        _settings.MovieFolder = txtMovieFolder.Text;
        _settings.TVFolder = txtTVFolder.Text;
        _settings.SkipFileBot = chkSkipFileBot.IsChecked ?? false;
        _settings.MaxConcurrentTranscodes = maxConcurrentTranscodes;
        var chkCheckDeps = this.FindControl<CheckBox>("chkCheckDependencyUpdatesOnStartup");
        // If the checkbox is not found, the startup dependency-check setting keeps its previous
        // value.
        if (chkCheckDeps != null)
            _settings.CheckForDependencyUpdatesOnStartup = chkCheckDeps.IsChecked ?? false;

        var cmbTVPattern = this.FindControl<ComboBox>("cmbTVPattern")!;
        var cmbMoviePattern = this.FindControl<ComboBox>("cmbMoviePattern")!;
        var txtCustomTVPattern = this.FindControl<TextBox>("txtCustomTVPattern")!;
        var txtCustomMoviePattern = this.FindControl<TextBox>("txtCustomMoviePattern")!;

        // The last entry in each pattern list is the custom choice and takes the text box's
        // contents. For example, with four TV patterns, index 3 uses txtCustomTVPattern, index 1
        // uses _tvPatterns[1].pattern, and index -1 (nothing selected) leaves the saved pattern
        // unchanged.
        if (cmbTVPattern.SelectedIndex == _tvPatterns.Count - 1)
            _settings.FileBotTVPattern = txtCustomTVPattern.Text ?? "";
        else if (cmbTVPattern.SelectedIndex >= 0)
            _settings.FileBotTVPattern = _tvPatterns[cmbTVPattern.SelectedIndex].pattern;

        if (cmbMoviePattern.SelectedIndex == _moviePatterns.Count - 1)
            _settings.FileBotMoviePattern = txtCustomMoviePattern.Text ?? "";
        else if (cmbMoviePattern.SelectedIndex >= 0)
            _settings.FileBotMoviePattern = _moviePatterns[cmbMoviePattern.SelectedIndex].pattern;

        _settings.Save();

        // Close runs only after the user dismisses the confirmation, because the dialog is
        // awaited.
        await ShowMessageBox("Settings Saved", "Settings have been saved successfully.");
        Close();
    }

    /// <summary>
    /// Builds a fixed-size, modal OK dialog centred on this window. The returned task completes
    /// when the dialog closes, by OK or by the title bar.
    /// </summary>
    private async Task ShowMessageBox(string title, string message)
    {
        var messageBox = new Window
        {
            Title = title,
            Width = 400,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 20 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        var btnOk = new Button
        {
            Content = "OK",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Width = 80
        };
        btnOk.Click += (s, e) => messageBox.Close();
        panel.Children.Add(btnOk);

        messageBox.Content = panel;
        await messageBox.ShowDialog(this);
    }

    private async Task<bool> ShowConfirmDialog(string title, string message)
    {
        // Keeps only the Yes/No result; no checkbox text is passed, so no checkbox appears.
        var (result, _) = await ShowConfirmDialog(title, message, null);
        return result;
    }

    /// <summary>
    /// The result starts as false, so closing the window without pressing a button counts as "No".
    /// The checkbox state is read only when Yes or No is clicked; in every other case it stays
    /// false. The checkbox is added only when checkboxText is non-empty.
    /// </summary>
    private async Task<(bool Result, bool CheckboxChecked)> ShowConfirmDialog(string title, string message, string? checkboxText)
    {
        var messageBox = new Window
        {
            Title = title,
            Width = 400,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        bool result = false;
        bool checkboxChecked = false;
        var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 20 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        CheckBox? checkbox = null;
        if (!string.IsNullOrEmpty(checkboxText))
        {
            checkbox = new CheckBox
            {
                Content = checkboxText,
                Margin = new Avalonia.Thickness(0, 10, 0, 0)
            };
            panel.Children.Add(checkbox);
        }

        var buttonPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Spacing = 10
        };

        var btnYes = new Button { Content = "Yes", Width = 80 };
        btnYes.Click += (s, e) =>
        {
            result = true;
            if (checkbox != null)
                checkboxChecked = checkbox.IsChecked ?? false;
            messageBox.Close();
        };

        var btnNo = new Button { Content = "No", Width = 80 };
        btnNo.Click += (s, e) =>
        {
            result = false;
            if (checkbox != null)
                checkboxChecked = checkbox.IsChecked ?? false;
            messageBox.Close();
        };

        buttonPanel.Children.Add(btnYes);
        buttonPanel.Children.Add(btnNo);
        panel.Children.Add(buttonPanel);

        messageBox.Content = panel;
        await messageBox.ShowDialog(this);
        // The lambdas set the captured locals before the window closes. Because ShowDialog is
        // awaited, both values are final by the time they are returned.
        return (result, checkboxChecked);
    }

    // ── Dependency row helpers ────────────────────────────────────────────────

    /// <summary>Runs the dependency scan for every row in parallel.</summary>
    private async Task RefreshAllDependencyRowsAsync()
    {
        // Every row's check is started before any is awaited. The task completes only when all of
        // them finish.
        await Task.WhenAll(_depRows.Select(row => RefreshDependencyRowAsync(row.Descriptor.Key)));
    }

    /// <summary>Checks a single dependency and updates its row in the settings window.</summary>
    private async Task RefreshDependencyRowAsync(string key)
    {
        // An unknown key, or a row whose button is not found, is ignored without error.
        var row = _depRows.Find(r => r.Descriptor.Key == key);
        if (row == null) return;

        var btn = this.FindControl<Button>(row.ButtonName);
        if (btn == null) return;

        // Determine the configured path (what the user has typed / loaded from saved settings).
        string? configuredPath = GetConfiguredPathForRow(row);

        try
        {
            var result = await _depCheckService.CheckAsync(row.Descriptor, configuredPath, false);
            // The result is cached in _depResults so the HandBrake GUI install can reuse it
            // instead of checking again.
            _depResults[key] = result;
            ApplyResultToButton(btn, result);
            ApplyMissingFieldStyle(row, result);
            if (key == "handbrake")
                ApplyHandBrakeGuiNote(result);

            // When a dependency is found, fill/update its settings text field.
            if (result.Found && result.InstalledPath != null)
            {
                var txt = this.FindControl<TextBox>(row.PathTextBoxName);
                if (txt != null)
                    txt.Text = result.InstalledPath;

                // Persist the detected path in AppSettings so the user doesn't need to
                // press Save again for auto-detected locations.
                PersistResolvedPath(row, result.InstalledPath);
            }
            else
            {
                // When the dependency is not found, the box is cleared unless it names a file
                // that exists, so a path the user typed is kept.
                var txt = this.FindControl<TextBox>(row.PathTextBoxName);
                // File.Exists returns false for null or empty text, so an empty box stays empty.
                if (txt != null && !File.Exists(txt.Text)) txt.Text = "";
            }
        }
        catch
        {
            // If the check throws, the button is reset to an enabled "Check", so the user can
            // retry. The cached result and the field styles are left unchanged.
            btn.Content = "Check";
            btn.IsEnabled = true;
        }
    }

    // ── HandBrakeCLI GUI runtime indicator ────────────────────────────────────

    private void ApplyHandBrakeGuiNote(DependencyResult result)
    {
        // The note row is shown only when HandBrake was found but its GUI component is missing.
        // The note text is replaced only when the result carries a non-empty GuiNote; otherwise
        // the previous text stays.
        var noteRow = this.FindControl<Grid>("HandBrakeGuiNoteRow");
        var noteText = this.FindControl<TextBlock>("txtHandBrakeGuiNote");
        if (noteRow == null) return;

        bool show = result.Found && result.GuiComponentMissing;
        noteRow.IsVisible = show;
        if (show && noteText != null && !string.IsNullOrEmpty(result.GuiNote))
            noteText.Text = result.GuiNote;
    }

    private async Task OnInstallHandBrakeGuiClickedAsync()
    {
        var btnGui = this.FindControl<Button>("btnInstallHandBrakeGui");
        if (btnGui == null) return;

        // Reuses the last cached HandBrake result. If no check has run yet, it checks now, using
        // the path currently in the box.
        if (!_depResults.TryGetValue("handbrake", out var existingResult))
            existingResult = await _depCheckService.CheckAsync(DependencyCatalog.HandBrake, GetConfiguredPathForHandBrake(), false);

        // The button stays disabled while the progress window runs, and finally re-enables it even
        // if the install throws. Such an exception is not caught here and passes to the caller.
        btnGui.IsEnabled = false;
        try
        {
            var result = await DependencyProgressWindow.RunAsync(
                this, DependencyCatalog.HandBrake, existingResult, _depCheckService, true);

            // The install result replaces the cached one and updates the button, field style and
            // note. Unlike RefreshDependencyRowAsync, this path does not change the path box or
            // persist a path.
            _depResults["handbrake"] = result;
            var btn = this.FindControl<Button>("btnDepHandBrake");
            if (btn != null)
                ApplyResultToButton(btn, result);

            var hbRow = _depRows.Find(r => r.Descriptor.Key == "handbrake");
            if (hbRow != null)
                ApplyMissingFieldStyle(hbRow, result);

            ApplyHandBrakeGuiNote(result);
        }
        finally
        {
            btnGui.IsEnabled = true;
        }
    }

    // ── Settings path helpers ─────────────────────────────────────────────────

    /// <summary>Returns any explicit user-selected path for the HandBrake row.</summary>
    private string? GetConfiguredPathForHandBrake()
    {
        // Returns null when no HandBrake row exists.
        var row = _depRows.Find(r => r.Descriptor.Key == "handbrake");
        return row != null ? GetConfiguredPathForRow(row) : null;
    }

    /// <summary>Returns any explicit user-selected path for a dependency row.</summary>
    private string? GetConfiguredPathForRow(DepRowBinding row)
    {
        // A missing box, or blank or whitespace text, gives null. The check service then gets null
        // rather than an empty path.
        var txt = this.FindControl<TextBox>(row.PathTextBoxName)?.Text;
        return string.IsNullOrWhiteSpace(txt) ? null : txt;
    }

    /// <summary>Writes a resolved binary path back to AppSettings and saves them.</summary>
    private void PersistResolvedPath(DepRowBinding row, string resolvedPath)
    {
        try
        {
            // Keys not listed here change no field, but the settings are still saved. Any
            // exception from Save is caught and discarded, so the dependency refresh carries on.
            switch (row.Descriptor.Key)
            {
                case "makemkv":    _settings.MakeMKVPath  = resolvedPath; break;
                case "handbrake":  _settings.HandBrakePath = resolvedPath; break;
                case "filebot":    _settings.FileBotPath  = resolvedPath; break;
                case "mpv":        _settings.MpvPath      = resolvedPath; break;
                case "mkvtoolnix": _settings.MkvMergePath = resolvedPath; break;
            }
            _settings.Save();
        }
        catch { }
    }

    // ── Button label / style helpers ──────────────────────────────────────────

    private static void ApplyResultToButton(Button btn, DependencyResult result)
    {
        // The label and enabled state come straight from the result. The tooltip is built from the
        // status: for Outdated it joins the installed and latest versions with an arrow. For any
        // status not listed it falls back to the result's Error, or "Status unknown".
        btn.Content     = result.ButtonLabel;
        btn.IsEnabled   = result.ButtonEnabled;
        var tooltipText = result.Status switch
        {
            DependencyStatus.Missing =>
                result.LatestVersion != null ? $"Not installed (latest {result.LatestVersion})" : "Not installed",
            DependencyStatus.Outdated =>
                $"Installed: {result.InstalledVersion}  →  Latest: {result.LatestVersion}",
            DependencyStatus.UpToDate => $"Up to date (v{result.InstalledVersion})",
            _ => result.Error ?? "Status unknown"
        };
        ToolTip.SetTip(btn, tooltipText);
    }

    /// <summary>
    /// Adds / removes a "depMissing" style class on the paired TextBox so that
    /// missing required fields are visually highlighted.
    /// </summary>
    private void ApplyMissingFieldStyle(DepRowBinding row, DependencyResult result)
    {
        var txt = this.FindControl<TextBox>(row.PathTextBoxName);
        if (txt == null) return;

        // The Contains check keeps the class from being added twice. Every status other than
        // Missing removes the class and clears the tooltip; removing a class that is absent has no
        // effect.
        if (result.Status == DependencyStatus.Missing)
        {
            if (!txt.Classes.Contains("depMissing"))
                txt.Classes.Add("depMissing");
            ToolTip.SetTip(txt, $"{row.Descriptor.DisplayName} not detected. Click Install or Browse to locate it.");
        }
        else
        {
            txt.Classes.Remove("depMissing");
            ToolTip.SetTip(txt, null);
        }
    }
}
