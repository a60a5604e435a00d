/*
 * Replaces a project file by writing a uniquely named temporary file beside it, forcing it to disk
 * and passing its path to a caller validator before moving or replacing it onto the destination.
 * Both public methods take one shared lock, so they never interleave within this process. The
 * protected path also re-protects the previous file through a callback and installs it as .bak
 * before the main replace, reporting named checkpoints along the way.
 */
using TelleZo.Protection;

namespace TelleZo.Project;

/// <summary>Writes and replaces a project file without exposing a partial destination.</summary>
public static class AtomicProjectFile
{
 /// <summary>
 /// Only writers in this process are serialized; other processes are not excluded.
 /// </summary>
 private static readonly object Gate = new();
 /// <summary>Serializes one process instance and replaces the destination only after validate.</summary>
 public static void Write(string path, Action<Stream> write, Action<string> validate)
 {
  lock(Gate) {
  path = Path.GetFullPath(path);
  Directory.CreateDirectory(Path.GetDirectoryName(path)!);
  var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
  try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64*1024, FileOptions.WriteThrough)) { write(stream); stream.Flush(true); }
  validate(temp);
  // If write or validate throws, finally deletes the temporary file and the destination is never
  // touched; Replace keeps the displaced file as path.bak.
  if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
  else File.Move(temp, path);
  } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
 }
 /// <summary>Protects bounded existing bytes, writes/verifies, and creates bounded encrypted backup.</summary>
 public static void WriteProtected(string path, ReadOnlyMemory<byte> protectedBytes, Func<byte[], byte[]> protectPrevious, Action<string> validate, Action<string>? checkpoint = null)
 {
  const int max = ProjectEnvelope.MaximumPayload + ProjectEnvelope.MaximumWrappedKey;
  lock(Gate) {
  path = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
  var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; var backupTemp = path + "." + Guid.NewGuid().ToString("N") + ".bak.tmp";
  try {
   checkpoint?.Invoke("before-write"); WriteOne(temp, protectedBytes.Span, checkpoint); validate(temp);
   // When the project file is missing, an existing .bak becomes the source, so it is itself
   // re-protected and rewritten.
   bool exists = File.Exists(path); string source = exists ? path : path + ".bak";
   if (File.Exists(source)) {
    // The bound is the largest envelope ProjectEnvelope can seal: 67,108,864 payload plus 16,384
    // key bytes plus 48 header and 16 tag bytes, 67,125,312 in all.
    if (new FileInfo(source).Length > max + 48 + 16) throw new InvalidDataException("Previous project exceeds protected size limit.");
    var previous = File.ReadAllBytes(source);
    byte[]? encryptedPrevious = null;
    try { encryptedPrevious = protectPrevious(previous); WriteOne(backupTemp, encryptedPrevious, checkpoint); validate(backupTemp); }
    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(previous); if (encryptedPrevious != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(encryptedPrevious); }
    checkpoint?.Invoke("before-backup"); File.Move(backupTemp, path + ".bak", true); checkpoint?.Invoke("after-backup");
    checkpoint?.Invoke("before-replace");
    // The backup is already installed, so Replace keeps no extra copy; stopping before this line
    // leaves the old project beside a fresh .bak.
    if (exists) File.Replace(temp, path, null); else File.Move(temp, path);
   } else { File.Move(temp, path); }
   checkpoint?.Invoke("after-replace");
  } finally { if (File.Exists(temp)) File.Delete(temp); if (File.Exists(backupTemp)) File.Delete(backupTemp); }
  }
 }
 private static void WriteOne(string destination, ReadOnlySpan<byte> bytes, Action<string>? checkpoint){
  using var s=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,FileOptions.WriteThrough);
  // For a one-byte input half is 0, so the first write is empty and the checkpoint fires before
  // any byte lands.
  int half=bytes.Length/2;s.Write(bytes[..half]);
  // A crash in this gap must leave the previous protected project loadable.
  checkpoint?.Invoke("during-write");
  s.Write(bytes[half..]);
  s.Flush(true);
 }
}
