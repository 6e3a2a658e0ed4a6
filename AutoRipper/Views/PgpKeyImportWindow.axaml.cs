using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AutoRipper.Dependencies;

namespace AutoRipper.Views;

/// <summary>
/// Modal prompt shown when an AUR build fails because its PGP key isn't in
/// the user's keyring. Pre-fills the suspected key ID but still asks the
/// user to confirm the ID, so the user verifies the key rather than
/// trusting the parser unconditionally.
///
/// The window only records the user's choice; the caller runs the actual
/// import and retry.
/// </summary>
public partial class PgpKeyImportWindow : Window
{
    /// <summary>
    /// Result the caller reads after ShowDialog completes. Set by the
    /// button handlers right before Close() so the caller doesn't have to
    /// reach into control state itself.
    /// </summary>
    public PgpPromptResult? Result { get; private set; }

    public PgpKeyImportWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Convenience wrapper: show this window as a modal over `owner`, wire
    /// up Setup(), and return the user's choice once it closes. If the
    /// window is closed without a choice, Skip is returned.
    /// </summary>
    public static async Task<PgpPromptResult> ShowAsync(
        Window? owner,
        string keyId,
        string aurPackage,
        string logExcerpt)
    {
        var window = new PgpKeyImportWindow();
        // Setup must run before ShowDialog, because the Click handlers that set Result are
        // attached there.
        window.Setup(keyId, aurPackage, logExcerpt);
        // The null-forgiving operator only silences the compiler; a null owner still reaches
        // ShowDialog.
        await window.ShowDialog(owner!);
        // A null Result means the window closed without a button, for example via the title bar,
        // so it falls back to Skip with the original pre-filled key ID.
        return window.Result ?? new PgpPromptResult
        {
            Choice = PgpPromptChoice.Skip,
            KeyId = keyId
        };
    }

    /// <summary>
    /// Populate the prompt with the package name and pre-fill the key ID.
    /// Called right after construction, before ShowDialog.
    /// </summary>
    private void Setup(string? keyId, string aurPackage, string? logExcerpt)
    {
        var explainText   = this.FindControl<TextBlock>("ExplainText")!;
        var keyIdBox      = this.FindControl<TextBox>("KeyIdTextBox")!;
        var statusText    = this.FindControl<TextBlock>("StatusText")!;
        var btnSkip       = this.FindControl<Button>("btnSkip")!;
        var btnTerminal   = this.FindControl<Button>("btnOpenTerminal")!;
        var btnImportRetry = this.FindControl<Button>("btnImportRetry")!;

        // Replaces the XAML placeholder text with a version that names the package.
        explainText.Text = $"The AUR build for \"{aurPackage}\" failed PGP signature verification because the package's signing key isn't in your keyring yet. This is common on a fresh machine.";
        keyIdBox.Text = keyId;

        // Skip and Open Terminal keep the untrimmed box text and fall back to the passed keyId
        // only when the box text is null.
        btnSkip.Click += (_, _) =>
        {
            Result = new PgpPromptResult
            {
                Choice = PgpPromptChoice.Skip,
                KeyId = keyIdBox.Text ?? keyId
            };
            Close();
        };

        btnTerminal.Click += (_, _) =>
        {
            Result = new PgpPromptResult
            {
                Choice = PgpPromptChoice.OpenTerminalInstead,
                KeyId = keyIdBox.Text ?? keyId
            };
            Close();
        };

        // Import & Retry is the only path that rejects blank input; the key ID is trimmed, so "
        // ABCD1234 " becomes "ABCD1234", and whitespace-only text keeps the window open with a
        // status message.
        btnImportRetry.Click += (_, _) =>
        {
            var typedKeyId = (keyIdBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(typedKeyId))
            {
                statusText.Text = "Please enter a key ID, or use Skip / Open Terminal Instead.";
                return;
            }

            Result = new PgpPromptResult
            {
                Choice = PgpPromptChoice.ImportAndRetry,
                KeyId = typedKeyId
            };
            Close();
        };
    }
}
