/*
 * Async contract for finding the mpv player; the found path may be null.
 */
using System.Threading.Tasks;

namespace AutoRipper.Services;

public interface IMpvLocator
{
    Task<string?> FindMpvAsync();

    Task<bool> IsMpvAvailableAsync();
}
