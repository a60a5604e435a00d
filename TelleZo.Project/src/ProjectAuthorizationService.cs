/*
 * Verifies signed project grants and hands out key leases, caching one grant per project.
 * AuthorizedProjectKeys.Authorize checks the cached grant with ProjectGrantVerifier.Verify. It
 * then returns that grant, starts a background Renew when a time authority supplies the clock, or
 * fetches a new grant from the backend, verifies it and writes it to the cache. Per-project state
 * (next probe time, renewals in flight, known outage) is shared with Renew under one lock. Backend
 * outages fall back to the cached grant with its grace window, and other backend failures drop the
 * cache entry.
 */
using System.Security.Cryptography;

namespace TelleZo.Project;

/// <summary>
/// The signature covers the Grant bytes, and the grant's hash fields bind Dek and WrappedKey to it.
/// </summary>
public sealed record ProjectAuthorization(byte[] WrappedKey, byte[] Dek, byte[] Grant, byte[] Signature);
public sealed record ProjectGrantIdentity(Guid Owner, Guid Device, string AccountRevision);

public sealed class ProjectGrantVerifier
{
    /// <summary>
    /// How far, in seconds, the current time may lie behind the last observed time or the issue
    /// time before Verify rejects it.
    /// </summary>
    public const long ClockToleranceSeconds = 300;
    private readonly byte[] publicKey;

    /// <summary>
    /// Accepts only input that is exactly one SubjectPublicKeyInfo, with no trailing bytes, holding
    /// a 256-bit key. A copy is kept and re-imported on each Verify.
    /// </summary>
    public ProjectGrantVerifier(byte[] subjectPublicKeyInfo)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var consumed);
        if (consumed != subjectPublicKeyInfo.Length || ecdsa.KeySize != 256)
            throw new CryptographicException("Invalid project grant trust anchor.");
        publicKey = subjectPublicKeyInfo.ToArray();
    }

    /// <summary>
    /// Returns the effective expiry in Unix seconds. Checks run in this order: sizes, signature
    /// over the raw grant bytes, identity, time policy, then content hashes.
    /// </summary>
    public long Verify(
        ProjectAuthorization auth,
        ProjectGrantIdentity identity,
        Guid project,
        long now,
        long lastSeen,
        bool backendUnavailable = false)
    {
        if (auth.Dek.Length != 32 ||
            auth.Signature.Length != 64 ||
            auth.Grant.Length is < 1 or > 8192 ||
            auth.WrappedKey.Length is < 1 or > 16 * 1024)
            throw new CryptographicException("Invalid project authorization.");

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
        // Fixed-field P1363 format is r followed by s, 64 bytes for a 256-bit key, which matches
        // the length check above.
        if (!ecdsa.VerifyData(auth.Grant, auth.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw new CryptographicException("Invalid project grant signature.");

        using var json = System.Text.Json.JsonDocument.Parse(auth.Grant);
        var grant = json.RootElement;
        // Each hash field holds the base64 SHA-256 of the bytes, compared in fixed time.
        bool Matches(string name, byte[] bytes) => CryptographicOperations.FixedTimeEquals(
            Convert.FromBase64String(grant.GetProperty(name).GetString()!),
            SHA256.HashData(bytes));
        var version = grant.GetProperty("v").GetInt32();
        // Version 3 grants use the desktop grace policy; version 2 is the only other version
        // accepted.
        var desktop = version == 3;
        if ((version != 2 && !desktop) ||
            grant.GetProperty("owner").GetGuid() != identity.Owner ||
            grant.GetProperty("project").GetGuid() != project ||
            grant.GetProperty("device").GetGuid() != identity.Device ||
            grant.GetProperty("account_revision").GetString() != identity.AccountRevision)
            throw new CryptographicException("Project authorization identity mismatch.");

        var issued = grant.GetProperty("issued").GetInt64();
        var until = grant.GetProperty("until").GetInt64();
        var licenseExpires = grant.GetProperty("license_expires").GetInt64();
        long effectiveUntil = until;
        if (desktop)
        {
            var graceUntil = grant.GetProperty("grace_until").GetInt64();
            // Desktop grants need an exact 7-day window (604800 s), a grace end exactly 2 days
            // (172800 s) after until, a GUID nonce, and a license expiry later than the issue
            // time.
            if (until - issued != 7L * 24 * 60 * 60 ||
                graceUntil - until != 2L * 24 * 60 * 60 ||
                !grant.GetProperty("nonce").TryGetGuid(out _) ||
                licenseExpires <= issued)
                throw new CryptographicException("Invalid desktop authorization policy.");
            // Example: issued=1000, until=605800, grace=778600, licenseExpires=500000. The cap is
            // 672800, so the normal result is 605800, while in grace min(778600, 672800) gives
            // 672800.
            if (backendUnavailable || now >= licenseExpires)
                effectiveUntil = graceUntil;
            effectiveUntil = Math.Min(effectiveUntil, checked(licenseExpires + 2L * 24 * 60 * 60));
        }
        // The last condition takes the latest of now, lastSeen and issued, so setting the clock
        // back cannot extend validity.
        if (string.IsNullOrWhiteSpace(grant.GetProperty("license_id").GetString()) ||
            issued < 0 ||
            until <= issued ||
            until - issued > 7L * 24 * 60 * 60 ||
            (!desktop && until > licenseExpires) ||
            now < lastSeen - ClockToleranceSeconds ||
            now < issued - ClockToleranceSeconds ||
            Math.Max(now, Math.Max(lastSeen, issued)) >= effectiveUntil)
            throw new CryptographicException("Project authorization expired or clock moved backwards.");
        // Hashes are compared only after the signature, identity and time checks pass.
        if (!Matches("wrapped_sha256", auth.WrappedKey) || !Matches("dek_sha256", auth.Dek))
            throw new CryptographicException("Project grant content mismatch.");
        return effectiveUntil;
    }
}

/// <summary>
/// Authorize and Renew treat this as an outage and fall back to the cached grant's grace window.
/// </summary>
public sealed class ProjectBackendUnavailableException : IOException
{
    public ProjectBackendUnavailableException() : base("Project authorization backend unavailable.") { }
}

/// <summary>
/// Treated as a denial: a cached grant that still verifies is kept, and the outage flag is cleared.
/// </summary>
public sealed class ProjectRenewalDeniedException : CryptographicException
{
    public ProjectRenewalDeniedException()
        : base("Subscription does not allow a new project grant.") { }
}

public sealed class AuthorizedProjectKeys : IProjectKeyService
{
    private readonly IProjectAuthorizationBackend backend;
    private readonly IProjectAuthorizationCache cache;
    private readonly ProjectGrantVerifier verifier;
    private readonly Func<ProjectGrantIdentity> identity;
    private readonly IProjectTimeAuthority? timeAuthority;
    /// <summary>
    /// Guards the dictionaries and cache access shared by Authorize and the background Renew tasks.
    /// </summary>
    private readonly object gate = new();
    private readonly Func<long> clock;
    /// <summary>
    /// Unix second at which the backend is next contacted; a missing entry reads as 0, meaning due
    /// now.
    /// </summary>
    private readonly Dictionary<Guid, long> nextProbe = [];
    /// <summary>
    /// Projects with a Renew task in flight, so at most one runs per project.
    /// </summary>
    private readonly HashSet<Guid> renewing = [];
    /// <summary>
    /// Last known backend state per project; it is passed to Verify to pick the grace window.
    /// </summary>
    private readonly Dictionary<Guid, bool> backendOutage = [];

    public AuthorizedProjectKeys(
        IProjectAuthorizationBackend backend,
        IProjectAuthorizationCache cache,
        ProjectGrantVerifier verifier,
        Func<ProjectGrantIdentity> identity,
        Func<long>? utcSeconds = null,
        IProjectTimeAuthority? timeAuthority = null)
    {
        this.backend = backend;
        this.cache = cache;
        this.verifier = verifier;
        this.identity = identity;
        this.timeAuthority = timeAuthority;
        // A time authority's clock takes precedence over utcSeconds.
        clock = timeAuthority is null
            ? utcSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            : () => timeAuthority.UtcSeconds;
    }

    /// <summary>
    /// The last-seen watermark is kept only for the local clock; with a time authority, previous is
    /// simply now.
    /// </summary>
    private void Observe(long now, long previous)
    {
        if (timeAuthority is null) cache.Observe(Math.Max(now, previous));
    }

    /// <summary>
    /// Buffers are copied because Authorize zeroes the grant's Dek in its finally block.
    /// </summary>
    private ProjectKeyLease Lease(ProjectAuthorization auth, long until) => new(
        auth.Dek.ToArray(),
        auth.WrappedKey.ToArray(),
        until,
        timeAuthority is null ? null : clock);

    public ProjectKeyLease Authorize(Guid projectId, byte[]? wrappedKey)
    {
        lock (gate)
        {
            var who = identity();
            var now = clock();
            // Example: with LastSeen=10000, now=9600 throws (9600 < 9700), while now=9800 passes.
            var previous = timeAuthority is null ? cache.LastSeen : now;
            if (now < previous - ProjectGrantVerifier.ClockToleranceSeconds)
                throw new CryptographicException("System clock moved backwards; online time recovery required.");
            var cached = cache.Read(projectId, who);
            long effectiveUntil = 0;
            var cachedCurrent = false;
            // A failed verification is swallowed, leaving cachedCurrent false. The cached grant
            // still serves as the outage fallback.
            if (cached is not null)
            {
                try
                {
                    effectiveUntil = verifier.Verify(
                        cached,
                        who,
                        projectId,
                        now,
                        previous,
                        backendOutage.TryGetValue(projectId, out var known) ? known :
                            timeAuthority?.BackendUnavailable == true);
                    if (wrappedKey != null && !cached.WrappedKey.SequenceEqual(wrappedKey))
                        throw new CryptographicException("Project key mismatch.");
                    cachedCurrent = true;
                }
                catch (CryptographicException) { }
            }
            try
            {
                // With a time authority, the cached lease returns at once and renewal runs in the
                // background at most every 6 hours.
                if (cachedCurrent && timeAuthority is not null)
                {
                    if (nextProbe.GetValueOrDefault(projectId) <= now && renewing.Add(projectId))
                    {
                        var wrap = cached!.WrappedKey.ToArray();
                        nextProbe[projectId] = now + 6 * 60 * 60;
                        _ = Task.Run(() => Renew(projectId, wrap, who));
                    }
                    return Lease(cached!, effectiveUntil);
                }
                // With the local clock, the cached grant is reused until the probe time, 300 s
                // after the last fetch.
                if (cachedCurrent && nextProbe.GetValueOrDefault(projectId) > now)
                {
                    Observe(now, previous);
                    return Lease(cached!, effectiveUntil);
                }
                ProjectAuthorization fetched;
                // Sends the caller's wrapped key, or the cached one if none was given.
                try { fetched = backend.Authorize(projectId, wrappedKey ?? cached?.WrappedKey, who); }
                catch (ProjectBackendUnavailableException)
                {
                    // On outage, the cached grant is re-verified with grace. If that fails, an
                    // outage exception is raised; otherwise the backend is probed again after 60
                    // s.
                    backendOutage[projectId] = true;
                    if (cached is null) throw;
                    try
                    {
                        effectiveUntil = verifier.Verify(cached, who, projectId, now, previous, true);
                        if (wrappedKey != null && !cached.WrappedKey.SequenceEqual(wrappedKey))
                            throw new CryptographicException("Project key mismatch.");
                    }
                    catch (CryptographicException)
                    {
                        throw new ProjectBackendUnavailableException();
                    }
                    nextProbe[projectId] = now + 60;
                    Observe(now, previous);
                    return Lease(cached, effectiveUntil);
                }
                catch (ProjectRenewalDeniedException)
                {
                    // Only a grant that verified earlier is kept; re-verifying with outage false
                    // gives the non-grace expiry.
                    backendOutage[projectId] = false;
                    if (cachedCurrent)
                    {
                        effectiveUntil = verifier.Verify(cached!, who, projectId, now, previous, false);
                        return Lease(cached!, effectiveUntil);
                    }
                    throw;
                }
                catch
                {
                    // Any other backend failure drops the cache entry before rethrowing.
                    cache.Remove(projectId);
                    throw;
                }

                try
                {
                    // The clock is read again after the round trip, and lastSeen is the larger of
                    // now and previous, so time cannot go backwards across the call.
                    var completed = clock();
                    effectiveUntil = verifier.Verify(
                        fetched, who, projectId, completed, Math.Max(now, previous), false);
                    if (wrappedKey != null && !fetched.WrappedKey.SequenceEqual(wrappedKey))
                        throw new CryptographicException("Project key mismatch.");
                    // The identity is re-read; if the account changed during the call, the fetched
                    // grant is rejected.
                    if (identity() != who)
                        throw new CryptographicException("Account changed during authorization.");
                    Observe(completed, previous);
                    cache.Write(projectId, who, fetched);
                    backendOutage[projectId] = false;
                    // The next probe is 300 s away with the local clock, or 6 hours with a time
                    // authority.
                    nextProbe[projectId] = completed + (timeAuthority is null ? 300 : 6 * 60 * 60);
                    return Lease(fetched, effectiveUntil);
                }
                finally { CryptographicOperations.ZeroMemory(fetched.Dek); }
            }
            finally
            {
                // Runs on every path; leases already hold their own copies of the key.
                if (cached != null) CryptographicOperations.ZeroMemory(cached.Dek);
            }
        }
    }

    /// <summary>
    /// The backend call runs outside the lock, which is taken only to verify and record results.
    /// Both now and lastSeen come from clock(), and the returned wrapped key must equal the one
    /// sent. On outage, a failing clock() sets the probe to 0, so the next Authorize probes at
    /// once. Clearing renewing in finally lets a later Authorize start another renewal.
    /// </summary>
    private void Renew(Guid project, byte[] wrapped, ProjectGrantIdentity who)
    {
        ProjectAuthorization? fetched = null;
        try
        {
            fetched = backend.Authorize(project, wrapped, who);
            lock (gate)
            {
                if (identity() != who)
                    throw new CryptographicException("Account changed during authorization.");
                verifier.Verify(fetched, who, project, clock(), clock(), false);
                if (!fetched.WrappedKey.SequenceEqual(wrapped))
                    throw new CryptographicException("Project key mismatch.");
                cache.Write(project, who, fetched);
                backendOutage[project] = false;
            }
        }
        catch (ProjectBackendUnavailableException)
        {
            lock (gate)
            {
                backendOutage[project] = true;
                try { nextProbe[project] = clock() + 60; } catch { nextProbe[project] = 0; }
            }
        }
        catch (ProjectRenewalDeniedException)
        {
            lock (gate)
            {
                backendOutage[project] = false;
            }
        }
        catch
        {
            lock (gate) cache.Remove(project);
        }
        finally
        {
            if (fetched != null) CryptographicOperations.ZeroMemory(fetched.Dek);
            lock (gate) renewing.Remove(project);
        }
    }
}
