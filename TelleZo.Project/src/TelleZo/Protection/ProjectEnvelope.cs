/*
 * Seals one project payload with AES-256-GCM into a single byte array and opens it again. The
 * 48-byte header holds an 8-byte magic, version 1, a 16-byte project ID, the wrapped-key and
 * payload lengths and a 12-byte nonce, followed by the wrapped key, the ciphertext and a 16-byte
 * tag. Everything before the ciphertext is authenticated as associated data, so Inspect can read
 * the ID and wrapped key without any key, while Open fails if either was altered.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TelleZo.Protection;

/// <summary>Authenticated one-project file envelope with fixed header and no compression.</summary>
public static class ProjectEnvelope
{
 /// <summary>
 /// TagSize also serves as the 16-byte length of the project ID field at offset 12.
 /// </summary>
 private const int FixedHeader = 48, TagSize = 16;
 public const int MaximumPayload = 64 * 1024 * 1024, MaximumWrappedKey = 16 * 1024;
 private static ReadOnlySpan<byte> Magic => "P360SEC1"u8;
 /// <summary>Returns whether bytes start with the fixed binary magic.</summary>
 public static bool IsProtected(ReadOnlySpan<byte> bytes) => bytes.Length >= 8 && bytes[..8].SequenceEqual(Magic);
 /// <summary>Extracts only identity and wrapped-key bytes without payload decryption.</summary>
 public static (Guid ProjectId, byte[] WrappedKey) Inspect(ReadOnlySpan<byte> bytes)
 {
  // No authentication happens here, so the returned ID and wrapped key stay unverified until Open
  // succeeds.
  if (bytes.Length < FixedHeader + TagSize || !IsProtected(bytes) || BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..]) != 1) throw new InvalidDataException("Unsupported protected project envelope.");
  var id = new Guid(bytes.Slice(12, TagSize));
  int wrapped = BinaryPrimitives.ReadInt32LittleEndian(bytes[28..]), payload = BinaryPrimitives.ReadInt32LittleEndian(bytes[32..]);
  // The range checks short-circuit before the sum, so it cannot overflow. Example: a 256-byte key
  // and 1,000-byte payload require exactly 48 + 256 + 1,000 + 16 = 1,320 bytes.
  if (id == Guid.Empty || wrapped is < 1 or > MaximumWrappedKey || payload is < 1 or > MaximumPayload || FixedHeader + wrapped + payload + TagSize != bytes.Length) throw new InvalidDataException("Invalid protected project length.");
  var key = bytes.Slice(FixedHeader, wrapped);
  return (id, key.ToArray());
 }
 /// <summary>Seals the payload with a supplied AES-256 key.</summary>
 public static byte[] Seal(Guid projectId, ReadOnlySpan<byte> wrappedKey, ReadOnlySpan<byte> payload, ReadOnlySpan<byte> dek)
 {
  if (dek.Length != 32) throw new ArgumentException("AES-256 requires a 32-byte project key.");
  if (projectId == Guid.Empty || wrappedKey.Length is < 1 or > MaximumWrappedKey || payload.Length is < 1 or > MaximumPayload) throw new InvalidDataException("Invalid protected project size or identity.");
  var result = new byte[FixedHeader + wrappedKey.Length + payload.Length + TagSize];
  Magic.CopyTo(result);
  BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(8), 1);
  projectId.TryWriteBytes(result.AsSpan(12, TagSize));
  BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(28), wrappedKey.Length);
  BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(32), payload.Length);
  // A fresh random nonce per call makes two seals of the same payload under one key differ.
  RandomNumberGenerator.Fill(result.AsSpan(36, 12));
  wrappedKey.CopyTo(result.AsSpan(FixedHeader));
  int cipherOffset = FixedHeader + wrappedKey.Length;
  using var gcm = new AesGcm(dek, TagSize);
  // The associated data covers the header and wrapped key, so both must be fully written first;
  // with a 256-byte key the ciphertext starts at 304 and the tag follows the payload.
  gcm.Encrypt(result.AsSpan(36, 12), payload, result.AsSpan(cipherOffset, payload.Length), result.AsSpan(cipherOffset + payload.Length, TagSize), result.AsSpan(0, cipherOffset));
  return result;
 }
 /// <summary>Authenticates the fixed-header metadata and decrypts the payload with a caller-supplied key.</summary>
 public static byte[] Open(ReadOnlySpan<byte> bytes, Guid expectedProjectId, ReadOnlySpan<byte> dek)
 {
  if (dek.Length != 32) throw new ArgumentException("AES-256 requires a 32-byte project key.");
  if (bytes.Length < FixedHeader + TagSize || !bytes[..8].SequenceEqual(Magic) || BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..]) != 1) throw new InvalidDataException("Unsupported protected project envelope.");
  // An empty expected ID is refused outright rather than compared with the file.
  if (expectedProjectId == Guid.Empty || new Guid(bytes.Slice(12, TagSize)) != expectedProjectId) throw new InvalidDataException("Project identity does not match authorization.");
  int wrapped = BinaryPrimitives.ReadInt32LittleEndian(bytes[28..]), payload = BinaryPrimitives.ReadInt32LittleEndian(bytes[32..]);
  if (wrapped is < 1 or > MaximumWrappedKey || payload is < 1 or > MaximumPayload || FixedHeader + wrapped + payload + TagSize != bytes.Length) throw new InvalidDataException("Invalid protected project length.");
  int cipherOffset = FixedHeader + wrapped;
  var result = new byte[payload];
  // On tag mismatch Decrypt throws; the output buffer is zeroed before the exception propagates,
  // so no plaintext is returned.
  try { using var gcm = new AesGcm(dek, TagSize); gcm.Decrypt(bytes.Slice(36, 12), bytes.Slice(cipherOffset, payload), bytes.Slice(cipherOffset + payload, TagSize), result, bytes[..cipherOffset]); return result; }
  catch { CryptographicOperations.ZeroMemory(result); throw; }
 }
}
