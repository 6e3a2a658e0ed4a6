/*
 * Shows a modal dialog that collects a DVDCompare URL for one disc of a show's season, or lets the
 * user skip that disc. The static ShowDialog builds the window, titles it, optionally prefills the
 * text box, awaits closing, then returns the two fields that the OK and Skip handlers set before
 * closing. Closing the window any other way returns a null URL with skipped false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Threading.Tasks;

namespace AutoRipper.Views;

public partial class DVDCompareUrlInputWindow : Window
{
    private string? _enteredUrl;
    private bool _skipped;

    public DVDCompareUrlInputWindow()
    {
        InitializeComponent();
        SetupEventHandlers();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void SetupEventHandlers()
    {
        var txtUrl = this.FindControl<TextBox>("txtUrl")!;
        var btnOK = this.FindControl<Button>("btnOK")!;
        var btnSkip = this.FindControl<Button>("btnSkip")!;

        btnOK.Click += (s, e) =>
        {
            // Trimming turns whitespace-only input into an empty string rather than null, so
            // callers may get "" with skipped false.
            _enteredUrl = txtUrl.Text?.Trim();
            _skipped = false;
            Close();
        };

        btnSkip.Click += (s, e) =>
        {
            _enteredUrl = null;
            _skipped = true;
            Close();
        };
    }

    public static async Task<(string? url, bool skipped)> ShowDialog(Window owner, string showTitle, int season, string discLabel, string? prefilledUrl = null)
    {
        var window = new DVDCompareUrlInputWindow();
        // Season is zero-padded to two digits, so season 3 gives "S03".
        window.Title = $"DVDCompare URL - {showTitle} S{season:D2} Disc {discLabel}";

        if (!string.IsNullOrEmpty(prefilledUrl))
        {
            var txtUrl = window.FindControl<TextBox>("txtUrl")!;
            txtUrl.Text = prefilledUrl;
        }

        await window.ShowDialog(owner);

        return (window._enteredUrl, window._skipped);
    }
}
