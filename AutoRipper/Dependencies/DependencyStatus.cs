using System;
using System.Collections.Generic;

namespace AutoRipper.Dependencies
{
    // Aggregated status for one row in the dependency dashboard.
    public enum DependencyStatus
    {
        /// <summary>
        /// Default value, so a freshly created result counts as Unknown and not Found.
        /// </summary>
        Unknown,        // Not yet checked
        Missing,        // Not on this machine
        Outdated,       // Present but newer is available
        UpToDate,       // Present and on latest
    }

    // One row in the dashboard.
    public sealed class DependencyResult
    {
        public required string Key { get; init; }
        public required string DisplayName { get; init; }
        public DependencyStatus Status { get; set; }
        public string InstalledPath { get; set; }       // resolved binary or .app/.exe path
        public string InstalledVersion { get; set; }    // raw string from probe
        public string LatestVersion { get; set; }       // remote/catalog results
        public string Source { get; set; }              // detection source or update channel ("repo", "apt", "brew", ...)
        public string PostInstallNote { get; set; }     // shown after install (e.g. "restart shell")
        public string Error { get; set; }
        public bool GuiComponentMissing { get; set; }   // CLI present but the GUI sibling wasn't found
        // Drives button text on the dashboard.
        public bool Found => Status != DependencyStatus.Unknown && Status != DependencyStatus.Missing;
        public string ButtonLabel
        {
            get
            {
                return Status switch
                {
                    DependencyStatus.Missing           => "Install",
                    DependencyStatus.Outdated          => "Update",
                    DependencyStatus.UpToDate          => "Installed",
                    _                                  => "Check",
                };
            }
        }

        /// <summary>
        /// Only an up-to-date row disables its button; Unknown still offers "Check".
        /// </summary>
        public bool ButtonEnabled => Status != DependencyStatus.UpToDate;

        public string GuiNote
        {
            get;
            set;
        }
    }

    public sealed class InstallProgress
    {
        public string Message { get; set; } = "";
        public double? PercentComplete { get; set; }
        public bool IsError { get; set; }
    }

    // Describes optional GUI components that ship alongside a CLI dependency.
    public sealed class GuiComponentSpec
    {
        // Windows: registry uninstall DisplayName will contain one of these
        // substrings when the GUI is installed.
        public string[] WindowsUninstallNameContains { get; init; } = Array.Empty<string>();
        // Windows: Any of these .exe filenames located in Program Files counts
        // as a hit (e.g. "HandBrake.exe").
        public string[] WindowsExeNames { get; init; } = Array.Empty<string>();
        public string WindowsProgramFilesSubdir { get; init; }
        // Linux: distro package name to install for the GUI.
        public string LinuxAptPackage { get; init; }
        public string LinuxArchPackage { get; init; }
        // macOS: bundle name in /Applications and (optionally) the Homebrew cask
        // we'd install it from.
        public string MacAppName { get; init; }
        public string MacBrewCask { get; init; }
        // Shown on the row when the GUI component is not detected.
        public required string NotDetectedNote { get; init; }
    }

    // Definition of a single Dependency.
    public sealed class DependencyDescriptor
    {
        public required string Key { get; init; }
        public required string DisplayName { get; init; }

        // True if user must supply a license (makemkv/filebot).
        public bool RequiresLicense { get; init; }

        // Windows: file names to look for. First hit wins.
        public string[] WindowsExeNames { get; init; } = Array.Empty<string>();

        // Windows: substring that the Windows uninstall registry's DisplayName
        // must contain when the tool is installed.
        public string[] WindowsUninstallNameContains { get; init; } = Array.Empty<string>();

        // macOS: bundle names in /Applications. Probes Contents/MacOS/<cli>.
        public string[] MacAppNames { get; init; } = Array.Empty<string>();
        public string MacCliRelativePath { get; init; }       // e.g. "Contents/MacOS/makemkvcon"
        public string MacBrewFormula { get; init; }           // e.g. "handbrake" -- used for "is it current" check
        public bool MacIsCask { get; init; }

        // macOS: CLI names that ship as standalone binaries (not a subpath of a .app),
        // e.g. HandBrakeCLI, mpv.
        public string[] MacStandaloneCliNames { get; init; } = Array.Empty<string>();

        // Linux: binaries that should resolve via `which`. Apt/Pacman package names differ,
        // so we probe each one and pick whatever is found.
        public string[] LinuxCommands { get; init; } = Array.Empty<string>();
        public string AptPackage { get; init; }               // e.g. "handbrake-cli"
        public string[] AptPackageCandidates { get; init; } = Array.Empty<string>();
        public string AptRepo { get; init; }                  // "ppa:user/repo" for Ubuntu PPAs
        public string ArchRepoPackage { get; init; }          // e.g. "handbrake-cli"
        public string ArchAurPackage { get; init; }

        // Generic version probe: arguments + regex capturing the version.
        public string[] VersionArgs { get; init; } = new[] { "--version" };
        /// <summary>
        /// The default regex captures two or three dotted numbers, e.g. "mkvmerge v82.0" gives
        /// "82.0".
        /// </summary>
        public string VersionRegex { get; init; } = @"(\d+\.\d+(?:\.\d+)?)";

        // false to gate out --version probing.
        public bool CanProbeVersion { get; init; } = true;

        // If this tool is also distributed as a GUI component,
        // the GUI descriptor lives here. The CLI is the source of truth for
        // the dashboard row.
        public GuiComponentSpec Gui { get; init; }
    }

    public static class DependencyCatalog
    {
        public static readonly DependencyDescriptor MakeMkv = new()
        {
            Key = "makemkv",
            DisplayName = "MakeMKV",
            RequiresLicense = true,
            WindowsExeNames = new[] { "makemkvcon64.exe", "makemkvcon.exe" },
            WindowsUninstallNameContains = new[] { "MakeMKV" },
            MacAppNames = new[] { "MakeMKV.app" },
            MacCliRelativePath = "Contents/MacOS/makemkvcon",
            MacBrewFormula = null, // direct download from makemkv.com/download/<ver>/
            LinuxCommands = new[] { "makemkvcon" },
            AptPackage = "makemkv-oss",
            AptPackageCandidates = new[] { "makemkv-oss", "makemkv-bin" },
            AptRepo = "ppa:sample-packager/makemkv-beta",
            ArchAurPackage = "makemkv",
            // No --version flag; pull from disc-database info which emits version
            VersionArgs = new[] { "-r", "info", "dev:/dev/sr0" },
            VersionRegex = @"MakeMKV v(\d+\.\d+\.\d+)",
        };

        public static readonly DependencyDescriptor HandBrake = new()
        {
            Key = "handbrake",
            DisplayName = "HandBrake",
            RequiresLicense = false,
            WindowsExeNames = new[] { "HandBrakeCLI.exe" },
            WindowsUninstallNameContains = new[] { "HandBrake" },
            MacStandaloneCliNames = new[] { "HandBrakeCLI" },
            MacBrewFormula = "handbrake",
            LinuxCommands = new[] { "HandBrakeCLI" },
            AptPackageCandidates = new[] { "handbrake-cli" },
            AptPackage = "handbrake-cli",
            AptRepo = "ppa:sample-builder/handbrake",
            ArchRepoPackage = "handbrake-cli",
            // `HandBrakeCLI --version` banner starts with "HandBrake X.Y.Z";
            // the first regex capture is the release number.
            VersionArgs = new[] { "--version" },
            VersionRegex = @"HandBrake (\d+\.\d+\.\d+)",
            // HandBrake GUI ships alongside HandBrakeCLI.
            Gui = new GuiComponentSpec
            {
                WindowsUninstallNameContains = new[] { "HandBrake" },
                WindowsExeNames = new[] { "HandBrake.exe" },
                WindowsProgramFilesSubdir = "HandBrake",
                LinuxAptPackage = "handbrake",
                LinuxArchPackage = "handbrake",
                MacAppName = "HandBrake.app",
                MacBrewCask = "handbrake-app",
                NotDetectedNote = "HandBrake GUI not detected: needed to author presets.",
            },
        };

        public static readonly DependencyDescriptor MkvToolNix = new()
        {
            Key = "mkvtoolnix",
            DisplayName = "MKVToolNix",
            RequiresLicense = false,
            WindowsExeNames = new[] { "mkvmerge.exe" },
            WindowsUninstallNameContains = new[] { "MKVToolNix" },
            MacAppNames = new[] { "MKVToolNix.app" },
            MacCliRelativePath = "Contents/MacOS/mkvmerge",
            MacBrewFormula = "mkvtoolnix",
            LinuxCommands = new[] { "mkvmerge" },
            AptPackageCandidates = new[] { "mkvtoolnix" },
            AptPackage = "mkvtoolnix",
            AptRepo = "universe",
            ArchRepoPackage = "mkvtoolnix",
            VersionArgs = new[] { "--version" },
            VersionRegex = @"v(\d+\.\d+(?:\.\d+)?)",
        };

        public static readonly DependencyDescriptor Mpv = new()
        {
            Key = "mpv",
            DisplayName = "mpv",
            RequiresLicense = false,
            CanProbeVersion = false,
            WindowsExeNames = new[] { "mpv.exe" },
            WindowsUninstallNameContains = new[] { "mpv" },
            MacStandaloneCliNames = new[] { "mpv" },
            MacBrewFormula = "mpv",
            LinuxCommands = new[] { "mpv" },
            AptPackageCandidates = new[] { "mpv" },
            AptPackage = "mpv",
            AptRepo = "universe",
            ArchRepoPackage = "mpv",
            // mpv -v startup log:
            //   mpv v0.37.0-linux-x86_64 Copyright © 2000-2024 mpv/mpv.io/...
            VersionArgs = new[] { "-v", "--no-config", "--idle=no", "--force-window=no", "--length=0", "--vo=null", "--ao=null" },
            VersionRegex = @"(\d+\.\d+\.\d+)",
        };

        public static readonly DependencyDescriptor FileBot = new()
        {
            Key = "filebot",
            DisplayName = "FileBot",
            RequiresLicense = true,
            WindowsExeNames = new[] { "filebot.exe" },
            WindowsUninstallNameContains = new[] { "FileBot" },
            MacAppNames = new[] { "FileBot.app" },
            MacCliRelativePath = "Contents/MacOS/filebot.sh",
            MacStandaloneCliNames = new[] { "filebot.sh" },
            MacBrewFormula = null,
            LinuxCommands = new[] { "filebot" },
            AptPackage = null,
            AptRepo = null,
            ArchAurPackage = "filebot",
            VersionArgs = new[] { "-version" },
            VersionRegex = @"(?:filebot|groovy)?[-v. ]*(\d+\.\d+\.\d+)",
            Gui = new GuiComponentSpec
            {
                WindowsUninstallNameContains = new[] { "FileBot" },
                WindowsExeNames = new[] { "filebot.exe" },
                WindowsProgramFilesSubdir = "FileBot",
                LinuxAptPackage = "filebot",
                LinuxArchPackage = "filebot",
                NotDetectedNote = "FileBot GUI not detected: needed for full transcode workflows.",
            },
        };

        /// <summary>
        /// Order here is the order rows appear wherever All is enumerated.
        /// </summary>
        public static IReadOnlyList<DependencyDescriptor> All { get; } = new[]
        {
            MakeMkv,
            HandBrake,
            MkvToolNix,
            Mpv,
            FileBot,
        };

        /// <summary>
        /// Linear scan over a handful of entries; returns null for an unknown key.
        /// </summary>
        public static DependencyDescriptor ByKey(string key)
        {
            foreach (var d in All)
            {
                if (d.Key == key) return d;
            }

            return null;
        }
    }
}
