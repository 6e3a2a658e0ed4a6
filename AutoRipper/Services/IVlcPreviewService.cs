using System.Threading.Tasks;

namespace AutoRipper.Services;

public interface IVlcPreviewService
{
    /// <summary>
    /// Preview a disc title, optionally through the given <paramref name="playlist"/>.
    /// </summary>
    Task<PreviewResult> PreviewTitleAsync(string discDevice, int titleIndex, DiscType discType, string? playlist = null);

    /// <summary>
    /// Stops every preview this service has started.
    /// </summary>
    void StopAllPreviews();

    int ActivePreviewCount { get; }
}
