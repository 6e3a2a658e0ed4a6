using System.ComponentModel;
using System.Diagnostics;

namespace AutoRipper.Dependencies;

/// <summary>Outcome of an elevated run: success flag and whatever output could be collected.</summary>
public sealed record ElevatedRunResult(bool Success, string Output);

/// <summary>
/// Runs programs with administrator rights on Windows through the UAC prompt ("runas"). An
/// elevated process cannot have its output redirected, so copies write their log to a temp file.
/// </summary>
public static class ElevationHelper
{
    private const int ErrorCancelled = 1223; // the user declined the UAC prompt

    /// <summary>Runs the program elevated and waits for it; success is exit code 0.</summary>
    public static async Task<ElevatedRunResult> RunElevatedWindowsAsync(string fileName, string arguments)
    {
        var (code, message) = await StartElevatedAsync(fileName, arguments);
        return new ElevatedRunResult(code == 0, message);
    }

    /// <summary>Copies one file into destDir (created if needed), overwriting.</summary>
    public static Task<ElevatedRunResult> RunElevatedWindowsCopyFileAsync(string sourceFile, string destDir)
    {
        return RunElevatedCmdAsync($"if not exist \"{destDir}\" mkdir \"{destDir}\" & copy /Y \"{sourceFile}\" \"{destDir}\"", 1);
    }

    /// <summary>Copies a folder tree into destDir with robocopy (exit codes below 8 mean success).</summary>
    public static Task<ElevatedRunResult> RunElevatedWindowsCopyDirAsync(string sourceDir, string destDir)
    {
        return RunElevatedCmdAsync($"robocopy \"{sourceDir.TrimEnd('\\')}\" \"{destDir.TrimEnd('\\')}\" /E /R:1 /W:1 /NP", 8);
    }

    private static async Task<ElevatedRunResult> RunElevatedCmdAsync(string command, int failFromExitCode)
    {
        var log = Path.GetTempFileName();
        try
        {
            // /s /c strips only the outer quotes, so the inner quoted paths survive.
            var (code, message) = await StartElevatedAsync("cmd.exe", $"/s /c \"{command} > \"{log}\" 2>&1\"");
            var output = File.Exists(log) ? File.ReadAllText(log).Trim() : "";
            return new ElevatedRunResult(code is int c && c < failFromExitCode, output.Length > 0 ? output : message);
        }
        finally
        {
            try { File.Delete(log); } catch { /* best-effort cleanup */ }
        }
    }

    /// <summary>Exit code (null when it never ran) and a short message.</summary>
    private static async Task<(int? ExitCode, string Message)> StartElevatedAsync(string fileName, string arguments)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
            });
            if (p == null) return (null, "The process could not be started.");
            await p.WaitForExitAsync();
            return (p.ExitCode, $"Exit code {p.ExitCode}.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return (null, "The administrator prompt was declined.");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }
}
