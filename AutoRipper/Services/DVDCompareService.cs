using System.Net.Http;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AutoRipper.Services;

/// <summary>
/// Reads the episode list of one disc from a DVDCompare comparison page (film.php?fid=...).
/// </summary>
public class DVDCompareService
{
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly string[] NumberWords = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight",
        "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen", "twenty" };

    /// <summary>
    /// The page lists each disc under a "DISC ONE" / "Disc 1" line; the disc read is the one whose
    /// number is the last number in discLabel ("1", "D1", "FAKE_SHOW_S1_D1"). Within it, lines like
    /// <c>- "Title" (m:ss)</c> or <c>1. Title (h:mm:ss)</c> are episodes while they stand directly under
    /// the disc line or under a heading ending in ":" that names episodes; lines under other headings
    /// ("Extras:") and "Play All" lines are skipped. A page without disc lines is read as one disc.
    /// </summary>
    public async Task<List<DVDCompareEpisode>> ParseDVDCompareUrl(string url, string discLabel)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(Regex.Replace(await _httpClient.GetStringAsync(url), @"<br\s*/?>", "\n", RegexOptions.IgnoreCase));
        var labelNumber = Regex.Match(discLabel ?? "", @"(\d+)\D*$");
        var episodes = new List<DVDCompareEpisode>();
        bool anyDisc = false, inDisc = true, inEpisodes = true;
        var text = HtmlEntity.DeEntitize((doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode).InnerText);
        foreach (var rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            var disc = Regex.Match(line, @"^DIS[CK]\s+(\w+)", RegexOptions.IgnoreCase);
            if (disc.Success)
            {
                // Timed lines seen before the first disc line belong to no disc.
                if (!anyDisc) episodes.Clear();
                anyDisc = true;
                string word = disc.Groups[1].Value.ToLowerInvariant();
                int number = int.TryParse(word, out var n) ? n : Array.IndexOf(NumberWords, word);
                inDisc = labelNumber.Success && number == int.Parse(labelNumber.Groups[1].Value);
                inEpisodes = true;
                continue;
            }
            if (line.EndsWith(':'))
            {
                inEpisodes = line.Contains("episode", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            var item = Regex.Match(line, @"^(?:[-*•]|\d+\.)\s*(.+?)\s*\((?:(\d+):)?(\d+):(\d{2})\)$");
            if (!item.Success || !inDisc || !inEpisodes || line.Contains("play all", StringComparison.OrdinalIgnoreCase))
                continue;
            int hours = item.Groups[2].Success ? int.Parse(item.Groups[2].Value) : 0;
            episodes.Add(new DVDCompareEpisode
            {
                Title = item.Groups[1].Value.Trim('"', ' '),
                Duration = new TimeSpan(hours, int.Parse(item.Groups[3].Value), int.Parse(item.Groups[4].Value))
            });
        }
        return episodes;
    }
}
