/*
 * Async contract for finding VLC, reporting a Flatpak install, and discarding cached lookups.
 */
using System.Threading.Tasks;

namespace AutoRipper.Services;

public interface IVlcLocator
{
    Task<string?> FindVlcAsync();

    Task<bool> IsVlcAvailableAsync();

    bool IsFlatpakInstall { get; }

    void InvalidateCache();
}
