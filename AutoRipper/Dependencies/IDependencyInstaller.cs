using System;
using System.Threading.Tasks;

namespace AutoRipper.Dependencies;

public interface IDependencyInstaller
{
    /// <summary>
    /// Install or update a dependency. <paramref name="latestVersion"/> is the version string
    /// detected beforehand, if any.
    /// </summary>
    /// <param name="pgpPrompt">Optional callback invoked when the install hits a PGP signature
    /// verification failure.</param>
    Task<InstallActionResult> InstallOrUpdateAsync(
        DependencyDescriptor descriptor,
        string? latestVersion,
        bool isUpdate,
        IProgress<InstallProgress> progress,
        PgpKeyPromptHandler? pgpPrompt = null);

    /// <summary>
    /// Shares the descriptor and version inputs with InstallOrUpdateAsync but takes no update flag
    /// or PGP callback.
    /// </summary>
    Task<InstallActionResult> InstallGuiComponentAsync(
        DependencyDescriptor descriptor,
        string? latestVersion,
        IProgress<InstallProgress> progress);
}

/// <summary>
/// Async callback the installer fires when it hits a PGP signature failure.
/// </summary>
public delegate Task<PgpPromptResult> PgpKeyPromptHandler(
    string keyId,
    string? aurPackage,
    string logExcerpt);
