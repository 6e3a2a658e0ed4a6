/*
 * Builds one dashboard row for a dependency by resolving where it is installed, probing its
 * installed version, looking up the latest version through a channel chosen per OS, and comparing
 * the two into a status. When nothing is found on disk, the row is marked Missing and only the
 * latest version is looked up. On Linux, the owning package is found with `pacman -Qoq` or `dpkg
 * -S`. That package name picks the channel for the latest version, and it can replace the tool's
 * self-reported version with the package manager's version. On every OS, a GUI sibling check may
 * follow.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace AutoRipper.Dependencies
{
    // Orchestrates detection + latest-version lookup for one dependency.
    public sealed class DependencyCheckService
    {
        /// <summary>
        /// The single resolver instance is also exposed through Resolver, so other code shares the
        /// same detection logic.
        /// </summary>
        private readonly DependencyResolver _resolver = new(6000);
        public DependencyResolver Resolver
        {
            get { return _resolver; }
        }
        private readonly LatestVersionService _latest = new();

        /// <summary>
        /// configuredPath goes to the resolver unchanged, and forceRefresh is passed through to
        /// every latest-version lookup made for this check.
        /// </summary>
        public Task<DependencyResult> CheckAsync(
            DependencyDescriptor d,
            string configuredPath = null,
            bool forceRefresh = false)
        {
            // Detection, version probing and latest-version lookups run off the caller's thread.
            return Task.Run(() => CheckCoreAsync(d, configuredPath, forceRefresh));
        }

        private async Task<DependencyResult> CheckCoreAsync(
            DependencyDescriptor d,
            string configuredPath,
            bool forceRefresh)
        {
            // Status keeps its default of Unknown until one of the branches below assigns it.
            var result = new DependencyResult
            {
                Key = d.Key,
                DisplayName = d.DisplayName
            };

            (string InstalledPath, string DetectedSource) resolved = _resolver.Resolve(d, configuredPath);
            string path = resolved.InstalledPath;
            string src = resolved.DetectedSource;

            result.InstalledPath = path;
            result.Source = src;

            // With no install path, InstalledVersion stays null, but the latest version is still
            // fetched so the row can show what an install would bring.
            if (path == null)
            {
                result.Status = DependencyStatus.Missing;
                result.LatestVersion = await GetLatestForMissingAsync(d, forceRefresh).ConfigureAwait(false);
                return result;
            }

            // ProbeVersion's result may be null, and that null is carried into the lookup and
            // comparison below.
            result.InstalledVersion = _resolver.ProbeVersion(d, path);
            (string Version, string SourceChannel) latestInfo = await GetLatestForInstalledAsync(d, path, result.InstalledVersion, forceRefresh)
                .ConfigureAwait(false);
            string latest = latestInfo.Version;
            string srcChan = latestInfo.SourceChannel;

            result.LatestVersion = latest;
            // An empty channel keeps the resolver's detection source; for example, "aur" from the
            // Arch branch replaces it.
            if (!string.IsNullOrEmpty(srcChan))
            {
                // Smart-detected channel takes precedence over heuristic source.
                result.Source = srcChan;
            }

            // For Linux package-manager sources, prefer the package manager's installed
            // version over the tool's own --version output, so the dashboard matches
            // `pacman -Q <pkg>` / `dpkg -l <pkg>`.
            if (srcChan == "repo" && OperatingSystem.IsLinux())
            {
                // The package that owns the resolved binary wins, and the catalog's repo name is
                // used only if pacman reports no owner; for HandBrake that fallback is
                // "handbrake-cli".
                string ownPkg = GetOwningPackageArch(path) ?? d.ArchRepoPackage;
                if (ownPkg != null)
                {
                    string pacmanVer = _latest.GetPacmanInstalledVersion(ownPkg);
                    if (!string.IsNullOrEmpty(pacmanVer))
                    {
                        // InstalledVersion is overwritten only when pacman returns a value, so the
                        // probed version survives a failed query.
                        result.InstalledVersion = pacmanVer;
                    }
                }
            }
            if (srcChan == "apt" && OperatingSystem.IsLinux())
            {
                // Like the pacman case, this uses the dpkg owner of the binary first and the
                // catalog's AptPackage second.
                string ownPkg = GetOwningPackageApt(path) ?? d.AptPackage;
                if (ownPkg != null)
                {
                    string dpkgVer = _latest.GetDpkgInstalledVersion(ownPkg);
                    if (!string.IsNullOrEmpty(dpkgVer))
                    {
                        result.InstalledVersion = dpkgVer;
                    }
                }
            }

            // This runs after the package-manager override, so Linux compares the package version
            // against the package-manager latest.
            bool isOutdated = OperatingSystem.IsLinux()
                ? IsOutdatedLinux(d, result.InstalledVersion, latest)
                : LatestVersionService.IsOutdated(result.InstalledVersion, latest);

            // Because path is non-null here, any result that is not outdated becomes UpToDate,
            // including one where either version is null.
            result.Status = isOutdated
                ? DependencyStatus.Outdated
                : (result.InstalledVersion != null || path != null
                    ? DependencyStatus.UpToDate
                    : DependencyStatus.Unknown);

            // Component-aware (tools that also ship a GUI).
            if (d.Gui != null)
            {
                // If GUI resolution throws, the exception is swallowed and GuiComponentMissing
                // stays false with no note.
                try
                {
                    bool ok = _resolver.ResolveGuiComponent(d.Gui);
                    result.GuiComponentMissing = !ok;
                    result.GuiNote = ok ? null : d.Gui.NotDetectedNote;
                }
                catch { }
            }

            return result;
        }

        // Package versions are compared with the distro's own tooling: pacman's `vercmp`
        // on Arch, `dpkg --compare-versions` on Debian/Ubuntu. A plain string compare
        // misorders package revisions.
        private bool IsOutdatedLinux(
            DependencyDescriptor d,
            string installed,
            string latest)
        {
            // If either version is unknown, the result is "not outdated", so the row cannot be
            // flagged for update.
            if (string.IsNullOrEmpty(installed) || string.IsNullOrEmpty(latest)) return false;
            try
            {
                // Any Linux host without a pacman binary is treated as dpkg-based.
                if (IsArch())
                {
                    return _latest.VercmpLess(installed, latest);
                }

                return _latest.DpkgVersionLess(installed, latest);
            }
            catch
            {
                // If the comparison itself fails, the row is also reported as not outdated.
                return false;
            }
        }

        // Where do we look up "latest" when the dependency is NOT on disk?
        // On Linux we still prefer any APT/AUR candidate (the install path
        // for missing components on Linux is always package manager based).
        private async Task<string> GetLatestForMissingAsync(
            DependencyDescriptor d, bool forceRefresh)
        {
            if (OperatingSystem.IsWindows())
            {
                return await GetUpstreamLatestAsync(d, forceRefresh).ConfigureAwait(false);
            }
            if (OperatingSystem.IsMacOS())
            {
                // Everything on macOS is looked up directly upstream.
                return await GetUpstreamLatestAsync(d, forceRefresh).ConfigureAwait(false);
            }
            if (OperatingSystem.IsLinux())
            {
                // FileBot always uses its own lookup, even on Linux, ahead of any package manager.
                if (d.Key == "filebot")
                {
                    return await _latest.GetFileBotLatestAsync(forceRefresh).ConfigureAwait(false);
                }
                if (IsArch())
                {
                    // On Arch, an AUR package name takes priority over a repo name; MakeMKV, for
                    // example, is looked up as AUR "makemkv".
                    if (!string.IsNullOrEmpty(d.ArchAurPackage))
                    {
                        return await _latest.GetAurVersionAsync(d.ArchAurPackage, forceRefresh)
                            .ConfigureAwait(false);
                    }
                    if (!string.IsNullOrEmpty(d.ArchRepoPackage))
                    {
                        return _latest.GetPacmanRepoVersion(d.ArchRepoPackage, forceRefresh);
                    }
                }
                else
                {
                    // If AptPackage is null, the first candidate is used. FileBot has neither, so
                    // it reaches the upstream fallback at the end of the method.
                    string aptPkg = d.AptPackage ?? (d.AptPackageCandidates.Length > 0 ? d.AptPackageCandidates[0] : null);
                    if (!string.IsNullOrEmpty(aptPkg))
                    {
                        return _latest.GetAptCandidate(aptPkg, forceRefresh);
                    }
                }
            }
            return await GetUpstreamLatestAsync(d, forceRefresh).ConfigureAwait(false);
        }

        /// <summary>
        /// The returned channel becomes the row's Source, and "repo" or "apt" triggers the
        /// installed-version override in CheckCoreAsync.
        /// </summary>
        private async Task<(string Version, string SourceChannel)> GetLatestForInstalledAsync(DependencyDescriptor d, string installedPath, string installedVersion, bool forceRefresh)
        {
            if (OperatingSystem.IsWindows())
            {
                return (await GetUpstreamLatestAsync(d, forceRefresh).ConfigureAwait(false), null);
            }
            if (OperatingSystem.IsMacOS())
            {
                // Always go direct upstream — the host's brew/cask view of HandBrake /
                // MakeMKV / MkvToolNix lags by days, which makes the dashboard show
                // "You have 1.11.2 / Latest 1.11.1" (or similar) for newly-released
                // versions. Falling back to brew only when the upstream lookup fails.
                string upstream = await GetUpstreamLatestAsync(d, forceRefresh).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(upstream))
                {
                    return (upstream, "direct");
                }

                if (!string.IsNullOrEmpty(d.MacBrewFormula))
                {
                    // This asks brew for the newer version of an outdated formula or cask.
                    string brew = _latest.GetBrewOutdatedNewVersion(
                        d.MacBrewFormula, d.MacIsCask, forceRefresh);
                    if (!string.IsNullOrEmpty(brew))
                    {
                        return (brew, "brew");
                    }
                    // When brew reports nothing newer, the installed version is returned as
                    // latest, so the comparison yields not outdated.
                    return (installedVersion, "brew");
                }
                return (null, null);
            }
            if (OperatingSystem.IsLinux())
            {
                if (d.Key == "filebot")
                {
                    return (await _latest.GetFileBotLatestAsync(forceRefresh).ConfigureAwait(false), "filebot.net");
                }
                if (IsArch())
                {
                    // The order is the owning package from pacman, then the AUR name, then the
                    // repo name.
                    string pkg = GetOwningPackageArch(installedPath)
                                 ?? d.ArchAurPackage
                                 ?? d.ArchRepoPackage;
                    // If IsForeignPackage is true, the AUR is queried under channel "aur".
                    if (pkg != null && _latest.IsForeignPackage(pkg))
                    {
                        return (await _latest.GetAurVersionAsync(pkg, forceRefresh).ConfigureAwait(false), "aur");
                    }
                    // Packages from the official repos take their latest version from
                    // `pacman -Si pkg` only, not from an AUR package of the same name.
                    if (pkg != null)
                    {
                        string repo = _latest.GetPacmanRepoVersion(pkg, forceRefresh);
                        // A null repo version falls through to (null, null), which leaves the
                        // resolver's Source in place.
                        if (repo != null)
                        {
                            return (repo, "repo");
                        }
                    }
                    return (null, null);
                }
                else
                {
                    // Debian/Ubuntu: detector found the binary; ask its owning package first,
                    // then fall back to the catalog's preferred mainline package.
                    string pkg = GetOwningPackageApt(installedPath)
                                 ?? d.AptPackage;
                    if (pkg != null)
                    {
                        // The channel is "apt" even when the candidate lookup returns null, and
                        // that still triggers the dpkg installed-version override.
                        return (_latest.GetAptCandidate(pkg, forceRefresh), "apt");
                    }
                }
            }
            return (null, null);
        }

        private async Task<string> GetUpstreamLatestAsync(DependencyDescriptor d, bool forceRefresh)
        {
            // The keys match the catalog's keys, and any other key gets null. mpv uses the
            // winbuild lookup on every OS that reaches this method.
            switch (d.Key)
            {
                case "makemkv":      return await _latest.GetMakeMkvLatestAsync(forceRefresh).ConfigureAwait(false);
                case "handbrake":    return await _latest.GetHandBrakeLatestAsync(forceRefresh).ConfigureAwait(false);
                case "mkvtoolnix":   return await _latest.GetMkvToolNixLatestAsync(forceRefresh).ConfigureAwait(false);
                case "mpv":          return await _latest.GetMpvWinbuildLatestAsync(forceRefresh).ConfigureAwait(false);
                case "filebot":      return await _latest.GetFileBotLatestAsync(forceRefresh).ConfigureAwait(false);
                default:             return null;
            }
        }

        // ---- Linux distro + package-owner helpers ------------------------

        private static bool IsArch()
        {
            try
            {
                // Arch is detected purely by whether a pacman binary is present, and a filesystem
                // error counts as not Arch.
                return File.Exists("/usr/bin/pacman") || File.Exists("/bin/pacman");
            }
            catch
            {
                return false;
            }
        }

        private string GetOwningPackageArch(string path)
        {
            // The symlink is resolved first so pacman is asked about the real file rather than the
            // link; if resolution returns null, the original path is used.
            string resolved = DependencyResolver.ResolveSymlink(path) ?? path;
            string owners = RunCaptureStatic("pacman", new[] { "-Qoq", resolved });
            if (string.IsNullOrWhiteSpace(owners)) return null;
            // Only the first non-empty output line is used, trimmed, as the package name.
            return owners.Split('\n', StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }

        private string GetOwningPackageApt(string path)
        {
            string resolved = DependencyResolver.ResolveSymlink(path) ?? path;
            string line = RunCaptureStatic("dpkg", new[] { "-S", resolved });
            if (string.IsNullOrWhiteSpace(line)) return null;
            string firstLine = line.Split('\n', StringSplitOptions.RemoveEmptyEntries)[0];
            // Format: "<pkg>[:<arch>]: /path"
            int colon = firstLine.IndexOf(':');
            // The name is cut at the first colon, so "mkvtoolnix:amd64: /usr/bin/mkvmerge" gives
            // "mkvtoolnix", and a line with no name before a colon gives null.
            if (colon <= 0) return null;
            return firstLine.Substring(0, colon).Trim();
        }

        private static string RunCaptureStatic(string fileName, string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // ArgumentList passes each argument as a separate item, so paths with spaces need
                // no quoting.
                foreach (string a in args) psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                if (p == null) return null;
                // Stdout is read to the end before the timed wait, and the output is returned
                // whether or not the 8000 ms wait finished. A start failure, such as a missing
                // command, returns null.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(8000);
                return output;
            }
            catch
            {
                return null;
            }
        }
    }
}
