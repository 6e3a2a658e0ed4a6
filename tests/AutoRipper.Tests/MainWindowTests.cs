/*
 * Drives the Avalonia windows in the test UI through Ui.Run: the main window's drive list, TV
 * field filling and movie-title lookup, the settings window's licence line, TV pattern preview and
 * save validation, and a progress manager that follows transcode logs. Controls are found by name
 * and set directly, and results that appear only after showing or clicking are polled with
 * Ui.Until rather than read at once. Closing the main window and saving settings touch shared
 * files and processes, which is why the first two classes share the Serial collection.
 */
using Avalonia.Controls;
using AutoRipper.Services;
using AutoRipper.Views;
using Xunit;

namespace AutoRipper.Tests;

// Closing the main window ends every process the engine started, so it must not run beside the rips.
[Collection(nameof(Serial))]
public class MainWindowTests
{
    [Fact]
    public Task DrivesAreListedTheTvDiscFillsTheFieldsAndClosingEnds() => Ui.Run(async () =>
    {
        var window = new MainWindow(new LicenseService("https://license-server.example", "1.1.5"), new UpdateService("https://license-server.example"));
        var closed = new TaskCompletionSource();
        // Subscribed before Show so the close can never be missed; the final wait depends on this
        // completion.
        window.Closed += (_, _) => closed.SetResult();
        window.Show();
        var drives = window.FindControl<ComboBox>("cmbDrives")!;
        string[] Items() => drives.Items.Select(i => i?.ToString() ?? "").ToArray();
        // Items maps null entries to empty strings so the Contains check never throws while the
        // list is still being filled.
        await Ui.Until(() => Items().Contains("/dev/sr0 - FAKE_SHOW_S1_D1"), "the TV disc in the drive list");
        Assert.Contains("/dev/sr1 - FAKE_MOVIE_2010", Items());

        window.FindControl<RadioButton>("rdoTVShow")!.IsChecked = true;
        drives.SelectedItem = "/dev/sr0 - FAKE_SHOW_S1_D1";
        string Text(string name) => window.FindControl<TextBox>(name)!.Text ?? "";
        // Choosing TV before the drive fills title, season and disc number from the
        // FAKE_SHOW_S1_D1 label of that drive.
        Assert.Equal(("Fake Show", "1", "1"), (Text("txtTVTitle"), Text("txtSeason"), Text("txtDiscNumber")));

        // Media and region words between underscores are left out of the OMDb search.
        var lookup = typeof(MainWindow).GetMethod("LookupMovieInfo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, [typeof(string)])!;
        // The lookup runs on this window instance and returns title and year as a pair, the year
        // split off as its own field rather than left in the title.
        Assert.Equal(("Fake Movie", "2010"), await (Task<(string, string)>)lookup.Invoke(window, ["FAKE_MOVIE_BLURAY_US_2010"])!);

        window.Close();
        // Closing is what writes show_memory.json, so the file check only makes sense after this;
        // the 20-second bound keeps a hung close from stalling the run.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(File.Exists(Path.Combine(TestEnv.Root, "data", "AutoRipper", "show_memory.json")));
    });
}

// Saving writes this run's settings file, which the other tests read.
[Collection(nameof(Serial))]
public class SettingsWindowTests
{
    [Fact]
    public Task LicenceLinePatternPreviewAndSaveThatNeedsAMovieFolder() => Ui.Run(async () =>
    {
        var window = new SettingsWindow(new LicenseService("https://license-server.example", "1.1.5"), new UpdateService("https://license-server.example"));
        window.Show();
        T Get<T>(string name) where T : Control => window.FindControl<T>(name)!;
        // The licence line is filled after the window shows, so it is polled until it reads the
        // no-licence text.
        await Ui.Until(() => Get<TextBlock>("txtLicenseInfo").Text == "No license found", "the licence line");

        Get<ComboBox>("cmbTVPattern").SelectedIndex = 1; // Plex (TMDb ID)
        // The preview joins the configured TV folder with the sample episode rendered in the
        // chosen pattern.
        Assert.Equal("Preview: " + Path.Combine(TestEnv.Tv, "Entourage {tmdb-1940}/Season 4/Entourage - S04E09 - The Young and the Stoned.mkv"),
            Get<TextBlock>("txtTVPreview").Text);

        // The file's text is captured first so the refused save below can be proven to have
        // written nothing.
        string settingsFile = Path.Combine(TestEnv.Root, "config", "AutoRipper", "settings.json"), before = File.ReadAllText(settingsFile);
        Get<TextBox>("txtMovieFolder").Text = "";
        Ui.Click(Get<Button>("btnSave"));
        (await Ui.Until(() => window.OwnedWindows.FirstOrDefault(w => w.Title == "Validation Error"), "the refusal")).Close();
        Assert.Equal(before, File.ReadAllText(settingsFile));

        Get<TextBox>("txtMovieFolder").Text = TestEnv.Movies;
        Ui.Click(Get<Button>("btnSave"));
        (await Ui.Until(() => window.OwnedWindows.FirstOrDefault(w => w.Title == "Settings Saved"), "the saved notice")).Close();
        // AppSettings.Load reads the saved file back, so this checks what was written to disk, not
        // only the window's state.
        Assert.Equal("{n} {\"{tmdb-$tmdbid}\"}/Season {s}/{n} - {s00e00} - {t}", AppSettings.Load().FileBotTVPattern);
        // A valid save also closes the settings window.
        await Ui.Until(() => !window.IsVisible, "the window to close");
    });
}

public class TranscodeProgressTests
{
    [Fact]
    public Task AfterStopTheProgressOfANewLogIsFollowed() => Ui.Run(async () =>
    {
        var (bar, label) = (new ProgressBar(), new TextBlock());
        // The manager is given a bare bar and label, so no window is needed to follow a log.
        var progress = new TranscodingProgressManager(bar, label);
        string dir = Directory.CreateTempSubdirectory("progress-").FullName, first = Path.Combine(dir, "transcode_1.log"), second = Path.Combine(dir, "transcode_2.log");
        // Each log holds a start marker and one progress line whose first field, 10.0 here, is the
        // value the bar should show.
        File.WriteAllLines(first, ["========== TRANSCODING START ==========", "##PROGRESS##TRANSCODE_PROGRESS##10.0|30|00:01:00|Encoding##"]);
        progress.StartMonitoringLogFile(first);
        await Ui.Until(() => bar.Value == 10, "the first log's progress");
        progress.Stop();
        File.WriteAllLines(second, ["========== TRANSCODING START ==========", "##PROGRESS##TRANSCODE_PROGRESS##42.0|30|00:01:00|Encoding##"]);
        // Reaching 42 shows that after Stop the manager follows the new log, since the first log
        // only ever held 10.
        progress.StartMonitoringLogFile(second);
        await Ui.Until(() => bar.Value == 42, "the second log's progress");
        progress.Stop();
        Directory.Delete(dir, true);
    });
}
