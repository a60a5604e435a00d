/*
 * Writes export products: label rows become a single-sheet XLSX workbook, and WAV audio becomes
 * MP3 through an external encoder process. The spreadsheet is built as a zip package in a
 * temporary sibling file, which replaces the destination only after every part is written. MP3
 * encoding goes through a shared runner that starts the encoder, polls the output size for
 * progress, kills the process tree on failure or cancellation, and checks the result's duration.
 * On macOS a destination can be compared with source files by resolved path, and a disposable
 * scratch directory holds diagnostic files under the system temp folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Xml.Linq;
using TelleZo.Metadata;

namespace TelleZo.Export;

public sealed record LabelExcelRow(int Track,string Music,double Start,double End,string Zone,string Load,string Method,double Bpm,double? RpmStart,double? RpmEnd,bool Progressive,string Notes);

/// <summary>
/// Owns a uniquely named temp directory that is deleted, with all its contents, on Dispose.
/// </summary>
public sealed class ExportScratchDirectory:IDisposable
{
 /// <summary>
 /// The property initializer runs before this constructor body, so DirectoryPath is already set
 /// when the directory is created.
 /// </summary>
 public ExportScratchDirectory() => Directory.CreateDirectory(DirectoryPath);
 public string DirectoryPath{get;}=Path.GetFullPath(Path.Combine(Path.GetTempPath(),"TelleZo","ExportDiagnostics",Guid.NewGuid().ToString("N")));
 public void Dispose()
 {
  // Cleanup failures from locked or protected files are logged as warnings rather than thrown, so
  // disposing never fails the export that used the directory.
  try { if(Directory.Exists(DirectoryPath))Directory.Delete(DirectoryPath,recursive:true); }
  catch(IOException exception) { Trace.TraceWarning("Export diagnostic cleanup deferred: {0}",exception.Message); }
  catch(UnauthorizedAccessException exception) { Trace.TraceWarning("Export diagnostic cleanup deferred: {0}",exception.Message); }
 }
}

public static class LabelExcelExport
{
 static readonly XNamespace Main="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
 /// <summary>
 /// The authorize delegate is awaited before anything touches the disk, so a failed or cancelled
 /// authorization leaves the destination untouched.
 /// </summary>
 public static async Task ExportAsync(string path,IReadOnlyList<LabelExcelRow> rows,Func<CancellationToken,Task> authorize,CancellationToken token=default)
 {
 ArgumentNullException.ThrowIfNull(authorize);
 await authorize(token);token.ThrowIfCancellationRequested();
 // The temp name sits beside the destination, for example out.xlsx becomes out.xlsx.<32 hex
 // chars>.tmp, so the final move stays within the same folder.
 string full=Path.GetFullPath(path),temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";
 // The move overwrites the destination only after Write finishes without cancellation. The finally
 // block removes the temp file if writing or moving failed.
 try { await Task.Run(()=>Write(temp,rows,token),token);token.ThrowIfCancellationRequested();File.Move(temp,full,true); }
 finally { if(File.Exists(temp))File.Delete(temp); }}
 /// <summary>
 /// Builds the package parts: content types, package and workbook relationships, the workbook
 /// naming sheet "Labels", and the worksheet itself.
 /// </summary>
 static void Write(string path,IReadOnlyList<LabelExcelRow> rows,CancellationToken token)
 { using var zip=ZipFile.Open(path,ZipArchiveMode.Create);
 XNamespace ct="http://schemas.openxmlformats.org/package/2006/content-types";
 Save("[Content_Types].xml",new XElement(ct+"Types",new XElement(ct+"Default",new XAttribute("Extension","rels"),new XAttribute("ContentType","application/vnd.openxmlformats-package.relationships+xml")),new XElement(ct+"Default",new XAttribute("Extension","xml"),new XAttribute("ContentType","application/xml")),new XElement(ct+"Override",new XAttribute("PartName","/xl/workbook.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),new XElement(ct+"Override",new XAttribute("PartName","/xl/worksheets/sheet1.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
 XNamespace rel="http://schemas.openxmlformats.org/package/2006/relationships";Save("_rels/.rels",new XElement(rel+"Relationships",Rel("officeDocument","xl/workbook.xml")));
 Save("xl/_rels/workbook.xml.rels",new XElement(rel+"Relationships",Rel("worksheet","worksheets/sheet1.xml")));XNamespace officeRel="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
 Save("xl/workbook.xml",new XElement(Main+"workbook",new XElement(Main+"sheets",new XElement(Main+"sheet",new XAttribute("name","Labels"),new XAttribute("sheetId",1),new XAttribute(officeRel+"id","rId1")))));
 // Row 1 holds the headers, and label i goes to sheet row i+2 with label number i+1. A negative
 // start or an end before the start aborts the whole file. Start 3725.5 is written as
 // 01:02:05.500, and the hh format shows only the hours within a day.
 var sheet=new XElement(Main+"sheetData");Row(sheet,1,"Label","Faixa","Música","Início (hh:mm:ss.fff)","Início (s)","Fim (s)","Duração (s)","Zona","Carga","Método","BPM","RPM inicial","RPM final","RPM progressivo","Observações");for(int i=0;i<rows.Count;i++){token.ThrowIfCancellationRequested();var r=rows[i];if(r.Start<0||r.End<r.Start)throw new InvalidDataException("Invalid label interval.");Row(sheet,i+2,i+1,r.Track,r.Music,TimeSpan.FromSeconds(r.Start).ToString(@"hh\:mm\:ss\.fff"),r.Start,r.End,r.End-r.Start,r.Zone,r.Load,r.Method,r.Bpm,r.RpmStart,r.RpmEnd,r.Progressive?"Sim":"Não",r.Notes);}
 // The pane freezes the header row. Columns 3, 10 and 15 are 34 wide, column 4 is 24, and the rest
 // are 16. The filter covers A1 through O and the last data row, which is just A1:O1 when there
 // are no rows.
 Save("xl/worksheets/sheet1.xml",new XElement(Main+"worksheet",new XElement(Main+"sheetViews",new XElement(Main+"sheetView",new XAttribute("workbookViewId",0),new XElement(Main+"pane",new XAttribute("ySplit",1),new XAttribute("topLeftCell","A2"),new XAttribute("activePane","bottomLeft"),new XAttribute("state","frozen")))),new XElement(Main+"cols",Enumerable.Range(1,15).Select(i=>new XElement(Main+"col",new XAttribute("min",i),new XAttribute("max",i),new XAttribute("width",i==3||i==10||i==15?34:i==4?24:16),new XAttribute("customWidth",1)))),sheet,new XElement(Main+"autoFilter",new XAttribute("ref",$"A1:O{rows.Count+1}"))));
 void Save(string name,XElement root){using var stream=zip.CreateEntry(name).Open();new XDocument(root).Save(stream);}
 // The cell letter is 'A' plus the position, which is valid for up to 26 values; 15 are passed. A
 // null value gives an empty cell. An int or a finite double gives a numeric cell written in
 // invariant culture. Anything else gives an inline string with its spaces preserved.
 void Row(XElement data,int number,params object?[] values)=>data.Add(new XElement(Main+"row",new XAttribute("r",number),values.Select((v,p)=>{var c=new XElement(Main+"c",new XAttribute("r",$"{(char)('A'+p)}{number}"));if(v is null)return c;if(v is double n&&!double.IsFinite(n))throw new InvalidDataException("Invalid spreadsheet number.");if(v is int||v is double){c.Add(new XElement(Main+"v",Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture)));return c;}c.Add(new XAttribute("t","inlineStr"),new XElement(Main+"is",new XElement(Main+"t",new XAttribute(XNamespace.Xml+"space","preserve"),v.ToString())));return c;})));
 // Each relationships part holds one relationship, so the fixed Id rId1 is unique within it and
 // matches the sheet's r:id.
 XElement Rel(string type,string target)=>new(rel+"Relationship",new XAttribute("Id","rId1"),new XAttribute("Type","http://schemas.openxmlformats.org/officeDocument/2006/relationships/"+type),new XAttribute("Target",target));}
}

[SupportedOSPlatform("macos")]
internal static class MacExportPath
{
 [DllImport("/usr/lib/libSystem.B.dylib",SetLastError=true)] static extern IntPtr realpath([MarshalAs(UnmanagedType.LPUTF8Str)]string path,IntPtr buffer);
 [DllImport("/usr/lib/libSystem.B.dylib")] static extern void free(IntPtr buffer);
 /// <summary>
 /// realpath called with a null buffer allocates the result, which must be released with free even
 /// if the conversion throws.
 /// </summary>
 static string Existing(string path){IntPtr p=realpath(path,IntPtr.Zero);if(p==IntPtr.Zero)throw new IOException("Não foi possível verificar o caminho do arquivo.");try{return Marshal.PtrToStringUTF8(p)??throw new IOException("Caminho inválido.");}finally{free(p);}}
 public static bool TargetsSource(string destination,IReadOnlyList<string> sources)
 {
  // Both sides are resolved to canonical paths, so symlinked or relative spellings of the same
  // file compare equal under ordinal string equality.
  if(!File.Exists(destination))return false;string target=Existing(destination);
  return sources.Any(source=>File.Exists(source)&&Existing(source)==target);
 }
}

public static class WindowsMp3Encoder
{
 public static async Task EncodeAsync(string executable,string wav,string destination,CancellationToken token=default,Action<double>? progress=null)
 {
  if(OperatingSystem.IsWindows())
  {
   string[] mediaModules={"mf.dll","mfplat.dll","mfreadwrite.dll"};
   // On Windows, the export fails early unless the three media DLLs exist in the system directory.
   // Other platforms skip this check, and no extra encoder options are passed.
   if(mediaModules.Any(name=>!File.Exists(Path.Combine(Environment.SystemDirectory,name))))throw new InvalidOperationException("Os recursos de mídia do Windows estão ausentes. Em edições Windows N, habilite o Media Feature Pack e reinicie o Windows antes de exportar.");
  }
  await Mp3EncoderProcess.EncodeAsync(executable,wav,destination,[],token,progress);
 }
}

public static class MacMp3Encoder
{
 public static Task EncodeAsync(string executable,string wav,string destination,CancellationToken token=default,Action<double>? progress=null)
 {
  if(!OperatingSystem.IsMacOS())throw new PlatformNotSupportedException();
  // Fixed 320 kbps CBR output matches the bitrate that ExpectedMp3Bytes and the duration check
  // assume.
  return Mp3EncoderProcess.EncodeAsync(executable,wav,destination,["--silent","--cbr","-b","320","--resample","48","-m","s"],token,progress);
 }
}

internal static class Mp3EncoderProcess
{
 public static async Task EncodeAsync(string executable,string wav,string destination,IReadOnlyList<string> options,CancellationToken token,Action<double>? progress)
 {
  if(!File.Exists(executable))throw new FileNotFoundException("Instale o encoder MP3 do TelleZo.",executable);
  var start=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true};
  foreach(string option in options)start.ArgumentList.Add(option);
  start.ArgumentList.Add(Path.GetFullPath(wav));start.ArgumentList.Add(Path.GetFullPath(destination));
  double expectedBytes=ExpectedMp3Bytes(wav);
  using var process=Process.Start(start)??throw new IOException("Encoder não iniciou.");
  // stderr is drained concurrently so that a full pipe cannot block the encoder. Its text is
  // awaited only for the failure message.
  var error=process.StandardError.ReadToEndAsync(token);
  try
  {
   Task exited=process.WaitForExitAsync(token);
   while(!exited.IsCompleted)
   {
    // Progress is the current output size divided by the expected size, capped at 0.99 so that 1
    // is reported only after validation.
    if(expectedBytes>0&&File.Exists(destination))progress?.Invoke(Math.Min(.99,new FileInfo(destination).Length/expectedBytes));
    // The 100 ms delay paces polling. A cancelled delay completes WhenAny, and the next call then
    // throws.
    await Task.WhenAny(exited,Task.Delay(100,token));token.ThrowIfCancellationRequested();
   }
   await exited;
  }
  catch
  {
   // On cancellation or any wait error, the encoder and its children are killed and awaited
   // without the token before the exception is rethrown.
   if(!process.HasExited)
   {
    process.Kill(entireProcessTree:true);
    await process.WaitForExitAsync();
   }
   throw;
  }
  if(process.ExitCode!=0)throw new IOException("Não foi possível codificar MP3: "+await error);
  var result=Mp3PrivateMetadata.Identify(destination);
  // expectedBytes / 40000 gives the WAV length in seconds. The reported duration may fall short of
  // it by at most one 48 kHz sample.
  if(expectedBytes>0&&result.Duration+1.0/48000<expectedBytes/(320*1000.0/8))throw new InvalidDataException("O MP3 ficou incompleto durante a codificação. O arquivo de destino anterior foi preservado; tente exportar novamente.");
  progress?.Invoke(1);
 }

 static double ExpectedMp3Bytes(string wav)
 {
  using var stream=File.OpenRead(wav);using var input=new BinaryReader(stream);
  // Returns 0, which disables progress and the length check, whenever the header tags do not
  // match.
  if(input.ReadUInt32()!=0x46464952u)return 0;input.ReadUInt32();if(input.ReadUInt32()!=0x45564157u)return 0;
  uint byteRate=0;
  while(stream.Position+8<=stream.Length)
  {
   uint id=input.ReadUInt32(),size=input.ReadUInt32();long next=stream.Position+size;
   if(next>stream.Length)return 0;
   // From a chunk of at least 16 bytes, the first three fields are skipped and the byte rate is
   // kept.
   if(id==0x20746D66&&size>=16){input.ReadUInt16();input.ReadUInt16();input.ReadUInt32();byteRate=input.ReadUInt32();}
   // Data size divided by byte rate gives seconds, multiplied by 40000 bytes per second at 320
   // kbps. For example, 1,764,000 bytes at 176,400 B/s gives 10 s, which is 400,000 bytes.
   if(id==0x61746164)return byteRate==0?0:(double)size/byteRate*320*1000/8;
   // Chunks with an odd size are followed by one pad byte, which is skipped to reach the next
   // chunk header.
   stream.Position=next+(size&1);
  }
  return 0;
 }
}

public sealed record Mp3ExportProgress(int Percent,string Stage);
