using System;
using System.Diagnostics;

namespace AutoRipper
{
    public static partial class RippingEngine
    {
    }

    /// <summary>
    /// Progress information for ripping and transcoding operations.
    /// </summary>
    public class RipProgress
    {
        /// <summary>
        /// Percentage complete (0-100).
        /// </summary>
        public int PercentComplete { get; set; }
        
        /// <summary>
        /// Time elapsed since operation started.
        /// </summary>
        public TimeSpan Elapsed { get; set; }
        
        /// <summary>
        /// Estimated time remaining.
        /// </summary>
        public TimeSpan? Remaining { get; set; }
        
        /// <summary>
        /// Current status message.
        /// </summary>
        public string StatusMessage { get; set; }
        
        /// <summary>
        /// Whether this is a ripping operation in progress.
        /// </summary>
        public bool IsRippingProgress { get; set; }
        
        /// <summary>
        /// Ripping progress percentage (0-100).
        /// </summary>
        public int RippingPercent { get; set; }
        
        /// <summary>
        /// Whether this is a transcoding operation in progress.
        /// </summary>
        public bool IsTranscodingProgress { get; set; }
        
        /// <summary>
        /// Transcoding progress percentage (0-100).
        /// </summary>
        public int TranscodingPercent { get; set; }
        
        /// <summary>
        /// Process being used for transcoding.
        /// </summary>
        public Process TranscoderProcess { get; set; }
        
        /// <summary>
        /// Current file size in bytes.
        /// </summary>
        public long CurrentFileSize { get; set; }
        
        /// <summary>
        /// Estimated file size in bytes.
        /// </summary>
        public long EstimatedFileSize { get; set; }
        
        /// <summary>
        /// Speed in megabytes per second.
        /// </summary>
        public double SpeedMBps { get; set; }
        
        /// <summary>
        /// Estimated time remaining.
        /// </summary>
        public TimeSpan? EstimatedTimeRemaining { get; set; }
        
        /// <summary>
        /// Current file name being processed.
        /// </summary>
        public string CurrentFileName { get; set; }
    }
}
