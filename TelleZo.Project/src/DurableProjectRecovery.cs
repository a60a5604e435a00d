using TelleZo.Core;

namespace TelleZo.Project;

/// <summary>
/// Writes recovery snapshots through one ProjectPreservation, one at a time. Queue keeps only the
/// newest project and skips the one last written (the checkpoint); FlushAsync writes the given
/// project after the writes already pending.
/// </summary>
public sealed class DurableProjectRecovery(ProjectPreservation preservation, string snapshotPath) : IAsyncDisposable
{
    private readonly object gate = new();
    private Task writer = Task.CompletedTask;
    private PremierProject? queued, checkpoint;

    public bool UsageAllowed => preservation.UsageAllowed;

    public void Queue(PremierProject project)
    {
        lock (gate)
        {
            if (ReferenceEquals(project, checkpoint)) return;
            var idle = queued is null;
            queued = project;
            if (idle) writer = writer.ContinueWith(_ => Write(Take()), TaskScheduler.Default);
        }
    }

    public Task FlushAsync(PremierProject project)
    {
        lock (gate) return writer = writer.ContinueWith(_ => Write(project), TaskScheduler.Default);
    }

    public Task RefreshUsageAsync() => Task.Run(preservation.RefreshUsage);

    /// <summary>Waits for every pending write; a failed queued write was already left behind.</summary>
    public Task DrainAsync()
    {
        lock (gate) return writer.ContinueWith(_ => { }, TaskScheduler.Default);
    }

    public void ForgetCheckpoint()
    {
        lock (gate) checkpoint = null;
    }

    public async ValueTask DisposeAsync()
    {
        await DrainAsync();
        preservation.Dispose();
    }

    private PremierProject Take()
    {
        lock (gate) { var project = queued!; queued = null; return project; }
    }

    private void Write(PremierProject project)
    {
        preservation.Capture(snapshotPath, project);
        lock (gate) checkpoint = project;
    }
}
