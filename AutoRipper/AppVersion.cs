/*
 * Holds one version constant and the display labels derived from it, such as "AutoRipper-v1.1.5".
 */
namespace AutoRipper;

public static class AppVersion
{
    public const string Current = "1.1.5";
    public const string DisplayName = $"AutoRipper-v{Current}";
    public const string DisplayVersion = "v" + Current;
}
