/*
 * Shows a modal dialog that collects either a MakeMKV registration key or a FileBot license block,
 * and reports whether activation succeeded. The static Show methods build the window, call Setup
 * with the target, await ShowDialog and return Activated. Setup swaps titles, help text and
 * visible inputs for the chosen target, then wires the Skip, Browse, Open-app and Activate
 * handlers, which all read the _target and _fileBotExePath values it stores. Only a successful
 * Activate sets Activated to true; every other way of closing leaves it false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using AutoRipper.Dependencies;
using AutoRipper.Services;

namespace AutoRipper.Views
{
    /// <summary>
    /// Lets the user paste a license key directly; where it gets written depends on the
    /// app: the MakeMKV key is stored via LicenseActivation, the FileBot license block
    /// goes to a temp file handed to "filebot --license".
    /// </summary>
    public partial class LicenseEntryWindow : Window
    {
        /// <summary>
        /// Set only in Setup; if Setup never ran, the default enum value (MakeMkv, the first
        /// member) would apply.
        /// </summary>
        private LicenseTarget _target;
        /// <summary>
        /// Null for the MakeMKV target; for FileBot it is both the program the Open button launches
        /// and the executable used for activation, and a null or blank value makes activation fail
        /// with a message instead of calling FileBot.
        /// </summary>
        private string? _fileBotExePath;

        /// <summary>
        /// Starts false and is set true only after a successful activation; the factory methods
        /// read it once the dialog has closed.
        /// </summary>
        public bool Activated { get; private set; }

        public enum LicenseTarget { MakeMkv, FileBot }

        /// <summary>
        /// Only loads the XAML; no handlers or texts are set here, so a window built without a
        /// following Setup call has inert buttons.
        /// </summary>
        public LicenseEntryWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        // ----- Factory helpers so callers don't need to know about constructors -----

        public static async Task<bool> ShowForMakeMkvAsync(Window owner)
        {
            var win = new LicenseEntryWindow();
            // Setup must run after construction, because it looks up controls that exist only once
            // the XAML is loaded, and before showing, so the handlers are attached when the user
            // can click.
            win.Setup(LicenseTarget.MakeMkv);
            // Completes only when the window closes, whichever button closed it.
            await win.ShowDialog(owner);
            return win.Activated;
        }

        public static async Task<bool> ShowForFileBotAsync(Window owner, string fileBotExePath)
        {
            var win = new LicenseEntryWindow();
            win.Setup(LicenseTarget.FileBot, fileBotExePath);
            await win.ShowDialog(owner);
            return win.Activated;
        }

        private void Setup(LicenseTarget target, string? fileBotExePath = null)
        {
            _target = target;
            _fileBotExePath = fileBotExePath;

            // The null-forgiving operators assume every name exists in the XAML; a missing one
            // would surface as a NullReferenceException when that control is first used.
            var titleText        = this.FindControl<TextBlock>("TitleText")!;
            var disclaimerText   = this.FindControl<TextBlock>("DisclaimerText")!;
            var btnOpenApp       = this.FindControl<Button>("btnOpenApp")!;
            var btnActivate      = this.FindControl<Button>("btnActivate")!;
            var btnSkip          = this.FindControl<Button>("btnSkip")!;
            var licenseBox       = this.FindControl<TextBox>("LicenseKeyTextBox")!;
            var licenseBlockBorder = this.FindControl<Border>("LicenseBlockBorder")!;
            var licenseBlockBox  = this.FindControl<TextBox>("LicenseBlockTextBox")!;
            var btnBrowseLicense = this.FindControl<Button>("btnBrowseLicense")!;
            var statusText       = this.FindControl<TextBlock>("StatusText")!;

            if (target == LicenseTarget.MakeMkv)
            {
                Title = "MakeMKV License Key";
                titleText.Text = "Enter your MakeMKV registration key";
                licenseBox.Watermark = "Paste your MakeMKV key here (e.g. T-xxxxxxxx...)";
                // The returned description is only displayed; the key itself is written later by
                // SetMakeMkvKey.
                string path = LicenseActivation.GetMakeMkvKeyTargetDescription();
                disclaimerText.Text =
                    $"License key will be written to \"{path}\" and will not be stored anywhere else. "
                    + "Alternatively, open the MakeMKV app and enter your license key there.";
                btnOpenApp.Content = "Open MakeMKV Instead";
                licenseBox.IsVisible = true;
                licenseBlockBorder.IsVisible = false;
                btnBrowseLicense.IsVisible = false;
            }
            else
            {
                Title = "FileBot License Key";
                titleText.Text = "Enter your FileBot license key (.psm contents)";
                disclaimerText.Text =
                    "Paste the ENTIRE contents of your FileBot .psm license file above (including the "
                    + "BEGIN/END PGP lines), or use \"Browse for license file (.psm)\" to load it directly. "
                    + "It's written to a temporary file, handed to FileBot via 'filebot --license', then deleted - never stored anywhere else by AutoRipper. "
                    + "Note: FileBot's own GUI doesn't show a license field until you attempt an operation (drag in a file and start a rename) if you'd rather do it there, use \"Open FileBot Instead\" below and follow that step.";
                btnOpenApp.Content = "Open FileBot Instead";
                licenseBox.IsVisible = false;
                licenseBlockBorder.IsVisible = true;
                btnBrowseLicense.IsVisible = true;
                // Only the FileBot layout raises Height and MinHeight to 560; the MakeMKV layout
                // keeps the size set in XAML.
                Height = 560;
                MinHeight = 560;
            }

            // Skip closes with Activated false and writes nothing.
            btnSkip.Click += (_, _) => { Activated = false; Close(); };

            btnBrowseLicense.Click += async (_, _) =>
            {
                // With AllowMultiple false the result holds at most one file; a cancelled picker
                // returns an empty list.
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Select FileBot license file",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("FileBot license (*.psm)") { Patterns = new[] { "*.psm" } },
                        new FilePickerFileType("All files") { Patterns = new[] { "*" } },
                    }
                });

                // On cancel the handler returns early, leaving the text box and status unchanged.
                var file = files.Count > 0 ? files[0] : null;
                if (file == null) return;

                try
                {
                    // Replaces whatever was pasted with the file's full text; nothing is checked
                    // here, since validation happens only on Activate. If opening or reading
                    // throws, the box keeps its old text and the error shows in the status line.
                    await using var stream = await file.OpenReadAsync();
                    using var reader = new StreamReader(stream);
                    licenseBlockBox.Text = await reader.ReadToEndAsync();
                    statusText.Text = $"Loaded license from {file.Name}.";
                }
                catch (Exception ex)
                {
                    statusText.Text = $"Could not read that file: {ex.Message}";
                }
            };

            // Tries to launch the real app, swallows any launch failure, and always closes with
            // Activated false, so the caller cannot tell whether the app opened.
            btnOpenApp.Click += async (_, _) =>
            {
                try
                {
                    if (_target == LicenseTarget.MakeMkv)
                    {
                        var platformService = PlatformServiceFactory.GetPlatformService();
                        if (OperatingSystem.IsWindows())
                        {
                            // Locates makemkvcon and expects the GUI beside it; for example, a
                            // resolved makemkvcon.exe in some folder leads to makemkv.exe in that
                            // same folder, and nothing is launched if that file is absent or the
                            // path is null.
                            var resolver = new DependencyResolver(6000);
                            var (makemkvconPath, _) = resolver.Resolve(DependencyCatalog.MakeMkv, null);
                            if (makemkvconPath != null)
                            {
                                var makemkvDir = System.IO.Path.GetDirectoryName(makemkvconPath);
                                var appPath = makemkvDir != null ? System.IO.Path.Combine(makemkvDir, "makemkv.exe") : null;
                                if (appPath != null && File.Exists(appPath))
                                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = appPath, UseShellExecute = true });
                            }
                        }
                        else if (OperatingSystem.IsMacOS())
                        {
                            // -a MakeMKV opens whatever MakeMKV.app is installed
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "open", Arguments = "-a MakeMKV", UseShellExecute = false });
                        }
                    }
                    else
                    {
                        // On operating systems other than Windows and macOS, the MakeMKV branch
                        // launches nothing; for FileBot, a missing or nonexistent path also
                        // launches nothing, yet the window still closes.
                        if (!string.IsNullOrWhiteSpace(_fileBotExePath) && File.Exists(_fileBotExePath!))
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _fileBotExePath!, UseShellExecute = true });
                    }
                }
                catch { }

                // Either way, nothing was activated here - just close.
                Activated = false;
                Close();
            };

            btnActivate.Click += async (_, _) =>
            {
                // A blank key is rejected before anything is written, and the button stays enabled
                // so the user can retry.
                if (_target == LicenseTarget.MakeMkv)
                {
                    string key = licenseBox.Text ?? "";
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        statusText.Text = "Please enter a license key, or use Skip.";
                        return;
                    }

                    // Disabling the button blocks repeat submissions while an attempt is underway;
                    // it is re-enabled only on failure, because success closes the window.
                    btnActivate.IsEnabled = false;
                    statusText.Text = "Activating...";

                    // Called synchronously on the UI thread; unlike the FileBot path, there is no
                    // await here.
                    bool ok = LicenseActivation.SetMakeMkvKey(key);
                    if (ok)
                    {
                        Activated = true;
                        Close();
                    }
                    else
                    {
                        statusText.Text = "Could not activate the license. Please check the key and try again, or Skip.";
                        btnActivate.IsEnabled = true;
                    }
                }
                else
                {
                    // Reads the multi-line block box; the single-line key box is hidden for this
                    // target and is never read.
                    string key = licenseBlockBox.Text ?? "";

                    // Reject anything that doesn't even look like a genuine license block up-front,
                    // so we never hand FileBot arbitrary text just because the user typed or
                    // pasted something by mistake.
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        statusText.Text = "Please paste your license block, or browse to your .psm file, or use Skip.";
                        return;
                    }
                    if (!LicenseActivation.LooksLikeCompleteFileBotLicenseBlock(key))
                    {
                        statusText.Text = "That doesn't look like a complete FileBot license. Paste the entire block or browse to your .psm file.";
                        return;
                    }

                    btnActivate.IsEnabled = false;
                    statusText.Text = "Activating...";

                    bool ok;
                    string? error;
                    // A missing executable path is treated as an ordinary failure, so it goes
                    // through the same failure message and re-enable logic as a rejected license.
                    if (string.IsNullOrWhiteSpace(_fileBotExePath))
                    {
                        ok = false;
                        error = "FileBot executable path is unknown.";
                    }
                    else
                    {
                        (ok, error) = await LicenseActivation.ActivateFileBotAsync(_fileBotExePath!, key);
                    }

                    if (ok)
                    {
                        Activated = true;
                        Close();
                    }
                    else
                    {
                        // Shows FileBot's own error text when one was returned, and otherwise
                        // falls back to a generic message.
                        statusText.Text = string.IsNullOrWhiteSpace(error)
                            ? "Could not activate the license. Please check the key and try again, or Skip."
                            : $"Activation failed: {error}";
                        btnActivate.IsEnabled = true;
                    }
                }
            };
        }
    }
}
