/*
 * Resolves the file path of the mpv executable, or returns null when none is found. FindMpvAsync
 * first tries the path saved in AppSettings. If that path is blank or missing on disk, it runs a
 * per-OS search on the thread pool. Each OS search checks a fixed list of install locations in
 * order, then falls back to PATH on Windows or the which command on Linux and macOS, and the first
 * existing file wins. Each success and each final miss is logged to the console with an [MPV]
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AutoRipper.Services
{
    /// <summary>
    /// Locates MPV executable on the system
    /// </summary>
    public class MpvLocator : IMpvLocator
    {
        /// <summary>
        /// Finds the path to the MPV executable
        /// </summary>
        public async Task<string?> FindMpvAsync()
        {
            // First check user settings
            var settings = AppSettings.Load();
            // A blank or whitespace-only setting is treated as unset, so the search goes straight
            // to the system checks.
            if (!string.IsNullOrWhiteSpace(settings.MpvPath))
            {
                if (File.Exists(settings.MpvPath))
                {
                    Console.WriteLine($"[MPV] Using user-configured path: {settings.MpvPath}");
                    return settings.MpvPath;
                }
                else
                {
                    // A configured path that no longer exists is logged but not returned as a
                    // failure; the method falls through to the automatic search instead of
                    // returning null.
                    Console.WriteLine($"[MPV] User-configured path not found: {settings.MpvPath}");
                }
            }

            // Try to find MPV on the system
            return await Task.Run(() => FindMpvOnSystem());
        }

        /// <summary>
        /// Checks if MPV is available
        /// </summary>
        public async Task<bool> IsMpvAvailableAsync()
        {
            // Each call repeats the full search, including loading settings and possibly starting
            // a which process; any non-empty path counts as available.
            var mpvPath = await FindMpvAsync();
            return !string.IsNullOrEmpty(mpvPath);
        }

        private string? FindMpvOnSystem()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return FindMpvOnWindows();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return FindMpvOnLinux();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return FindMpvOnMacOS();
            }

            // Any OS other than Windows, Linux and macOS gets no search, so mpv is reported as
            // unavailable there.
            return null;
        }

        private string? FindMpvOnWindows()
        {
            // Common Windows paths
            var pathsToCheck = new List<string>
            {
                @"C:\Program Files\mpv\mpv.exe",
                @"C:\Program Files (x86)\mpv\mpv.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "apps", "mpv", "current", "mpv.exe"),
                @"C:\ProgramData\chocolatey\bin\mpv.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "mpv", "mpv.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "mpv", "mpv.exe")
            };

            // The first existing entry is returned, so a Program Files install takes precedence
            // over scoop, chocolatey and per-user copies.
            foreach (var path in pathsToCheck)
            {
                if (File.Exists(path))
                {
                    Console.WriteLine($"[MPV] Found at: {path}");
                    return path;
                }
            }

            // Try PATH environment variable
            var pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(pathEnv))
            {
                // PATH is split on ';', the Windows separator, and each directory is checked for
                // mpv.exe in PATH order, so the earliest match wins.
                foreach (var dir in pathEnv.Split(';'))
                {
                    var mpvPath = Path.Combine(dir, "mpv.exe");
                    if (File.Exists(mpvPath))
                    {
                        Console.WriteLine($"[MPV] Found in PATH: {mpvPath}");
                        return mpvPath;
                    }
                }
            }

            Console.WriteLine("[MPV] Not found on Windows");
            return null;
        }

        private string? FindMpvOnLinux()
        {
            // Common Linux paths
            var pathsToCheck = new List<string>
            {
                "/usr/bin/mpv",
                "/usr/local/bin/mpv",
                "/snap/bin/mpv",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "mpv")
            };

            foreach (var path in pathsToCheck)
            {
                if (File.Exists(path))
                {
                    Console.WriteLine($"[MPV] Found at: {path}");
                    return path;
                }
            }

            // Try using 'which' command
            try
            {
                // This is reached only when no fixed location matched; which searches the PATH and
                // prints the resolved path on stdout.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "which",
                    Arguments = "mpv",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    // Stdout is read to the end before WaitForExit, so the child cannot block on a
                    // full pipe buffer. Trim strips the trailing newline, so "/usr/bin/mpv\n"
                    // becomes "/usr/bin/mpv".
                    var output = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    
                    // All three checks are needed: which exits non-zero when mpv is absent, and
                    // File.Exists rejects any printed text that is not an existing file.
                    if (process.ExitCode == 0 && !string.IsNullOrEmpty(output) && File.Exists(output))
                    {
                        Console.WriteLine($"[MPV] Found via which: {output}");
                        return output;
                    }
                }
            }
            catch
            {
                // Ignore errors from which command
            }

            Console.WriteLine("[MPV] Not found on Linux");
            return null;
        }

        /// <summary>
        /// The list covers Homebrew, MacPorts and app-bundle locations. File.Exists is false for
        /// directories, so the bundle entry must name the binary inside mpv.app, not the .app
        /// folder.
        /// </summary>
        private string? FindMpvOnMacOS()
        {
            // Common macOS paths
            var pathsToCheck = new List<string>
            {
                "/opt/homebrew/bin/mpv",  // Homebrew on Apple Silicon
                "/usr/local/bin/mpv",     // Homebrew on Intel
                "/opt/local/bin/mpv",     // MacPorts
                "/Applications/mpv.app/Contents/MacOS/mpv"  // DMG install
            };

            foreach (var path in pathsToCheck)
            {
                if (File.Exists(path))
                {
                    Console.WriteLine($"[MPV] Found at: {path}");
                    return path;
                }
            }

            // Try using 'which' command
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "which",
                    Arguments = "mpv",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    var output = process.StandardOutput.ReadToEnd().Trim();
                    process.WaitForExit();
                    
                    if (process.ExitCode == 0 && !string.IsNullOrEmpty(output) && File.Exists(output))
                    {
                        Console.WriteLine($"[MPV] Found via which: {output}");
                        return output;
                    }
                }
            }
            catch
            {
                // Ignore errors from which command
            }

            Console.WriteLine("[MPV] Not found on macOS");
            return null;
        }
    }
}
