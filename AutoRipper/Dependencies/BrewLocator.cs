/*
 * Finds the Homebrew executable by checking the Apple Silicon path before the Intel path. It also
 * lists bin directories to search: the found brew's own directory first, then both standard bin
 * paths.
 */
namespace AutoRipper.Dependencies;

public static class BrewLocator
{
    public const string AppleSiliconBrewPath = "/opt/homebrew/bin/brew";
    public const string IntelBrewPath = "/usr/local/bin/brew";

    public static string? Find()
    {
        if (File.Exists(AppleSiliconBrewPath))
        {
            return AppleSiliconBrewPath;
        }

        if (File.Exists(IntelBrewPath))
        {
            return IntelBrewPath;
        }

        return null;
    }

    public static IEnumerable<string> BinDirs()
    {
        var dirs = new List<string>();
        var brewPath = Find();

        if (brewPath != null)
        {
            var binDir = Path.GetDirectoryName(brewPath);
            if (!string.IsNullOrEmpty(binDir))
            {
                dirs.Add(binDir);
            }
        }

        dirs.Add("/opt/homebrew/bin");
        dirs.Add("/usr/local/bin");

        // Ordinal Distinct keeps first occurrences. So when /opt/homebrew/bin/brew is found, the
        // result is just /opt/homebrew/bin followed by /usr/local/bin.
        return dirs.Distinct(StringComparer.Ordinal);
    }
}
