/*
 * Holds one movie record as nullable strings that start as null; the empty constructor lets a
 * serializer create it without arguments.
 */
using System;

namespace AutoRipper;
    public class OmdbMovie
    {
        public string? Title { get; set; }
        public string? Year { get; set; }
        public string? Type { get; set; }
        public string? Poster { get; set; }
        public string? Response { get; set; }
        public string? Error { get; set; }
        public string? Runtime { get; set; }
        // IMDb ID (e.g. "tt0111161").
        public string? imdbID { get; set; }
        
        public OmdbMovie() { }
    }
