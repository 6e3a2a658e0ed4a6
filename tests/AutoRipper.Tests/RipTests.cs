/*
 * Runs whole rips through RippingEngine's public entry points inside Ui.Rip, then checks where the
 * files were filed, what was logged, which drive was ejected and which notices were sent. Two
 * private engine methods are also called by reflection to check cancelling from the title
 * selection dialog and during a running title rip. Classes without a collection run in parallel;
 * the sr2 collection keeps the double-feature rip apart from the eject test, and Serial keeps the
 * cancel test apart from the window tests.
 */
using System.Reflection;
using Xunit;

namespace AutoRipper.Tests;

// Each rip is its own class so the rips run side by side (a stand-in rip takes at least 31 s per title).
// Each rip ejects its stand-in disc (the engine does) and the test puts it back.

public class MovieRipTests
{
    [Fact]
    public async Task MovieDiscIsRippedAndFiledUnderTheMovieFolder()
    {
        // The SkipFileBot change is made only on this loaded object and is never saved, so other
        // tests still read the file as it was.
        var settings = AppSettings.Load();
        settings.SkipFileBot = true; // moved by the program itself; the other rips go through FileBot's stand-in
        try
        {
            await Ui.Rip(owner => RippingEngine.RipMovieAsync(owner, "disc:1", "Fake Movie", "2010", false, "", settings));
            string filed = Path.Combine(TestEnv.Movies, "Fake Movie (2010)", "Fake Movie (2010).mkv");
            // mkvmerge -J prints the file's identification as JSON; a zero exit and a duration
            // field show the filed file is readable.
            var (code, info) = TestEnv.Run("mkvmerge", "-J", filed);
            Assert.True(code == 0, info);
            Assert.Contains("\"duration\"", info);
            // The working folder, named from title and year with underscores, must be gone after
            // filing.
            Assert.False(Directory.Exists(Path.Combine(TestEnv.Temp, "Fake_Movie_2010")));
            Assert.DoesNotContain(new Services.LinuxPlatformService().GetOpticalDrives(), d => d.Id == "disc:1");
            Assert.Contains("Fake Movie (2010) has finished ripping!", TestEnv.TelegramTexts());
        }
        finally { TestEnv.CloseTray("/dev/sr1"); }
    }
}

public class TvRipTests
{
    [Fact]
    public async Task TvEpisodeChosenByTheDiscDbIsRippedNamedAndFiledByFileBot()
    {
        var settings = AppSettings.Load();
        // The TheDiscDB text is passed in, so title choice takes the TheDiscDB playlist route that
        // the log check below looks for.
        string discDb = File.ReadAllText(Path.Combine(TestEnv.Stubs, "data", "thediscdb-fake-show-s1-d1.txt"));
        try
        {
            await Ui.Rip(owner => RippingEngine.RipTVShowAsync("Fake Show", 1, 1, 1, "disc:0", "1", settings, null, default,
                owner: owner, theDiscDbData: discDb));
            string filed = Path.Combine(TestEnv.Tv, "Fake Show", "Season 1", "Fake Show - S01E01 - Pilot.mkv");
            // On failure the message lists every file under the test root, so a misfiled path
            // shows up in the output.
            Assert.True(File.Exists(filed), string.Join("\n", Directory.GetFiles(TestEnv.Root, "*", SearchOption.AllDirectories)));
            string log = string.Join("\n", Directory.GetFiles(Path.Combine(TestEnv.Temp, "Logs")).Select(File.ReadAllText));
            Assert.Contains("Priority 0A: TheDiscDB playlist matching", log);
            Assert.Matches(@"Title 1: 6\.0 min, [1-9]\d*MB", log); // sizes read from the scan's Linux line endings
            Assert.Contains("Fake Show Season 1 Disc 1 has finished ripping!", TestEnv.TelegramTexts());
        }
        finally { TestEnv.CloseTray("/dev/sr0"); }
    }
}

public class TitleSelectionTests
{
    [Fact]
    public async Task CancelInTheTitleSelectionStopsTheRip()
    {
        // Two titles, 95 and 2 minutes, with title 0 preselected; Ui.Rip runs with cancel: true
        // and the cancel must surface as OperationCanceledException carrying this exact message.
        List<TitleInfo> titles = [new() { TitleNumber = 0, Minutes = 95 }, new() { TitleNumber = 1, Minutes = 2 }];
        var show = typeof(RippingEngine).GetMethod("ShowTitleSelectionDialogAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The argument array must match the private method's parameters in count, order and type,
        // or Invoke throws instead of the dialog running.
        var e = await Assert.ThrowsAsync<OperationCanceledException>(() => Ui.Rip(owner =>
            (Task)show.Invoke(null, [owner, titles, new List<int> { 0 }, null, true, 1, "disc:1", true])!, cancel: true));
        Assert.Equal("Title selection cancelled by user", e.Message);
    }
}

[Collection("sr2")]
public class MultiMovieRipTests
{
    [Fact]
    public async Task BothFeaturesOfADoubleFeatureDiscAreNamedRippedAndFiledByFileBot()
    {
        try
        {
            // The second argument to Ui.Rip is a row predicate that keeps only titles longer than
            // 60 minutes.
            await Ui.Rip(owner => RippingEngine.RipMultiMovieDiscAsync(owner, "disc:2", false, "", AppSettings.Load(), null!, default),
                row => row.Minutes > 60);
            foreach (var movie in new[] { "First Fake Film (2001)", "Second Fake Film (2002)" })
                Assert.True(File.Exists(Path.Combine(TestEnv.Movies, movie, movie + ".mkv")), movie);
            // One notice names both, in the order they were ripped (on-screen order).
            Assert.Contains(TestEnv.TelegramTexts(), t => t.Contains("First Fake Film (2001)") && t.Contains("Second Fake Film (2002)"));
        }
        finally { TestEnv.CloseTray("/dev/sr2"); }
    }
}

// Runs after the rips, while every stand-in disc is in its drive.
[Collection(nameof(Serial))]
public class TitleRipCancelTests
{
    [Fact]
    public async Task CancellingATitleRipEndsItAtOnce()
    {
        // The title rip is called directly with a token that cancels after 3 seconds.
        var rip = typeof(RippingEngine).GetMethod("RipTitleWithProgress", BindingFlags.NonPublic | BindingFlags.Static)!;
        string dir = Directory.CreateTempSubdirectory("title-rip-").FullName;
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var started = DateTime.Now;
        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => (Task<bool>)rip.Invoke(null, ["makemkvcon", "disc:1", 0, dir, true, null, cancel.Token])!);
        // A title rip here lasts at least 31 s, so ending under 20 s shows the cancel stopped it
        // rather than the rip running to its end.
        Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(20), "the rip ran on after the cancel");
    }
}
