/*
 * Caches per-project authorization records on macOS in keychain entries, sealed by a local
 * protection store. The constructor derives keychain service names and a named cross-process mutex
 * from a scope of the given directory. It also creates or loads a random device id. Reads, writes,
 * removals and clock updates each hold that mutex through a Lease. Sealing binds each record to
 * the device and the project, and Read drops records whose owner, device or account revision no
 * longer match. A second keychain entry holds a clock value that Observe lets move forward only.
 */
using System.Runtime.CompilerServices;using System.Runtime.Versioning;using System.Security.Cryptography;using System.Text;using System.Text.Json;using TelleZo.Platform;using TelleZo.Project;

namespace TelleZo.App;

[SupportedOSPlatform("macos")]
public sealed class MacProjectCache:IProjectAuthorizationCache,IDisposable
{
    private readonly MacKeychainStore identityStore;
    private readonly MacKeychainStore grants;
    private readonly MacSecureLocalStore protection;
    private readonly Mutex mutex;
    public Guid DeviceId{get;}

    public MacProjectCache(string directory)
    {
        MacSuitePaths.PrivateDirectory(directory);
        var namespaceId=MacProjectSecrets.Scope(directory);
        var service="com.evnelix.project."+namespaceId;
        identityStore=new MacKeychainStore(service+".identity");
        grants=new MacKeychainStore(service+".grants");
        protection=new MacSecureLocalStore(service+".seal");
        mutex=new Mutex(false,"EvnelixCache"+namespaceId);
        using var read=new Lease(mutex);
        var existing=identityStore.Read("device");
        // On first use a random device id is stored and then read back, so the value used is the
        // one the keychain holds.
        if(existing is null){identityStore.Add("device",Guid.NewGuid().ToByteArray());existing=identityStore.Read("device");}
        if(existing is not {Length:16}||new Guid(existing)==Guid.Empty) throw new CryptographicException("Invalid device identity.");
        DeviceId=new Guid(existing);
    }

    /// <summary>
    /// This is passed to Protect and Unprotect, so a sealed record is tied to this device id and
    /// this project id.
    /// </summary>
    private byte[] Purpose(Guid project)=>Encoding.UTF8.GetBytes("Evnelix.Project.Cache.v1:"+DeviceId.ToString("D")+":"+project.ToString("D"));

    public ProjectAuthorization? Read(Guid project,ProjectGrantIdentity identity)
    {
        using var read=new Lease(mutex);
        var stored=grants.Read(project.ToString("N"));
        if(stored is null) return null;
        var value=protection.Unprotect(stored,Purpose(project));
        try
        {
            var entry=JsonSerializer.Deserialize<Entry>(value)??throw new CryptographicException("Invalid grant cache.");
            // A mismatch counts as a cache miss: the unwrapped key is wiped before returning null,
            // so a stale grant is never handed out.
            if(identity.Device!=DeviceId||entry.Device!=DeviceId||entry.Owner!=identity.Owner||entry.Revision!=identity.AccountRevision)
            {
                if(entry.Dek is not null)CryptographicOperations.ZeroMemory(entry.Dek);
                return null;
            }
            return new ProjectAuthorization(entry.WrappedKey,entry.Dek,entry.Grant,entry.Signature);
        }
        finally{CryptographicOperations.ZeroMemory(value);}
    }

    public void Write(Guid project,ProjectGrantIdentity identity,ProjectAuthorization authorization)
    {
        using var write=new Lease(mutex);
        if(identity.Device!=DeviceId) throw new CryptographicException("Wrong device.");
        // The record keeps the identity it was issued for, which is what Read compares on later
        // lookups.
        var value=JsonSerializer.SerializeToUtf8Bytes(new Entry(identity.Owner,DeviceId,identity.AccountRevision,authorization.WrappedKey,authorization.Dek,authorization.Grant,authorization.Signature));
        try{grants.Write(project.ToString("N"),protection.Protect(value,Purpose(project)));}
        finally{CryptographicOperations.ZeroMemory(value);}
    }
    public void Remove(Guid project){using var remove=new Lease(mutex);grants.Remove(project.ToString("N"));}

    public long LastSeen
    {
        get
        {
            using var read=new Lease(mutex);
            var value=identityStore.Read("trusted-clock");
            if(value is null) return 0;
            // The value must be exactly 8 bytes and non-negative; an entry that has never been
            // written reads as 0.
            if(value.Length!=8||BitConverter.ToInt64(value)<0) throw new CryptographicException("Invalid trusted clock.");
            return BitConverter.ToInt64(value);
        }
    }

    public void Observe(long value)
    {
        using var write=new Lease(mutex);
        // LastSeen takes the same mutex again on this thread, which a Mutex allows. Example: a
        // stored 1000 and Observe(999) throws, while Observe(1000) rewrites the same value.
        if(value<LastSeen) throw new CryptographicException("Clock rollback.");
        identityStore.Write("trusted-clock",BitConverter.GetBytes(value));
    }
    public void Dispose()=>mutex.Dispose();

    private sealed record Entry(Guid Owner,Guid Device,string Revision,byte[] WrappedKey,byte[] Dek,byte[] Grant,byte[] Signature);
    private sealed class Lease:IDisposable
    {
        private readonly Mutex mutex;
        /// <summary>
        /// Waits up to 30 seconds. An AbandonedMutexException still leaves this thread owning the
        /// mutex, so it is swallowed and Dispose releases it as usual.
        /// </summary>
        public Lease(Mutex value){mutex=value;try{if(!mutex.WaitOne(TimeSpan.FromSeconds(30)))throw new IOException("Cache busy.");}catch(AbandonedMutexException){}}
        public void Dispose()=>mutex.ReleaseMutex();
    }
}
