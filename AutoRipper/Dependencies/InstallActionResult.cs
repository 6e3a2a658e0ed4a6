namespace AutoRipper.Dependencies;

/// <summary>
/// Outcome of one install/update step; the note is shown to the user afterwards.
/// </summary>
public sealed class InstallActionResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? PostInstallNote { get; set; }
}
