namespace AutoRipper.Services;

/// <summary>
/// Outcome of a preview launch; ErrorMessage says why when Success is false.
/// </summary>
public record PreviewResult(bool Success, string? ErrorMessage = null);
