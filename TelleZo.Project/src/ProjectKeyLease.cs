using System.Security.Cryptography;

namespace TelleZo.Project;

/// <summary>
/// One project key held until ValidUntil. Without a clock the lease reads wall-clock UTC seconds;
/// Dispose wipes the key.
/// </summary>
public sealed class ProjectKeyLease(byte[] dek, byte[] wrappedKey, long validUntil, Func<long>? clock) : IDisposable
{
    public byte[] Dek => dek;
    public byte[] WrappedKey => wrappedKey;
    public long ValidUntil => validUntil;
    public long Clock() => clock?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public void Dispose() => CryptographicOperations.ZeroMemory(dek);
}
