/*
 * Extension check that is true only when the descriptor requires a license and the dependency was
 * found.
 */
using AutoRipper.Dependencies;

namespace AutoRipper.Views;

internal static class DependencyResultExtensions
{
    public static bool RequiresLicensePromptHint(this DependencyResult result, DependencyDescriptor descriptor)
    {
        return descriptor.RequiresLicense && result.Found;
    }
}
