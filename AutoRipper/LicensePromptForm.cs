/*
 * Shows a fixed-size Windows Forms dialog that asks for a license key. Clicking Activate or
 * pressing Enter stores the trimmed text in EnteredKey, sets the dialog result to OK and closes.
 * An optional message appears in red above the prompt, and a link opens a purchase page in the
 * default browser.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using System.Diagnostics;

namespace AutoRipper
{
    public class LicensePromptForm : Form
    {
        /// <summary>
        /// Only the Activate handler sets this, so a dialog closed any other way leaves it as an
        /// empty string.
        /// </summary>
        public string EnteredKey { get; private set; } = "";

        public LicensePromptForm(string message = "")
        {
            Text = "License Required";
            Width = 380;
            Height = 200;

            Label lblMsg = new Label
            {
                Left = 20,
                Top = 15,
                Text = "",
                ForeColor = System.Drawing.Color.Red,
                Width = 320,
                Height = 25
            };


            Label lbl = new Label { Left = 20, Top = 45, Text = "Enter your license key:", Width = 320 };
            TextBox txt = new TextBox { Left = 20, Top = 70, Width = 320 };
            Button btn = new Button { Text = "Activate", Left = 120, Top = 110, Width = 120 };
            LinkLabel buyLink = new LinkLabel
            {
                Text = "Buy a License",
                Left = 20,
                Top = 140,
                Width = 120
            };

            // Only set if we have a real message!
            if (!string.IsNullOrWhiteSpace(message) && !message.Contains("Enter your license key"))
            {
                lblMsg.Text = message;
            }

            btn.Click += (s, e) => {
                // An empty or blank box still returns OK, with an empty key.
                EnteredKey = txt.Text.Trim();
                DialogResult = DialogResult.OK;
                Close();
            };

            buyLink.Click += (s, e) =>
            {
                // UseShellExecute lets the shell open the address in the default browser instead
                // of treating it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://shop.example/buy-license",
                    UseShellExecute = true
                });
            };

            Controls.Add(lblMsg);
            Controls.Add(lbl);
            Controls.Add(txt);
            Controls.Add(btn);
            Controls.Add(buyLink);

            // Pressing Enter in the text box runs the same Activate handler.
            AcceptButton = btn;
        }
    }
}
