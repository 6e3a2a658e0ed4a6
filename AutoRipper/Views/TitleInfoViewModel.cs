/*
 * Wraps one TitleInfo for list binding, passing most values straight through and raising change
 * notifications for the editable ones. IsSelected and IsTwoPartEpisode write through to the
 * wrapped TitleInfo, so edits made here reach the underlying object, while DisplayOrder,
 * TargetEpisodeLabel and ShowTwoPartCheckbox exist only in this wrapper. The two display-string
 * properties rebuild their text on each read and never raise notifications themselves.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AutoRipper.Views;

public class TitleInfoViewModel : INotifyPropertyChanged
{
    private readonly TitleInfo _titleInfo;
    private bool _isSelected;
    private int _displayOrder;
    private string? _targetEpisodeLabel;
    private bool _showTwoPartCheckbox = true;

    public TitleInfoViewModel(TitleInfo titleInfo, bool showTwoPartCheckbox = true)
    {
        _titleInfo = titleInfo;
        // Selection is copied once here; the IsSelected getter then reads this copy, so later
        // changes made directly on the TitleInfo are not reflected.
        _isSelected = titleInfo.IsSelected;
        _showTwoPartCheckbox = showTwoPartCheckbox;
    }

    public bool ShowTwoPartCheckbox
    {
        get => _showTwoPartCheckbox;
        set
        {
            if (_showTwoPartCheckbox != value)
            {
                _showTwoPartCheckbox = value;
                OnPropertyChanged();
            }
        }
    }

    public TitleInfo TitleInfo => _titleInfo;
    public int TitleNumber => _titleInfo.TitleNumber;
    public double Minutes => _titleInfo.Minutes;
    public long SizeBytes => _titleInfo.SizeBytes;
    public string SegmentPattern => _titleInfo.SegmentPattern;
    public string Comment => _titleInfo.Comment;
    public string Playlist => _titleInfo.Playlist;
    public string Chapters => _titleInfo.Chapters;
    public string VideoResolution => _titleInfo.VideoResolution;
    public string VideoCodec => _titleInfo.VideoCodec;
    public string AudioTracks => _titleInfo.AudioTracks;
    public string SubtitleTracks => _titleInfo.SubtitleTracks;
    public string SourceFileName => _titleInfo.SourceFileName;
    public string VideoFrameRate => _titleInfo.VideoFrameRate;
    public List<StreamTrackInfo>? AudioTrackDetails => _titleInfo.AudioTrackDetails;
    public List<StreamTrackInfo>? SubtitleTrackDetails => _titleInfo.SubtitleTrackDetails;
    /// <summary>
    /// A null list and an empty list both count as having no tracks, because a lifted comparison
    /// with a null count is false.
    /// </summary>
    public bool HasTrackDetails => (AudioTrackDetails?.Count > 0) || (SubtitleTrackDetails?.Count > 0);
    public bool HasAudioTracks => AudioTrackDetails?.Count > 0;
    public bool HasSubtitleTracks => SubtitleTrackDetails?.Count > 0;
    /// <summary>
    /// Matches regardless of case, so "00001.M2TS" counts; a null or empty playlist gives false.
    /// </summary>
    public bool IsM2tsFile => !string.IsNullOrEmpty(Playlist) && Playlist.EndsWith(".m2ts", System.StringComparison.OrdinalIgnoreCase);

    public int DisplayOrder
    {
        get => _displayOrder;
        set
        {
            // Notifications fire only on an actual change, which keeps bound views from refreshing
            // on repeated identical assignments.
            if (_displayOrder != value)
            {
                _displayOrder = value;
                OnPropertyChanged();
            }
        }
    }

    public string? TargetEpisodeLabel
    {
        get => _targetEpisodeLabel;
        set
        {
            if (_targetEpisodeLabel != value)
            {
                _targetEpisodeLabel = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                // Mirrors the flag onto the wrapped TitleInfo so code holding the TitleInfo sees
                // what the user checked.
                _titleInfo.IsSelected = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsTwoPartEpisode
    {
        // Reads straight from the TitleInfo, so no wrapper copy can drift out of step.
        get => _titleInfo.IsTwoPartEpisode;
        set
        {
            if (_titleInfo.IsTwoPartEpisode != value)
            {
                _titleInfo.IsTwoPartEpisode = value;
                OnPropertyChanged();
            }
        }
    }

    public string DisplayStringLine1
    {
        get
        {
            var ts = System.TimeSpan.FromMinutes(Minutes);
            // Hours come from TotalHours rather than Hours, so durations past a day keep counting;
            // 95.5 minutes gives "01:35:30".
            var durationStr = $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            var sourceFile = !string.IsNullOrEmpty(SourceFileName) ? SourceFileName : "?";
            // Size is divided by 2^30, so 5368709120 bytes shows "5.0 GB"; title 7 shows as "007".
            var result = $"Title {TitleNumber:D3} ({sourceFile}): {durationStr} ({SizeBytes / 1073741824.0:F1} GB)";
            if (!string.IsNullOrEmpty(VideoResolution))
                result += $" | {VideoResolution}";
            if (!string.IsNullOrEmpty(VideoCodec))
                result += $" {VideoCodec}";
            return result;
        }
    }

    public string DisplayStringLine2
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Chapters))
                parts.Add($"Ch: {Chapters}");
            if (!string.IsNullOrEmpty(AudioTracks))
                parts.Add($"Audio: {AudioTracks}");
            if (!string.IsNullOrEmpty(SubtitleTracks))
                parts.Add($"Subs: {SubtitleTracks}");
            if (!string.IsNullOrEmpty(Playlist))
                parts.Add($"Playlist: {Playlist}");
            if (!string.IsNullOrEmpty(VideoFrameRate))
                parts.Add($"@{VideoFrameRate}");
            // The segment pattern is always added, even when empty, so the joined line is never
            // blank; with only a frame rate it reads "@23.976 | Seg: ...".
            parts.Add($"Seg: {SegmentPattern}");
            return string.Join(" | ", parts);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the name of the calling property setter when no name is passed.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
