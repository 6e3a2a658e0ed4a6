using System.Threading.Tasks;

namespace AutoRipper.Services;

public interface IMpvPreviewService
{
    /// <summary>
    /// Preview a disc title, optionally through the given <paramref name="playlist"/>
    /// and starting at <paramref name="startChapter"/>.
    /// </summary>
    Task<PreviewResult> PreviewTitleAsync(
        string discDevice,
        int titleIndex,
        DiscType discType,
        string? playlist = null,
        int? startChapter = null);

    /// <summary>
    /// Stops every mpv preview this service has started.
    /// </summary>
    void StopAllPreviews();

    int ActivePreviewCount { get; }
}
