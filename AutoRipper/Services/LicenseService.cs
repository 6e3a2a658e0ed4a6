using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AutoRipper.Services;

/// <summary>Outcome of one licence check against the server.</summary>
public record LicenseCheckResult(bool Valid, string? Reason);

/// <summary>
/// Checks and activates the AutoRipper licence against the licence server. The key is kept in
/// license.key under the platform's app-data folder, and is written only after the server accepts it.
/// </summary>
public class LicenseService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string _serverBaseUrl;
    private readonly string _appVersion;
    private readonly string _keyFile;

    public LicenseService(string serverBaseUrl, string appVersion)
    {
        _serverBaseUrl = serverBaseUrl.TrimEnd('/');
        _appVersion = appVersion;
        _keyFile = Path.Combine(PlatformServiceFactory.GetPlatformService().GetAppDataPath(), "license.key");
    }

    public bool HasStoredLicense() => !string.IsNullOrWhiteSpace(LoadLicenseKeyFromFile());

    /// <summary>Returns the stored key, or null when there is none or it cannot be read.</summary>
    public string? LoadLicenseKeyFromFile()
    {
        try
        {
            return File.Exists(_keyFile) ? File.ReadAllText(_keyFile).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<(bool Ok, string? Error)> ValidateStoredLicenseAsync()
    {
        var key = LoadLicenseKeyFromFile();
        if (string.IsNullOrWhiteSpace(key)) return (false, "No stored license.");
        var result = await SendAsync("validate", key);
        return (result.Valid, result.Reason);
    }

    /// <summary>Stores the key only when the server accepts it.</summary>
    public async Task<(bool Ok, string? Error)> ActivateAsync(string key)
    {
        var result = await SendAsync("activate", key);
        if (result.Valid)
        {
            File.WriteAllText(_keyFile, key);
        }
        return (result.Valid, result.Reason);
    }

    /// <summary>Blocking validation of the given key; network failures throw.</summary>
    public LicenseCheckResult VerifyLicenseSync(string key)
    {
        using var response = Http.Send(Request("validate", key));
        using var reader = new StreamReader(response.Content.ReadAsStream());
        return Read(response, reader.ReadToEnd());
    }

    private async Task<LicenseCheckResult> SendAsync(string action, string key)
    {
        using var response = await Http.SendAsync(Request(action, key));
        return Read(response, await response.Content.ReadAsStringAsync());
    }

    private HttpRequestMessage Request(string action, string key) =>
        new(HttpMethod.Post, $"{_serverBaseUrl}/api/license/{action}")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { key, machineId = MachineId(), appVersion = _appVersion }),
                Encoding.UTF8, "application/json")
        };

    /// <summary>
    /// The server answers {"valid": bool, "reason": string?}, also on refusals (e.g. 403); only a
    /// success status with valid true counts.
    /// </summary>
    private static LicenseCheckResult Read(HttpResponseMessage response, string body)
    {
        LicenseReply? reply = null;
        try { reply = JsonSerializer.Deserialize<LicenseReply>(body, JsonSerializerOptions.Web); } catch (JsonException) { }
        if (reply == null) return new(false, $"License server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        return response.IsSuccessStatusCode && reply.Valid
            ? new(true, null)
            : new(false, string.IsNullOrWhiteSpace(reply.Reason) ? "License not valid." : reply.Reason);
    }

    /// <summary>
    /// A hash of /etc/machine-id where it exists (Linux), else of the machine name, so the raw id
    /// never leaves the machine.
    /// </summary>
    private static string MachineId()
    {
        var raw = Environment.MachineName;
        try { if (File.Exists("/etc/machine-id")) raw = File.ReadAllText("/etc/machine-id").Trim(); } catch { }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..32].ToLowerInvariant();
    }

    private sealed class LicenseReply
    {
        public bool Valid { get; set; }
        public string? Reason { get; set; }
    }
}
