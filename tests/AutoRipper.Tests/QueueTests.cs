using System.Diagnostics;
using Xunit;

namespace AutoRipper.Tests;

public class QueueTests
{
    [Fact]
    public async Task StartTranscoderIfNeededStartsAWorkerThatWorksThroughTheQueue()
    {
        using var rig = new TranscoderRig(); // a process named AutoRipper keeps the worker alive
        TranscodeQueueManager.SetQueuePathOverride(TestEnv.Temp); // as a rip does with the settings' temp folder
        string gone = Path.Combine(rig.Dir, "Fake Show - S01E01.mkv");
        TranscodeQueueManager.AddToQueue("TV", "Very Fast 480p30", gone, TestEnv.Tv, TranscoderRig.HandBrake, "");
        Assert.Equal(1, TranscodeQueueManager.GetQueueLength());
        TranscodeQueueManager.StartTranscoderIfNeeded();
        try
        {
            // A file that is gone is the quickest line a worker can finish: it marks it lost.
            for (var end = DateTime.Now.AddSeconds(30); TranscodeQueueManager.GetQueueLength() > 0; await Task.Delay(200))
                Assert.True(DateTime.Now < end, "no worker took the line");
            Assert.StartsWith("//LOST_FILE//", Assert.Single(File.ReadAllLines(TranscodeQueueManager.QueueFile)));
        }
        finally
        {
            foreach (var p in Process.GetProcessesByName("AutoRipperTranscoder"))
                if (File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(TestEnv.Temp)) p.Kill();
        }
    }
}

// The .tmp recovery needs AutoRipper to be the only process of that name (the transcoder tests' keepers
// are named so), and no transcoder may run.
[Collection(nameof(Serial))]
public class StartupRecoveryTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("autoripper-startup-").FullName;
    string QueueFile => Path.Combine(dir, "temp", "Transcoder", "AutoRipper_TranscodeQueue.txt");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Starts the built program with its own settings (temp folder under dir) and no display; its
    /// queue recovery runs before it prints "AutoRipper starting...", and then it is stopped.</summary>
    string StartProgram()
    {
        Directory.CreateDirectory(Path.Combine(dir, "config", "AutoRipper"));
        File.WriteAllText(Path.Combine(dir, "config", "AutoRipper", "settings.json"),
            System.Text.Json.JsonSerializer.Serialize(new { TempFolder = Path.Combine(dir, "temp") }));
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "AutoRipper"))
            { RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = dir };
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        psi.Environment.Remove("DISPLAY");
        psi.Environment.Remove("WAYLAND_DISPLAY");
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        var output = new System.Text.StringBuilder();
        var read = Task.Run(() =>
        {
            for (string? line; (line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("AutoRipper starting");)
                output.AppendLine(line);
        });
        bool started = read.Wait(TimeSpan.FromSeconds(60));
        p.Kill(true);
        Assert.True(started, output.ToString());
        return output.ToString();
    }

    [Fact]
    public void StaleProcessingLinesGoBackToPending()
    {
        using var gone = Process.Start("true")!;
        gone.WaitForExit();
        string[] jobs = [.. "abcd".Select(c => $"2026-01-01 10:00:00|TV|p|/v/{c}.mkv|o|h||t|m|")];
        Directory.CreateDirectory(Path.GetDirectoryName(QueueFile)!);
        File.WriteAllLines(QueueFile, [
            $"//PROCESSING:{gone.Id}//{jobs[0]}",              // its transcoder is dead
            $"//PROCESSING:{Environment.ProcessId}//{jobs[1]}", // the pid now belongs to a program that is no transcoder
            "//" + jobs[2],                                     // done
            jobs[3]]);                                          // pending
        string log = StartProgram();
        Assert.Equal([jobs[0], jobs[1], "//" + jobs[2], jobs[3]], File.ReadAllLines(QueueFile));
        Assert.Contains($"stale PROCESSING entry for dead PID {gone.Id}", log);
    }

    [Fact]
    public void OldTempCopiesAreDeletedAndWithoutAQueueFileTheNewestSettledOneIsRestored()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(QueueFile)!);
        void Tmp(string suffix, string line, int minutesOld)
        {
            File.WriteAllText(QueueFile + suffix, line + "\n");
            File.SetLastWriteTime(QueueFile + suffix, DateTime.Now.AddMinutes(-minutesOld));
        }
        Tmp(".tmp", "older", 20);
        Tmp(".tmp.1", "newest settled", 10);
        Tmp(".tmp.2", "still being written", 1);
        Tmp(".tmp.dead.42", "left by a crash", 120); // past the clean-up's hour
        string log = StartProgram();
        Assert.True(File.Exists(QueueFile), log);
        Assert.Equal(["newest settled"], File.ReadAllLines(QueueFile));
        Assert.Contains("Deleted orphaned temp file: AutoRipper_TranscodeQueue.txt.tmp.dead.42", log);
        Assert.False(File.Exists(QueueFile + ".tmp.dead.42"));
        Assert.True(File.Exists(QueueFile + ".tmp"), log);
    }
}
