/*
 * Small file helpers for the preview: a text reader and a report file name built from a snapshot
 * name and a revision.
 */
using System.IO;
namespace TelleZo.App;
public static class PreviewFileExchange
{
/// <summary>
/// The read-write and delete sharing lets the file be read while another writer still holds it
/// open.
/// </summary>
public static string ReadText(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);using var reader=new StreamReader(stream);return reader.ReadToEnd();}
public static string FrameReport(string snapshot,long revision)=>snapshot+"."+revision+".render.json";
public static string UserError=>"A prévia não pôde ser atualizada. Tentando novamente…";
}
