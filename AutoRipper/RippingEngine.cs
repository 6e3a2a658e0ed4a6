/*
 * Maps disc titles to a range of TVDB episode numbers in three phases and returns them in episode
 * order, with a method tag and a reason string. Phase 1 pairs each DVDCompare episode with one
 * unused TVDB episode by duration and list position. Phase 2 searches arrangements of
 * duration-similar disc titles for the one whose running times differ from the DVDCompare times by
 * a small, consistent offset. Phase 3 walks the TVDB numbers and chains both mappings to a disc
 * title. A failed Phase 2, or a chain that yields no title at all, returns an empty list with a
 * failure tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using AutoRipper.Services;

namespace AutoRipper
{
    public static partial class RippingEngine
    {
        /// <summary>
        /// HYBRID matching algorithm: Uses DVDCompare as primary source, TVDB for validation
        /// This is the BEST approach because:
        /// - DVDCompare has accurate disc-specific episode lists and running times
        /// - TVDB has accurate episode names but may not match disc organization
        /// - Combining both sources gives us the best of both worlds
        /// </summary>
        private static (List<int> matchedTitles, string method, string reason) MatchEpisodesByDVDCompareAndTVDB(
            Dictionary<int, double> allTitles,
            Dictionary<int, long> titleSizes,
            List<DVDCompareEpisode> dvdCompareEpisodes,
            Dictionary<int, double> tvdbDurations,
            int episodeStart,
            int episodeEnd,
            TaskLogger? logger)
        {
            // The range is inclusive, so episodes 3 to 6 give a count of 4; the final result is
            // judged complete only against this count.
            int episodeCount = episodeEnd - episodeStart + 1;
            
            logger?.LogInfo($"=== DVDCompare+TVDB HYBRID MATCHING ===");
            logger?.LogInfo($"DVDCompare episodes: {dvdCompareEpisodes.Count}");
            logger?.LogInfo($"TVDB episodes: {tvdbDurations.Count}");
            logger?.LogInfo($"Disc titles: {allTitles.Count}");
            
            // PHASE 1: Match DVDCompare episodes to TVDB episodes by duration
            var dvdcToTvdbMapping = new Dictionary<int, int>(); // DVDCompare index -> TVDB episode number
            
            logger?.LogInfo("\n--- PHASE 1: Mapping DVDCompare → TVDB ---");
            
            // The assignment is greedy: earlier DVDCompare entries claim TVDB numbers first, and a
            // later entry may find its best fit already taken.
            for (int dvdcIdx = 0; dvdcIdx < dvdCompareEpisodes.Count; dvdcIdx++)
            {
                var dvdcEp = dvdCompareEpisodes[dvdcIdx];
                int bestMatchTVDB = -1;
                double bestScore = 0;
                
                // Find TVDB episode with closest duration
                for (int tvdbEp = episodeStart; tvdbEp <= episodeEnd; tvdbEp++)
                {
                    // Only numbers inside the requested range that have a known TVDB duration can
                    // be matched.
                    if (!tvdbDurations.ContainsKey(tvdbEp)) continue;
                    // Skipping numbers that are already taken keeps the mapping one-to-one.
                    if (dvdcToTvdbMapping.ContainsValue(tvdbEp)) continue; // Already matched
                    
                    double score = 0;
                    
                    // Duration match (primary metric)
                    double dvdcMin = dvdcEp.Duration.TotalMinutes;
                    double tvdbMin = tvdbDurations[tvdbEp];
                    double durationDiff = Math.Abs(dvdcMin - tvdbMin);
                    
                    // Duration adds at most 50 points. For example, 44 against 45 minutes is a
                    // 1-minute gap and scores 50, while a gap over 10 minutes scores nothing.
                    if (durationDiff <= 2.0) score += 50;
                    else if (durationDiff <= 5.0) score += 30;
                    else if (durationDiff <= 10.0) score += 10;
                    
                    // Positional hint (soft preference, not strict requirement)
                    int expectedPosition = episodeStart + dvdcIdx;
                    // The position bonus assumes the DVDCompare list runs in episode order from
                    // episodeStart. Index 2 with episodeStart 5 expects episode 7, so 7 gets 30
                    // points and 6 or 8 get 15.
                    if (tvdbEp == expectedPosition) score += 30;
                    else if (Math.Abs(tvdbEp - expectedPosition) == 1) score += 15;
                    
                    // A strict comparison keeps the lowest-numbered episode on ties, and a
                    // candidate scoring 0 can never be chosen.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestMatchTVDB = tvdbEp;
                    }
                }
                
                // The threshold of 30 accepts a 2–5 minute gap on its own, or an exact position
                // with any duration. A 12-minute gap at the expected position still maps, but a
                // 3-minute gap two places off scores exactly 30 and also passes.
                if (bestMatchTVDB != -1 && bestScore >= 30)
                {
                    dvdcToTvdbMapping[dvdcIdx] = bestMatchTVDB;
                    logger?.LogInfo($"  DVDCompare[{dvdcIdx}] \"{dvdcEp.Title}\" ({dvdcEp.Duration.TotalMinutes:F0}min) → TVDB Episode {bestMatchTVDB} ({tvdbDurations[bestMatchTVDB]:F0}min) [Score: {bestScore:F0}]");
                }
                else
                {
                    logger?.LogWarning($"  DVDCompare[{dvdcIdx}] \"{dvdcEp.Title}\" - NO MATCH (best score: {bestScore:F0})");
                }
            }
            
            // PHASE 2: Match disc titles to DVDCompare episodes
            var titleToDvdc = new Dictionary<int, int>(); // Disc title -> DVDCompare index
            
            logger?.LogInfo("\n--- PHASE 2: Matching Disc Titles → DVDCompare (Offset-Based) ---");
            
            // Get all candidate titles (titles with similar durations to DVDCompare episodes)
            var candidateTitles = new List<int>();
            foreach (var dvdcEp in dvdCompareEpisodes)
            {
                double dvdcMin = dvdcEp.Duration.TotalMinutes;
                // The tolerance is 15% of the DVDCompare length and the test is strict, so a
                // 44-minute episode admits titles from about 37.4 to 50.6 minutes.
                var similarTitles = allTitles
                    .Where(kvp => Math.Abs(kvp.Value - dvdcMin) < dvdcMin * 0.15) // Within 15%
                    .Select(kvp => kvp.Key)
                    .ToList();
                
                foreach (var titleId in similarTitles)
                {
                    // A title similar to several episodes is added only once, which keeps the
                    // permutation pool free of duplicates.
                    if (!candidateTitles.Contains(titleId))
                    {
                        candidateTitles.Add(titleId);
                    }
                }
            }
            
            logger?.LogInfo($"Found {candidateTitles.Count} candidate titles for {dvdCompareEpisodes.Count} episodes");
            
            int n = dvdCompareEpisodes.Count;
            int[] best = new int[n];
            // MaxValue acts as a sentinel, so the check after the loop can detect that no
            // arrangement survived the filters.
            double bestCost = double.MaxValue;
            // Starting at -1 lets the first surviving arrangement win a cost tie on monotone
            // score.
            int bestMonotoneScore = -1;
            
            // Try all permutations of candidate titles
            foreach (var perm in GetPermutations(candidateTitles, n))
            {
                bool valid = true;
                
                // Calculate offset for each episode in this permutation
                var offsets = new List<double>();
                
                for (int i = 0; i < n; i++)
                {
                    // Position i in the arrangement is the disc title proposed for DVDCompare
                    // entry i.
                    int titleId = perm[i];
                    
                    // Validate title exists
                    if (!allTitles.ContainsKey(titleId))
                    {
                        valid = false;
                        break;
                    }
                    
                    // Title durations are in minutes and DVDCompare durations are TimeSpans. Both
                    // are converted to seconds, so the offset and its thresholds are in seconds.
                    double titleSeconds = allTitles[titleId] * 60;
                    double dvdcSeconds = dvdCompareEpisodes[i].Duration.TotalSeconds;
                    double offset = titleSeconds - dvdcSeconds;
                    
                    offsets.Add(offset);
                }
                
                if (!valid || offsets.Count != n) continue;
                
                // Calculate offset consistency metrics
                double avgOffset = offsets.Average();
                // maxOffsetDiff measures how uneven the offsets are. Offsets of 8 and 2 seconds
                // average 5, giving a spread of 3, which passes the 4-second limit below.
                double maxOffsetDiff = offsets.Max(o => Math.Abs(o - avgOffset));
                // maxOffset is the largest absolute offset. The 10-second limit below means every
                // title must run within 10 seconds of its DVDCompare time.
                double maxOffset = offsets.Max(Math.Abs);
                
                // Offsets that vary too much from the average = different content
                if (maxOffsetDiff > 4.0) 
                {
                    continue;
                }
                
                // Reject permutations with any offset that is too large
                if (maxOffset > 10.0)
                {
                    continue;
                }
                
                // Check title order (should be increasing)
                int monotoneScore = 0;
                // Counts adjacent pairs whose title ids rise, from 0 to n-1. This score only
                // decides near-ties in cost.
                for (int i = 0; i + 1 < n; i++)
                {
                    if (perm[i] < perm[i+1]) monotoneScore++;
                }
                
                // Count identical-duration titles for tiebreaker
                int identicalDurationCount = 0;
                for (int i = 0; i < n; i++)
                {
                    int title1 = perm[i];
                    double dur1 = allTitles[title1];
                    for (int j = i + 1; j < n; j++)
                    {
                        int title2 = perm[j];
                        double dur2 = allTitles[title2];
                        // Durations within 0.02 minutes (about 1.2 seconds) count as identical.
                        // Only pairs already placed in ascending id order count, so arrangements
                        // that keep identical-looking titles in disc order get slightly lower
                        // cost.
                        if (Math.Abs(dur1 - dur2) < 0.02 && title1 < title2)
                        {
                            identicalDurationCount++;
                        }
                    }
                }
                
                // Score based on offset consistency and order
                // Lower offset = better (main metric)
                double cost = maxOffsetDiff * 100 + maxOffset * 10 - identicalDurationCount * 0.5;
                
                // Logging for debugging identical-duration handling
                if (identicalDurationCount > 0 && logger != null)
                {
                    logger.LogInfo($"[DVDCompare Sort] Permutation [{string.Join(",", perm)}]: cost={cost:F2}, monotone={monotoneScore}/{n-1}, identicalDurationScore={identicalDurationCount}");
                }
                
                // Strongly prefer lower cost, but allow monotone score as tiebreaker
                if (cost < bestCost || (Math.Abs(cost - bestCost) < 0.1 && monotoneScore > bestMonotoneScore))
                {
                    bestCost = cost;
                    bestMonotoneScore = monotoneScore;
                    // The values are copied into best because perm may be reused by the
                    // permutation source between iterations.
                    Array.Copy(perm, best, n);
                    
                    if (logger != null)
                    {
                        logger.LogInfo($"New best mapping: cost={cost:F2}, monotone={monotoneScore}/{n-1}, titles=[{string.Join(",", perm)}]");
                    }
                }
            }
            
            // Reaching this point still holding the sentinel means no arrangement passed the
            // offset filters. The empty list and the failure tag tell the caller to use another
            // method.
            if (bestCost == double.MaxValue)
            {
                logger?.LogError($"DVDCompare PHASE 2 FAILED: No valid permutations found (all rejected by offset thresholds)", null);
                logger?.LogError($"  Candidate titles: [{string.Join(",", candidateTitles)}]", null);
                logger?.LogError($"  This usually means offset validation is too strict or wrong titles selected", null);
                logger?.LogError($"  Returning empty list to fall back to TVDB-only matching", null);
                return (new List<int>(), "DVDCompare-Failed-Phase2", "DVDCompare PHASE 2 failed: No valid title permutations found (offset validation too strict)");
            }
            
            // Build title -> DVDCompare mapping
            for (int i = 0; i < n; i++)
            {
                int titleId = best[i];
                titleToDvdc[titleId] = i;
                var ep = dvdCompareEpisodes[i];
                // Defensive dictionary access to prevent KeyNotFoundException
                double titleDurMins = allTitles.TryGetValue(titleId, out var durMins) ? durMins : 0;
                // The casts bind before the division. For 44.5 minutes: 44 / 60 = 0 hours, 44 % 60
                // = 44 minutes, and 0.5 * 60 = 30 seconds, so the title shows as 00:44:30.
                string titleTimeStr = $"{(int)titleDurMins / 60:D2}:{(int)titleDurMins % 60:D2}:{(int)((titleDurMins % 1) * 60):D2}";
                string epTimeStr = $"{ep.Duration.Hours:D2}:{ep.Duration.Minutes:D2}:{ep.Duration.Seconds:D2}";
                double diff = Math.Abs(titleDurMins - ep.Duration.TotalMinutes);
                logger?.LogInfo($"  Title {titleId} ({titleTimeStr}) → DVDCompare[{i}] \"{ep.Title}\" ({epTimeStr}) [Diff: {diff:F1}min]");
            }
            logger?.LogInfo($"Best mapping cost: {bestCost:F2}, monotone score: {bestMonotoneScore}/{n-1}");
            
            // PHASE 3: Create final ordering based on TVDB episode numbers
            var finalTitles = new List<int>();
            
            logger?.LogInfo("\n--- PHASE 3: Final Ordering (by TVDB) ---");
            
            // The output follows TVDB numbering rather than disc or DVDCompare order, so index k
            // in the result is meant to be episode episodeStart + k.
            for (int tvdbEp = episodeStart; tvdbEp <= episodeEnd; tvdbEp++)
            {
                // Find which DVDCompare episode matches this TVDB episode
                int dvdcIdx = -1;
                // This reverse lookup scans the dictionary. Phase 1 stores each TVDB number at
                // most once, so at most one key can match.
                foreach (var kvp in dvdcToTvdbMapping)
                {
                    if (kvp.Value == tvdbEp)
                    {
                        dvdcIdx = kvp.Key;
                        break;
                    }
                }
                
                if (dvdcIdx == -1)
                {
                    logger?.LogWarning($"  TVDB Episode {tvdbEp}: No DVDCompare mapping");
                    // A missing link skips the episode without a placeholder, so the returned list
                    // shrinks and later titles shift to earlier positions.
                    continue;
                }
                
                // Find which disc title matches this DVDCompare episode
                int titleId = -1;
                foreach (var kvp in titleToDvdc)
                {
                    if (kvp.Value == dvdcIdx)
                    {
                        titleId = kvp.Key;
                        break;
                    }
                }
                
                if (titleId == -1)
                {
                    logger?.LogWarning($"  TVDB Episode {tvdbEp}: DVDCompare[{dvdcIdx}] has no disc title mapping");
                    continue;
                }
                
                finalTitles.Add(titleId);
                
                var dvdcEp = dvdCompareEpisodes[dvdcIdx];
                logger?.LogInfo($"  TVDB E{tvdbEp:D2} → DVDCompare[{dvdcIdx}] \"{dvdcEp.Title}\" → Disc Title {titleId}");
            }
            
            logger?.LogInfo($"\n=== RESULT: {finalTitles.Count}/{episodeCount} episodes matched ===");
            
            // Only an exact count earns the Hybrid tag. For episodes 3–6 with three titles found,
            // the result is tagged Partial with "3/4".
            if (finalTitles.Count == episodeCount)
            {
                return (finalTitles, "DVDCompare-Hybrid", $"DVDCompare+TVDB hybrid matching: {finalTitles.Count}/{episodeCount} episodes matched successfully");
            }
            else if (finalTitles.Count > 0)
            {
                return (finalTitles, "DVDCompare-Partial", $"DVDCompare matched {finalTitles.Count}/{episodeCount} episodes (partial match)");
            }
            
            logger?.LogWarning("DVDCompare hybrid matching failed - no episodes matched");
            return (new List<int>(), "DVDCompare-Failed", "DVDCompare matching failed");
        }
    }
}
