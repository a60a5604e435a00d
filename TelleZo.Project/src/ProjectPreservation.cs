using System.Diagnostics;
using TelleZo.Core;
using TelleZo.Protection;

namespace TelleZo.Project;

/// <summary>
/// Saves encrypted snapshots with one fixed lease; use is refused once the grant lapses, the clock
/// moves back, or a refresh fails.
/// </summary>
public sealed class ProjectPreservation : IDisposable
{
    private readonly Guid projectId;
    private readonly ProjectKeyLease lease;
    private long startedUtc;
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private readonly Func<ProjectKeyLease> authorize;
    private readonly object gate = new();
    private volatile bool disposed;
    private volatile bool denied;
    private long validUntil;
    private long lastObservedUtc;

    internal ProjectPreservation(Guid projectId, ProjectKeyLease lease, Func<ProjectKeyLease> authorize)
    {
        this.projectId = projectId;
        this.lease = lease;
        this.authorize = authorize;
        validUntil = lease.ValidUntil;
        lastObservedUtc = startedUtc = lease.Clock();
    }

    public long ValidUntil => Interlocked.Read(ref validUntil);

    public void RefreshUsage()
    {
        try
        {
            using var fresh = authorize();
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // A refresh may extend the deadline but never change the key, so earlier snapshots
                // stay readable with the held key.
                if (!fresh.WrappedKey.SequenceEqual(lease.WrappedKey) ||
                    !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(fresh.Dek, lease.Dek))
                    throw new System.Security.Cryptography.CryptographicException("Preservation key changed.");
                Interlocked.Exchange(ref validUntil, fresh.ValidUntil);
                lastObservedUtc = startedUtc = fresh.Clock();
                elapsed.Restart();
                denied = false;
            }
        }
        catch
        {
            // Any refresh failure blocks use until a later refresh succeeds.
            denied = true;
            throw;
        }
    }

    public bool UsageAllowed
    {
        get
        {
            if (disposed || denied) return false;
            long now;
            try { now = lease.Clock(); }
            catch { denied = true; return false; }
            long previous;
            do
            {
                previous = Interlocked.Read(ref lastObservedUtc);
                if (now < previous - ProjectGrantVerifier.ClockToleranceSeconds)
                {
                    denied = true;
                    return false;
                }
            }
            while (Interlocked.CompareExchange(ref lastObservedUtc, Math.Max(now, previous), previous) != previous);
            // Monotonic elapsed time also counts, so winding the wall clock back cannot stretch
            // the lease: a start of 1000 plus 500 s elapsed reaches 1500 even if the clock reads
            // 1200.
            if (Math.Max(now, startedUtc + (long)elapsed.Elapsed.TotalSeconds) >= ValidUntil)
            {
                denied = true;
                return false;
            }
            return true;
        }
    }

    public void Capture(string path, PremierProject project, Action<string>? checkpoint = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (project.ProjectId != projectId)
                throw new System.Security.Cryptography.CryptographicException("Preservation belongs to another project.");
            var payload = PremierProjectCodec.EncodePayload(project);
            byte[] sealedProject;
            try { sealedProject = ProjectEnvelope.Seal(projectId, lease.WrappedKey, payload, lease.Dek); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
            AtomicProjectFile.WriteProtected(
                path,
                sealedProject,
                previous =>
                {
                    // The existing file must open with this project's key before it is kept as the
                    // backup.
                    Validate(previous);
                    return previous.ToArray();
                },
                temporary => Validate(File.ReadAllBytes(temporary)),
                checkpoint);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            lease.Dispose();
        }
    }

    /// <summary>
    /// Rejects bytes whose header or decrypted payload belongs to a different project or key.
    /// </summary>
    private void Validate(byte[] bytes)
    {
        var header = ProjectEnvelope.Inspect(bytes);
        if (header.ProjectId != projectId || !header.WrappedKey.SequenceEqual(lease.WrappedKey))
            throw new System.Security.Cryptography.CryptographicException("Invalid preservation identity.");
        var payload = ProjectEnvelope.Open(bytes, projectId, lease.Dek);
        try
        {
            if (PremierProjectCodec.DecodePayload(payload).ProjectId != projectId)
                throw new System.Security.Cryptography.CryptographicException("Invalid preserved project.");
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
    }
}
