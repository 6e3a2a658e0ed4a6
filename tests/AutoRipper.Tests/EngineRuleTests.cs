/*
 * Calls private static rules of RippingEngine by reflection and checks what they return for
 * hand-built inputs: matching disc titles to DVDCompare episode runtimes, reading the destination
 * folder from FileBot's move output, and parsing mkvmerge progress lines. Each test depends on the
 * private method's exact name and parameter order, so renaming or reordering them fails at run
 * time, not at compile time.
 */
using System.Reflection;
using AutoRipper.Services;
using Xunit;

namespace AutoRipper.Tests;

/// <summary>Rules that live in private static members of the ripping engine.</summary>
public class EngineRuleTests
{
    /// <summary>
    /// A name that is not found gives a null method, and the null-forgiving call then throws, so
    /// the test fails at once.
    /// </summary>
    static object? Call(string name, params object?[] args) =>
        typeof(RippingEngine).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    static (List<int> Matched, List<int> TwoPart, List<int> Excluded, string Result) Match(Dictionary<int, double> titles, params double[] dvdMinutes)
    {
        // Only titles of 5 to 120 minutes inclusive are candidates, while the full title list is
        // passed as well; in the first case the 1.5-minute extra drops out here.
        var filtered = titles.Where(t => t.Value >= 5 && t.Value <= 120).ToDictionary();
        var episodes = dvdMinutes.Select(m => new DVDCompareEpisode { Title = $"{m}", Duration = TimeSpan.FromMinutes(m) }).ToList();
        return ((List<int>, List<int>, List<int>, string))Call("MatchEpisodesByDVDCompareRuntime", titles, filtered, episodes, null)!;
    }

    [Fact]
    public void DvdCompareRuntimesTakeTheClosestUnusedTitle()
    {
        // The stand-in TV disc: play-all 25:00, episodes 6:00-6:30, an extra 1:30; DVDCompare in another order.
        var disc = new Dictionary<int, double> { [0] = 25, [1] = 6, [2] = 6 + 10 / 60.0, [3] = 6 + 20 / 60.0, [4] = 6.5, [5] = 1.5 };
        // DVDCompare lists 6:30 first, so title 4 is taken, then 6:00 takes title 1, 6:20 takes
        // title 3 and 6:10 takes title 2; the 25-minute play-all ends up excluded.
        var m = Match(disc, 6.5, 6, 6 + 20 / 60.0, 6 + 10 / 60.0);
        Assert.Equal([4, 1, 3, 2], m.Matched);
        Assert.Empty(m.TwoPart);
        Assert.Equal([0], m.Excluded);
        Assert.StartsWith("DVDCompare runtime match - 4 episodes", m.Result);

        // A double-length entry is a 2-part title; an entry with no title within 5 minutes leaves the match incomplete.
        m = Match(new() { [0] = 22, [1] = 44.5, [2] = 22.4, [3] = 21.8 }, 22, 22, 44, 22, 90);
        // The first 22 takes title 0 (exact), the second takes title 3 (0.2 off) over title 2 (0.4
        // off), 44 takes the 44.5-minute title as a two-parter, the third 22 takes title 2, and 90
        // finds nothing.
        Assert.Equal([0, 3, 1, 2], m.Matched);
        Assert.Equal([1], m.TwoPart);
        Assert.Contains("incomplete - 4/5", m.Result);
    }

    [Fact]
    public void FileBotDestinationIsTheFolderOfTheMoveTarget()
    {
        string output = "Rename episodes using [TheTVDB]\n" +
            "[MOVE] from [/tmp/r/Fake Show - S01E01.mkv] to [/tv/Fake Show/Season 1/Fake Show - S01E01 - Pilot.mkv]\r\n" +
            "[MOVE] from [/tmp/r/Fake Show - S01E02.mkv] to [/tv/Other/Fake Show - S01E02.mkv]\n";
        // The first move target's folder is expected even though the second line moves elsewhere,
        // and the CRLF ending of that first line must not end up in the path.
        Assert.Equal("/tv/Fake Show/Season 1", Call("ExtractFileBotDestinationFolder", output));
        Assert.Null(Call("ExtractFileBotDestinationFolder", "Processed 0 files\nNo files selected for processing"));
    }

    [Fact]
    public void MkvMergeProgressIsReadInGuiAndPlainMode()
    {
        // The second element is the out parameter: Invoke writes its value back into this array,
        // which is why the array is kept and read after the call.
        object?[] args = ["#GUI#progress 45%", 0];
        Assert.True((bool)Call("TryGetMkvMergeProgress", args)!);
        Assert.Equal(45, args[1]);
        args = ["Progress: 100%", 0];
        Assert.True((bool)Call("TryGetMkvMergeProgress", args)!);
        Assert.Equal(100, args[1]);
        Assert.False((bool)Call("TryGetMkvMergeProgress", "The file is being written.", 0)!);
    }
}
