/*
 * Dialog that collects a Telegram bot token and chat ID and passes them to the shared
 * TelegramNotificationService. The fields are filled from AppSettings when it opens. Get Chat ID
 * sends only the typed token to a separate, throwaway service instance to find the chat, then
 * stores the result on the shared service. Test Connection briefly applies the typed values to the
 * shared service, sends a test message, then re-applies the settings that were read before the
 * test. Save checks the required fields only when notifications are enabled, and keeps the dialog
 * open if either is missing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using AutoRipper.Services;

namespace AutoRipper
{
    public class TelegramSetupForm : Form
    {
        private TextBox txtBotToken;
        private TextBox txtChatId;
        private CheckBox chkEnabled;
        private Button btnGetChatId;
        private Button btnTest;
        private Button btnSave;
        private Button btnCancel;
        private LinkLabel linkHelp;
        private Label lblStatus;
        private readonly TelegramNotificationService _telegramService;

        public TelegramSetupForm(TelegramNotificationService telegramService)
        {
            // The controls must exist before LoadCurrentSettings writes into them, which is why
            // InitializeComponent runs first.
            _telegramService = telegramService;
            InitializeComponent();
            LoadCurrentSettings();
        }

        private void InitializeComponent()
        {
            this.Text = "Telegram Notifications Setup";
            this.Size = new Size(500, 420);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            var lblInfo = new Label
            {
                Text = "To receive notifications when rips complete:\n" +
                       "1. Search @BotFather on Telegram and start a new chat\n" +
                       "2. Send /newbot\n" +
                       "3. Choose a name (E.g AutoRipper Notifications)\n" +
                       "4. Add a bot name (E.g. AutoRipperNotify_bot)\n" +
                       "5. Copy the API Token and paste it into AutoRipper\n" +
                       "6. Send /start to your new bot chat\n" +
                       "7. Click Get Chat ID in AutoRipper and hit Save",
                Location = new Point(12, 12),
                Size = new Size(460, 130),
                Font = new Font(this.Font.FontFamily, 9)
            };

            var lblToken = new Label
            {
                Text = "Bot Token:",
                Location = new Point(12, 150),
                Size = new Size(80, 23)
            };

            txtBotToken = new TextBox
            {
                Location = new Point(100, 147),
                Size = new Size(360, 23),
                PasswordChar = '•'
            };

            var lblChat = new Label
            {
                Text = "Chat ID:",
                Location = new Point(12, 180),
                Size = new Size(80, 23)
            };

            txtChatId = new TextBox
            {
                Location = new Point(100, 177),
                Size = new Size(200, 23)
            };

            btnGetChatId = new Button
            {
                Text = "Get Chat ID",
                Location = new Point(310, 176),
                Size = new Size(150, 25),
                FlatStyle = FlatStyle.System
            };
            btnGetChatId.Click += BtnGetChatId_Click;

            chkEnabled = new CheckBox
            {
                Text = "Enable Telegram notifications",
                Location = new Point(100, 210),
                Size = new Size(300, 23),
                Checked = true
            };

            lblStatus = new Label
            {
                Location = new Point(12, 230),
                Size = new Size(460, 50),
                ForeColor = Color.Blue
            };

            linkHelp = new LinkLabel
            {
                Text = "How to create a Telegram bot?",
                Location = new Point(12, 290),
                Size = new Size(200, 23)
            };
            linkHelp.Click += (s, e) => {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://core.telegram.org/bots#how-do-i-create-a-bot",
                    UseShellExecute = true
                });
            };

            btnTest = new Button
            {
                Text = "Test Connection",
                Location = new Point(12, 330),
                Size = new Size(120, 30)
            };
            btnTest.Click += BtnTest_Click;

            btnSave = new Button
            {
                Text = "Save",
                Location = new Point(278, 330),
                Size = new Size(90, 30),
                DialogResult = DialogResult.OK
            };
            btnSave.Click += BtnSave_Click;

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(378, 330),
                Size = new Size(90, 30),
                DialogResult = DialogResult.Cancel
            };

            this.Controls.AddRange(new Control[] {
                lblInfo, lblToken, txtBotToken, lblChat, txtChatId, btnGetChatId,
                chkEnabled, lblStatus, linkHelp, btnTest, btnSave, btnCancel
            });
        }

        private void LoadCurrentSettings()
        {
            var settings = AppSettings.Load();
            // A null stored value becomes empty text, so the whitespace checks in the handlers
            // treat it as missing.
            txtBotToken.Text = settings.TelegramBotToken ?? "";
            txtChatId.Text = settings.TelegramChatId ?? "";
            chkEnabled.Checked = settings.TelegramEnabled;
        }

        private async void BtnGetChatId_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtBotToken.Text))
            {
                MessageBox.Show("Please enter your bot token first.", "Token Required",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            lblStatus.Text = "Connecting to bot...";
            lblStatus.ForeColor = Color.Blue;
            // Lets the status label repaint before the await; without it the label can keep
            // showing its previous text.
            Application.DoEvents();

            // Temporarily save the token
            var tempService = new TelegramNotificationService();
            // The lookup instance gets only the typed token, with an empty chat ID and
            // notifications off.
            tempService.SaveSettings(txtBotToken.Text, "", false);

            var (success, chatId, message) = await tempService.GetChatIdFromBot();

            if (success)
            {
                txtChatId.Text = chatId;
                // Uses a fixed text when the lookup reports success without giving a message.
                lblStatus.Text = message ?? "Chat ID found!";
                lblStatus.ForeColor = Color.Green;

                // Update the service with the found chat ID
                _telegramService.SaveSettings(txtBotToken.Text, chatId, chkEnabled.Checked);
            }
            else
            {
                lblStatus.Text = message;
                lblStatus.ForeColor = Color.Red;

                // When the failure text mentions /start, an extra dialog explains that the bot
                // must receive /start before its chat can be found.
                if (message.Contains("/start"))
                {
                    MessageBox.Show("Please open Telegram and send /start to your bot, then try again.\n\n" +
                                  "Your bot username should end with 'bot' (e.g., @AutoRipperNotify_bot)", "Setup Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        private async void BtnTest_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtBotToken.Text) || string.IsNullOrWhiteSpace(txtChatId.Text))
            {
                MessageBox.Show("Please enter both bot token and chat ID.", "Information Required", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            lblStatus.Text = "Sending test message...";
            lblStatus.ForeColor = Color.Blue;
            Application.DoEvents();

            // Temporarily save the settings for testing
            var stored = AppSettings.Load();
            // Applies the typed token and chat ID with notifications switched on, whatever the
            // checkbox says.
            _telegramService.SaveSettings(txtBotToken.Text, txtChatId.Text, true);
            
            var (success, message) = await _telegramService.TestConnection();
            // Re-applies the values loaded before the test, whether or not it succeeded, so the
            // typed values are not left applied.
            _telegramService.SaveSettings(stored.TelegramBotToken, stored.TelegramChatId, stored.TelegramEnabled);

            if (success)
            {
                lblStatus.Text = "Test successful! Check your Telegram.";
                lblStatus.ForeColor = Color.Green;
                MessageBox.Show("Test message sent! Check your Telegram.", "Success", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                lblStatus.Text = "Test failed: " + message;
                lblStatus.ForeColor = Color.Red;
                MessageBox.Show("Test failed:\n" + message, "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // A disabled setup may be saved with blank fields.
            if (chkEnabled.Checked)
            {
                if (string.IsNullOrWhiteSpace(txtBotToken.Text) || string.IsNullOrWhiteSpace(txtChatId.Text))
                {
                    MessageBox.Show("Please enter both bot token and chat ID to enable notifications.", 
                        "Information Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The Save button has DialogResult.OK, which would close the form, so
                    // resetting it to None keeps the dialog open for correction.
                    this.DialogResult = DialogResult.None;
                    return;
                }
            }

            _telegramService.SaveSettings(txtBotToken.Text, txtChatId.Text, chkEnabled.Checked);
            this.DialogResult = DialogResult.OK;
        }
    }
}
