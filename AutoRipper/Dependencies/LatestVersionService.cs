using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace AutoRipper.Dependencies;

/// <summary>
/// Latest and installed versions: upstream pages/APIs of each tool, and the local package
/// managers (pacman, dpkg/apt, Homebrew). Lookups of "latest" are cached for an hour per process
/// unless forceRefresh is set; failures return null and are not cached.
/// </summary>
public sealed class LatestVersionService
{
    private const int ToolTimeoutMs = 15000;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);
    private static readonly ConcurrentDictionary<string, (DateTime At, string Value)> Cache = new();
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // GitHub's API refuses requests without a User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AutoRipper");
        return client;
    }

    // ---- comparison -------------------------------------------------------------------

    /// <summary>
    /// Generic numeric comparison of the leading dotted numbers; false when either side is
    /// missing or has no number.
    /// </summary>
    public static bool IsOutdated(string? installed, string? latest)
    {
        if (string.IsNullOrWhiteSpace(installed) || string.IsNullOrWhiteSpace(latest)) return false;
        var a = Regex.Match(installed, @"\d+(?:\.\d+)*");
        var b = Regex.Match(latest, @"\d+(?:\.\d+)*");
        if (!a.Success || !b.Success) return false;
        var x = a.Value.Split('.').Select(long.Parse).ToArray();
        var y = b.Value.Split('.').Select(long.Parse).ToArray();
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long xi = i < x.Length ? x[i] : 0, yi = i < y.Length ? y[i] : 0;
            if (xi != yi) return xi < yi;
        }
        return false;
    }

    /// <summary>pacman's vercmp: true when a sorts before b.</summary>
    public bool VercmpLess(string a, string b)
    {
        var (code, output) = ProcessRunner.Capture("vercmp", new[] { a, b }, ToolTimeoutMs);
        if (code != 0) throw new InvalidOperationException("vercmp failed: " + output.Trim());
        return int.Parse(output.Trim()) < 0;
    }

    /// <summary>dpkg's own ordering: true when a is lower than b.</summary>
    public bool DpkgVersionLess(string a, string b)
    {
        return ProcessRunner.Capture("dpkg", new[] { "--compare-versions", a, "lt", b }, ToolTimeoutMs).ExitCode == 0;
    }

    // ---- local package managers ----------------------------------------------------------

    /// <summary>`pacman -Q pkg` gives "pkg version".</summary>
    public string? GetPacmanInstalledVersion(string pkg)
    {
        var (code, output) = ProcessRunner.Capture("pacman", new[] { "-Q", pkg }, ToolTimeoutMs);
        var parts = output.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return code == 0 && parts.Length >= 2 ? parts[1] : null;
    }

    /// <summary>Version of an installed ("ii") Debian package, else null.</summary>
    public string? GetDpkgInstalledVersion(string pkg)
    {
        var (code, output) = ProcessRunner.Capture("dpkg-query", new[] { "-W", "-f=${db:Status-Abbrev}|${Version}", pkg }, ToolTimeoutMs);
        var parts = output.Trim().Split('|');
        return code == 0 && parts.Length == 2 && parts[0].StartsWith("ii", StringComparison.Ordinal) && parts[1].Length > 0 ? parts[1] : null;
    }

    /// <summary>True when the installed package is in no sync repo (pacman -Qm lists it).</summary>
    public bool IsForeignPackage(string pkg)
    {
        return ProcessRunner.Capture("pacman", new[] { "-Qm", pkg }, ToolTimeoutMs).ExitCode == 0;
    }

    /// <summary>Repo version from `pacman -Si pkg` ("Version : x").</summary>
    public string? GetPacmanRepoVersion(string pkg, bool forceRefresh = false)
    {
        return Cached("pacman-si:" + pkg, forceRefresh, () =>
        {
            var (code, output) = ProcessRunner.Capture("pacman", new[] { "-Si", pkg }, ToolTimeoutMs);
            return code == 0 ? FieldValue(output, "Version") : null;
        });
    }

    /// <summary>Candidate version from `apt-cache policy pkg`; null for "(none)" or an unknown package.</summary>
    public string? GetAptCandidate(string pkg, bool forceRefresh = false)
    {
        return Cached("apt-candidate:" + pkg, forceRefresh, () =>
        {
            var (code, output) = ProcessRunner.Capture("apt-cache", new[] { "policy", pkg }, ToolTimeoutMs);
            var v = code == 0 ? FieldValue(output, "Candidate") : null;
            return v == "(none)" ? null : v;
        });
    }

    /// <summary>
    /// The newer version `brew outdated` reports for the formula or cask; null when it is current
    /// or brew is absent.
    /// </summary>
    public string? GetBrewOutdatedNewVersion(string formula, bool isCask, bool forceRefresh = false)
    {
        return Cached($"brew-outdated:{isCask}:{formula}", forceRefresh, () =>
        {
            var args = new List<string> { "outdated", "--json=v2", isCask ? "--cask" : "--formula", formula };
            var (_, output) = ProcessRunner.Capture(BrewLocator.Find() ?? "brew", args, ToolTimeoutMs);
            int start = output.IndexOf('{');
            if (start < 0) return null;
            try
            {
                using var doc = JsonDocument.Parse(output[start..]);
                foreach (var item in doc.RootElement.GetProperty(isCask ? "casks" : "formulae").EnumerateArray())
                    if (item.TryGetProperty("current_version", out var v)) return v.GetString();
            }
            catch (JsonException) { }
            return null;
        });
    }

    // ---- upstream -----------------------------------------------------------------------

    /// <summary>Version of the AUR package (pkgver-pkgrel) from the AUR RPC.</summary>
    public async Task<string?> GetAurVersionAsync(string pkg, bool forceRefresh = false)
    {
        var json = await GetCachedAsync($"https://aur.archlinux.org/rpc/v5/info/{Uri.EscapeDataString(pkg)}", forceRefresh);
        using var doc = ParseJson(json);
        if (doc == null || !doc.RootElement.TryGetProperty("results", out var results)) return null;
        foreach (var r in results.EnumerateArray())
            if (r.TryGetProperty("Name", out var n) && n.GetString() == pkg && r.TryGetProperty("Version", out var v)) return v.GetString();
        return null;
    }

    /// <summary>
    /// Newest version linked from MakeMKV's download page (Setup_MakeMKV_vX.Y.Z.exe /
    /// makemkv_vX.Y.Z_osx.dmg).
    /// </summary>
    public async Task<string?> GetMakeMkvLatestAsync(bool forceRefresh = false)
    {
        var html = await GetCachedAsync("https://www.makemkv.com/download/", forceRefresh);
        return html == null ? null : Highest(Regex.Matches(html, @"makemkv_v(\d+\.\d+\.\d+)", RegexOptions.IgnoreCase));
    }

    public async Task<string?> GetHandBrakeLatestAsync(bool forceRefresh = false)
    {
        return (await GetHandBrakeLatestReleaseAsync(forceRefresh)).Version;
    }

    /// <summary>Latest HandBrake GitHub release: its tag and the whole release object (assets).</summary>
    public async Task<(string? Version, JsonElement? Release)> GetHandBrakeLatestReleaseAsync(bool forceRefresh = false)
    {
        var release = await GetGitHubLatestReleaseAsync("HandBrake/HandBrake", forceRefresh);
        return (TagName(release)?.TrimStart('v'), release);
    }

    /// <summary>Version from MKVToolNix's latest-release.xml (the file its own update check reads).</summary>
    public async Task<string?> GetMkvToolNixLatestAsync(bool forceRefresh = false)
    {
        var xml = await GetCachedAsync("https://mkvtoolnix.download/latest-release.xml", forceRefresh);
        if (xml == null) return null;
        try
        {
            return XDocument.Parse(xml).Descendants("latest-source").Elements("version").FirstOrDefault()?.Value.Trim();
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>Tag of the newest zhongfly/mpv-winbuild release (a dated build name).</summary>
    public async Task<string?> GetMpvWinbuildLatestAsync(bool forceRefresh = false)
    {
        var release = await GetGitHubLatestReleaseAsync("zhongfly/mpv-winbuild", forceRefresh);
        return TagName(release);
    }

    /// <summary>Highest FileBot_X.Y.Z folder in FileBot's download index.</summary>
    public async Task<string?> GetFileBotLatestAsync(bool forceRefresh = false)
    {
        var html = await GetCachedAsync("https://get.filebot.net/filebot/", forceRefresh);
        return html == null ? null : Highest(Regex.Matches(html, @"FileBot_(\d+\.\d+\.\d+)/"));
    }

    // ---- helpers -------------------------------------------------------------------------

    private async Task<JsonElement?> GetGitHubLatestReleaseAsync(string repo, bool forceRefresh)
    {
        var json = await GetCachedAsync($"https://api.github.com/repos/{repo}/releases/latest", forceRefresh);
        using var doc = ParseJson(json);
        return doc?.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
    }

    private static string? TagName(JsonElement? release)
    {
        return release is { } r && r.TryGetProperty("tag_name", out var tag) ? tag.GetString() : null;
    }

    private static JsonDocument? ParseJson(string? json)
    {
        if (json == null) return null;
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
    }

    private static async Task<string?> GetCachedAsync(string url, bool forceRefresh)
    {
        if (!forceRefresh && Cache.TryGetValue(url, out var hit) && DateTime.UtcNow - hit.At < CacheTtl) return hit.Value;
        try
        {
            var body = await Http.GetStringAsync(url).ConfigureAwait(false);
            Cache[url] = (DateTime.UtcNow, body);
            return body;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    private static string? Cached(string key, bool forceRefresh, Func<string?> lookup)
    {
        if (!forceRefresh && Cache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.At < CacheTtl) return hit.Value;
        var value = lookup();
        if (value != null) Cache[key] = (DateTime.UtcNow, value);
        return value;
    }

    /// <summary>Value of a "Name : value" / "Name: value" line.</summary>
    private static string? FieldValue(string output, string name)
    {
        var m = Regex.Match(output, @"^\s*" + Regex.Escape(name) + @"\s*:\s*(\S+)", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static string? Highest(MatchCollection matches)
    {
        return matches.Select(m => m.Groups[1].Value).Distinct()
            .OrderBy(v => v, Comparer<string>.Create((a, b) => IsOutdated(a, b) ? -1 : IsOutdated(b, a) ? 1 : 0))
            .LastOrDefault();
    }
}
