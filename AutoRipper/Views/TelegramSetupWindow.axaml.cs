/*
 * Runs a modal dialog for entering a Telegram bot token, chat ID and an enabled flag. When built
 * with a service it first fills the form from AppSettings, and its buttons can look up the chat ID
 * from the bot, send a test message, save through the service and close, or cancel. The form's
 * controls are looked up by name after the markup loads, and most handlers check them for null
 * before use. The static ShowDialog opens the window, waits for it to close, then reads the result
 * flag and the current control values into a tuple.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AutoRipper.Services;
using System;
using System.Threading.Tasks;

namespace AutoRipper.Views
{
    public partial class TelegramSetupWindow : Window
    {
        /// <summary>
        /// Set by InitializeComponent from the named controls in the markup; the public properties
        /// and handlers guard against them being null.
        /// </summary>
        private TextBox _botTokenTextBox;
        private TextBox _chatIdTextBox;
        private CheckBox _enabledCheckBox;
        private Button _getChatIdButton;
        private Button _testButton;
        private Button _saveButton;
        private Button _cancelButton;
        private Button _helpLinkButton;
        private TextBlock _statusLabel;
        /// <summary>
        /// Null when the parameterless constructor is used; Test and Save then fall back to a new
        /// service, and the chat-ID auto-save is skipped.
        /// </summary>
        private readonly TelegramNotificationService _telegramService;

        // Public properties for the form values
        public string BotToken => _botTokenTextBox?.Text ?? "";
        /// <summary>
        /// Read live from the controls, so ShowDialog can still read them after the window has
        /// closed.
        /// </summary>
        public string ChatId => _chatIdTextBox?.Text ?? "";
        public bool Enabled => _enabledCheckBox?.IsChecked ?? false;
        /// <summary>
        /// Stays false unless Save completes; closing the window any other way leaves it false.
        /// </summary>
        public bool DialogResult { get; private set; }

        public TelegramSetupWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to this() first so the controls exist before LoadCurrentSettings writes into
        /// them.
        /// </summary>
        public TelegramSetupWindow(TelegramNotificationService telegramService) : this()
        {
            _telegramService = telegramService;
            LoadCurrentSettings();
        }

        /// <summary>
        /// The markup must be loaded before FindControl, because the named controls only exist
        /// after loading.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

            // Get references to controls
            _botTokenTextBox = this.FindControl<TextBox>("BotTokenTextBox");
            _chatIdTextBox = this.FindControl<TextBox>("ChatIdTextBox");
            _enabledCheckBox = this.FindControl<CheckBox>("EnabledCheckBox");
            _getChatIdButton = this.FindControl<Button>("GetChatIdButton");
            _testButton = this.FindControl<Button>("TestButton");
            _saveButton = this.FindControl<Button>("SaveButton");
            _cancelButton = this.FindControl<Button>("CancelButton");
            _helpLinkButton = this.FindControl<Button>("HelpLinkButton");
            _statusLabel = this.FindControl<TextBlock>("StatusLabel");

            // Wire up events
            _getChatIdButton.Click += GetChatIdButton_Click;
            _testButton.Click += TestButton_Click;
            _saveButton.Click += SaveButton_Click;
            _cancelButton.Click += CancelButton_Click;
            _helpLinkButton.Click += HelpLinkButton_Click;
        }

        /// <summary>
        /// Stored null strings become empty text. Only the service-taking constructor calls this,
        /// so the parameterless form keeps the markup's defaults.
        /// </summary>
        private void LoadCurrentSettings()
        {
            var settings = AppSettings.Load();

            _botTokenTextBox.Text = settings.TelegramBotToken ?? "";
            _chatIdTextBox.Text = settings.TelegramChatId ?? "";
            _enabledCheckBox.IsChecked = settings.TelegramEnabled;
        }

        /// <summary>
        /// Being async void, any exception escapes to the UI thread unless caught, which is why the
        /// whole body sits in one try block.
        /// </summary>
        private async void GetChatIdButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (_botTokenTextBox == null || string.IsNullOrWhiteSpace(_botTokenTextBox.Text))
                {
                    await ShowMessageBox("Please enter your bot token first.", "Token Required");
                    return;
                }

                UpdateStatus("Connecting to bot...", Avalonia.Media.Colors.Blue);

                // A throwaway service gets the typed token with an empty chat ID and notifications
                // off, so the lookup does not go through the shared service.
                var tempService = new TelegramNotificationService();
                tempService.SaveSettings(_botTokenTextBox.Text, "", false);

                // Run on background thread to avoid blocking UI
                var result = await Task.Run(async () =>
                {
                    return await tempService.GetChatIdFromBot();
                });

                // The tuple gives a success flag, the found chat ID and an optional message that
                // may be null.
                var (success, chatId, message) = result;

                if (success)
                {
                    if (_chatIdTextBox != null)
                    {
                        _chatIdTextBox.Text = chatId;
                    }

                    UpdateStatus(message ?? "Chat ID found!", Avalonia.Media.Colors.Green);
                    
                    // Auto-save with the found chat ID and enabled status
                    if (_telegramService != null && _botTokenTextBox != null && _enabledCheckBox != null)
                    {
                        // This stores the token, the found chat ID and the current checkbox state
                        // straight away, before Save is pressed, so Cancel afterwards does not
                        // undo it.
                        _telegramService.SaveSettings(
                            _botTokenTextBox.Text, 
                            chatId, 
                            _enabledCheckBox.IsChecked ?? false);
                    }
                }
                else
                {
                    UpdateStatus(message ?? "Failed to get chat ID", Avalonia.Media.Colors.Red);

                    // A failure message that mentions /start gets an extra dialog telling the user
                    // to message the bot first.
                    if (message != null && message.Contains("/start"))
                    {
                        await ShowMessageBox(
                            "Please open Telegram and send /start to your bot, then try again.\n\nYour bot username should end with 'bot' (e.g., @AutoRipperNotify_bot)",
                            "Setup Required");
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error: {ex.Message}", Avalonia.Media.Colors.Red);
                await ShowMessageBox($"Error getting chat ID:\n{ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Both fields must be non-blank here even if notifications are unchecked.
        /// </summary>
        private async void TestButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (_botTokenTextBox == null || _chatIdTextBox == null ||
                    string.IsNullOrWhiteSpace(_botTokenTextBox.Text) ||
                    string.IsNullOrWhiteSpace(_chatIdTextBox.Text))
                {
                    await ShowMessageBox("Please enter both bot token and chat ID.", "Information Required");
                    return;
                }

                UpdateStatus("Sending test message...", Avalonia.Media.Colors.Blue);

                var service = _telegramService ?? new TelegramNotificationService();
                // Saves with notifications forced on for the test, whatever the checkbox says; the
                // stored settings come back after the test, so only Save keeps the new ones.
                var stored = AppSettings.Load();
                service.SaveSettings(_botTokenTextBox.Text, _chatIdTextBox.Text, true);

                // Run on background thread to avoid blocking UI
                var result = await Task.Run(async () =>
                {
                    return await service.TestConnection();
                });
                // Puts the values loaded before the test back into the service; this runs only
                // after TestConnection returns, because an exception jumps to the catch block
                // first.
                service.SaveSettings(stored.TelegramBotToken, stored.TelegramChatId, stored.TelegramEnabled);

                var (success, message) = result;

                if (success)
                {
                    UpdateStatus("Test successful! Check your Telegram.", Avalonia.Media.Colors.Green);
                    await ShowMessageBox("Test message sent! Check your Telegram.", "Success");
                }
                else
                {
                    UpdateStatus($"Test failed: {message}", Avalonia.Media.Colors.Red);
                    await ShowMessageBox($"Test failed:\n{message}", "Error");
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error: {ex.Message}", Avalonia.Media.Colors.Red);
                await ShowMessageBox($"Test error:\n{ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Blank fields are only rejected when notifications are enabled, so a disabled setup can
        /// be saved with empty values.
        /// </summary>
        private async void SaveButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Validate that if enabled, we have both token and chat ID
                if (_enabledCheckBox?.IsChecked == true &&
                    (_botTokenTextBox == null || _chatIdTextBox == null ||
                     string.IsNullOrWhiteSpace(_botTokenTextBox.Text) ||
                     string.IsNullOrWhiteSpace(_chatIdTextBox.Text)))
                {
                    await ShowMessageBox("Please enter both bot token and chat ID to enable notifications.", "Information Required");
                    return;
                }

                var service = _telegramService ?? new TelegramNotificationService();
                // Null controls are saved as empty text and an unset checkbox as false.
                service.SaveSettings(
                    _botTokenTextBox?.Text ?? "",
                    _chatIdTextBox?.Text ?? "",
                    _enabledCheckBox?.IsChecked ?? false);
                // Set before Close so that ShowDialog, which resumes once the window closes, reads
                // true.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open and DialogResult keeps its earlier value.
                await ShowMessageBox($"Error saving settings:\n{ex.Message}", "Error");
            }
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void HelpLinkButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                string url = "https://core.telegram.org/bots#how-do-i-create-a-bot";

                // Windows opens the address through the shell's default handler, Linux through
                // xdg-open and macOS through open; on any other platform the click does nothing.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    System.Diagnostics.Process.Start("xdg-open", url);
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    System.Diagnostics.Process.Start("open", url);
                }
            }
            catch (Exception ex)
            {
                // Launch failures only show in the status label, with no message box.
                UpdateStatus($"Failed to open help link: {ex.Message}", Avalonia.Media.Colors.Red);
            }
        }

        // Helper methods
        private void UpdateStatus(string message, Avalonia.Media.Color color)
        {
            // Without a status label the update is silently dropped.
            if (_statusLabel != null)
            {
                _statusLabel.Text = message;
                _statusLabel.Foreground = new Avalonia.Media.SolidColorBrush(color);
            }
        }

        /// <summary>
        /// Builds a small fixed-size window in code and awaits it as a modal child of this dialog,
        /// so the calling handler resumes only after OK or the window is closed.
        /// </summary>
        private async Task ShowMessageBox(string message, string title)
        {
            var messageBox = new Window
            {
                Title = title,
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var stackPanel = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 20
            };

            stackPanel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });

            var okButton = new Button
            {
                Content = "OK",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Width = 80
            };

            okButton.Click += (s, e) => messageBox.Close();
            stackPanel.Children.Add(okButton);

            messageBox.Content = stackPanel;
            await messageBox.ShowDialog(this);
        }

        // Static method to show dialog and get result
        public static async Task<(bool Success, string BotToken, string ChatId, bool Enabled)> ShowDialog(Window parent, TelegramNotificationService telegramService)
        {
            // The values come from the controls after closing, so a cancelled dialog still returns
            // whatever was typed, with Success false.
            var dialog = new TelegramSetupWindow(telegramService);
            await dialog.ShowDialog(parent);
            return (dialog.DialogResult, dialog.BotToken, dialog.ChatId, dialog.Enabled);
        }
    }
}
