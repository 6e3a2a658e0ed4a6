/*
 * Runs the AutoRipperTranscoder executable as a child process on clips made with ffmpeg and checks
 * exit codes, output text and where files end up. TranscoderRig is an xunit class fixture: each
 * test class gets one rig, and its temp folder and keeper process last until all of that class's
 * tests finish. Run waits for the process and returns the exit code with stdout and stderr joined;
 * the queue tests call Start directly, read output in the background and kill the process
 * themselves. The error tests expect the transcoder to exit with 1 before it creates any output
 * folder.
 */
using System.Diagnostics;
using Xunit;

namespace AutoRipper.Tests;

/// <summary>A temp folder with a short ffmpeg clip maker, and a /bin/sleep copy named AutoRipper
/// running so the transcoder's watchdog (exits when no AutoRipper process runs) keeps it alive.</summary>
public sealed class TranscoderRig : IDisposable
{
    /// <summary>
    /// The transcoder is expected in the same folder as the test assemblies.
    /// </summary>
    public static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "AutoRipperTranscoder");
    /// <summary>
    /// Root walks up from the test output folder to the folder holding AutoRipper.sln, where the
    /// stubs folder lives.
    /// </summary>
    public static readonly string HandBrake = Path.Combine(Root(AppContext.BaseDirectory), "stubs", "HandBrakeCLI");
    /// <summary>
    /// Each rig gets its own temp folder, deleted with its contents in Dispose.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("transcoder-test-").FullName;
    readonly Process keeper;

    public TranscoderRig()
    {
        string fake = Path.Combine(Dir, "AutoRipper");
        // The copy keeps sleep's behaviour under the name AutoRipper; 900 seconds outlasts the
        // four-minute limit on each Run.
        File.Copy("/bin/sleep", fake);
        keeper = Process.Start(fake, "900")!;
    }

    public void Dispose()
    {
        // Kill throws if the process has already ended; the empty catch lets Dispose still delete
        // the folder.
        try { keeper.Kill(); keeper.WaitForExit(); } catch { }
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// At the filesystem root GetDirectoryName returns null and Path.Combine then throws, so a
    /// missing solution file ends in an exception instead of a loop.
    /// </summary>
    static string Root(string dir) => File.Exists(Path.Combine(dir, "AutoRipper.sln")) ? dir : Root(Path.GetDirectoryName(dir)!);

    /// <summary>A 3 s clip (video and audio) at Dir/sub/name.</summary>
    public string Clip(string name, string sub = "in")
    {
        string path = Path.Combine(Dir, sub, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // ffmpeg makes a 320x240, 25 fps test pattern with a 440 Hz tone, 3 seconds long, as H.264
        // video and AAC audio; -y overwrites an existing file.
        var p = Process.Start("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25", "-f", "lavfi",
            "-i", "sine=frequency=440", "-t", "3", "-c:v", "libx264", "-c:a", "aac", path]);
        p.WaitForExit();
        // A failed ffmpeg fails the test here, before the transcoder is ever run.
        Assert.Equal(0, p.ExitCode);
        return path;
    }

    public static Process Start(params string[] args)
    {
        // Both streams are redirected, so callers must read them, or the child can block once a
        // pipe buffer fills; ArgumentList passes each argument whole, so paths with spaces need no
        // quoting.
        var psi = new ProcessStartInfo(Exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    public static async Task<(int Code, string Output)> Run(params string[] args)
    {
        using var p = Start(args);
        // Both reads start before the wait so neither pipe can fill and stall the child.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // After four minutes the wait throws OperationCanceledException and fails the test; the
        // token does not end the child process.
        await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(4)).Token);
        return (p.ExitCode, await output + await error);
    }

    /// <summary>True when the file was written by HandBrake (its muxer names itself in the file).</summary>
    public static bool MadeByHandBrake(string path) =>
        System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path)).Contains("HandBrake");
}

// Each job is its own class so xunit runs them side by side (every HandBrake call costs about a minute).
public class TranscoderTvTests(TranscoderRig rig) : IClassFixture<TranscoderRig>
{
    [Fact]
    public async Task TvEpisodeIsTranscodedInPlaceAndFiledBySeason()
    {
        string clip = rig.Clip("Fake Show - S01E02.mkv");
        string output = Path.Combine(rig.Dir, "tv");
        // With --skip-filebot the episode is filed from the show name and S01E02 in the file name,
        // as the path checked below shows.
        var (code, log) = await TranscoderRig.Run("--mode", "tv", "--file", clip, "--tv-output", output,
            "--handbrake", TranscoderRig.HandBrake, "--skip-filebot");
        Assert.True(code == 0, log);
        Assert.Contains("Successfully replaced original with transcoded file", log);
        string filed = Path.Combine(output, "Fake Show", "Season 1", "Fake Show - S01E02.mkv");
        Assert.True(TranscoderRig.MadeByHandBrake(filed), log);
        // Only the transcode log is left in the input folder: the original was replaced by the
        // encode, and that file was then moved out.
        Assert.Equal(["transcode_Fake Show - S01E02.log"], Directory.GetFiles(Path.GetDirectoryName(clip)!).Select(Path.GetFileName));
    }
}

public class TranscoderMovieTests(TranscoderRig rig) : IClassFixture<TranscoderRig>
{
    [Fact]
    public async Task MovieIsTranscodedAndFiledAsTitleYear()
    {
        string clip = rig.Clip("Fake Movie - 2010.mkv");
        string output = Path.Combine(rig.Dir, "movies");
        var (code, log) = await TranscoderRig.Run("--mode", "movie", "--file", clip, "--movie-output", output,
            "--handbrake", TranscoderRig.HandBrake, "--skip-filebot");
        Assert.True(code == 0, log);
        // The source file is gone after success, and the "Title - Year" name is filed as "Title
        // (Year)".
        Assert.False(File.Exists(clip));
        Assert.True(TranscoderRig.MadeByHandBrake(Path.Combine(output, "Fake Movie (2010)", "Fake Movie (2010).mkv")), log);
    }
}

public class TranscoderQueueTests(TranscoderRig rig) : IClassFixture<TranscoderRig>
{
    /// <summary>
    /// The queue file lives under queue/Transcoder inside the folder passed with --queue-path.
    /// </summary>
    string QueueFile => Path.Combine(rig.Dir, "queue", "Transcoder", "AutoRipper_TranscodeQueue.txt");

    // The transcoder replaces the queue in one move, so a read never finds it missing.
    string[] Queue() => File.ReadAllLines(QueueFile);

    /// <summary>
    /// Returns the lines so a test can build the expected queue from them.
    /// </summary>
    string[] WriteQueue(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(QueueFile)!);
        File.WriteAllLines(QueueFile, lines);
        return lines;
    }

    async Task WaitFor(Func<bool> done, Process p, int seconds)
    {
        // Polls every 100 ms and fails early if the deadline passes or the transcoder exits,
        // printing the queue as it stood.
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.Now < end && !p.HasExited, "timed out; queue now:\n" + string.Join("\n", Queue()));
    }

    [Fact]
    public async Task QueueModeClaimsPendingLineTranscodesAndMarksItDone()
    {
        string clip = rig.Clip("Fake Show S01 D1 - Extra 01.mkv");
        string output = Path.Combine(rig.Dir, "tv");
        // One pipe-separated job with the TV type, a preset name, the clip, the output folder and
        // the HandBrake path; doubled braces give literal {n} and {y} in the interpolated string.
        string job = $"2026-01-01 10:00:00|TV|Very Fast 480p30|{clip}|{output}|{TranscoderRig.HandBrake}||{{n}}|{{n}} ({{y}})|";
        WriteQueue(job);
        using var p = TranscoderRig.Start("--queue-mode", "--queue-path", Path.Combine(rig.Dir, "queue"));
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        // Queue mode keeps running after the job, so the finally block kills it whatever the
        // outcome.
        try
        {
            bool claimed = false;
            // The claimed line, prefixed with //PROCESSING: and the transcoder's process id, may
            // last only briefly, so |= latches it on any poll; the wait ends once the line carries
            // a bare // prefix.
            await WaitFor(() => (claimed |= Queue().SequenceEqual([$"//PROCESSING:{p.Id}//{job}"]))
                && Queue().SequenceEqual(["//" + job]), p, 240);
            Assert.True(claimed);
            // A TV extra is filed under the show's season Extras folder.
            Assert.True(TranscoderRig.MadeByHandBrake(Path.Combine(output, "Fake Show", "Season 1", "Extras", "Fake Show S01 D1 - Extra 01.mkv")));
        }
        finally { p.Kill(); }
    }

    [Fact]
    public async Task QueueLinesThatCannotRunAreSkippedOrClosed()
    {
        string kept = Path.Combine(rig.Dir, "short.mkv");
        // A one-byte file gives two of the lines an existing input; its content is checked
        // unchanged at the end.
        File.WriteAllText(kept, "x");
        var lines = WriteQueue(
            $"//2026|TV|p|{kept}|o|h||t|m|",            // already done: left alone
            "2026|TV|p",                                 // under 4 fields: left alone
            $"2026|TV|p|{rig.Dir}/gone.mkv|o|h||t|m|",   // file missing: marked lost
            $"2026|TV|p|{kept}|o|h");                    // under 7 fields: closed without running
        using var p = TranscoderRig.Start("--queue-mode", "--queue-path", Path.Combine(rig.Dir, "queue"));
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        try
        {
            // The first two lines stay as written, the missing-file line gains //LOST_FILE// and
            // the line with too few fields is closed with //.
            string[] expected = [lines[0], lines[1], "//LOST_FILE//" + lines[2], "//" + lines[3]];
            await WaitFor(() => Queue().SequenceEqual(expected), p, 30);
            await Task.Delay(1500); // a later round must change nothing
            Assert.Equal(expected, File.ReadAllLines(QueueFile));
            Assert.Equal("x", File.ReadAllText(kept));
        }
        finally { p.Kill(); }
    }
}

public class TranscoderErrorTests(TranscoderRig rig) : IClassFixture<TranscoderRig>
{
    [Theory]
    [InlineData("Missing --filebot", "--mode", "tv", "--tv-output", "{out}", "--handbrake", "{hb}")]
    [InlineData("Missing --handbrake", "--mode", "tv", "--tv-output", "{out}", "--skip-filebot")]
    [InlineData("Missing output folder", "--mode", "movie", "--tv-output", "{out}", "--handbrake", "{hb}", "--skip-filebot")]
    [InlineData("Input file disappeared", "--file", "{dir}/missing.mkv", "--tv-output", "{out}", "--handbrake", "{hb}", "--skip-filebot")]
    [InlineData("No .mkv files found", "--folder", "{dir}/empty", "--tv-output", "{out}", "--handbrake", "{hb}", "--skip-filebot")]
    public async Task BadArgumentsOrInputFailWithoutOutput(string message, params string[] args)
    {
        // The empty folder serves the "No .mkv files found" case; each case's output folder is
        // named from its message length.
        Directory.CreateDirectory(Path.Combine(rig.Dir, "empty"));
        string output = Path.Combine(rig.Dir, "out-" + message.Length);
        // The {out}, {hb} and {dir} placeholders in the inline data are replaced with this rig's
        // paths.
        var (code, log) = await TranscoderRig.Run(args.Select(a => a.Replace("{out}", output).Replace("{hb}", TranscoderRig.HandBrake)
            .Replace("{dir}", rig.Dir)).ToArray());
        Assert.Equal(1, code);
        Assert.Contains(message, log);
        // Every failing case must exit with 1 and leave the output folder uncreated.
        Assert.False(Directory.Exists(output));
    }

    // /bin/false fails outright; /bin/true exits 0 with no output file, as Debian's HandBrakeCLI did
    // on the unwrapped audio mask: either way the original must stay as it was and nothing be filed.
    [Theory]
    [InlineData("/bin/false", "HandBrake failed")]
    [InlineData("/bin/true", "Transcoded file not found")]
    public async Task FailedEncodeKeepsOriginal(string handBrake, string message)
    {
        // Each case has its own subfolder, _bin_false or _bin_true, so the single-.mkv check below
        // sees only this clip.
        string clip = rig.Clip("Fake Show - S01E01.mkv", handBrake.Replace('/', '_'));
        // The clip's bytes are kept to prove the original is left untouched byte for byte.
        byte[] before = File.ReadAllBytes(clip);
        string output = Path.Combine(rig.Dir, "out" + handBrake.Replace('/', '_'));
        var (code, log) = await TranscoderRig.Run("--file", clip, "--tv-output", output, "--handbrake", handBrake, "--skip-filebot");
        Assert.Equal(1, code);
        Assert.Contains(message, log);
        Assert.Equal(before, File.ReadAllBytes(clip));
        // Exactly one .mkv means no partial or renamed output was left beside the original.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(clip)!, "*.mkv"));
        Assert.False(Directory.Exists(output));
    }
}
