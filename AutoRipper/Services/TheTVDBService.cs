using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AutoRipper.Services;

/// <summary>
/// TheTVDB v4 look-ups the ripping engine uses to check episode runtimes.
/// </summary>
public class TheTVDBService
{
    private const string TVDB_API_KEY = "YOUR_TVDB_API_KEY";
    private const string TVDB_BASE_URL = "https://api4.thetvdb.com/v4";
    private readonly HttpClient _httpClient;

    public TheTVDBService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Logs in, takes the first series the show name finds, and returns episode number → runtime in
    /// minutes for episodes start..end of the season. Episodes without a runtime are left out; an
    /// unknown show gives an empty dictionary. HTTP failures throw (the callers catch and log).
    /// </summary>
    public async Task<Dictionary<int, double>> GetEpisodeDurationsAsync(string showName, int season, int start, int end)
    {
        var durations = new Dictionary<int, double>();
        var login = await _httpClient.PostAsJsonAsync($"{TVDB_BASE_URL}/login", new { apikey = TVDB_API_KEY });
        login.EnsureSuccessStatusCode();
        using var loginJson = JsonDocument.Parse(await login.Content.ReadAsStringAsync());
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            loginJson.RootElement.GetProperty("data").GetProperty("token").GetString());

        using var search = JsonDocument.Parse(await _httpClient.GetStringAsync(
            $"{TVDB_BASE_URL}/search?query={Uri.EscapeDataString(showName)}&type=series"));
        if (!search.RootElement.TryGetProperty("data", out var results) || results.ValueKind != JsonValueKind.Array || results.GetArrayLength() == 0)
            return durations;
        string seriesId = results[0].GetProperty("tvdb_id").ToString();

        using var episodes = JsonDocument.Parse(await _httpClient.GetStringAsync(
            $"{TVDB_BASE_URL}/series/{seriesId}/episodes/default?season={season}&page=0"));
        foreach (var ep in episodes.RootElement.GetProperty("data").GetProperty("episodes").EnumerateArray())
        {
            if (ep.GetProperty("seasonNumber").GetInt32() != season || !ep.TryGetProperty("runtime", out var runtime) || runtime.ValueKind != JsonValueKind.Number)
                continue;
            int number = ep.GetProperty("number").GetInt32();
            if (number >= start && number <= end)
                durations[number] = runtime.GetDouble();
        }
        return durations;
    }
}
