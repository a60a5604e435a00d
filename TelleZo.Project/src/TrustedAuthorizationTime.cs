using System.Diagnostics;

namespace TelleZo.Project;

/// <summary>
/// Server time from the last accepted account status, advanced by monotonic elapsed time; before
/// any status is accepted there is no trusted time.
/// </summary>
public sealed class TrustedAuthorizationTime : IProjectTimeAuthority
{
    private readonly object gate = new();
    private readonly Stopwatch elapsed = new();
    private long trustedNow;
    private bool backendUnavailable;

    public void Accept(long utcSeconds, bool backendUnavailable)
    {
        lock (gate) { trustedNow = utcSeconds; this.backendUnavailable = backendUnavailable; elapsed.Restart(); }
    }

    public long UtcSeconds { get { lock (gate) return elapsed.IsRunning ? trustedNow + (long)elapsed.Elapsed.TotalSeconds : throw new System.Security.Cryptography.CryptographicException("No trusted authorization time."); } }

    public bool BackendUnavailable { get { lock (gate) return backendUnavailable; } }
}
