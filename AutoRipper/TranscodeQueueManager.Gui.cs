using System.Diagnostics;
using AutoRipper;

/// <summary>
/// The GUI's part of the shared queue manager: it needs the settings and the transcoder path,
/// which only the GUI has.
/// </summary>
public static partial class TranscodeQueueManager
{
    private static readonly object _startLock = new();

    /// <summary>
    /// Starts "AutoRipperTranscoder --queue-mode --queue-path &lt;queue path&gt;" unless
    /// MaxConcurrentTranscodes transcoders already run. The worker picks up every pending line of
    /// this queue, so keyFor (a FileBot destination key) is not needed and not passed on.
    /// </summary>
    public static void StartTranscoderIfNeeded(string? keyFor = null)
    {
        // Episodes finish their remux on parallel tasks, so two calls must not both see a free slot.
        lock (_startLock)
        {
            int running = GetRunningTranscoderCount();
            int max = AppSettings.Load().MaxConcurrentTranscodes;
            if (running >= max)
            {
                Console.WriteLine($"[DEBUG] {running} transcoder(s) running (max {max}) - not starting another");
                return;
            }

            string transcoderPath = RippingEngine.GetTranscoderPath(null);
            if (!File.Exists(transcoderPath))
                return;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = transcoderPath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(transcoderPath)
                };
                psi.ArgumentList.Add("--queue-mode");
                psi.ArgumentList.Add("--queue-path");
                psi.ArgumentList.Add(GetQueuePath());
                using var process = Process.Start(psi);
                Console.WriteLine($"[DEBUG] Started queue transcoder (PID {process?.Id}) on {GetQueuePath()}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Could not start transcoder: " + ex.Message);
            }
        }
    }
}
