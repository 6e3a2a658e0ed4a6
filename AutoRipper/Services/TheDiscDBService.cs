using System.Net.Http;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AutoRipper.Services;

/// <summary>
/// Reads TheDiscDB disc data: a disc page URL (fetched, its title table read) or the
/// tab-separated rows copied from that table. Columns are taken from a header row naming
/// "Source File"; rows without one follow the page's column order (Index, Source File, Duration,
/// Size, Type, Name, Season, Episode).
/// </summary>
public class TheDiscDBService
{
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly string[] DefaultColumns = { "index", "source file", "duration", "size", "type", "name", "season", "episode" };

    /// <summary>
    /// Returns only the episode rows (Type "Episode", or an episode number when there is no Type),
    /// in table order; the engine matches them to disc titles by source file and orders them by
    /// episode number.
    /// </summary>
    public async Task<List<TheDiscDBEpisode>> ParseDiscDBDataAsync(string data)
    {
        data = data.Trim();
        List<string[]> rows;
        if (Uri.TryCreate(data, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(await _httpClient.GetStringAsync(uri));
            rows = (doc.DocumentNode.SelectNodes("//tr") ?? Enumerable.Empty<HtmlNode>())
                .Select(tr => (tr.SelectNodes("th|td") ?? Enumerable.Empty<HtmlNode>())
                    .Select(c => HtmlEntity.DeEntitize(c.InnerText).Trim()).ToArray())
                .ToList();
        }
        else
        {
            rows = data.Split('\n').Select(l => l.Split('\t').Select(c => c.Trim()).ToArray()).ToList();
        }

        var columns = DefaultColumns;
        var episodes = new List<TheDiscDBEpisode>();
        foreach (var cells in rows)
        {
            if (cells.Any(c => c.Equals("Source File", StringComparison.OrdinalIgnoreCase)))
            {
                columns = cells.Select(c => c.ToLowerInvariant()).ToArray();
                continue;
            }
            string Cell(string name)
            {
                int i = Array.IndexOf(columns, name);
                return i >= 0 && i < cells.Length ? cells[i] : "";
            }
            string file = Cell("source file");
            _ = int.TryParse(Cell("episode"), out int episode);
            _ = int.TryParse(Cell("season"), out int season);
            string type = Cell("type");
            if (file.Length == 0 || !(type.Length == 0 ? episode > 0 : type.Equals("Episode", StringComparison.OrdinalIgnoreCase)))
                continue;
            var time = Regex.Match(Cell("duration"), @"(?:(\d+):)?(\d+):(\d{2})");
            episodes.Add(new TheDiscDBEpisode
            {
                Season = season,
                EpisodeNumber = episode,
                Title = Cell("name"),
                MplsFilename = file,
                OrderIndex = episodes.Count,
                Duration = time.Success ? new TimeSpan(time.Groups[1].Success ? int.Parse(time.Groups[1].Value) : 0,
                    int.Parse(time.Groups[2].Value), int.Parse(time.Groups[3].Value)) : TimeSpan.Zero,
                Type = type,
                Size = Cell("size")
            });
        }
        return episodes;
    }
}
