namespace AutoRipper.Dependencies;

public enum DependencyStatus
{
    /// <summary>
    /// Status before any check has run.
    /// </summary>
    Unknown,
    Missing,
    Outdated,
    UpToDate
}
