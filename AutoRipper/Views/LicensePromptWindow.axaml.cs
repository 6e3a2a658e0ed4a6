/*
 * Modal prompt that collects a license key or opens a purchase page in the system browser. The two
 * click handlers report problems by replacing the message label's text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AutoRipper.Views
{
    public partial class LicensePromptWindow : Window
    {
        private TextBlock? _messageLabel;
        private TextBox? _licenseKeyTextBox;
        private Button? _activateButton;
        private Button? _buyLicenseButton;

        public bool DialogResult { get; private set; } = false;
        public string EnteredKey { get; private set; } = "";

        public LicensePromptWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The controls are looked up by the chained constructor first, so the label exists when
        /// the message is set.
        /// </summary>
        public LicensePromptWindow(string message) : this()
        {
            if (_messageLabel != null)
            {
                _messageLabel.Text = message;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            _messageLabel = this.FindControl<TextBlock>("MessageLabel");
            _licenseKeyTextBox = this.FindControl<TextBox>("LicenseKeyTextBox");
            _activateButton = this.FindControl<Button>("ActivateButton");
            _buyLicenseButton = this.FindControl<Button>("BuyLicenseButton");

            _activateButton.Click += ActivateButton_Click;
            _buyLicenseButton.Click += BuyLicenseButton_Click;
        }

        private void ActivateButton_Click(object? sender, RoutedEventArgs e)
        {
            // Whitespace-only input trims to empty and counts as no key.
            EnteredKey = _licenseKeyTextBox?.Text?.Trim() ?? "";

            if (!string.IsNullOrEmpty(EnteredKey))
            {
                DialogResult = true;
                // Passing true to Close also returns it to a caller awaiting ShowDialog.
                Close(true);
            }
            else
            {
                _messageLabel!.Text = "Please enter a license key.";
            }
        }

        private void BuyLicenseButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                string url = "https://store.example/buy-license";

                // Picks a launcher per platform; on any other platform nothing is opened.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // UseShellExecute lets the shell open the address with the default browser.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Process.Start("xdg-open", url);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", url);
                }
            }
            catch (System.Exception ex)
            {
                // A launcher failure is shown in the dialog and also written to the console.
                _messageLabel!.Text = $"Failed to open buy link: {ex.Message}";
                System.Console.WriteLine($"Failed to open buy link: {ex.Message}");
            }
        }
    }
}
