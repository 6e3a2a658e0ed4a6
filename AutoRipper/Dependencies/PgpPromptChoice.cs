namespace AutoRipper.Dependencies;

/// <summary>
/// User's response to the PGP-key-missing dialog.
/// </summary>
public enum PgpPromptChoice
{
    /// <summary>
    /// Import the missing key, then run the install again.
    /// </summary>
    ImportAndRetry,

    OpenTerminalInstead,

    Skip
}
