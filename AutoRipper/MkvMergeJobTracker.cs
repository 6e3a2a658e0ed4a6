using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoRipper;

/// <summary>
/// In-memory tracker for in-flight mkvmerge jobs. Both the code that
/// enqueues jobs and the UI that polls them share state through this
/// static tracker.
/// </summary>
public class MkvMergeJobInfo
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FileName { get; set; } = "";
    /// <summary>
    /// Status moves Queued to Processing to Finished or Failed; only Complete sets the final
    /// values.
    /// </summary>
    public string Status { get; set; } = "Queued"; // Queued | Processing | Finished | Failed
    public int Percent { get; set; }
    public DateTime? CompletedAt { get; set; }
}

public static class MkvMergeJobTracker
{
    private static readonly object _lock = new();
    private static readonly List<MkvMergeJobInfo> _jobs = new();

    /// <summary>
    /// Completed jobs stay visible for this long so a polling UI can show the final state before
    /// they disappear.
    /// </summary>
    private static readonly TimeSpan FinishedLinger = TimeSpan.FromSeconds(10);

    /// <summary>Add a newly-enqueued mkvmerge job; returns the tracked entry.</summary>
    public static MkvMergeJobInfo Add(string fileName)
    {
        // A null name is stored as empty so readers never see null.
        var job = new MkvMergeJobInfo { FileName = fileName ?? "", Status = "Queued", Percent = 0 };
        lock (_lock) { _jobs.Add(job); }
        return job;
    }

    /// <summary>Mark the job as actively being processed (dispatcher picked it up).</summary>
    public static void SetProcessing(MkvMergeJobInfo job)
    {
        if (job == null) return;
        lock (_lock)
        {
            // Guarded so a late call cannot move a completed job back to Processing.
            if (job.Status == "Queued") job.Status = "Processing";
        }
    }

    /// <summary>Update progress percent (0-100). Once reported the job is processing, not queued.</summary>
    public static void ReportPercent(MkvMergeJobInfo job, int percent)
    {
        if (job == null) return;
        // Clamped to 0..100, e.g. 130 is stored as 100 and -5 as 0.
        if (percent < 0) percent = 0;
        else if (percent > 100) percent = 100;
        lock (_lock)
        {
            job.Percent = percent;
            if (job.Status == "Queued") job.Status = "Processing";
        }
    }

    /// <summary>Mark the job finished (success) or failed.</summary>
    public static void Complete(MkvMergeJobInfo job, bool success)
    {
        if (job == null) return;
        lock (_lock)
        {
            job.Status = success ? "Finished" : "Failed";
            // Failed jobs keep their last reported percent.
            if (success) job.Percent = 100;
            job.CompletedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// Snapshot of current jobs. Finished/Failed jobs older than the
    /// linger window are evicted in the same pass.
    /// </summary>
    public static List<MkvMergeJobInfo> Snapshot()
    {
        lock (_lock)
        {
            var now = DateTime.Now;
            // Eviction happens only during Snapshot calls; with no polling, completed jobs stay in
            // the list.
            _jobs.RemoveAll(j => j.CompletedAt.HasValue && (now - j.CompletedAt.Value) > FinishedLinger);
            // Returns copies so callers read stable values outside the lock while workers keep
            // updating the originals.
            return _jobs.Select(j => new MkvMergeJobInfo
            {
                Id = j.Id,
                FileName = j.FileName,
                Percent = j.Percent,
                Status = j.Status,
                CompletedAt = j.CompletedAt,
            }).ToList();
        }
    }

    /// <summary>Clear finished/failed jobs immediately.</summary>
    public static void ClearFinished()
    {
        // Removes completed jobs whatever their age, bypassing the linger window.
        lock (_lock) { _jobs.RemoveAll(j => j.Status == "Finished" || j.Status == "Failed"); }
    }
}
