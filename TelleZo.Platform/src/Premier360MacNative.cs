/*
 * Runs macOS-only support for a helper process and for local secrets. It launches a helper
 * executable and exchanges newline-delimited JSON with it over a per-user Unix socket. It also
 * stores items in the Keychain through Security and CoreFoundation calls. MacSuitePaths supplies
 * the home and /tmp locations, and its PrivateDirectory check runs before the socket code or the
 * project cleanup touches files. MacSecureLocalStore keeps one 32-byte AES-GCM key through
 * MacKeychainStore and seals payloads with it. MacProjectSecrets derives per-directory service
 * names and deletes their items.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TelleZo.Platform;

/// <summary>
/// Holds at most one live helper connection; the gate semaphore lets only one call use the socket
/// fields at a time, and any failure tears the connection down so the next call starts over.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacAccountConnection(string executable):IDisposable
{string executablePath=executable;Socket? listener,peer;NetworkStream? stream;StreamReader? reader;StreamWriter? writer;string? endpoint;readonly SemaphoreSlim gate=new(1,1);
 [DllImport("/usr/lib/libSystem.B.dylib",SetLastError=true)]static extern int getpeereid(int fd,out uint uid,out uint gid);
 /// <summary>
 /// Called with signal 0, kill only probes whether the process exists; it sends nothing.
 /// </summary>
 [DllImport("/usr/lib/libSystem.B.dylib",SetLastError=true)]static extern int kill(int pid,int signal);
 /// <summary>
 /// Deletes leftover sockets whose file name starts with a process id that no longer exists (errno
 /// 3, no such process). It deletes only when the entry is not a symlink and stat reports the
 /// current uid with type Socket. Names without a numeric prefix are left alone.
 /// </summary>
 static void CleanStale(string root){foreach(string p in Directory.EnumerateFileSystemEntries(root,"*.sock"))if(int.TryParse(Path.GetFileName(p).Split('-')[0],out int pid)&&pid>0&&kill(pid,0)!=0&&Marshal.GetLastPInvokeError()==3&&new FileInfo(p).LinkTarget==null){ProcessStartInfo stat=new("/usr/bin/stat"){UseShellExecute=false,RedirectStandardOutput=true};stat.ArgumentList.Add("-f");stat.ArgumentList.Add("%u:%HT");stat.ArgumentList.Add(p);using Process q=Process.Start(stat)!;string owner=q.StandardOutput.ReadToEnd().Trim();q.WaitForExit();if(owner==MacSuitePaths.getuid()+":Socket")File.Delete(p);}}
 /// <summary>
 /// Reads one character at a time, so bytes after the newline stay buffered for the next read. The
 /// line is capped at 4&lt;&lt;20 = 4,194,304 characters, and end of stream before a newline throws
 /// instead of returning null.
 /// </summary>
 async Task<string?> Line(CancellationToken token){StringBuilder b=new();char[] c=new char[1];while(await reader!.ReadAsync(c,token)!=0){if(c[0]=='\n')return b.ToString().TrimEnd('\r');if(b.Length>=4<<20)throw new InvalidDataException("Account response too large.");b.Append(c[0]);}throw new EndOfStreamException("Account disconnected.");}
 /// <summary>
 /// The 30-second linked timeout covers waiting for a connection and the handshake. The caller's
 /// token still cancels every step.
 /// </summary>
 public async Task<JsonElement> CallAsync(object request,bool interactive,CancellationToken cancellationToken)
 {await gate.WaitAsync(cancellationToken);using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(TimeSpan.FromSeconds(30));try
 {if(peer!=null&&peer.Poll(0,SelectMode.SelectRead)&&peer.Available==0)Close();
 // A readable socket with zero bytes available means the peer has closed, so the previous step
 // drops it. A new socket is then bound at a random name under the private IPC directory. Paths of
 // 104 UTF-8 bytes or more are rejected before binding, and the file mode is set to owner
 // read/write. The helper gets the path as an argument, and the accepted peer must run as the same
 // uid before the READY line is awaited.
 if(peer==null){string dir=MacSuitePaths.IpcDirectory;MacSuitePaths.PrivateDirectory(dir);CleanStale(dir);endpoint=Path.Combine(dir,$"{Environment.ProcessId}-{Guid.NewGuid():N}.sock");if(Encoding.UTF8.GetByteCount(endpoint)>=104)throw new IOException("Account socket path too long.");listener=new(AddressFamily.Unix,SocketType.Stream,System.Net.Sockets.ProtocolType.Unspecified);listener.Bind(new UnixDomainSocketEndPoint(endpoint));File.SetUnixFileMode(endpoint,UnixFileMode.UserRead|UnixFileMode.UserWrite);listener.Listen(1);ProcessStartInfo psi=new(executablePath){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(executablePath)!};psi.ArgumentList.Add("--premier-account-socket="+endpoint);using Process process=Process.Start(psi)??throw new IOException("Cannot launch Account.");peer=await listener.AcceptAsync(timeout.Token);if(getpeereid((int)peer.Handle,out uint uid,out _)!=0||uid!=MacSuitePaths.getuid())throw new IOException("Account peer user mismatch.");stream=new(peer,false);reader=new(stream,new UTF8Encoding(false,true),false,4096,true);writer=new(stream,new UTF8Encoding(false),4096,true){AutoFlush=true};if(await Line(timeout.Token)!= "P360_ACCOUNT_READY")throw new InvalidDataException("Invalid Account handshake.");}
 // The request must serialize to a JSON object, because EnumerateObject throws otherwise. Any
 // caller-supplied id property is overwritten with a fresh one.
 string id=Guid.NewGuid().ToString("N");var obj=JsonSerializer.SerializeToElement(request).EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value.Clone());obj["id"]=JsonSerializer.SerializeToElement(id);await writer!.WriteLineAsync(JsonSerializer.Serialize(obj).AsMemory(),timeout.Token);
 // CancelAfter restarts the timer, so the reply wait gets 20 minutes for interactive calls or 60
 // seconds otherwise. The result is cloned because the parsed document is disposed on return. A
 // reply with another id throws, and the catch then closes the connection.
 timeout.CancelAfter(interactive?TimeSpan.FromMinutes(20):TimeSpan.FromSeconds(60));string? line=await Line(timeout.Token);if(line==null||!line.StartsWith("P360_ACCOUNT_RESULT:",StringComparison.Ordinal))throw new InvalidDataException("Invalid Account response.");using JsonDocument p=JsonDocument.Parse(line["P360_ACCOUNT_RESULT:".Length..]);if(p.RootElement.GetProperty("id").GetString()!=id)throw new InvalidDataException("Account correlation mismatch.");return p.RootElement.GetProperty("result").Clone();}
 catch{Close();throw;}finally{gate.Release();}}
 /// <summary>
 /// Nulls each field after disposal so CallAsync sees no peer and reconnects. It also removes the
 /// socket file it bound.
 /// </summary>
 void Close(){reader?.Dispose();writer?.Dispose();stream?.Dispose();peer?.Dispose();listener?.Dispose();reader=null;writer=null;stream=null;peer=null;listener=null;if(endpoint!=null)File.Delete(endpoint);endpoint=null;}public void Dispose()=>Close();
}
/// <summary>
/// Each item is a non-synchronizable generic password identified by this service name plus an
/// account string.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacKeychainStore(string service)
{
 readonly string serviceName=service;
 const string Security="/System/Library/Frameworks/Security.framework/Security",CF="/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
 /// <summary>
 /// The handles are used only to look up exported constant symbols. The DllImport calls bind their
 /// functions separately.
 /// </summary>
 static readonly nint security=NativeLibrary.Load(Security),cf=NativeLibrary.Load(CF);
 [DllImport(CF)]static extern nint CFStringCreateWithBytes(nint a,byte[] bytes,nint count,uint encoding,[MarshalAs(UnmanagedType.I1)]bool external);
 [DllImport(CF)]static extern nint CFDictionaryCreateMutable(nint a,nint capacity,nint keys,nint values);
 [DllImport(CF)]static extern void CFDictionarySetValue(nint dictionary,nint key,nint value);
 [DllImport(CF)]static extern nint CFDataCreate(nint a,byte[] bytes,nint count);
 [DllImport(CF)]static extern nint CFDataGetLength(nint data);
 [DllImport(CF)]static extern nint CFDataGetBytePtr(nint data);
 [DllImport(CF)]static extern nuint CFGetTypeID(nint value);
 [DllImport(CF)]static extern nuint CFDataGetTypeID();
 [DllImport(CF)]static extern void CFRelease(nint value);
 [DllImport(Security)]static extern int SecItemCopyMatching(nint query,out nint result);
 [DllImport(Security)]static extern int SecItemAdd(nint query,nint result);
 [DllImport(Security)]static extern int SecItemUpdate(nint query,nint attributes);
 [DllImport(Security)]static extern int SecItemDelete(nint query);
 /// <summary>
 /// Reads the pointer stored at the exported symbol, which is the constant's CF object. Names
 /// starting with kSec are looked up in Security, and all other names in CoreFoundation.
 /// </summary>
 static nint Constant(string name)=>Marshal.ReadIntPtr(NativeLibrary.GetExport(name.StartsWith("kSec")?security:cf,name));
 /// <summary>
 /// With a null account the query matches every item of the service, which RemoveAll relies on.
 /// </summary>
 Query Find(string? account){Query q=new();q.ConstantValue("kSecClass","kSecClassGenericPassword");q.Text("kSecAttrService",serviceName);if(account!=null)q.Text("kSecAttrAccount",account);q.ConstantValue("kSecAttrSynchronizable","kCFBooleanFalse");return q;}
 static void Check(int status){if(status!=0)throw new CryptographicException($"Keychain operation failed (OSStatus {status}).");}
 /// <summary>
 /// The not-found status yields null, and other failures throw. A non-data result, or one outside 1
 /// to 1,048,576 bytes, throws. The CF result is released in all cases after it has been copied.
 /// </summary>
 public byte[]? Read(string account){using Query q=Find(account);q.ConstantValue("kSecReturnData","kCFBooleanTrue");q.ConstantValue("kSecMatchLimit","kSecMatchLimitOne");int status=SecItemCopyMatching(q.Handle,out nint result);if(status==-25300)return null;Check(status);try{if(CFGetTypeID(result)!=CFDataGetTypeID())throw new CryptographicException("Invalid Keychain item.");nint length=CFDataGetLength(result);if(length<1||length>1048576)throw new CryptographicException("Invalid Keychain item size.");byte[] data=new byte[(int)length];Marshal.Copy(CFDataGetBytePtr(result),data,0,data.Length);return data;}finally{if(result!=IntPtr.Zero)CFRelease(result);}}
 /// <summary>
 /// Returns false instead of throwing when the item already exists, which lets callers settle a
 /// creation race.
 /// </summary>
 public bool Add(string account,byte[] data){using Query q=Find(account);q.Data(data);int status=SecItemAdd(q.Handle,IntPtr.Zero);if(status==-25299)return false;Check(status);return true;}
 /// <summary>
 /// Tries an update first. If nothing matches it adds the item. If the add fails because another
 /// writer created the item in between, it updates once more.
 /// </summary>
 public void Write(string account,byte[] data){using Query f=Find(account),attr=new();attr.Data(data);int status=SecItemUpdate(f.Handle,attr.Handle);if(status==-25300){if(Add(account,data))return;Check(SecItemUpdate(f.Handle,attr.Handle));}else Check(status);}
 /// <summary>
 /// A missing item counts as success.
 /// </summary>
 public void Remove(string account){using Query q=Find(account);int status=SecItemDelete(q.Handle);if(status!=-25300)Check(status);}
 public void RemoveAll(){using Query q=Find(null);int status=SecItemDelete(q.Handle);if(status!=-25300)Check(status);}
 /// <summary>
 /// The dictionary is created without callbacks, so it does not retain what it holds. Strings and
 /// data put in it are kept in owned and released only in Dispose, after the dictionary.
 /// </summary>
 sealed class Query:IDisposable{
 readonly List<nint> owned=[];public nint Handle{get;}=CFDictionaryCreateMutable(IntPtr.Zero,0,IntPtr.Zero,IntPtr.Zero);
 public void ConstantValue(string key,string value)=>CFDictionarySetValue(Handle,Constant(key),Constant(value));
 public void Text(string key,string value){byte[] bytes=Encoding.UTF8.GetBytes(value);IntPtr item=CFStringCreateWithBytes(IntPtr.Zero,bytes,bytes.Length,0x08000100,false);owned.Add(item);CFDictionarySetValue(Handle,Constant(key),item);}
 public void Data(byte[] data){IntPtr item=CFDataCreate(IntPtr.Zero,data,data.Length);owned.Add(item);CFDictionarySetValue(Handle,Constant("kSecValueData"),item);}
 public void Dispose(){CFRelease(Handle);foreach(IntPtr item in owned)CFRelease(item);}}
}
/// <summary>
/// The key lives in the Keychain under the account aes-gcm-key, and the constructor's context
/// string is the service name.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacSecureLocalStore(string context="com.premier360.local.v1"):ISecureLocalStore
{
 readonly MacKeychainStore keychain=new(context);
 /// <summary>
 /// The non-short-circuit &amp; still yields the intended test. After adding, the key is re-read so
 /// that a concurrent creator's key wins when Add finds a duplicate. Anything other than 32 bytes
 /// throws.
 /// </summary>
 byte[] Key(bool create){byte[]? key=keychain.Read("aes-gcm-key");if(key==null&create){byte[] value=RandomNumberGenerator.GetBytes(32);try{keychain.Add("aes-gcm-key",value);}finally{CryptographicOperations.ZeroMemory(value);}key=keychain.Read("aes-gcm-key");}if(key is not{Length:32})throw new CryptographicException("Keychain key missing or invalid.");return key;}
 /// <summary>
 /// The output layout is 4-byte magic, 12-byte nonce at offset 4, 16-byte tag at offset 16, and
 /// ciphertext from offset 32. For example, 10 plaintext bytes give 42 output bytes. The purpose
 /// bytes are authenticated but not stored.
 /// </summary>
 public byte[] Protect(byte[] plaintext,byte[] purpose){byte[] key=Key(true);try{byte[] data=new byte[32+plaintext.Length];"P3K1"u8.CopyTo(data);RandomNumberGenerator.Fill(data.AsSpan(4,12));using AesGcm aes=new(key,16);aes.Encrypt(data.AsSpan(4,12),plaintext,data.AsSpan(32),data.AsSpan(16,16),purpose);return data;}finally{CryptographicOperations.ZeroMemory(key);}}
 /// <summary>
 /// Decrypting never creates a key, so a missing key throws. A wrong purpose or altered bytes make
 /// Decrypt throw, and the partial output is zeroed first.
 /// </summary>
 public byte[] Unprotect(byte[] ciphertext,byte[] purpose){if(ciphertext.Length<32||!ciphertext.AsSpan(0,4).SequenceEqual("P3K1"u8))throw new CryptographicException("Invalid protected payload.");byte[] key=Key(false);try{byte[] result=new byte[ciphertext.Length-32];using AesGcm aes=new(key,16);try{aes.Decrypt(ciphertext.AsSpan(4,12),ciphertext.AsSpan(32),ciphertext.AsSpan(16,16),result,purpose);return result;}catch{CryptographicOperations.ZeroMemory(result);throw;}}finally{CryptographicOperations.ZeroMemory(key);}}
 public void DeleteKey()=>keychain.Remove("aes-gcm-key");
}
[SupportedOSPlatform("macos")]
public static class MacProjectSecrets
{
 /// <summary>
 /// Produces 64 uppercase hex characters of the SHA-256 of the full path, so relative and absolute
 /// forms of one directory match.
 /// </summary>
 public static string Scope(string directory)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(directory))));
 /// <summary>
 /// A named mutex per scope serializes clearing; an abandoned mutex is still acquired, so that
 /// exception is ignored. Clearing deletes the sealing key and every grants item.
 /// </summary>
 public static void Clear(string directory){MacSuitePaths.PrivateDirectory(directory);string suffix=Scope(directory);using Mutex mutex=new(false,"Premier360Cache"+suffix);try{if(!mutex.WaitOne(TimeSpan.FromSeconds(30)))throw new IOException("Cache busy.");}catch(AbandonedMutexException){}try{string service="com.premier360.project."+suffix;new MacSecureLocalStore(service+".seal").DeleteKey();new MacKeychainStore(service+".grants").RemoveAll();}finally{mutex.ReleaseMutex();}}
}
[SupportedOSPlatform("macos")]
public static class MacSuitePaths
{
 [DllImport("/usr/lib/libSystem.B.dylib",SetLastError=true)]static extern nint realpath(string path,byte[] resolved);
 [DllImport("/usr/lib/libSystem.B.dylib")]public static extern uint getuid();
 /// <summary>
 /// Resolves symlinks in the home path through realpath and decodes the bytes up to the NUL
 /// terminator.
 /// </summary>
 public static string Root{get{byte[] buffer=new byte[4096];if(realpath(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),buffer)==IntPtr.Zero)throw new IOException("Cannot resolve user home.");string home=Encoding.UTF8.GetString(buffer,0,Array.IndexOf(buffer,(byte)0));return Path.Combine(home,"Library","Application Support","Premier 360");}}
 public static string Account=>Path.Combine(Root,"Account");
 public static string Projects=>Path.Combine(Root,"ProjectProtection");
 /// <summary>
 /// Keyed by uid, so each user gets a separate socket directory.
 /// </summary>
 public static string IpcDirectory=>"/tmp/p360-"+getuid();
 /// <summary>
 /// Creates the directory with mode 0700 if it is missing. It then throws unless the path has no
 /// symlinks, stat reports the current uid as owner, and no group or other permission bits are set.
 /// </summary>
 public static void PrivateDirectory(string path)
 {
  Directory.CreateDirectory(path,UnixFileMode.UserExecute|UnixFileMode.UserWrite|UnixFileMode.UserRead);
  // Every ancestor is checked; /tmp is exempt because it is itself a symlink on macOS.
  for(DirectoryInfo? p=new(path);p!=null;p=p.Parent)if(p.LinkTarget!=null&&p.FullName!="/tmp")throw new IOException("Symlink in private directory path.");
  using Process stat=Process.Start(new ProcessStartInfo("/usr/bin/stat"){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,ArgumentList={"-f","%u",path}})??throw new IOException("Cannot verify directory owner.");
  string uid=stat.StandardOutput.ReadToEnd().Trim();stat.WaitForExit();
  if(stat.ExitCode!=0||uid!=getuid().ToString())throw new IOException("Private directory owner mismatch.");
  UnixFileMode m=File.GetUnixFileMode(path);
  if((m&(UnixFileMode.GroupExecute|UnixFileMode.GroupWrite|UnixFileMode.GroupRead|UnixFileMode.OtherExecute|UnixFileMode.OtherWrite|UnixFileMode.OtherRead))!=0)throw new IOException("Private directory permissions are too broad.");
 }
}
/// <summary>
/// Positional record of three path strings; equality compares all three.
/// </summary>
public sealed record SuitePathRoots(string ApplicationBase,string LocalData,string RoamingData);
