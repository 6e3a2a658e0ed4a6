/*
 * Holds one TheDiscDB episode entry: season, episode number, title, MPLS playlist filename, order
 * and duration. String properties default to empty rather than null, and Size is kept as text.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Json;

namespace AutoRipper.Services
{
    /// <summary>
    /// TheDiscDB data structures
    /// </summary>
    public class TheDiscDBEpisode
    {
        public int Season { get; set; }
        public int EpisodeNumber { get; set; }
        public string Title { get; set; } = "";
        public string MplsFilename { get; set; } = "";
        public int OrderIndex { get; set; }
        public TimeSpan Duration { get; set; }
        public string Type { get; set; } = "";
        public string Size { get; set; } = "";
    }
}
