/*
 * Holds the data types shared by the ripping code: ShowMemoryData is the JSON shape that
 * ShowMemory loads and saves, StreamTrackInfo describes one audio or subtitle track, and TitleInfo
 * describes one disc title together with its track lists. A user's track choices live in the
 * IsSelected and IsDefaultOutput flags of each StreamTrackInfo. TitleInfo reads those flags
 * through SelectedAudioTracks, SelectedSubtitleTracks and the two Default properties.
 * RippingEngine turns their StreamIndex values into the track ids it passes to mkvmerge, and
 * SerializeTrackSelections turns the same choices into a storable string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;

namespace AutoRipper
{
    /// <summary>
    /// Persisted show memory: last episode and DVDCompare URL per show and season.
    /// </summary>
    public class ShowMemoryData
    {
        /// <summary>
        /// ShowMemory builds the keys of both maps as the lowercased show name plus "_S" and a
        /// two-digit season, e.g. "lost_S01". Either map is null when the JSON lacks it, and
        /// ShowMemory.Load replaces null with an empty map.
        /// </summary>
        public Dictionary<string, int>? LastEpisodes { get; set; }
        public Dictionary<string, string>? DvdCompareUrls { get; set; }
    }

    /// <summary>
    /// Stream track information for a specific title (video, audio, or subtitle)
    /// </summary>
    public class StreamTrackInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Tracks start selected, so every track is kept unless the user clears one.
        /// TrackSelectionNeeded only requests a remux once some track is false.
        /// </summary>
        private bool _isSelected = true;
        private bool _isDefaultOutput;

        public int TitleNumber { get; set; }
        /// <summary>
        /// BackgroundMkvMerge matches these values against the track ids mkvmerge -J reports for
        /// the ripped file. If a selected audio index is not among the file's audio ids, it keeps
        /// all audio.
        /// </summary>
        public int StreamIndex { get; set; } // The actual track number (0-based index)
        public string StreamType { get; set; } = ""; // "Video", "Audio", "Subtitle"
        public string Codec { get; set; } = "";
        public string CodecLong { get; set; } = "";
        public string Language { get; set; } = "";
        public string LanguageCode { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsDiscDefault { get; set; }
        public bool IsForced { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Events fire only on a real change. DisplayString is raised too, so anything
                // bound to it reads the label again.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                    OnPropertyChanged(nameof(DisplayString));
                }
            }
        }

        public bool IsDefaultOutput
        {
            get => _isDefaultOutput;
            set
            {
                if (_isDefaultOutput != value)
                {
                    _isDefaultOutput = value;
                    OnPropertyChanged(nameof(IsDefaultOutput));
                    OnPropertyChanged(nameof(DisplayString));
                }
            }
        }

        public int Channels { get; set; }
        public string ChannelLayout { get; set; } = "";
        public string BitRate { get; set; } = "";
        public string SampleRate { get; set; } = "";
        public string BitsPerSample { get; set; } = "";
        /// <summary>
        /// Unlike StreamIndex, this position counts only tracks of the same type; the first
        /// subtitle is 0 even when audio tracks come before it.
        /// </summary>
        public int TypeIndex { get; set; } // Index within its stream type (audio 0,1,2..., subs 0,1,2...)

        /// <summary>
        /// Compatibility group name for audio tracks - all selected audio shares one default
        /// </summary>
        public string AudioGroupName => $"AudioDefault_{TitleNumber}";

        /// <summary>
        /// Compatibility group name for subtitle tracks - all selected subs share one default
        /// </summary>
        public string SubGroupName => $"SubDefault_{TitleNumber}";

        /// <summary>
        /// Display string: "English - DTS HD MA 5.1 [1536kb/s] [Disc Default]"
        /// </summary>
        public string DisplayString
        {
            get
            {
                // A Description replaces the built label: language, codec, channels and the forced
                // mark are dropped, and only bit rate and disc default are appended, e.g. "English
                // DTS" with "1536kb/s" and disc default gives "English DTS [1536kb/s] [Disc
                // Default]".
                if (!string.IsNullOrEmpty(Description))
                {
                    string result = Description;
                    if (!string.IsNullOrEmpty(BitRate)) result += $" [{BitRate}]";
                    if (IsDiscDefault) result += " [Disc Default]";
                    return result;
                }

                string lang = "";
                if (!string.IsNullOrEmpty(Language)) lang += Language;
                else if (!string.IsNullOrEmpty(LanguageCode)) lang += LanguageCode.ToUpper();
                else lang += "Unknown";

                // Add codec info
                string fullCodec = !string.IsNullOrEmpty(CodecLong) ? CodecLong : Codec;
                if (!string.IsNullOrEmpty(fullCodec)) lang += " - " + fullCodec;

                // Add channel info for audio
                if (StreamType == "Audio" && !string.IsNullOrEmpty(ChannelLayout))
                {
                    lang += " " + ChannelLayout;
                }
                else if (StreamType == "Audio" && Channels > 0)
                {
                    // This applies only when there is no ChannelLayout; for example, 6 channels
                    // become " 5.1" and 3 channels become " 3ch".
                    lang += Channels switch { 1 => " Mono", 2 => " 2.0", 6 => " 5.1", 8 => " 7.1", _ => $" {Channels}ch" };
                }

                // Add bit rate
                if (!string.IsNullOrEmpty(BitRate)) lang += " [" + BitRate + "]";
                if (IsForced) lang += " (Forced)";
                if (IsDiscDefault) lang += " [Disc Default]";

                return lang;
            }
        }

        /// <summary>
        /// Short display for list views: "ENG" or just language code
        /// </summary>
        public string ShortDisplay
        {
            get
            {
                // The LanguageCode is preferred and uppercased; otherwise up to three letters of
                // Language are used, so "English" gives "ENG". An empty Language yields an empty
                // prefix, and only a null Language gives "UNK".
                string lang = string.IsNullOrEmpty(LanguageCode)
                    ? Language?.Substring(0, Math.Min(3, Language?.Length ?? 0)).ToUpper() ?? "UNK"
                    : LanguageCode.ToUpper();

                string codec = Codec ?? "";
                if (StreamType == "Audio" && !string.IsNullOrEmpty(ChannelLayout))
                {
                    return $"{lang} {codec} {ChannelLayout}";
                }
                else if (StreamType == "Audio" && Channels > 0)
                {
                    return $"{lang} {codec} {Channels}ch";
                }
                return $"{lang} {codec}";
            }
        }

        /// <summary>
        /// Creates a deep copy of this track info for use in settings templates
        /// </summary>
        public StreamTrackInfo Clone()
        {
            // The properties are copied one by one into a new object. PropertyChanged subscribers
            // stay with the original, so bindings to it do not follow the copy.
            return new StreamTrackInfo
            {
                TitleNumber = TitleNumber,
                StreamIndex = StreamIndex,
                TypeIndex = TypeIndex,
                StreamType = StreamType,
                Codec = Codec,
                CodecLong = CodecLong,
                Language = Language,
                LanguageCode = LanguageCode,
                Description = Description,
                IsDiscDefault = IsDiscDefault,
                IsForced = IsForced,
                IsSelected = IsSelected,
                IsDefaultOutput = IsDefaultOutput,
                Channels = Channels,
                ChannelLayout = ChannelLayout,
                BitRate = BitRate,
                SampleRate = SampleRate,
                BitsPerSample = BitsPerSample
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString() => DisplayString;
    }

    /// <summary>
    /// Represents a title/episode parsed from MakeMKV info output.
    /// </summary>
    public class TitleInfo
    {
        public int TitleNumber { get; set; }
        public double Minutes { get; set; }
        public long SizeBytes { get; set; }
        public string SegmentPattern { get; set; }
        public string Comment { get; set; }
        public string Playlist { get; set; }
        public bool IsSelected { get; set; }
        
        // Track information
        public string Chapters { get; set; } = "";
        public string VideoResolution { get; set; } = "";
        public string VideoCodec { get; set; } = "";
        public string AudioTracks { get; set; } = "";
        public string SubtitleTracks { get; set; } = "";
        public string SourceFileName { get; set; } = "";
        public string VideoFrameRate { get; set; } = "";
        
        // Detailed stream information
        public List<StreamTrackInfo> AudioTrackDetails { get; set; } = new();
        public List<StreamTrackInfo> SubtitleTrackDetails { get; set; } = new();
        
        // Whether this title has detailed track information
        public bool HasTrackDetails => (AudioTrackDetails?.Count > 0) || (SubtitleTrackDetails?.Count > 0);
        public bool HasAudioTracks => AudioTrackDetails?.Count > 0;
        public bool HasSubtitleTracks => SubtitleTrackDetails?.Count > 0;
        /// <summary>
        /// These filters run on each enumeration, so they reflect the IsSelected flags at the
        /// moment they are read, not when the property was first accessed.
        /// </summary>
        public IEnumerable<StreamTrackInfo> SelectedAudioTracks => AudioTrackDetails?.Where(t => t.IsSelected) ?? Enumerable.Empty<StreamTrackInfo>();
        public IEnumerable<StreamTrackInfo> SelectedSubtitleTracks => SubtitleTrackDetails?.Where(t => t.IsSelected) ?? Enumerable.Empty<StreamTrackInfo>();
        /// <summary>
        /// A track must be both selected and flagged as default, and the first one in list order
        /// wins. A default flag on a cleared track is therefore ignored, and BackgroundMkvMerge
        /// writes default flags only when this track is among those it keeps.
        /// </summary>
        public StreamTrackInfo? DefaultAudioTrack => AudioTrackDetails?.FirstOrDefault(t => t.IsDefaultOutput && t.IsSelected);
        public StreamTrackInfo? DefaultSubtitleTrack => SubtitleTrackDetails?.FirstOrDefault(t => t.IsDefaultOutput && t.IsSelected);
        
        // TVDB accuracy scoring
        public double TvdbExpectedDuration { get; set; }
        public string MatchQuality { get; set; } = "";
        public int ConfidenceScore { get; set; }
        public string OmdbRuntime { get; set; } = "";
        public bool IsTwoPartEpisode { get; set; }
        
        /// <summary>Serialize track selections to a string for storage</summary>
        public string SerializeTrackSelections()
        {
            // Sections are joined with ';', e.g. audio 1 and 2 selected with 2 as default plus
            // subtitle 5 gives "audioIndexes:1,2;defaultAudio:2;subtitleIndexes:5". With nothing
            // selected, the result is an empty string.
            var parts = new List<string>();
            if (AudioTrackDetails?.Any(t => t.IsSelected) == true)
            {
                var audioIds = AudioTrackDetails.Where(t => t.IsSelected).Select(t => t.StreamIndex.ToString());
                parts.Add("audioIndexes:" + string.Join(",", audioIds));
                
                var defaultAudio = AudioTrackDetails.FirstOrDefault(t => t.IsSelected && t.IsDefaultOutput);
                if (defaultAudio != null)
                    parts.Add($"defaultAudio:{defaultAudio.StreamIndex}");
            }
            if (SubtitleTrackDetails?.Any(t => t.IsSelected) == true)
            {
                var subIds = SubtitleTrackDetails.Where(t => t.IsSelected).Select(t => t.StreamIndex.ToString());
                parts.Add("subtitleIndexes:" + string.Join(",", subIds));
                
                var defaultSub = SubtitleTrackDetails.FirstOrDefault(t => t.IsSelected && t.IsDefaultOutput);
                if (defaultSub != null)
                    parts.Add($"defaultSub:{defaultSub.StreamIndex}");
            }
            
            return parts.Count > 0 ? string.Join(";", parts) : "";
        }
        
        /// <summary>
        /// The size is divided by 2^30, so 42.5 minutes and 4,294,967,296 bytes show as "Title 3:
        /// 42.5 min (4.0 GB)".
        /// </summary>
        public string DisplayText => $"Title {TitleNumber}: {Minutes:F1} min ({SizeBytes / 1_073_741_824.0:F1} GB)";
        
        public override string ToString()
        {
            var baseText = DisplayText;
            
            // Add video info if available
            if (!string.IsNullOrEmpty(VideoResolution) || !string.IsNullOrEmpty(VideoCodec))
            {
                baseText += " | Video: ";
                if (!string.IsNullOrEmpty(VideoResolution))
                    baseText += VideoResolution;
                if (!string.IsNullOrEmpty(VideoCodec))
                    baseText += " " + VideoCodec;
                // The frame rate is added only inside the video block, so it is omitted when both
                // resolution and codec are empty.
                if (!string.IsNullOrEmpty(VideoFrameRate))
                    baseText += " @" + VideoFrameRate;
            }
            
            // Add chapter info if available
            if (!string.IsNullOrEmpty(Chapters))
            {
                // The Chapters, Audio and Subs parts are each added only when their text is
                // non-empty, while Segments and Comment below are always appended.
                baseText += " | Chapters: " + Chapters;
            }
            
            // Add audio info if available
            if (!string.IsNullOrEmpty(AudioTracks))
            {
                baseText += " | Audio: " + AudioTracks;
            }
            
            // Add subtitle info if available
            if (!string.IsNullOrEmpty(SubtitleTracks))
            {
                baseText += " | Subs: " + SubtitleTracks;
            }
            
            // Add segment pattern
            baseText += " | Segments: " + SegmentPattern;
            
            // Add comment
            baseText += " | Comment: " + Comment;
            
            // Add playlist
            if (!string.IsNullOrEmpty(Playlist))
            {
                baseText += " | Playlist: " + Playlist;
            }
            
            return baseText;
        }
    }
}
