/*
 * Starts the desktop application by creating the license and update services, showing a small
 * loading window, and then running a license loop on the UI thread. The loop checks the stored
 * license or prompts for a key, for up to three passes. Once a license is accepted, it checks for
 * an update and may ask the user through a Yes/No dialog with an opt-out checkbox. It then
 * replaces the loading window with the main window. The two services are set once during framework
 * initialization and later handed to the main window, and both dialog helpers build their windows
 * in code and return only after the window closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AutoRipper.Views;
using AutoRipper.Services;

namespace AutoRipper
{
    public class App : Application
    {
        /// <summary>
        /// Both services are created in OnFrameworkInitializationCompleted and stay null before it
        /// runs. ValidateLicenseAndStartApp dereferences them with the null-forgiving operator, so
        /// it must only start after they are assigned.
        /// </summary>
        private LicenseService? _licenseService;
        private UpdateService? _updateService;

        /// <summary>
        /// Shows a fixed-size 400 by 200 notice with one OK button and completes only when the
        /// window closes, however it is closed.
        /// </summary>
        private async Task ShowMessageBox(string title, string message, Window? owner = null)
        {
            var messageBox = new Window
            {
                Title = title,
                Width = 400,
                Height = 200,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                CanResize = false
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 20
            };

            panel.Children.Add(new TextBlock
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
            panel.Children.Add(okButton);

            messageBox.Content = panel;

            // Without an explicit owner, the desktop lifetime's current MainWindow is used. During
            // startup that is the loading window, so notices raised by the license loop are modal
            // to it.
            var ownerWindow = owner ?? (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (ownerWindow != null)
            {
                await messageBox.ShowDialog(ownerWindow);
            }
            else
            {
                // With no window to own the dialog, it is shown modeless, and a
                // TaskCompletionSource tied to Closed gives the caller the same wait-until-closed
                // behaviour as ShowDialog.
                messageBox.Show();
                var tcs = new TaskCompletionSource<bool>();
                messageBox.Closed += (s, e) => tcs.SetResult(true);
                await tcs.Task;
            }
        }

        /// <summary>
        /// Shows a Yes/No dialog and returns which button was pressed plus the checkbox state.
        /// Closing the window from its frame involves no click, so the result stays (false, false).
        /// </summary>
        private async Task<(bool Confirmed, bool CheckboxChecked)> ShowConfirmDialog(string title, string message, Window? owner = null, string? checkboxText = null)
        {
            // These are written by the button handlers before Close, so they hold their final
            // values once the dialog await below finishes.
            bool result = false;
            bool checkboxChecked = false;
            var messageBox = new Window
            {
                Title = title,
                Width = 400,
                Height = 200,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                CanResize = false
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 20
            };

            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });

            // No checkbox is added when checkboxText is null or empty, and checkboxChecked then
            // always stays false.
            CheckBox? checkbox = null;
            if (!string.IsNullOrEmpty(checkboxText))
            {
                checkbox = new CheckBox
                {
                    Content = checkboxText,
                    Margin = new Avalonia.Thickness(0, 10, 0, 0)
                };
                panel.Children.Add(checkbox);
            }

            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Spacing = 10
            };

            var yesButton = new Button
            {
                Content = "Yes",
                Width = 80
            };
            yesButton.Click += (s, e) =>
            {
                result = true;
                // The checkbox is read for both Yes and No, so an opt-out ticked before pressing
                // No is still reported.
                if (checkbox != null) checkboxChecked = checkbox.IsChecked == true;
                messageBox.Close();
            };

            var noButton = new Button
            {
                Content = "No",
                Width = 80
            };
            noButton.Click += (s, e) =>
            {
                result = false;
                if (checkbox != null) checkboxChecked = checkbox.IsChecked == true;
                messageBox.Close();
            };

            buttonPanel.Children.Add(yesButton);
            buttonPanel.Children.Add(noButton);
            panel.Children.Add(buttonPanel);

            messageBox.Content = panel;

            var ownerWindow = owner ?? (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (ownerWindow != null)
            {
                await messageBox.ShowDialog(ownerWindow);
            }
            else
            {
                messageBox.Show();
                var tcs = new TaskCompletionSource<bool>();
                messageBox.Closed += (s, e) => tcs.SetResult(true);
                await tcs.Task;
            }

            return (result, checkboxChecked);
        }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Only the classic desktop lifetime is handled here; for any other lifetime just the base
        /// implementation runs.
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                try 
                {
                    // The services are created before the branch, so the testing path and the
                    // license path both hand these same instances to MainWindow.
                    _licenseService = new LicenseService("https://license-server.example", "1.1.5");
                    _updateService = new UpdateService("https://license-server.example");
                    
                    // Skip license check if environment variable is set (for testing)
                    if (Environment.GetEnvironmentVariable("SKIP_LICENSE_CHECK") != "true")
                    {
                        // Show a basic window while we validate license
                        var bootstrapWindow = new Window
                        {
                            Title = "AutoRipper - Loading",
                            Width = 300,
                            Height = 100,
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            Content = new TextBlock { Text = "Initializing...", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
                        };
                        // The loading window becomes MainWindow at once, so the lifetime has a
                        // window while the asynchronous check runs. It is also the owner that
                        // later dialogs pick up.
                        desktop.MainWindow = bootstrapWindow;
                        bootstrapWindow.Show();

                        // Validate license asynchronously
                        Avalonia.Threading.Dispatcher.UIThread.Post(async () => 
                        {
                            // Posting at Background priority lets this method return and the
                            // loading window render before validation starts. The loading window
                            // is closed only after ValidateLicenseAndStartApp returns, by which
                            // point the real main window has already replaced it as MainWindow,
                            // unless the process has exited.
                            await ValidateLicenseAndStartApp(desktop);
                            bootstrapWindow.Close();
                        }, Avalonia.Threading.DispatcherPriority.Background);
                    }
                    else
                    {
                        // Skip license check and go straight to MainWindow
                        Console.WriteLine("License check skipped for testing");
                        // On this path the main window is created synchronously and shown by the
                        // lifetime, with no license or update check.
                        desktop.MainWindow = new MainWindow(_licenseService, _updateService);
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged and then rethrown, so it still propagates out of
                    // framework initialization.
                    Console.WriteLine($"App initialization error: {ex}");
                    throw;
                }
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Runs the license loop, then the update check, then opens the main window. Any exception
        /// escaping these steps is logged and ends the process with exit code 1.
        /// </summary>
        private async Task ValidateLicenseAndStartApp(IClassicDesktopStyleApplicationLifetime desktop)
        {
            try
            {
                Console.WriteLine("ValidateLicenseAndStartApp started");
                bool licenseValid = false;
                int attempts = 0;
                
                // The loop makes at most three passes. A successful activation ends it through the
                // loop condition, and after a failed or blank entry the next pass re-reads the
                // stored license first. Example: no stored license and a rejected key on each of
                // passes 1, 2 and 3 leave licenseValid false and reach the exit below.
                while (!licenseValid && attempts < 3)
                {
                    attempts++;
                    Console.WriteLine($"License validation attempt {attempts}");
                    
                    bool hasLicense = _licenseService!.HasStoredLicense();
                    Console.WriteLine($"Has stored license: {hasLicense}");
                    
                    (bool Ok, string? Error) check;
                    if (!hasLicense)
                    {
                        Console.WriteLine("No stored license found");
                        // check.Error becomes the first line of the prompt text, so every path
                        // that reaches the prompt sets it.
                        check = (false, "No stored license.");
                    }
                    else
                    {
                        try
                        {
                            Console.WriteLine("Validating stored license...");
                            // A valid stored license skips the prompt entirely through the break.
                            check = await _licenseService.ValidateStoredLicenseAsync();
                            if (check.Ok) 
                            { 
                                Console.WriteLine("License is valid!");
                                licenseValid = true; 
                                break; 
                            }
                            Console.WriteLine($"License validation failed: {check.Error}");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"License validation error: {ex.Message}");
                            // An exception here is treated like a failed validation, and its
                            // message appears in the prompt.
                            check = (false, $"License validation failed: {ex.Message}");
                        }
                    }

                    // Prompt for new or replacement license
                    Console.WriteLine("Creating license prompt window...");

                    var licensePrompt = new LicensePromptWindow($"{check.Error}\n\nEnter your license key (or buy one):");
                    licensePrompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    licensePrompt.ShowInTaskbar = true;
                    
                    Console.WriteLine("Showing license prompt window...");
                    
                    // Use TaskCompletionSource to wait for dialog result
                    var tcs = new TaskCompletionSource<(bool WasAccepted, string? Key)>();
                    // The handler is subscribed before showing, so the result is captured on both
                    // the modal and the modeless path. DialogResult and EnteredKey are read once
                    // the window has closed.
                    licensePrompt.Closed += (s, e) => 
                    {
                        Console.WriteLine("License window closed");
                        tcs.SetResult((licensePrompt.DialogResult, licensePrompt.EnteredKey));
                    };
                    
                    // The loading window is normally the visible MainWindow here, which makes the
                    // prompt modal to it. ShowDialog's await ends at close, after Closed has
                    // already completed the task below.
                    if (desktop.MainWindow != null && desktop.MainWindow.IsVisible)
                    {
                        await licensePrompt.ShowDialog(desktop.MainWindow);
                    }
                    else
                    {
                        // This is the modeless fallback; Activate and Focus bring the prompt to
                        // the front because it has no owner window.
                        licensePrompt.Show();
                        licensePrompt.Activate();
                        licensePrompt.Focus();
                    }
                    
                    Console.WriteLine($"License window shown. IsVisible: {licensePrompt.IsVisible}");
                    
                    var result = await tcs.Task;
                    
                    // Declining the prompt ends the process at once with exit code 0, whatever
                    // attempts remain.
                    if (!result.WasAccepted)
                    {
                        // User cancelled - exit app
                        Environment.Exit(0);
                        return;
                    }

                    // Try to activate with new key
                    if (!string.IsNullOrWhiteSpace(result.Key))
                    {
                        try
                        {
                            // The key is trimmed before activation, so leading and trailing
                            // whitespace never reaches ActivateAsync.
                            var activation = await _licenseService!.ActivateAsync(result.Key.Trim());
                            if (activation.Ok)
                            {
                                licenseValid = true;
                                // Messages are marshalled to the UI thread and awaited, so the
                                // loop does not continue until the user closes them.
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    await ShowMessageBox("Success", "License activated!");
                                });
                            }
                            else
                            {
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                                {
                                    await ShowMessageBox("Activation Failed", activation.Error!);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"License activation error: {ex.Message}");
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                await ShowMessageBox("Error", $"Activation failed: {ex.Message}");
                            });
                        }
                    }
                }

                // This is reached after three passes without a valid license; the error is shown
                // before the process exits with code 1.
                if (!licenseValid)
                {
                    // Failed to validate after all attempts - exit
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await ShowMessageBox("Error", "Unable to validate license after multiple attempts.");
                    });
                    Environment.Exit(1);
                    return;
                }

                // An exception anywhere in this block is only logged, and startup continues to the
                // main window.
                try
                {
                    var updateInfo = await _updateService!.CheckForUpdateAsync(AppVersion.Current);
                    if (updateInfo != null)
                    {
                        // Settings are loaded only when an update is offered. Example: after
                        // opting out at version A, an offer of B differs from LastPromptedVersion,
                        // so the flag is cleared, B is saved as last prompted, and the prompt
                        // shows again.
                        var settings = AppSettings.Load();
                        // Reset the opt-out flag if this version differs from the last one prompted
                        if (settings.LastPromptedVersion != updateInfo.version)
                        {
                            settings.DoNotAskForUpdates = false;
                            settings.LastPromptedVersion = updateInfo.version;
                            settings.Save();
                        }

                        if (!settings.DoNotAskForUpdates)
                        {
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                var title = "Update Available";
                                var msg = $"A new version ({updateInfo.version}) is available.\nUpdate now?";
                                // Mandatory updates get no checkbox, so they cannot be opted out
                                // of, though No still declines them for this launch.
                                var checkboxText = updateInfo.mandatory ? null : "Do not ask again for this version";
                                
                                // Delay briefly to ensure MainWindow is visible and stable
                                await Task.Delay(500);
                                
                                // The real main window is assigned only after this block, so
                                // desktop.MainWindow is still the loading window here. That makes
                                // it the owner of this dialog and of any progress window.
                                var (confirmed, checkboxChecked) = await ShowConfirmDialog(title, msg, desktop.MainWindow, checkboxText);
                            
                                if (confirmed)
                                {
                                    var asset = UpdateService.GetUrlForCurrentOs(updateInfo);
                                    // If no download URL exists for the running OS, the
                                    // confirmation is logged and otherwise ignored.
                                    if (string.IsNullOrEmpty(asset))
                                    {
                                        Console.WriteLine("No download URL available for this OS - skipping update.");
                                    }
                                    else if (desktop.MainWindow != null)
                                    {
                                        try 
                                        {
                                            // Download errors are logged and swallowed, so startup
                                            // proceeds to the main window.
                                            await UpdateProgressWindow.RunAsync(desktop.MainWindow, updateInfo, asset);
                                        }
                                        catch (Exception dlEx)
                                        {
                                            Console.WriteLine($"Update failed: {dlEx.Message}");
                                        }
                                    }
                                }

                                // The opt-out is saved after the dialog whichever button was
                                // pressed. It holds for this version until a different version is
                                // offered.
                                if (checkboxChecked)
                                {
                                    settings.DoNotAskForUpdates = true;
                                    settings.Save();
                                }
                            });
                        }
                        else
                        {
                            Console.WriteLine($"Update available ({updateInfo.version}) but user has opted out of notifications.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Update check failed: {ex.Message}");
                }

                // The main window is created only once the license is valid and the update prompt
                // is dealt with. It is assigned as MainWindow before the caller closes the loading
                // window.
                var mainWindow = new MainWindow(_licenseService!, _updateService!);
                desktop.MainWindow = mainWindow;
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"License validation error: {ex}");
                Environment.Exit(1);
            }
        }
    }
}
