using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AutoRipper.Dependencies;

/// <summary>
/// Finds a dependency's binary on this machine and reads its version. timeoutMs bounds each
/// version probe; a probe still running then is killed.
/// </summary>
public sealed class DependencyResolver
{
    private readonly int _timeoutMs;

    public DependencyResolver(int timeoutMs = 5000)
    {
        _timeoutMs = timeoutMs;
    }

    /// <summary>
    /// A configured path that exists wins; otherwise the OS's usual places are searched.
    /// DetectedSource tells where it was found ("configured", "path", "app", "brew", "registry",
    /// "program-files").
    /// </summary>
    public (string? InstalledPath, string? DetectedSource) Resolve(DependencyDescriptor d, string? configuredPath = null)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            if (File.Exists(configuredPath)) return (configuredPath, "configured");
            // A picked .app bundle stands for the CLI inside it.
            if (OperatingSystem.IsMacOS() && d.MacCliRelativePath != null && File.Exists(Path.Combine(configuredPath, d.MacCliRelativePath)))
                return (Path.Combine(configuredPath, d.MacCliRelativePath), "configured");
        }

        if (OperatingSystem.IsWindows()) return ResolveWindows(d);
        if (OperatingSystem.IsMacOS()) return ResolveMac(d);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var found = ProcessRunner.FindOnPath(d.LinuxCommands,
            new[] { "/usr/local/bin", "/usr/bin", "/bin", "/snap/bin", Path.Combine(home, ".local", "bin") });
        return found != null ? (found, "path") : (null, null);
    }

    /// <summary>
    /// Runs the descriptor's version arguments and returns the regex's first capture, or null when
    /// probing is gated off, the tool prints no match, or it cannot start.
    /// </summary>
    public string? ProbeVersion(DependencyDescriptor d, string path)
    {
        if (!d.CanProbeVersion) return null;
        var regex = new Regex(d.VersionRegex);
        var (_, output) = ProcessRunner.Capture(path, d.VersionArgs, _timeoutMs, o => regex.IsMatch(o));
        var m = regex.Match(output);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>True when the GUI that ships beside the CLI is installed.</summary>
    public bool ResolveGuiComponent(GuiComponentSpec spec)
    {
        if (OperatingSystem.IsWindows())
        {
            if (spec.WindowsUninstallNameContains.Any(n => FindUninstallDir(n) is { } dir && spec.WindowsExeNames.Any(e => File.Exists(Path.Combine(dir, e)))))
                return true;
            return spec.WindowsProgramFilesSubdir != null && ProgramFilesDirs()
                .Any(pf => spec.WindowsExeNames.Any(e => File.Exists(Path.Combine(pf, spec.WindowsProgramFilesSubdir, e))));
        }
        if (OperatingSystem.IsMacOS())
        {
            return spec.MacAppName != null && MacAppDirs().Any(a => Directory.Exists(Path.Combine(a, spec.MacAppName)));
        }
        if (File.Exists("/usr/bin/pacman"))
        {
            return spec.LinuxArchPackage != null && ProcessRunner.Capture("pacman", new[] { "-Q", spec.LinuxArchPackage }, _timeoutMs).ExitCode == 0;
        }
        return spec.LinuxAptPackage != null && ProcessRunner.Capture("dpkg-query", new[] { "-W", "-f=${db:Status-Abbrev}", spec.LinuxAptPackage }, _timeoutMs)
            .Output.StartsWith("ii", StringComparison.Ordinal);
    }

    /// <summary>
    /// Final target of a symlink, the path itself when it is no link, null when it cannot be read.
    /// </summary>
    public static string? ResolveSymlink(string path)
    {
        try
        {
            return File.ResolveLinkTarget(path, returnFinalTarget: true)?.FullName ?? path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Folder of the installed HandBrake GUI (its uninstall entry), else Program Files\HandBrake.
    /// </summary>
    public string ResolveHandBrakeGuiInstallDir()
    {
        var gui = DependencyCatalog.HandBrake.Gui!;
        foreach (var name in gui.WindowsUninstallNameContains)
            if (FindUninstallDir(name) is { } dir) return dir;
        return Path.Combine(ProgramFilesDirs().First(), gui.WindowsProgramFilesSubdir ?? "HandBrake");
    }

    private (string?, string?) ResolveWindows(DependencyDescriptor d)
    {
        foreach (var name in d.WindowsUninstallNameContains)
        {
            if (FindUninstallDir(name) is not { } dir) continue;
            foreach (var exe in d.WindowsExeNames)
                if (File.Exists(Path.Combine(dir, exe))) return (Path.Combine(dir, exe), "registry");
        }
        foreach (var pf in ProgramFilesDirs())
            foreach (var sub in d.WindowsUninstallNameContains.Append(d.DisplayName).Distinct())
                foreach (var exe in d.WindowsExeNames)
                    if (File.Exists(Path.Combine(pf, sub, exe))) return (Path.Combine(pf, sub, exe), "program-files");
        var found = ProcessRunner.FindOnPath(d.WindowsExeNames);
        return found != null ? (found, "path") : (null, null);
    }

    private (string?, string?) ResolveMac(DependencyDescriptor d)
    {
        if (d.MacCliRelativePath != null)
            foreach (var appDir in MacAppDirs())
                foreach (var app in d.MacAppNames)
                    if (File.Exists(Path.Combine(appDir, app, d.MacCliRelativePath))) return (Path.Combine(appDir, app, d.MacCliRelativePath), "app");
        var names = d.MacStandaloneCliNames.Concat(d.LinuxCommands).ToArray();
        foreach (var dir in BrewLocator.BinDirs())
            foreach (var name in names)
                if (File.Exists(Path.Combine(dir, name))) return (Path.Combine(dir, name), "brew");
        var found = ProcessRunner.FindOnPath(names);
        return found != null ? (found, "path") : (null, null);
    }

    private static IEnumerable<string> MacAppDirs() => new[]
    {
        "/Applications",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications"),
    };

    private static IEnumerable<string> ProgramFilesDirs() => new[]
    {
        Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files",
        Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)",
    }.Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Install folder of the first Windows uninstall entry whose DisplayName contains the name:
    /// InstallLocation, else the folder of its DisplayIcon or UninstallString.
    /// </summary>
    private static string? FindUninstallDir(string nameContains)
    {
        if (!OperatingSystem.IsWindows()) return null;
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        foreach (var (hive, keyPath) in new[] { (Registry.LocalMachine, uninstall), (Registry.LocalMachine, uninstall32), (Registry.CurrentUser, uninstall) })
        {
            using var root = hive.OpenSubKey(keyPath);
            if (root == null) continue;
            foreach (var subName in root.GetSubKeyNames())
            {
                using var sub = root.OpenSubKey(subName);
                if (sub?.GetValue("DisplayName") is not string display
                    || !display.Contains(nameContains, StringComparison.OrdinalIgnoreCase)) continue;
                if (sub.GetValue("InstallLocation") is string loc && Directory.Exists(loc.Trim('"'))) return loc.Trim('"');
                foreach (var valueName in new[] { "DisplayIcon", "UninstallString" })
                {
                    if (sub.GetValue(valueName) is not string v) continue;
                    // Values look like "C:\Dir\app.exe",0 or "C:\Dir\uninst.exe" /S.
                    int close = v.StartsWith('"') ? v.IndexOf('"', 1) : -1;
                    var file = close > 0 ? v[1..close] : v.Split(',')[0].Trim().Trim('"');
                    var dir = Path.GetDirectoryName(file);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) return dir;
                }
            }
        }
        return null;
    }
}
