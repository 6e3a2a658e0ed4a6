/*
 * Shows a modal window that downloads and applies an update while reporting its progress. RunAsync
 * looks up the named controls and builds a progress callback that marshals each percentage onto
 * the UI thread. It starts the download once, when the window opens, and on failure shows the
 * error in the status text and enables the close button. The returned task completes when the
 * dialog is closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AutoRipper.Services;
using System;
using System.Threading.Tasks;

namespace AutoRipper.Views
{
    public partial class UpdateProgressWindow : Window
    {
        public UpdateProgressWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Downloads and applies the update behind a progress window.
        /// </summary>
        public static async Task RunAsync(Window owner, UpdateInfo updateInfo, string url)
        {
            var win = new UpdateProgressWindow();
            var title = win.FindControl<TextBlock>("TitleText");
            var statusText = win.FindControl<TextBlock>("StatusText");
            var progressBar = win.FindControl<ProgressBar>("ProgressBarControl");
            var btnClose = win.FindControl<Button>("btnClose");
            var hint = win.FindControl<TextBlock>("HintText");

            win.Title = $"Updating AutoRipper to {updateInfo.version}...";
            title!.Text = $"Updating AutoRipper to {updateInfo.version}...";

            if (OperatingSystem.IsMacOS())
            {
                hint!.Text = "Drag the new AutoRipper to Applications to finish updating.";
            }

            // A negative value switches the bar to indeterminate mode; otherwise the value is
            // shown rounded, so 42.6 displays "Downloading update... 43%".
            IProgress<double> progress = new Progress<double>(pct =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (pct < 0)
                    {
                        progressBar!.IsIndeterminate = true;
                        statusText!.Text = "Downloading update...";
                    }
                    else
                    {
                        progressBar!.IsIndeterminate = false;
                        progressBar.Value = pct;
                        statusText!.Text = $"Downloading update... {pct:0}%";
                    }
                });
            });

            // The flag makes sure only the first Opened event starts the download.
            bool started = false;
            win.Opened += (_, _) =>
            {
                if (started) return;
                started = true;

                // The download runs on a thread-pool thread so the dialog stays responsive. The
                // continuation posts back to the UI thread because it may run on another thread.
                Task.Run(async () =>
                {
                    await AppUpdater.DownloadAndApplyAsync(url, updateInfo.version, progress)
                        .ConfigureAwait(false);
                }).ContinueWith(t =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Only a faulted task changes the window here; success leaves it
                        // unchanged.
                        if (t.IsFaulted)
                        {
                            progressBar!.IsIndeterminate = false;
                            // GetBaseException unwraps the AggregateException so the innermost
                            // error message is shown.
                            var error = t.Exception?.GetBaseException().Message ?? "Unknown error.";
                            statusText!.Text = $"Update failed: {error}";
                            statusText.Foreground = Avalonia.Media.Brushes.OrangeRed;
                            btnClose!.IsEnabled = true;
                        }
                    });
                });
            };

            btnClose!.Click += (_, _) => win.Close();

            await win.ShowDialog(owner);
        }
    }
}
