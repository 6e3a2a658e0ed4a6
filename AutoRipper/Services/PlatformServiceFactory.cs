/*
 * Picks the IPlatformService implementation that matches the running OS on the first request and
 * caches it in a static field, so later calls return the same instance. Windows, Linux and macOS
 * are supported, and any other OS throws.
 */
using System;
using System.Runtime.InteropServices;

namespace AutoRipper.Services
{
    /// <summary>
    /// Factory for creating platform-specific services
    /// </summary>
    public static class PlatformServiceFactory
    {
        private static IPlatformService? _instance;

        /// <summary>
        /// Gets the appropriate platform service for the current OS
        /// </summary>
        public static IPlatformService GetPlatformService()
        {
            // Nothing is cached when the OS is unsupported, so on such a system every call re-runs
            // the checks and throws again.
            if (_instance == null)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _instance = new WindowsPlatformService();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    _instance = new LinuxPlatformService();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    _instance = new MacOSPlatformService();
                }
                else
                {
                    throw new PlatformNotSupportedException("Unsupported operating system");
                }
            }

            return _instance;
        }
    }
}
