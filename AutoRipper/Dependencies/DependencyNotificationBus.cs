using System;

namespace AutoRipper.Dependencies
{
    // Simple, in-process pub-sub bus that lets a background dependency
    // re-check wake up the UI instead of waiting for the
    // dashboard refresh loop.
    public static class DependencyNotificationBus
    {
        /// Raised when a background re-check completes and the result
        /// is worth pushing to the UI.
        public static event Action<DependencyResult> Updated;

        /// <summary>
        /// Runs subscribers on the publisher's thread, so UI subscribers must marshal to the UI
        /// thread themselves.
        /// </summary>
        public static void Publish(DependencyResult result)
        {
            try
            {
                Updated?.Invoke(result);
            }
            catch
            {
                // Never let a subscriber exception escape into the
                // background re-check thread.
            }
        }
    }
}
