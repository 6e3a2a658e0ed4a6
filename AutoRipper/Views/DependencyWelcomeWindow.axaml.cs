/*
 * Shows a modal welcome dialog over an owner window and, if the user picks setup, opens the
 * dependency check window once the welcome dialog has closed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AvaloniaWindow = Avalonia.Controls.Window;

namespace AutoRipper.Views
{
    public partial class DependencyWelcomeWindow : AvaloniaWindow
    {
        public DependencyWelcomeWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public static async Task ShowAsync(AvaloniaWindow owner)
        {
            var win = new DependencyWelcomeWindow();
            // Only the setup button's handler sets this flag. Both buttons close the dialog, so
            // the flag is what tells the two choices apart afterward.
            bool setUpNow = false;
            var skipBtn = win.FindControl<Button>("btnSkip");
            var setUpBtn = win.FindControl<Button>("btnSetUpNow");

            skipBtn.Click += (s, e) => { win.Close(); };
            setUpBtn.Click += (s, e) => { setUpNow = true; win.Close(); };

            // Waits until the dialog closes, so the flag is final when it is read below.
            await win.ShowDialog(owner);

            if (setUpNow)
            {
                // Exceptions from the check window are caught here and not passed on to the
                // caller.
                try
                {
                    await DependencyCheckWindow.ShowAsync(owner);
                }
                catch
                {
                }
            }
        }
    }
}
