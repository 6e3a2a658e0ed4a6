using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoRipper.Services;
using MsBox.Avalonia.Enums;
using AutoRipper.Views;

namespace AutoRipper
{
    public static partial class RippingEngine
    {
        /// <summary>
        /// Unified episode matching algorithm that handles all cases consistently.
        /// Priority order:
        ///   (a) TVDB durations all within ±3min of their average → titles within ±3.5min, pick by title # ascending
        ///   (b) TVDB durations found + title order validates (±5min) → pick by title # ascending
        ///   (c) Title order mismatch → pick the closest title by duration (±5min) for each episode
        ///   (d) No TVDB episodes at all → use title numbers sorted by title # asc
        /// When TVDB matching fails, falls back to titles sorted by title # (with outlier filtering).
        /// </summary>
        private static (List<int> titleOrder, string method, string detail) MatchEpisodesByDuration(
            Dictionary<int, double> allTitles,
            Dictionary<int, double> tvdbDurations,
            Dictionary<int, long> titleSizes,
            int episodeStart,
            int episodeEnd)
        {
            int episodesNeeded = episodeEnd - episodeStart + 1;

            // --- Case (d): No TVDB episode at all ---
            if (tvdbDurations.Count == 0)
            {
                // With no TVDB data, only titles of 15 to 90 minutes count as episodes. Titles are
                // taken in disc order.
                var fallback = allTitles
                    .Where(t => t.Value >= 15 && t.Value <= 90)
                    .OrderBy(t => t.Key)
                    .Take(episodesNeeded)
                    .Select(t => t.Key)
                    .ToList();
                return (fallback, "TitleNumber-Fallback", "TVDB found no matching title, sorting by title # instead");
            }

            // Check if all episodes have the same (or very similar) duration
            var avgDuration = tvdbDurations.Values.Average();
            // Durations count as uniform when none is more than 3 minutes from their average. For
            // example, 22, 24 and 25 min average 23.67, and the largest deviation is 1.33, so they
            // are uniform.
            var allSimilar = tvdbDurations.Values.Max(d => Math.Abs(d - avgDuration)) <= 3;

            if (allSimilar)
            {
                // Uniform episode lengths - use duration approach, pick by title # ascending
                var targetDuration = avgDuration;
                // The window is ±3.5 min around the average, a little wider than the 3 min
                // uniformity test, so small rip-length differences still match.
                var candidates = allTitles
                    .Where(t => Math.Abs(t.Value - targetDuration) <= 3.5)
                    .OrderBy(t => t.Key)
                    .Take(episodesNeeded)
                    .Select(t => t.Key)
                    .ToList();

                // If fewer titles than needed fall within ±3.5 min, this case is dropped and the
                // code goes on to the title-order check instead of returning a partial list.
                if (candidates.Count >= episodesNeeded)
                {
                    return (candidates, "TVDB-Uniform",
                        $"All episodes ~{avgDuration:F0}min, matched {candidates.Count} titles by duration, sorted by title #");
                }
            }

            // Check case (b): take titles in order and compare each with its expected episode duration
            var titlesInOrder = new List<KeyValuePair<int, double>>();
            foreach (var t in allTitles.Where(t => t.Value >= 5 && t.Value <= 120)
                .OrderBy(t => t.Key))
            {
                titlesInOrder.Add(t);
                // Up to twice the needed count is collected, but the check below only compares the
                // first episodesNeeded titles by position.
                if (titlesInOrder.Count >= episodesNeeded * 2) break;
            }

            // For each episode needed, check if the title in that position is within ±5min
            var validMatches = new List<(int epNum, int titleNum, double diff)>();
            for (int i = 0; i < episodesNeeded && i < titlesInOrder.Count; i++)
            {
                var epNum = episodeStart + i;
                var titleNum = titlesInOrder[i].Key;
                var titleDur = titlesInOrder[i].Value;
                double tvdbDur;
                // An episode number missing from TVDB adds no entry, so validMatches falls short
                // and the title-order case is rejected.
                if (tvdbDurations.TryGetValue(epNum, out tvdbDur))
                {
                    var diff = Math.Abs(titleDur - tvdbDur);
                    validMatches.Add((epNum, titleNum, diff));
                }
            }

            // Every positional pair must be within 5 min. One bad title sends the whole disc to
            // the reorder case.
            if (validMatches.Count == episodesNeeded && 
                validMatches.All(m => m.diff <= 5))
            {
                var result = validMatches.OrderBy(m => m.epNum).Select(m => m.titleNum).ToList();
                var durationList = string.Join(", ", validMatches
                    .OrderBy(m => m.epNum)
                    .Select(m => $"{tvdbDurations[m.epNum]:F0}min"));
                // The detail lists the TVDB durations, not the differences.
                return (result, "TVDB-TitleOrder", $"Title order validated with TVDB ({durationList})");
            }

            // Case (c): reorder by picking the closest unused title within ±5min for each episode
            var closestMatches = new List<(int epNum, int titleNum, double diff)>();
            var usedTitles = new HashSet<int>();
            
            // The matching is greedy in episode order. Earlier episodes claim the closest titles
            // first, so a later episode may lose its best title to an earlier one.
            for (int epNum = episodeStart; epNum <= episodeEnd; epNum++)
            {
                double tvdbDur;
                if (!tvdbDurations.TryGetValue(epNum, out tvdbDur))
                    continue;
                    
                // All titles are considered here, with no 5 to 120 min filter. Equal differences
                // go to the lower title number.
                var bestMatch = allTitles
                    .Where(t => !usedTitles.Contains(t.Key))
                    .Select(t => new { TitleNum = t.Key, Duration = t.Value, Diff = Math.Abs(t.Value - tvdbDur) })
                    .OrderBy(m => m.Diff)
                    .ThenBy(m => m.TitleNum)
                    .FirstOrDefault();
                
                // An episode with no unused title within 5 min is left out, not filled with a
                // worse match.
                if (bestMatch != null && bestMatch.Diff <= 5)
                {
                    closestMatches.Add((epNum, bestMatch.TitleNum, bestMatch.Diff));
                    usedTitles.Add(bestMatch.TitleNum);
                }
            }

            // Each episode adds at most one entry, so this holds only when every episode in the
            // range matched.
            if (closestMatches.Count >= episodesNeeded)
            {
                // Sort by epNum to match episodes in order
                var sortedClosestMatches = closestMatches.OrderBy(m => m.epNum).ToList();
                var result = sortedClosestMatches.Select(m => m.titleNum).ToList();
                var durationList = string.Join(", ", sortedClosestMatches.Select(m => $"{tvdbDurations[m.epNum]:F0}min"));
                return (result, "TVDB-DurationReordered", $"Title order didn't match, reordered by duration ({durationList})");
            }

            // Fallback: titles sorted by title # with outlier filtering
            var allDurations = allTitles.Values.ToList();
            
            // An empty disc returns an empty order. Without this check, Average and ElementAt
            // would throw on an empty list.
            if (allDurations.Count == 0)
            {
                return (new List<int>(), "No-Titles", "No valid titles found on disc");
            }
            
            // Calculate median and exclude outliers
            var sortedDurations = allDurations.OrderBy(d => d).ToList();
            // With an even count this takes the upper of the two middle values. For example, for
            // 10, 22, 23, 45 it picks index 2, which is 23.
            var median = sortedDurations.ElementAt(allDurations.Count / 2);
            
            // Calculate standard deviation for outlier detection
            var mean = allDurations.Average();
            // This is the population standard deviation. The threshold is never below 10 min. For
            // example, a stdDev of 3 gives ±10, and a stdDev of 8 gives ±16.
            var stdDev = Math.Sqrt(allDurations.Average(d => Math.Pow(d - mean, 2)));
            var outlierThreshold = Math.Max(10, stdDev * 2);
            
            // The median and stdDev come from all titles, but only titles of 5 to 120 min are kept
            // here, in title-number order.
            var normalTitles = allTitles
                .Where(t => t.Value >= 5 && t.Value <= 120)
                .Where(t => Math.Abs(t.Value - median) <= outlierThreshold)
                .OrderBy(t => t.Key)
                .Take(episodesNeeded)
                .Select(t => t.Key)
                .ToList();
            
            // Log excluded titles for debugging
            var excludedTitles = allTitles
                .Where(t => t.Value >= 5 && t.Value <= 120)
                .Where(t => Math.Abs(t.Value - median) > outlierThreshold)
                .OrderBy(t => t.Key)
                .ToList();
            if (excludedTitles.Any())
            {
                var excludedDetail = string.Join(", ", excludedTitles.Select(o => $"{o.Key} ({o.Value:F0}min)"));
                Console.WriteLine($"[DEBUG] Excluded outliers: {excludedDetail} (median={median:F0}min, threshold=±{outlierThreshold:F0}min)");
            }

            // The result may hold fewer titles than episodesNeeded.
            return (normalTitles, "Partial-Fallback-Filtered",
                $"TVDB matched {closestMatches.Count}/{episodesNeeded} episodes (some mismatches), using fallback with outlier filtering");
        }

        /// <summary>
        /// Shows a dialog allowing the user to select which titles should be ripped.
        /// Returns: (selected episode titles, selected extra titles, whether user modified the order)
        /// </summary>
        private static async Task<(List<TitleInfo> selectedEpisodes, List<int> selectedExtras, bool userModifiedOrder)> ShowTitleSelectionDialogAsync(
            Avalonia.Controls.Window owner,
            List<TitleInfo> preBuiltTitleInfoList,
            List<int> autoSelectedTitles,
            IProgress<RipProgress> progress,
            bool isMovie = false,
            int expectedCount = 0,
            string? discDevice = null,
            bool isBluray = false)
        {
            var titleInfoList = preBuiltTitleInfoList;
            var mainTitle = isMovie ? "Select the main movie title:" : "Select episodes to rip:";

            // Check if autoSelectedTitles count matches expection (expectedCount already adjusts for two-parters)
            int actualSelected = 0;
            foreach (var titleNum in autoSelectedTitles)
            {
                var titleInfo = titleInfoList.FirstOrDefault(t => t.TitleNumber == titleNum);
                if (titleInfo != null)
                {
                    // A two-part title fills two episode slots, so it counts twice against
                    // expectedCount.
                    actualSelected += titleInfo.IsTwoPartEpisode ? 2 : 1;
                }
            }
            // Auto-rip is offered only on an exact match. Both too many and too few selected
            // titles require the user to confirm.
            var shouldAutoRip = actualSelected == expectedCount;

            EpisodeSelectionWindow episodeDialog = new EpisodeSelectionWindow(titleInfoList, mainTitle, autoSelectedTitles, shouldAutoRip);
            episodeDialog.ShowTwoPartCheckbox = !isMovie; // Movies don't need two-part checkbox

            if (!string.IsNullOrEmpty(discDevice))
            {
                // Resolve "disc:" device identifiers to VLC-usable drive letters (E:) using the saved map
                string vlcDevice = discDevice;
                // Only "disc:" identifiers are mapped. Other device strings, and unmapped "disc:"
                // ids, are passed to the preview unchanged.
                if (discDevice.StartsWith("disc:", StringComparison.OrdinalIgnoreCase))
                {
                    if (driveLetterMap.TryGetValue(discDevice, out var resolvedLetter))
                    {
                        // On Windows, a bare letter such as "E" becomes "E:". Longer values and
                        // non-Windows paths are used as stored.
                        vlcDevice = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                            ? (resolvedLetter.Length == 1 ? resolvedLetter + ":" : resolvedLetter)
                            : resolvedLetter;
                        Console.WriteLine($"[VLC Preview] Resolved {discDevice} to {vlcDevice}");
                    }
                }

                episodeDialog.DiscDevice = vlcDevice;
                episodeDialog.DiscTypeForPreview = isBluray ? DiscType.BluRay : DiscType.DVD;
            }

            bool? result = await episodeDialog.ShowDialog<bool?>(owner);

            List<TitleInfo> selectedEpisodes = result == true ? episodeDialog.SelectedTitles : new List<TitleInfo>();
            bool userModifiedOrder = episodeDialog.UserModifiedOrder;

            // Closing or declining the episode dialog aborts the whole rip by throwing, rather
            // than returning an empty selection.
            if (result != true)
            {
                throw new OperationCanceledException("Title selection cancelled by user");
            }

            var selectedEpisodeNumbers = selectedEpisodes.Select(t => t.TitleNumber).ToList();

            var availableExtras = titleInfoList.Where(t => !selectedEpisodeNumbers.Contains(t.TitleNumber)).ToList();
            // When every title was chosen as an episode, the extras dialog is skipped.
            if (availableExtras.Count == 0)
            {
                return (selectedEpisodes, new List<int>(), userModifiedOrder);
            }

            EpisodeSelectionWindow extrasDialog = new EpisodeSelectionWindow(availableExtras,
                "Select bonus content (optional):", new List<int>(), false);
            extrasDialog.ShowTwoPartCheckbox = false;

            bool? extrasResult = await extrasDialog.ShowDialog<bool?>(owner);

            // Dismissing the extras dialog means no extras. It does not cancel the rip.
            List<int> selectedExtras = extrasResult == true
                ? extrasDialog.SelectedTitles.Select(t => t.TitleNumber).ToList()
                : new List<int>();

            // This is reached only if the episode dialog was accepted with nothing selected and no
            // extras were chosen.
            if (selectedEpisodes.Count == 0 && selectedExtras.Count == 0)
            {
                throw new OperationCanceledException("No titles selected. Please select at least one main title or extra.");
            }

            return (selectedEpisodes, selectedExtras, userModifiedOrder);
        }

        private static string ExtractAudioTrackCount(string makemkvOutput)
        {
            // The audio track count is the number of "Track N" occurrences in the output. If there
            // are none, it falls back to the first number in the text. If no number appears, it
            // returns "?".
            var matches = System.Text.RegularExpressions.Regex.Matches(makemkvOutput, @"Track \d+");
            if (matches.Count > 0)
            {
                return matches.Count.ToString();
            }

            var match = System.Text.RegularExpressions.Regex.Match(makemkvOutput, @"\d+");
            if (match.Success)
            {
                return match.Value;
            }

            return "?";
        }
    }
}
