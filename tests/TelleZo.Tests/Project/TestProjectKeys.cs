/*
 * Builds key services whose backends all share the static Issued table, so one wrapped key always
 * maps to the same DEK, whichever signer issued it. The grant identity Who is fixed for the
 * process. The verifier always trusts only Trusted, so a service built with another signer issues
 * grants that fail verification. Each service gets its own in-memory cache.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelleZo.Project;

namespace TelleZo.Tests.Project;

/// <summary>
/// Test-only key service: the real AuthorizedProjectKeys over a backend made here, which issues
/// project keys and signs desktop grants with a key pair created in the test, and an in-memory cache.
/// </summary>
internal static class TestProjectKeys
{
    /// <summary>
    /// Its public key is the only one handed to the verifier; grants signed by any other key are
    /// refused.
    /// </summary>
    public static readonly ECDsa Trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Static and shared by every Backend instance, so it is accessed under a lock.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Issued = [];
    private static readonly ProjectGrantIdentity Who = new(Guid.NewGuid(), Guid.NewGuid(), "rev-1");

    /// <summary>A key service that trusts <see cref="Trusted"/>; its backend signs with <paramref name="signer"/>.</summary>
    public static IProjectKeyService Service(ECDsa? signer = null) => new AuthorizedProjectKeys(
        new Backend(signer ?? Trusted), new MemoryCache(), new ProjectGrantVerifier(Trusted.ExportSubjectPublicKeyInfo()), () => Who);

    private sealed class Backend(ECDsa signer) : IProjectAuthorizationBackend
    {
        public ProjectAuthorization Authorize(Guid project, byte[]? wrapped, ProjectGrantIdentity identity)
        {
            byte[] dek;
            lock (Issued)
            {
                // With no wrapped key, a new random JSON blob is minted to serve as one.
                wrapped ??= Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { key = Guid.NewGuid() }));
                // Keyed by the Base64 text because byte arrays compare by reference in a
                // dictionary; an unseen wrapped key gets a fresh random 32-byte DEK.
                if (!Issued.TryGetValue(Convert.ToBase64String(wrapped), out dek!)) Issued[Convert.ToBase64String(wrapped)] = dek = RandomNumberGenerator.GetBytes(32);
            }
            // The grant is valid for 7 days, grace runs 2 days further, and the licence ends 1 day
            // after the validity end.
            long issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), until = issued + 7 * 86400;
            var grant = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["v"] = 3, ["owner"] = identity.Owner, ["project"] = project, ["device"] = identity.Device, ["account_revision"] = identity.AccountRevision,
                ["issued"] = issued, ["until"] = until, ["grace_until"] = until + 2 * 86400, ["nonce"] = Guid.NewGuid(), ["license_expires"] = until + 86400,
                ["license_id"] = "test-licence", ["wrapped_sha256"] = SHA256.HashData(wrapped), ["dek_sha256"] = SHA256.HashData(dek)
            });
            // The P-256 signature uses the fixed 64-byte r||s form, and the key arrays are copied
            // before they are handed out.
            return new(wrapped.ToArray(), dek.ToArray(), grant, signer.SignData(grant, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        }
    }

    private sealed class MemoryCache : IProjectAuthorizationCache
    {
        private readonly Dictionary<Guid, ProjectAuthorization> grants = [];
        /// <summary>
        /// Deep copy, so later changes to the arrays by a caller never alter what the cache holds.
        /// </summary>
        private static ProjectAuthorization Copy(ProjectAuthorization a) => new(a.WrappedKey.ToArray(), a.Dek.ToArray(), a.Grant.ToArray(), a.Signature.ToArray());
        /// <summary>
        /// Entries are keyed by project only; the identity argument is ignored.
        /// </summary>
        public ProjectAuthorization? Read(Guid project, ProjectGrantIdentity identity) => grants.TryGetValue(project, out var a) ? Copy(a) : null;
        public void Write(Guid project, ProjectGrantIdentity identity, ProjectAuthorization authorization) => grants[project] = Copy(authorization);
        public void Remove(Guid project) => grants.Remove(project);
        public long LastSeen { get; private set; }
        /// <summary>
        /// Remembers only the most recently observed time, with no check that it moves forward.
        /// </summary>
        public void Observe(long utcSeconds) => LastSeen = utcSeconds;
    }
}
