/*
 * Shows a modal popup listing outdated tools, one row per tool, each with its own Update button
 * and a checkbox to stop reminders for that version. ShowAsync creates the window, BuildRows fills
 * the ItemsPanel and the parallel _rows list, and then the window is shown as a dialog over the
 * owner. An Update click runs DependencyProgressWindow.RunAsync for that row only and passes the
 * outcome to OnDependencyUpdated. The row is then removed if the tool is up to date, or its status
 * is refreshed if not. Checkbox toggles write to the shared settings and save them at once, and an
 * update that leaves no rows closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using AutoRipper.Dependencies;

namespace AutoRipper.Views
{
    /// <summary>
    /// Granular, non-syncing notification popup for outdated tools.
    /// Each outdated tool gets its own row with its own Update button.
    /// Clicking a button updates only that tool - the other tools are untouched.
    /// Unlike DependencySyncWindow, this does NOT prompt for anything after each
    /// update; it closes once no rows remain.
    /// </summary>
    public partial class DependencyUpdatesNotificationWindow : Window
    {
        /// <summary>
        /// One checker instance is shared by every row's update and is passed to RunAsync.
        /// </summary>
        private readonly DependencyCheckService _checkService = new();
        /// <summary>
        /// Loaded once in the constructor; every skip toggle changes and saves this same instance.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Kept in step with the ItemsPanel children by BuildRows and RemoveRow; when it is empty
        /// after an update, the window closes.
        /// </summary>
        private readonly List<Row> _rows = new();

        /// <summary>
        /// Fires after each per-tool update attempt so the caller
        /// (MainWindow) can persist the new version to settings.
        /// </summary>
        public Action<DependencyResult>? OnDependencyUpdated { get; set; }


        public DependencyUpdatesNotificationWindow()
        {
            InitializeComponent();
            _settings = AppSettings.Load();
        }

        // ===================== PUBLIC ENTRY POINT =====================

        public static async Task ShowAsync(Window owner,
                                           IEnumerable<(DependencyDescriptor Descriptor, DependencyResult Result)> outdated,
                                           Action<DependencyResult>? onDependencyUpdated = null)
        {
            // The callback is set before rows exist, but it is only read after an Update click, so
            // setting it here is enough.
            var window = new DependencyUpdatesNotificationWindow
            {
                OnDependencyUpdated = onDependencyUpdated
            };
            // Must run after construction because it looks up named controls that
            // InitializeComponent creates. With an empty sequence the window still opens, says "0
            // tools", and stays open until Dismiss, because the close check only runs after an
            // update.
            window.BuildRows(outdated);
            // Completes only when the dialog closes.
            await window.ShowDialog(owner);
        }

        // ===================== ROWS =====================

        private void BuildRows(IEnumerable<(DependencyDescriptor Descriptor, DependencyResult Result)> outdated)
        {
            var panel = this.FindControl<StackPanel>("ItemsPanel")!;
            var subText = this.FindControl<TextBlock>("SubText")!;
            var dismissButton = this.FindControl<Button>("btnDismiss")!;

            // Both are cleared so the visual rows and _rows start from the same empty state.
            panel.Children.Clear();
            _rows.Clear();

            foreach (var (descriptor, result) in outdated)
            {
                var row = new Row { Descriptor = descriptor, Result = result };
                _rows.Add(row);
                panel.Children.Add(BuildRowControl(row));
            }

            // For example, 3 rows give "Newer versions are available for 3 tools."
            subText.Text = _rows.Count == 1
                ? "A newer version is available for the following tool."
                : $"Newer versions are available for {_rows.Count} tools.";

            // Dismiss simply closes the popup.
            dismissButton.Click += (_, _) => Close();
        }

        private Control BuildRowControl(Row row)
        {
            // The info column takes the remaining width and the Auto columns size to their
            // content.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Avalonia.Thickness(10, 8)
            };

            // Info column: name over a status line that shows the new version when
            // outdated or a result message when the update failed/completed.
            var nameStack = new StackPanel { Spacing = 2 };
            var nameLabel = new TextBlock { Text = row.Descriptor.DisplayName, FontWeight = Avalonia.Media.FontWeight.SemiBold };
            // Shows, for example, "1.2 → 1.3"; a null version renders as empty text on its side of
            // the arrow.
            var statusLabel = new TextBlock
            {
                Text = $"{row.Result.InstalledVersion} → {row.Result.LatestVersion}",
                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF8C5A")),
                FontSize = 12
            };
            var skipCheck = new CheckBox
            {
                Content = "Don't remind me again for this version",
                FontSize = 11,
                Margin = new Avalonia.Thickness(0, 2, 0, 0)
            };
            nameStack.Children.Add(nameLabel);
            nameStack.Children.Add(statusLabel);
            nameStack.Children.Add(skipCheck);
            Grid.SetColumn(nameStack, 0);

            // These references let OnUpdateClickedAsync rewrite the status and toggle the button
            // later.
            row.StatusLabel = statusLabel;
            row.SkipCheckBox = skipCheck;

            // Update button for just this tool.
            var updateButton = new Button
            {
                Content = "Update",
                Width = 90,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            Grid.SetColumn(updateButton, 1);
            row.UpdateButton = updateButton;

            grid.Children.Add(nameStack);
            grid.Children.Add(updateButton);

            var border = new Border
            {
                BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3A3A3A")),
                BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
                Child = grid
            };
            // RemoveRow removes this border from the panel.
            row.Container = border;

            // Persist the skip state immediately when toggled.
            skipCheck.IsCheckedChanged += (_, _) =>
            {
                // IsChecked is a nullable bool, so an indeterminate state matches neither branch.
                // Checking the box while LatestVersion is null stores nothing, and unchecking
                // removes the key whatever version was stored.
                if (skipCheck.IsChecked == true && row.Result.LatestVersion is not null)
                {
                    _settings.DependencyReminderSkip[row.Descriptor.Key] = row.Result.LatestVersion;
                    _settings.Save();
                }
                else if (skipCheck.IsChecked == false)
                {
                    _settings.DependencyReminderSkip.Remove(row.Descriptor.Key);
                    _settings.Save();
                }
            };

            // Exceptions from the update are caught inside OnUpdateClickedAsync, so none escape
            // this async event handler.
            updateButton.Click += async (_, _) => await OnUpdateClickedAsync(row);

            return border;
        }

        private async Task OnUpdateClickedAsync(Row row)
        {
            // Rows built by BuildRowControl always have both set; this guard only protects against
            // a bare Row.
            if (row.UpdateButton is null || row.StatusLabel is null) return;

            // Disabled so the same tool cannot be updated twice while the progress window runs.
            row.UpdateButton.IsEnabled = false;
            try
            {
                var result = await DependencyProgressWindow.RunAsync(
                    this, row.Descriptor, row.Result, _checkService, guiOnly: false);

                // Keep the row's result current so the status shows the outcome.
                row.Result = result;
                // Fires for every returned outcome, failures included, and before any row removal.
                OnDependencyUpdated?.Invoke(result);

                // UpToDate removes the row. Outdated means the target version was not reached, so
                // only the versions are refreshed. Any other status shows the error text or a
                // fallback message.
                if (result.Status == DependencyStatus.UpToDate)
                {
                    RemoveRow(row);
                }
                else if (result.Status == DependencyStatus.Outdated)
                {
                    row.StatusLabel.Text = $"{result.InstalledVersion} → {result.LatestVersion}";
                    row.UpdateButton.IsEnabled = true;
                }
                else
                {
                    row.StatusLabel.Text = result.Error ?? "Update did not complete - try again.";
                    row.UpdateButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // Catches failures from RunAsync or the callback; the row stays so the user can
                // retry.
                row.StatusLabel.Text = $"Update failed: {ex.Message}";
                row.UpdateButton.IsEnabled = true;
            }

            // If every row has been cleared, close the popup. Otherwise leave it
            // open so the user can update/dismiss the remaining tools.
            if (_rows.Count == 0 || _rows.All(r => r.Container is null))
                Close();
        }

        /// <summary>
        /// Removes the row from both the panel and _rows, then recounts the subtitle; for example,
        /// going from 2 rows to 1 switches to the singular message.
        /// </summary>
        private void RemoveRow(Row row)
        {
            var panel = this.FindControl<StackPanel>("ItemsPanel")!;
            if (row.Container is not null)
                panel.Children.Remove(row.Container);
            _rows.Remove(row);

            var subText = this.FindControl<TextBlock>("SubText")!;
            // This text is visible only until OnUpdateClickedAsync closes the window.
            if (_rows.Count == 0)
                subText.Text = "All tools are up to date.";
            else
                subText.Text = _rows.Count == 1
                    ? "A newer version is available for the following tool."
                    : $"Newer versions are available for {_rows.Count} tools.";
        }

        // ===================== PRIVATE TYPES =====================

        private sealed class Row
        {
            public required DependencyDescriptor Descriptor { get; init; }
            /// <summary>
            /// Settable because each update attempt replaces it with the newly returned result.
            /// </summary>
            public required DependencyResult Result { get; set; }
            /// <summary>
            /// These control references stay null until BuildRowControl assigns them.
            /// </summary>
            public Border? Container { get; set; }
            public TextBlock? StatusLabel { get; set; }
            public Button? UpdateButton { get; set; }
            public CheckBox? SkipCheckBox { get; set; }
        }
    }
}
