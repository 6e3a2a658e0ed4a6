using System;

namespace AutoRipper.Dependencies
{
    // One factory method per OS. Lets code that doesn't care about platform just
    // ask for "the" installer.
    public static class DependencyInstallerFactory
    {
        /// <summary>
        /// Windows is tested first; any other OS throws rather than returning null.
        /// </summary>
        public static IDependencyInstaller Create()
        {
            if (OperatingSystem.IsWindows()) return new WindowsDependencyInstaller();
            if (OperatingSystem.IsLinux())   return new LinuxDependencyInstaller();
            if (OperatingSystem.IsMacOS())   return new MacDependencyInstaller();
            throw new PlatformNotSupportedException("Unsupported operating system for dependency installation.");
        }
    }
}
