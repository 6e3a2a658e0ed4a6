namespace AutoRipper.Services;

/// <summary>
/// One episode of a disc as listed on a DVDCompare comparison page, with its stated runtime.
/// </summary>
public class DVDCompareEpisode
{
    public string Title { get; set; } = "";
    public TimeSpan Duration { get; set; }
}
