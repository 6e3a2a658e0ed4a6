/*
 * Exercises LinuxPlatformService on the optical drives set up for the test run, and
 * DependencyCheckService and LatestVersionService on the installed tools. The class shares the sr2
 * collection with the double-feature rip, so ejecting that drive here never overlaps that rip.
 */
using AutoRipper.Dependencies;
using AutoRipper.Services;
using Xunit;

namespace AutoRipper.Tests;

/// <summary>The Linux platform layer and the outside-tool checks.</summary>
[Collection("sr2")] // ejects the disc the multi-movie rip uses
public class PlatformTests
{
    [Fact]
    public async Task LinuxDrivesListTheStandInDiscsAndEjectEmptiesOne()
    {
        var platform = new LinuxPlatformService();
        // Single with a filter fails if disc:2 is missing or listed twice; its display name joins
        // the device path and disc label, and Letter holds the device path.
        var drive = Assert.Single(platform.GetOpticalDrives(), d => d.Id == "disc:2");
        Assert.Equal(("/dev/sr2 - FAKE_DOUBLE_FEATURE", "/dev/sr2"), (drive.DisplayName, drive.Letter));
        try
        {
            // The finally block closes the tray even when an assert fails, so the disc is back for
            // the other tests, and the last check proves the drive is listed again.
            Assert.True(await platform.EjectDrive("disc:2"));
            Assert.DoesNotContain(platform.GetOpticalDrives(), d => d.Id == "disc:2");
            Assert.False(await platform.EjectDrive("disc:2")); // an empty drive cannot be ejected again
        }
        finally { TestEnv.CloseTray("/dev/sr2"); }
        Assert.Contains(platform.GetOpticalDrives(), d => d.Id == "disc:2");
    }

    [Fact]
    public async Task DependencyCheckFindsTheDebianToolsAndTheStandIns()
    {
        var check = new DependencyCheckService();
        // Every catalogue entry is checked at once and keyed by Key, so two entries with the same
        // key would throw here.
        var rows = (await Task.WhenAll(DependencyCatalog.All.Select(d => check.CheckAsync(d)))).ToDictionary(r => r.Key);
        Assert.Equal("/usr/bin/mkvmerge", rows["mkvtoolnix"].InstalledPath);
        Assert.Equal("/usr/bin/mpv", rows["mpv"].InstalledPath);
        Assert.Equal("/usr/local/bin/HandBrakeCLI", rows["handbrake"].InstalledPath);
        Assert.Equal("/usr/local/bin/makemkvcon", rows["makemkv"].InstalledPath);
        Assert.Equal("/usr/local/bin/filebot", rows["filebot"].InstalledPath);
        Assert.All(rows.Values, r => Assert.True(r.Found && r.InstalledVersion != null, $"{r.Key}: {r.Status} {r.InstalledVersion}"));
        Assert.Equal("1.17.7", rows["makemkv"].InstalledVersion);
    }

    [Fact]
    public void VersionComparisonsOrderNumbersAndDebianRevisions()
    {
        Assert.True(LatestVersionService.IsOutdated("1.9.2", "1.10.0"));
        // Text before the number is ignored and 82.0 counts as equal to 82.0.0, so neither is
        // outdated; a null installed version is not outdated either.
        Assert.False(LatestVersionService.IsOutdated("mkvmerge v82.0", "82.0.0"));
        Assert.False(LatestVersionService.IsOutdated(null, "1.0"));
        var latest = new LatestVersionService();
        // Debian revisions compare as numbers, so revision 3 comes before 10.
        Assert.True(latest.DpkgVersionLess("1.6.1-3", "1.6.1-10"));
        Assert.False(latest.DpkgVersionLess("1:1.0", "2.0")); // the epoch wins
    }
}
