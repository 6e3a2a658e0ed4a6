/*
 * Handles a dependency row's button click in the settings window. It disables the button, then
 * reuses the cached check result or runs a fresh check, and stops there if the tool is up to date.
 * Otherwise it runs the progress window and stores the outcome in the shared `_depResults` cache.
 * It then restyles the row, writes any installed path into the row's text box and settings, and
 * asks for a MakeMkv or FileBot license when one is still missing. Checking all dependencies opens
 * the check window and then refreshes every row.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AutoRipper.Dependencies;

namespace AutoRipper.Views;

public partial class SettingsWindow : Window
{
    private async Task OnDependencyButtonClickAsync(DepRowBinding row)
    {
        var btn = this.FindControl<Button>(row.ButtonName);
        if (btn is null) return;

        btn.IsEnabled = false;

        // A fresh check runs when there is no cache entry or the entry is Unknown or UpToDate, so
        // an up-to-date result is confirmed again before the click ends early. Any other cached
        // status is reused as it stands.
        if (!_depResults.TryGetValue(row.Descriptor.Key, out var cached)
            || cached.Status == DependencyStatus.Unknown
            || cached.Status == DependencyStatus.UpToDate)
        {
            cached = await _depCheckService.CheckAsync(
                row.Descriptor,
                GetConfiguredPathForRow(row),
                false);
        }

        // An up-to-date tool needs no install or update, so the click ends here and the button
        // is enabled again.
        if (cached.Status == DependencyStatus.UpToDate) { btn.IsEnabled = true; return; }

        try
        {
            var final = await DependencyProgressWindow.RunAsync(
                owner: this,
                descriptor: row.Descriptor,
                before: cached,
                checkService: _depCheckService,
                guiOnly: false);

            // The result is cached before anything else, so the finally block reads this result's
            // ButtonEnabled.
            _depResults[row.Descriptor.Key] = final;
            ApplyResultToButton(btn, final);
            ApplyMissingFieldStyle(row, final);

            if (final.Found && final.InstalledPath != null)
            {
                var pathBox = this.FindControl<TextBox>(row.PathTextBoxName);
                if (pathBox is not null)
                    pathBox.Text = final.InstalledPath;
                PersistResolvedPath(row, final.InstalledPath);
            }

            if (final.Found && row.Descriptor.RequiresLicense)
            {
                if (row.Descriptor.Key == "makemkv" && !LicenseActivation.IsMakeMkvLicensed())
                {
                    await LicenseEntryWindow.ShowForMakeMkvAsync(this);
                }
                else if (row.Descriptor.Key == "filebot")
                {
                    // When the result carries no installed path, the path is resolved again from
                    // the descriptor and configured path, and Item1 of the returned tuple is used.
                    var path = final.InstalledPath ?? new DependencyResolver(6000).Resolve(
                        row.Descriptor,
                        GetConfiguredPathForRow(row)).Item1;
                    if (path is not null && !LicenseActivation.IsFileBotLicensed(path))
                        await LicenseEntryWindow.ShowForFileBotAsync(this, path);
                }
            }
        }
        finally
        {
            // If no result is cached, for example because RunAsync threw before one was stored,
            // the button is enabled.
            btn.IsEnabled = _depResults.TryGetValue(row.Descriptor.Key, out var r) ? r.ButtonEnabled : true;
        }
    }

    private async Task OnCheckAllDependenciesAsync()
    {
        await DependencyCheckWindow.ShowAsync(this);
        // The rows are refreshed only after the check window's task completes.
        await RefreshAllDependencyRowsAsync();
    }
}
