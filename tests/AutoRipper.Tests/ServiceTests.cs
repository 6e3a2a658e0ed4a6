/*
 * Calls the program's web service clients against the test server and checks what they parse:
 * refused licence activation, update checks and the download URL, TheDiscDB and DVDCompare episode
 * lists, TheTVDB runtimes and Telegram setup. The disc-one episode titles are shared by the
 * TheDiscDB and DVDCompare tests, so both sources must agree on them.
 */
using AutoRipper.Services;
using Xunit;

namespace AutoRipper.Tests;

/// <summary>The program's web services against the stand-in server.</summary>
public class ServiceTests
{
    [Fact]
    public async Task LicenceActivationRefusedByServerStoresNoKey()
    {
        var licence = new LicenseService("https://license-server.example", "1.1.5"); // as App builds it
        var (ok, error) = await licence.ActivateAsync("ABCD-EFGH-IJKL-MNOP");
        Assert.False(ok);
        Assert.Equal("License key not recognised", error);
        // A refused activation must leave nothing stored, and verifying the same key afterwards
        // still fails.
        Assert.False(licence.HasStoredLicense());
        Assert.False(licence.VerifyLicenseSync("ABCD-EFGH-IJKL-MNOP").Valid);
    }

    [Fact]
    public async Task UpdateCheckFindsOnlyANewerVersion()
    {
        var updates = new UpdateService("https://license-server.example");
        // 1.1.5 is older than 1.2.0, so an update is returned; the same version returns null; and
        // v1.10.0 is newer than 1.2.0 because 10 is greater than 2, although as text "1.10" sorts
        // before "1.2".
        var info = await updates.CheckForUpdateAsync("1.1.5");
        Assert.Equal("1.2.0", info!.version);
        Assert.Equal("https://license-server.example/downloads/AutoRipper-1.2.0-linux-x64.tar.gz", UpdateService.GetUrlForCurrentOs(info));
        Assert.Null(await updates.CheckForUpdateAsync("1.2.0"));
        Assert.Null(await updates.CheckForUpdateAsync("v1.10.0")); // numbers, not text, are compared
        // A base address with nothing behind it makes the check throw rather than return null.
        await Assert.ThrowsAnyAsync<Exception>(() => new UpdateService("https://license-server.example/nothing").CheckForUpdateAsync("1.1.5"));
    }

    static readonly string[] DiscOneEpisodes = ["Pilot", "The Fake Out", "Faking It", "Fake News"];

    [Theory]
    [InlineData("text")]
    [InlineData("https://thediscdb.com/series/fake-show/releases/season-1-dvd/discs/1")]
    public async Task TheDiscDbTextOrUrlGivesTheEpisodeRows(string data)
    {
        // A pasted page and a URL must give the same rows; the text case reads the saved page from
        // the stubs data folder.
        if (data == "text") data = File.ReadAllText(Path.Combine(TestEnv.Stubs, "data", "thediscdb-fake-show-s1-d1.txt"));
        var episodes = await new TheDiscDBService().ParseDiscDBDataAsync(data);
        Assert.Equal(DiscOneEpisodes, episodes.Select(e => e.Title));
        // Only the file name without its extension is compared, so the playlist extension does not
        // matter here.
        Assert.Equal(["00002", "00003", "00004", "00005"], episodes.Select(e => Path.GetFileNameWithoutExtension(e.MplsFilename)));
        Assert.Equal([1, 2, 3, 4], episodes.Select(e => e.EpisodeNumber));
        // episodes[1] is the second row, episode 2, at 6 minutes 10 seconds.
        Assert.Equal(new TimeSpan(0, 6, 10), episodes[1].Duration);
    }

    [Fact]
    public async Task DvdCompareReadsTheEpisodesOfTheLabelledDisc()
    {
        const string url = "https://www.dvdcompare.net/comparisons/film.php?fid=99901";
        var dvd = new DVDCompareService();
        // The disc label picks which disc's section of the page is read, so the D2 label gives a
        // different set of titles.
        var one = await dvd.ParseDVDCompareUrl(url, "FAKE_SHOW_S1_D1");
        Assert.Equal(DiscOneEpisodes, one.Select(e => e.Title));
        Assert.Equal(new TimeSpan(0, 6, 30), one[3].Duration);
        Assert.Equal(["A Fake Wedding", "Fake Friends", "The Real Deal", "Season Finale of Fakes"],
            (await dvd.ParseDVDCompareUrl(url, "FAKE_SHOW_S1_D2")).Select(e => e.Title));
    }

    [Fact]
    public async Task TvdbGivesRuntimesOfTheEpisodeRange()
    {
        var tvdb = new TheTVDBService(new HttpClient());
        // Keys are the episode numbers 2 to 4 inclusive and values are minutes; an unknown show
        // gives an empty map rather than an error.
        Assert.Equal(new Dictionary<int, double> { [2] = 6, [3] = 6, [4] = 7 }, await tvdb.GetEpisodeDurationsAsync("Fake Show", 1, 2, 4));
        Assert.Empty(await tvdb.GetEpisodeDurationsAsync("No Such Show Anywhere", 1, 1, 4));
    }

    [Fact]
    public async Task TelegramSetupFindsTheChatAndTheStandInRecordsTheTestMessage()
    {
        var telegram = new TelegramNotificationService(); // token and chat from the settings file
        var (found, chatId, _) = await telegram.GetChatIdFromBot();
        Assert.True(found);
        Assert.Equal(TestEnv.ChatId, chatId);
        // The test message is checked on the receiving side through TestEnv.TelegramTexts, not
        // only by the returned flag.
        var (sent, message) = await telegram.TestConnection();
        Assert.True(sent, message);
        Assert.Contains("AutoRipper test message - your notifications are working!", TestEnv.TelegramTexts());
    }
}
