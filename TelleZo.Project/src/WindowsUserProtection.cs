using System.Security.Cryptography;

namespace TelleZo.Project;

/// <summary>
/// DPAPI for the current Windows user, with entropy; on other systems ProtectedData throws
/// PlatformNotSupportedException.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsUserProtection
{
    public static byte[] Protect(byte[] plaintext, byte[] purpose) => ProtectedData.Protect(plaintext, purpose, DataProtectionScope.CurrentUser);
    public static byte[] Unprotect(byte[] ciphertext, byte[] purpose) => ProtectedData.Unprotect(ciphertext, purpose, DataProtectionScope.CurrentUser);
}
