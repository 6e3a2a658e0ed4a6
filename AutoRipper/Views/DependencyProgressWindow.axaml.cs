/*
 * Runs a dependency install, update or GUI-only install in a modal window, then re-checks the
 * dependency and returns the fresh result. RunAsync builds the window and sets up a progress
 * callback, a PGP key prompt handler and an Opened handler, then awaits ShowDialog. The install
 * only starts once the window has opened. The background task, its completion continuation and the
 * caller all share the local `after` result. When the dialog closes, that result is stored on
 * FinalResult, published on the notification bus and returned.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AutoRipper.Dependencies;

namespace AutoRipper.Views;

public partial class DependencyProgressWindow : Window
{
    /// <summary>
    /// Holds every progress message and error, so the log box can be refilled with the full text
    /// each time. It is only written inside UI-thread posts.
    /// </summary>
    private readonly StringBuilder _log = new();

    /// <summary>The post-install verification result, available after RunAsync returns.</summary>
    public DependencyResult? FinalResult { get; private set; }

    public DependencyProgressWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Shows the install/update progress window, runs the install on a background thread,
    /// verifies the result, and returns the post-install DependencyResult.
    /// </summary>
    public static async Task<DependencyResult> RunAsync(Window owner, DependencyDescriptor descriptor,
        DependencyResult before, DependencyCheckService checkService, bool guiOnly = false)
    {
        var win = new DependencyProgressWindow();
        var title = win.FindControl<TextBlock>("TitleText")!;
        var statusText = win.FindControl<TextBlock>("StatusText")!;
        var progressBar = win.FindControl<ProgressBar>("ProgressBarControl")!;
        var logBox = win.FindControl<TextBox>("LogTextBox")!;
        var closeBtn = win.FindControl<Button>("btnClose")!;
        var hintText = win.FindControl<TextBlock>("HintText")!;

        // Only an Outdated prior status counts as an update; any other status, including Missing,
        // is treated as a fresh install.
        var isUpdate = before.Status == DependencyStatus.Outdated;
        // guiOnly takes precedence, so a GUI-only run on an outdated dependency still says
        // "Installing GUI for".
        var verb = guiOnly ? "Installing GUI for" : (isUpdate ? "Updating" : "Installing");
        win.Title = $"{verb} {descriptor.DisplayName}...";
        title.Text = $"{verb} {descriptor.DisplayName}...";

        // Reports arrive from a background thread, so updates are posted to the UI thread.
        IProgress<InstallProgress> progress = new Progress<InstallProgress>(p =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // A report without a percentage switches the bar to indeterminate. A percentage
                // such as 130 is clamped to 100, and -5 to 0.
                if (p.PercentComplete is { } pct)
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = Math.Clamp(pct, 0, 100);
                }
                else
                {
                    progressBar.IsIndeterminate = true;
                }

                statusText.Text = p.Message;
                statusText.Foreground = p.IsError ? Brushes.OrangeRed : Brushes.White;
                win._log.AppendLine(p.Message);
                logBox.Text = win._log.ToString();
            });
        });

        // Starts as the pre-install result. If the background task faults before the check assigns
        // it, the caller gets `before` back unchanged.
        DependencyResult after = before;

        // The installer calls this from its background thread. It posts the key-import dialog to
        // the UI thread and returns a task that completes with the user's choice or with the
        // dialog's exception.
        PgpKeyPromptHandler pgpPrompt = (keyId, aurPackage, logExcerpt) =>
        {
            var tcs = new TaskCompletionSource<PgpPromptResult>();
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    var result = await PgpKeyImportWindow.ShowAsync(win, keyId, aurPackage, logExcerpt);
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        };

        // Stops a second install from starting if Opened is raised more than once.
        var started = false;
        win.Opened += (_, _) =>
        {
            if (started) return;
            started = true;

            // This task is not awaited here; its outcome, including a fault, is handled by the
            // ContinueWith below.
            _ = Task.Run(async () =>
            {
                var installer = DependencyInstallerFactory.Create();

                InstallActionResult actionResult;
                if (guiOnly)
                {
                    actionResult = await installer.InstallGuiComponentAsync(
                        descriptor, before.LatestVersion, progress);
                }
                else
                {
                    actionResult = await installer.InstallOrUpdateAsync(
                        descriptor, before.LatestVersion, isUpdate, progress, pgpPrompt);
                }

                // This report has no percentage, so the bar goes indeterminate while the check
                // runs.
                progress.Report(new InstallProgress { Message = "Verifying installation..." });

                // The check runs whether or not the install reported success, so the final status
                // reflects what the check actually finds.
                after = await checkService.CheckAsync(descriptor, null, false);

                // If the install itself explained why something looks unfinished,
                // surface that note instead of letting the check's findings overwrite it.
                if (!string.IsNullOrEmpty(actionResult.PostInstallNote))
                    after.PostInstallNote = actionResult.PostInstallNote;

                if (guiOnly)
                {
                    // An error is shown only when the install failed and the GUI is still missing.
                    // A failed install whose GUI is then found is reported as installed.
                    if (!actionResult.Success && after.GuiComponentMissing)
                    {
                        progress.Report(new InstallProgress
                        {
                            Message = actionResult.ErrorMessage ?? "HandBrake GUI install did not complete successfully.",
                            IsError = true
                        });
                    }
                    else
                    {
                        progress.Report(new InstallProgress
                        {
                            Message = after.GuiComponentMissing
                                ? "HandBrake GUI install finished, but could not be verified. It may need a manual step."
                                : "HandBrake GUI installed successfully.",
                            PercentComplete = 100
                        });
                    }
                }
                else if (!actionResult.Success && after.Status == DependencyStatus.Missing)
                {
                    // This branch is reached only when the install reported failure and the check
                    // also finds the dependency Missing. A failure with any other status falls
                    // through to the success branch.
                    progress.Report(new InstallProgress
                    {
                        Message = actionResult.ErrorMessage ?? "Install did not complete successfully.",
                        IsError = true
                    });
                }
                else
                {
                    var pastVerb = isUpdate ? "updated" : "installed";
                    // Found chooses between the success message and the unverified message. A
                    // version suffix is added only when the check reports one, for example "X
                    // updated successfully (v2.1)." versus "X updated successfully."
                    progress.Report(new InstallProgress
                    {
                        Message = after.Found
                            ? $"{descriptor.DisplayName} {pastVerb} successfully" +
                              (after.InstalledVersion != null ? $" (v{after.InstalledVersion})." : ".")
                            : $"{descriptor.DisplayName} install finished, but could not be verified. It may need a manual step.",
                        PercentComplete = 100
                    });
                }
            }).ContinueWith(t =>
            {
                // Runs whether the task succeeded or faulted. It always completes the bar and
                // enables Close, so the window can be dismissed after any outcome.
                Dispatcher.UIThread.Post(() =>
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = 100;
                    closeBtn.IsEnabled = true;

                    if (t.IsFaulted)
                    {
                        // GetBaseException unwraps the task's AggregateException so the innermost
                        // failure message is shown.
                        var message = t.Exception?.GetBaseException().Message ?? "Unknown error.";
                        statusText.Text = $"Error: {message}";
                        statusText.Foreground = Brushes.OrangeRed;
                        win._log.AppendLine($"Error: {message}");
                        logBox.Text = win._log.ToString();
                    }

                    // The license hint takes precedence, so at most one hint is shown and a
                    // post-install note is hidden when a license prompt is due.
                    if (after.RequiresLicensePromptHint(descriptor))
                    {
                        hintText.Text = "This tool needs a license, you'll be prompted after closing this window.";
                    }
                    else if (!string.IsNullOrEmpty(after.PostInstallNote))
                    {
                        hintText.Text = after.PostInstallNote;
                    }
                });
            });
        };

        closeBtn.Click += (_, _) => win.Close();

        // Execution resumes only after the dialog closes. `after` then holds whatever the
        // background task had assigned by that point.
        await win.ShowDialog(owner);

        win.FinalResult = after;

        // Listeners on the bus receive the same result object the caller gets.
        DependencyNotificationBus.Publish(after);
        return after;
    }
}
