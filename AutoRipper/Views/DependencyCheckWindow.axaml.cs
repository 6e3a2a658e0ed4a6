/*
 * Shows a modal window that checks each catalogued dependency in parallel and then installs, one
 * at a time, the ones the user leaves checked. ShowAsync hooks the Opened event, so
 * RunInitialCheckAsync builds one row per descriptor, wires select-all and the two buttons, and
 * awaits every CheckOneRowAsync before install is enabled. Each Row ties a descriptor to its
 * latest result and to the checkbox and status label BuildRowControl made for it, and
 * UpdateRowVisual maps a result onto that text, colour and checkbox state. RunInstallSelectedAsync
 * walks the checked rows, reports each result through OnDependencyUpdated, gathers post-install
 * notes for the bottom panel and may prompt for a licence.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AutoRipper.Dependencies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AutoRipper.Views;

/// <summary>
/// Dependency health check.
///
/// Each dependency gets its own row with a checkbox + status text. Missing and
/// outdated ones are pre-checked; anything that needs a follow-up action after
/// installing surfaces in its own panel at the bottom so it doesn't get buried.
/// </summary>
public partial class DependencyCheckWindow : Window
{
    /// <summary>
    /// Raised once per queued row after its result is stored, including failed installs, since the
    /// catch path still builds a result to pass on.
    /// </summary>
    public Action<DependencyResult>? OnDependencyUpdated { get; set; }

    /// <summary>
    /// CheckBox and StatusLabel stay null until BuildRowControl runs; Result stays null until the
    /// row's check completes.
    /// </summary>
    private sealed class Row
    {
        public required DependencyDescriptor Descriptor { get; init; }
        public DependencyResult? Result { get; set; }
        public CheckBox? CheckBox { get; set; }
        public TextBlock? StatusLabel { get; set; }
    }

    private readonly DependencyCheckService _checkService = new();
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Holds "Name: note" lines and is cleared at the start of every install run, so notes from an
    /// earlier run don't carry over.
    /// </summary>
    private readonly List<string> _actionNeeded = new();

    public DependencyCheckWindow()
    {
        InitializeComponent();
    }

    public static async Task ShowAsync(Window owner)
    {
        var win = new DependencyCheckWindow();
        // ShowDialog's task completes only when the window closes, so the check is started from
        // Opened and the dialog is already on screen while rows read "Checking...".
        win.Opened += async (_, _) => await win.RunInitialCheckAsync();
        await win.ShowDialog(owner);
    }

    private async Task RunInitialCheckAsync()
    {
        var itemsPanel = this.FindControl<StackPanel>("ItemsPanel")!;
        var subText = this.FindControl<TextBlock>("SubText")!;
        var btnInstall = this.FindControl<Button>("btnInstallSelected")!;
        var chkSelectAll = this.FindControl<CheckBox>("chkSelectAll")!;

        // Install stays disabled until every check finishes, so the queue is never built from
        // partial results.
        btnInstall.IsEnabled = false;
        itemsPanel.Children.Clear();
        _rows.Clear();

        foreach (var d in DependencyCatalog.All)
        {
            var row = new Row { Descriptor = d };
            _rows.Add(row);
            itemsPanel.Children.Add(BuildRowControl(row, "Checking..."));
        }

        subText.Text = "Checking installed tools and latest versions...";

        chkSelectAll.IsCheckedChanged += (_, _) =>
        {
            bool all = chkSelectAll.IsChecked == true;
            // Only enabled boxes change, so up-to-date and failed rows keep the disabled,
            // unchecked state UpdateRowVisual gave them.
            foreach (var row in _rows.Where(r => r.CheckBox != null && r.CheckBox.IsEnabled))
                row.CheckBox!.IsChecked = all;
        };

        this.FindControl<Button>("btnInstallSelected")!.Click += async (_, _) => await RunInstallSelectedAsync();
        this.FindControl<Button>("btnCloseWindow")!.Click += (_, _) => Close();

        // Check every dependency in parallel for speed, but update the UI as each one is done.
        var tasks = _rows.Select(row => CheckOneRowAsync(row)).ToArray();
        await Task.WhenAll(tasks);

        // If the box was not already checked, this fires the handler above and checks every
        // enabled row, that is each Missing or Outdated one.
        chkSelectAll.IsChecked = true;
        // For example, if all tools are up to date, or every check failed, there is nothing to
        // install and the button stays off.
        btnInstall.IsEnabled = _rows.Any(r => r.Result?.Status is DependencyStatus.Missing or DependencyStatus.Outdated);
        subText.Text = "Review the results below. Missing or outdated tools are pre-selected: " +
                       "uncheck any you want to skip.";
    }

    private async Task CheckOneRowAsync(Row row)
    {
        DependencyResult result;
        // Any exception becomes an Unknown result carrying the message, so one failing tool can't
        // fault Task.WhenAll and leave the other rows unfinished.
        try { result = await _checkService.CheckAsync(row.Descriptor); }
        catch (Exception ex) { result = new DependencyResult { Key = row.Descriptor.Key, DisplayName = row.Descriptor.DisplayName, Status = DependencyStatus.Unknown, Error = ex.Message }; }

        row.Result = result;
        // The check's continuation may run off the UI thread, so control updates are marshalled
        // through the dispatcher.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => UpdateRowVisual(row));
    }

    /// <summary>
    /// Columns are the checkbox (Auto), the name (fixed 140) and the status, which takes the rest
    /// and wraps; the checkbox starts disabled until a result arrives.
    /// </summary>
    private Control BuildRowControl(Row row, string initialStatus)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,140,*"),
            Margin = new Thickness(10, 8),
        };
        var cb = new CheckBox { IsEnabled = false, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(cb, 0);
        row.CheckBox = cb;

        var name = new TextBlock { Text = row.Descriptor.DisplayName, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(name, 1);

        var status = new TextBlock { Text = initialStatus, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(status, 2);
        row.StatusLabel = status;

        grid.Children.Add(cb);
        grid.Children.Add(name);
        grid.Children.Add(status);

        return new Border
        {
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#3A3A3A")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
    }

    private void UpdateRowVisual(Row row)
    {
        if (row.StatusLabel == null || row.CheckBox == null) return;
        // Both callers store Result before calling, so it is non-null here.
        var r = row.Result!;
        switch (r.Status)
        {
            case DependencyStatus.Missing:
                row.StatusLabel.Text = "Not installed" + (r.LatestVersion != null ? $" (latest {r.LatestVersion})" : "");
                row.StatusLabel.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF8C5A"));
                row.CheckBox.IsEnabled = true;
                row.CheckBox.IsChecked = true;
                break;
            case DependencyStatus.Outdated:
                row.StatusLabel.Text = $"{r.InstalledVersion} → {r.LatestVersion} (update available)";
                row.StatusLabel.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#FF8C5A"));
                row.CheckBox.IsEnabled = true;
                row.CheckBox.IsChecked = true;
                break;
            case DependencyStatus.UpToDate:
                row.StatusLabel.Text = $"Up to date (v{r.InstalledVersion})";
                row.StatusLabel.Foreground = Brushes.LightGreen;
                row.CheckBox.IsEnabled = false;
                row.CheckBox.IsChecked = false;
                break;
            // Covers Unknown and any other status; the box is disabled but its IsChecked is left
            // as it was.
            default:
                row.StatusLabel.Text = r.Error != null ? $"Check failed: {r.Error}" : "Unknown";
                row.StatusLabel.Foreground = Brushes.Gray;
                row.CheckBox.IsEnabled = false;
                break;
        }
    }

    private async Task RunInstallSelectedAsync()
    {
        var btnInstall = this.FindControl<Button>("btnInstallSelected")!;
        var btnClose = this.FindControl<Button>("btnCloseWindow")!;
        var subText = this.FindControl<TextBlock>("SubText")!;

        // A row must be both checked and still Missing or Outdated, so rows that were installed on
        // an earlier run drop out when it is re-run.
        var queue = _rows.Where(r => r.CheckBox?.IsChecked == true && r.Result != null &&
                                     r.Result.Status is DependencyStatus.Missing or DependencyStatus.Outdated).ToList();
        if (queue.Count == 0) return;

        btnInstall.IsEnabled = false;
        // Close is locked while installs run, so the window can't be closed mid-loop.
        btnClose.IsEnabled = false;
        _actionNeeded.Clear();

        // handled counts results with Found set, skipped counts the rest; with three queued and
        // two found, the summary reads "2 succeeded, 1 need attention".
        int handled = 0, skipped = 0;
        foreach (var row in queue)
        {
            subText.Text = $"Installing {row.Descriptor.DisplayName}...";
            row.StatusLabel!.Text = "Installing...";
            row.StatusLabel.Foreground = Brushes.White;

            DependencyResult result;
            try
            {
                // Installs run one after another, each awaited; an exception is recorded as
                // Missing with its message so the loop moves on to the next row.
                result = await DependencyProgressWindow.RunAsync(this, row.Descriptor, row.Result, _checkService, guiOnly: false);
            }
            catch (Exception ex)
            {
                result = new DependencyResult { Key = row.Descriptor.Key, DisplayName = row.Descriptor.DisplayName, Status = DependencyStatus.Missing, Error = ex.Message };
            }

            row.Result = result;
            UpdateRowVisual(row);
            if (result.Found) handled++; else skipped++;

            if (!string.IsNullOrEmpty(result.PostInstallNote))
                _actionNeeded.Add($"{row.Descriptor.DisplayName}: {result.PostInstallNote}");

            OnDependencyUpdated?.Invoke(result);

            // Licence prompting only follows a successful install and is awaited, so a prompt
            // never overlaps the next install.
            if (result.Found && row.Descriptor.RequiresLicense)
                await OfferLicenseIfNeededAsync(row.Descriptor, result);
        }

        subText.Text = skipped == 0
            ? $"Done. {handled} tool(s) installed/updated successfully."
            : $"Done. {handled} succeeded, {skipped} need attention (see status above).";

        if (_actionNeeded.Count > 0)
        {
            var panel = this.FindControl<Border>("ActionNeededPanel")!;
            var list = this.FindControl<ItemsControl>("ActionNeededList")!;
            // A copy is bound, so a later Clear of _actionNeeded on a re-run does not empty the
            // list already shown.
            list.ItemsSource = _actionNeeded.ToList();
            panel.IsVisible = true;
        }

        btnClose.IsEnabled = true;
        // Allow re-running (e.g. after the user fixed an item manually).
        btnInstall.IsEnabled = _rows.Any(r => r.CheckBox?.IsEnabled == true && r.Result?.Status is DependencyStatus.Missing or DependencyStatus.Outdated);
    }

    /// <summary>
    /// Dispatches on the descriptor key; any other key does nothing, and every exception is
    /// swallowed so the install loop keeps going.
    /// </summary>
    private async Task OfferLicenseIfNeededAsync(DependencyDescriptor d, DependencyResult result)
    {
        try
        {
            if (d.Key == "makemkv")
            {
                if (!LicenseActivation.IsMakeMkvLicensed())
                    await LicenseEntryWindow.ShowForMakeMkvAsync(this);
            }
            else if (d.Key == "filebot")
            {
                // Prefers the path the install reported and otherwise falls back to the resolver's
                // first item; if both are null, no prompt is shown.
                var path = result.InstalledPath ?? new DependencyResolver().Resolve(d).Item1;
                if (path != null && !LicenseActivation.IsFileBotLicensed(path))
                    await LicenseEntryWindow.ShowForFileBotAsync(this, path);
            }
        }
        catch { /* license entry is best-effort; never block the check flow on it */ }
    }
}
