using System;

/// <summary>
/// Manages memory pressure and garbage collection for transcoding processes
/// </summary>
public static class MemoryManager
{
    /// <summary>
    /// This holds the sum of the pressure added and not yet removed, in bytes.
    /// </summary>
    private static long currentMemoryPressure = 0;

    /// <summary>
    /// The pressure one transcoding process adds: 4GB.
    /// </summary>
    private const long TranscodingPressure = 4000000000L;

    /// <summary>
    /// Add memory pressure when transcoding starts
    /// </summary>
    public static void AddTranscodingPressure()
    {
        // Add 4GB pressure for each transcoding process
        GC.AddMemoryPressure(TranscodingPressure);
        // Each call adds another 4,000,000,000 bytes, so two running jobs report 8,000,000,000.
        currentMemoryPressure += TranscodingPressure;

        // Force a small GC to make room
        GC.Collect(0, GCCollectionMode.Optimized);
    }

    /// <summary>
    /// Remove memory pressure when transcoding ends
    /// </summary>
    public static void RemoveTranscodingPressure()
    {
        if (currentMemoryPressure > 0)
        {
            // One call removes the share of a single job; the jobs still running keep theirs.
            GC.RemoveMemoryPressure(TranscodingPressure);
            currentMemoryPressure -= TranscodingPressure;
        }
    }
}
