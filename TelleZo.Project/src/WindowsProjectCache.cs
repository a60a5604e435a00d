/*
 * Keeps project authorizations in per-project files under one directory, with each entry's Dek
 * also RSA-OAEP encrypted under a non-exportable CNG device key. The constructor loads or creates
 * device.bin and the device key, and fixes the entropy that every later call uses. Each public
 * member takes an in-process lock and then a named mutex derived from the directory, so processes
 * sharing the directory take turns. Files are read under a size bound and replaced through a
 * temp-file move.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace TelleZo.Project;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsProjectCache : IProjectAuthorizationCache, IDisposable {
    /// <summary>
    /// The entropy for grant and clock files is built from DeviceId, so files written under another
    /// device record are unprotected with different entropy.
    /// </summary>
    private readonly string directory; private readonly CngKey deviceKey; private readonly byte[] entropy;
    private readonly Mutex mutex;
    public Guid DeviceId { get; }
    public string KeyProvider => deviceKey.Provider?.Provider ?? throw new CryptographicException("Missing device provider.");
    private readonly object gate = new();
    public WindowsProjectCache(string directory) {
        this.directory=Path.GetFullPath(directory); Directory.CreateDirectory(this.directory);
        // The name hashes the upper-cased full path, so C:\Cache and c:\cache share one mutex; the
        // Local\ prefix scopes it to the current session.
        mutex=new Mutex(false,"Local\\Evnelix.ProjectCache."+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(this.directory.ToUpperInvariant()))));
        using(new MutexLease(mutex)) {
        string devicePath=Path.Combine(this.directory,"device.bin"); byte[] deviceEntropy=Encoding.UTF8.GetBytes("Evnelix.Project.Device.v1");
        Device dev;
        if(File.Exists(devicePath)) {
            byte[] clear=WindowsUserProtection.Unprotect(ReadBounded(devicePath),deviceEntropy); try{dev=JsonSerializer.Deserialize<Device>(clear)??throw new CryptographicException("Invalid device record.");}finally{CryptographicOperations.ZeroMemory(clear);}
            // A stored record needs a non-empty id and one of the two accepted providers before
            // its key is opened; otherwise construction throws.
            if(dev.Id==Guid.Empty||dev.Provider is not ("Microsoft Platform Crypto Provider" or "Microsoft Software Key Storage Provider")) throw new CryptographicException("Invalid device provider.");
            deviceKey=CngKey.Open("Evnelix.Project."+dev.Id.ToString("N"),new CngProvider(dev.Provider));
        } else {
            // Creates a 2048-bit RSA key that can only decrypt and cannot be exported, named after
            // the new id so that later runs can reopen it.
            Guid id=Guid.NewGuid(); CngKey Create(CngProvider provider)=>CngKey.Create(CngAlgorithm.Rsa,"Evnelix.Project."+id.ToString("N"),new CngKeyCreationParameters{Provider=provider,KeyUsage=CngKeyUsages.Decryption,ExportPolicy=CngExportPolicies.None,Parameters={new CngProperty("Length",BitConverter.GetBytes(2048),CngPropertyOptions.None)}});
            // Tries the platform crypto provider first and falls back to software key storage if
            // creation throws.
            try{deviceKey=Create(new CngProvider("Microsoft Platform Crypto Provider"));}catch(CryptographicException){deviceKey=Create(CngProvider.MicrosoftSoftwareKeyStorageProvider);}
            dev=new Device(id,deviceKey.Provider?.Provider??throw new CryptographicException("Missing device provider.")); byte[] json=JsonSerializer.SerializeToUtf8Bytes(dev); try{Atomic(devicePath,WindowsUserProtection.Protect(json,deviceEntropy));}finally{CryptographicOperations.ZeroMemory(json);}
        }
        DeviceId=dev.Id; entropy=Encoding.UTF8.GetBytes("Evnelix.Project.Cache.v1:"+DeviceId.ToString("D"));
        }
    }
    private string PathFor(Guid project)=>Path.Combine(directory,project.ToString("N")+".grant");
    public void Remove(Guid project){lock(gate){using(new MutexLease(mutex))File.Delete(PathFor(project));}}
    /// <summary>
    /// Returns null when the file is absent or the device, owner or revision differ; a corrupt file
    /// throws instead. The Dek can be recovered only with the device key.
    /// </summary>
    public ProjectAuthorization? Read(Guid project,ProjectGrantIdentity identity){lock(gate){using(new MutexLease(mutex)){string path=PathFor(project); if(!File.Exists(path))return null; byte[] clear=WindowsUserProtection.Unprotect(ReadBounded(path),entropy); try{var entry=JsonSerializer.Deserialize<Entry>(clear)??throw new CryptographicException("Invalid cached grant."); if(identity.Device!=DeviceId||entry.Owner!=identity.Owner||entry.Revision!=identity.AccountRevision)return null; using var rsa=new RSACng(deviceKey); byte[] dek=rsa.Decrypt(entry.SealedDek,RSAEncryptionPadding.OaepSHA256); return new ProjectAuthorization(entry.WrappedKey,dek,entry.Grant,entry.Signature);}finally{CryptographicOperations.ZeroMemory(clear);} }}}
    /// <summary>
    /// Unlike Read, a device mismatch throws here. A 2048-bit key with OAEP-SHA256 seals at most
    /// 256-2*32-2 = 190 bytes of Dek.
    /// </summary>
    public void Write(Guid project,ProjectGrantIdentity identity,ProjectAuthorization authorization){lock(gate){using(new MutexLease(mutex)){if(identity.Device!=DeviceId)throw new CryptographicException("Wrong device.");using var rsa=new RSACng(deviceKey);byte[] sealedDek=rsa.Encrypt(authorization.Dek,RSAEncryptionPadding.OaepSHA256);byte[] clear=JsonSerializer.SerializeToUtf8Bytes(new Entry(identity.Owner,identity.AccountRevision,authorization.WrappedKey,sealedDek,authorization.Grant,authorization.Signature));try{Atomic(PathFor(project),WindowsUserProtection.Protect(clear,entropy));}finally{CryptographicOperations.ZeroMemory(clear);}}}}
    public long LastSeen {
        get { lock(gate){using(new MutexLease(mutex)){string path=Path.Combine(directory,"clock.bin");
            // With no clock record the value is 0, but grant files without a clock record throw.
            if(!File.Exists(path)){ if(Directory.EnumerateFiles(directory,"*.grant").Any())throw new CryptographicException("Missing project clock record.");
              return 0;}
            byte[] clear=WindowsUserProtection.Unprotect(ReadBounded(path),entropy);try{if(clear.Length!=8)throw new CryptographicException("Invalid clock record.");return BitConverter.ToInt64(clear);}finally{CryptographicOperations.ZeroMemory(clear);}}}}
    }
    /// <summary>
    /// Values below the stored one throw, so the clock never moves backward. The nested LastSeen
    /// call re-enters the lock and the mutex, which the owning thread is allowed to do.
    /// </summary>
    public void Observe(long utcSeconds){lock(gate){using(new MutexLease(mutex)){if(utcSeconds<LastSeen)throw new CryptographicException("Clock rollback.");Atomic(Path.Combine(directory,"clock.bin"),WindowsUserProtection.Protect(BitConverter.GetBytes(utcSeconds),entropy));}}}
    /// <summary>
    /// Waits up to 30 seconds, then throws IOException. An AbandonedMutexException still hands
    /// ownership to this thread, so it is ignored and Dispose releases as usual.
    /// </summary>
    private sealed class MutexLease:IDisposable { private readonly Mutex mutex; public MutexLease(Mutex mutex){this.mutex=mutex; try{if(!mutex.WaitOne(TimeSpan.FromSeconds(30)))throw new IOException("Project cache busy.");}catch(AbandonedMutexException){} } public void Dispose()=>mutex.ReleaseMutex(); }
    /// <summary>
    /// Only files of 1 to 65536 bytes are accepted.
    /// </summary>
    private static byte[] ReadBounded(string path) { using var s=File.OpenRead(path); if(s.Length<1||s.Length>65536)throw new CryptographicException("Invalid protected cache size."); byte[] bytes=new byte[(int)s.Length];s.ReadExactly(bytes);return bytes; }
    /// <summary>
    /// The temp file is flushed through to disk and then moved over the target, so readers see
    /// either the old content or the new. The finally block deletes the temp file only if the move
    /// did not happen.
    /// </summary>
    private static void Atomic(string path,byte[] bytes) { string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; try{using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){s.Write(bytes); s.Flush(true);} File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);} }
    /// <summary>
    /// An Entry holds the sealed Dek, never the clear one.
    /// </summary>
    private sealed record Device(Guid Id,string Provider); private sealed record Entry(Guid Owner,string Revision,byte[] WrappedKey,byte[] SealedDek,byte[] Grant,byte[] Signature);
    public void Dispose(){deviceKey.Dispose();mutex.Dispose();}
}
