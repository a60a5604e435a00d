/*
 * Runs account and license requests through a separate account executable and caches the resulting
 * license status. Every public request goes through CallAsync, which lets one request run at a
 * time. On macOS it hands the serialized request to MacAccountConnection. Elsewhere it starts the
 * executable with a fresh named pipe, checks a handshake line, then sends one JSON line and reads
 * back one prefixed result line. Accept turns status and login replies into a cached
 * PremierLicenseStatus, stamped with the session file time and the revision text. Any failure
 * inside CallAsync closes the pipe, so the next call starts the process again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace TelleZo.App;

public sealed class PremierAccountProcess:TelleZo.Metadata.IPremierAccount,IDisposable
{
 /// <summary>
 /// The cache is current, stamp and checkedAt together: Accept sets all three, and logout or a
 /// failed metadata call clears current and stamp.
 /// </summary>
 readonly string executable;TelleZo.Metadata.PremierLicenseStatus? current;string? stamp;long checkedAt;
 NamedPipeServerStream? channel;Process? process;StreamReader? reader;StreamWriter? writer;bool disposed;TelleZo.Platform.MacAccountConnection? mac;
 readonly SemaphoreSlim gate=new(1,1);
 public PremierAccountProcess(string? path=null){executable=path??Environment.GetEnvironmentVariable("PREMIER_ACCOUNT_EXECUTABLE")??SuitePlatform.Services.Component(SuitePlatform.Paths,TelleZo.Platform.SuiteComponent.Account);}
 static string Folder=>SuitePlatform.Services.AccountData(SuitePlatform.Paths);
 static string Revision()=>File.Exists(Path.Combine(Folder,"revision"))?File.ReadAllText(Path.Combine(Folder,"revision")):"";
 /// <summary>
 /// The stamp joins the last-write ticks of session.bin with the revision text, so rewriting either
 /// file changes it. An IOException while reading gives the fixed text "unavailable".
 /// </summary>
 static string Stamp(){try{return File.GetLastWriteTimeUtc(Path.Combine(Folder,"session.bin")).Ticks+":"+(File.Exists(Path.Combine(Folder,"revision"))?File.ReadAllText(Path.Combine(Folder,"revision")):"");}catch(IOException){return"unavailable";}}
 /// <summary>
 /// Reports signed in only while the cached status is active and both files still match the stamp
 /// taken when it was cached; no process call is made.
 /// </summary>
 public bool SignedIn=>current?.Active==true&&stamp==Stamp();
 public async Task<TelleZo.Metadata.PremierLicenseStatus> StatusAsync(CancellationToken token=default)
 {
  // Cache hit example: status fetched at 0 s and asked again at 10 s with unchanged files returns
  // the cached object; at 16 s, or after session.bin changes, the process is asked again.
  if(stamp==Stamp()&&current!=null&&Stopwatch.GetElapsedTime(checkedAt)<TimeSpan.FromSeconds(15))return current;
  return Accept(await CallAsync(new{command="status"},false,token));
 }
 TelleZo.Metadata.PremierLicenseStatus Accept(JsonElement response)
 {
  // Even with ok true, the account counts as inactive unless its accountRevision equals the local
  // revision file text.
  bool active=response.TryGetProperty("ok",out var ok)&&ok.ValueKind==JsonValueKind.True&&response.TryGetProperty("accountRevision",out var revision)&&revision.GetString()==Revision();
  // A missing or unparsable expiry gives null; an expiry without an offset is read as UTC, using
  // invariant culture.
  DateTimeOffset? expires=response.TryGetProperty("subscriptionExpiresAt",out var e)&&e.ValueKind==JsonValueKind.String&&DateTimeOffset.TryParse(e.GetString(),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out var d)?d:null;
  int days=response.TryGetProperty("daysRemaining",out var days0)&&days0.TryGetInt32(out int days1)?days1:0;current=new(active,expires,days){Email=S(response,"email"),LicenseId=S(response,"licenseId"),SubscriptionExpired=response.TryGetProperty("subscriptionExpired",out var subscriptionExpired)&&subscriptionExpired.ValueKind==JsonValueKind.True,OfflineGrace=response.TryGetProperty("grace",out var grace)&&grace.ValueKind==JsonValueKind.True};stamp=Stamp();checkedAt=Stopwatch.GetTimestamp();return current;
 }
 public async Task<bool> LoginAsync(CancellationToken token=default){return Accept(await CallAsync(new{command="login"},true,token)).Active;}
 /// <summary>
 /// The cache is cleared only after a successful logout; a failed logout throws and leaves the
 /// cached status in place.
 /// </summary>
 public async Task LogoutAsync(CancellationToken token=default){var r=await CallAsync(new{command="logout"},false,token);if(!r.TryGetProperty("ok",out var ok)||ok.ValueKind!=JsonValueKind.True)throw new InvalidOperationException(TelleZo.Localization.Loc.T("Common.OperationFailed"));current=null;stamp=null;}
 /// <summary>
 /// The data is cloned so it stays usable apart from the parsed reply. Any reply without ok true
 /// clears the cache and reports that sign-in is required.
 /// </summary>
 public async Task<JsonElement> MetadataAsync(object body,CancellationToken token=default){var r=await CallAsync(new{command="metadata",body},false,token);if(r.TryGetProperty("ok",out var ok)&&ok.ValueKind==JsonValueKind.True&&r.TryGetProperty("data",out var d))return d.Clone();current=null;stamp=null;throw new InvalidOperationException(TelleZo.Localization.Loc.T("Account.SignInRequired"));}
 public Task<JsonElement> SuiteStatusAsync(bool refresh=false,CancellationToken token=default)=>CallAsync(new{command=refresh?"suite-refresh":"suite-status",application="premier360-studio"},false,token);
 public Task<JsonElement> ProjectContextAsync(CancellationToken token=default)=>CallAsync(new{command="project-context"},false,token);
 public Task<JsonElement> ProjectKeysAsync(object body,CancellationToken token=default)=>CallAsync(new{command="project-keys",body},false,token);
 async Task<JsonElement> CallAsync(object request,bool interactive,CancellationToken token)
 {
  // A single pipe, reader and writer are shared, so requests wait here; the finally block releases
  // the gate on every path.
  await gate.WaitAsync(token);
  try{
  if(OperatingSystem.IsMacOS())
  {
   ObjectDisposedException.ThrowIf(disposed,this);
   mac??=new TelleZo.Platform.MacAccountConnection(executable);
   return await mac.CallAsync(JsonSerializer.SerializeToElement(request,TelleZo.Metadata.PremierPayload.Json),interactive,token);
  }
  if(!File.Exists(executable))throw new FileNotFoundException(TelleZo.Localization.Loc.T("Account.ComponentMissing"));
  ObjectDisposedException.ThrowIf(disposed,this);
  using CancellationTokenSource wait=CancellationTokenSource.CreateLinkedTokenSource(token);
  // This 30-second limit covers the process start, the pipe connection, the handshake and writing
  // the request.
  wait.CancelAfter(TimeSpan.FromSeconds(30));
  if(channel==null||!channel.IsConnected)
  {
   CloseChannel();
   // Each start uses a new GUID, so a fresh endpoint name, and the pipe accepts only one client.
   var endpoint=SuitePlatform.Services.AccountIpc(Guid.NewGuid());
   channel=new(endpoint.Name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,endpoint.Options);
   var p=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(executable)!};
   p.ArgumentList.Add(endpoint.Argument);p.Environment["P360_ACCOUNT_LOCALE"]=TelleZo.Localization.Loc.Language;
   process=Process.Start(p)??throw new IOException(TelleZo.Localization.Loc.T("Account.ComponentMissing"));
   // leaveOpen is true, so CloseChannel disposes the pipe on its own. AutoFlush sends each request
   // line right away.
   await channel.WaitForConnectionAsync(wait.Token);reader=new StreamReader(channel,Encoding.UTF8,false,4096,true);writer=new StreamWriter(channel,new UTF8Encoding(false),4096,true){AutoFlush=true};
   if(await reader.ReadLineAsync(wait.Token)!="P360_ACCOUNT_READY")throw new InvalidDataException("Invalid account handshake.");
  }
  await writer!.WriteLineAsync(JsonSerializer.Serialize(request,TelleZo.Metadata.PremierPayload.Json).AsMemory(),wait.Token);
  using CancellationTokenSource resultWait=CancellationTokenSource.CreateLinkedTokenSource(token);resultWait.CancelAfter(interactive?TimeSpan.FromMinutes(20):TimeSpan.FromSeconds(60));
  string? line=await reader!.ReadLineAsync(resultWait.Token);
  // Replies longer than 4,194,304 characters, or without the exact result prefix, are rejected.
  if(line==null||line.Length>4194304||!line.StartsWith("P360_ACCOUNT_RESULT:",StringComparison.Ordinal))throw new InvalidDataException("Invalid account response.");
  return JsonSerializer.Deserialize<JsonElement>(line["P360_ACCOUNT_RESULT:".Length..]);
  }catch{CloseChannel();throw;}finally{gate.Release();}
 }
 /// <summary>
 /// Setting the fields to null makes the next CallAsync see no connected pipe and start a new
 /// process.
 /// </summary>
 void CloseChannel(){reader?.Dispose();writer?.Dispose();channel?.Dispose();reader=null;writer=null;channel=null;process?.Dispose();process=null;}
 /// <summary>
 /// After this, CallAsync throws ObjectDisposedException instead of starting or reusing a
 /// connection.
 /// </summary>
 public void Dispose(){disposed=true;CloseChannel();if(OperatingSystem.IsMacOS())mac?.Dispose();}
 static string? S(JsonElement e,string n)=>e.TryGetProperty(n,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
}
