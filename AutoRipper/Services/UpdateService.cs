using System.Net.Http.Json;

namespace AutoRipper.Services;

/// <summary>
/// Asks the update server for the latest version.
/// </summary>
public class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _serverBaseUrl;

    public UpdateService(string serverBaseUrl)
    {
        _serverBaseUrl = serverBaseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Returns the server's update only when its version is newer than currentVersion, else null.
    /// Network, HTTP and format failures throw.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion)
    {
        var info = await Http.GetFromJsonAsync<UpdateInfo>(
            $"{_serverBaseUrl}/api/update/latest?current={Uri.EscapeDataString(currentVersion)}")
            ?? throw new InvalidDataException("The update server sent an empty reply.");
        return ParseVersion(info.version) > ParseVersion(currentVersion) ? info : null;
    }

    private static Version ParseVersion(string version) => Version.Parse(version.Trim().TrimStart('v', 'V'));

    /// <summary>The download URL for the running OS, or null when the server has none.</summary>
    public static string? GetUrlForCurrentOs(UpdateInfo info) =>
        OperatingSystem.IsWindows() ? info.downloads?.windows
        : OperatingSystem.IsLinux() ? info.downloads?.linux
        : OperatingSystem.IsMacOS() ? info.downloads?.macos
        : null;
}
