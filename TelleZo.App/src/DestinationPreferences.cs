/*
 * Remembers the last folder used for MP3 output and, separately, for projects, each in its own
 * small JSON file. Remember stores the folder of a file that was just saved. Folder reads it back
 * and otherwise drops to the caller's fallback or to a user special folder.
 */
using System.Text.Json;

namespace TelleZo.App;

public static class DestinationPreferences
{
    /// <summary>
    /// Setting TELLEZO_DESTINATIONS replaces the base folder; the file name still depends on
    /// whether it is the MP3 or the project folder.
    /// </summary>
    private static string FilePath(bool mp3) => Path.Combine(Environment.GetEnvironmentVariable("TELLEZO_DESTINATIONS") ?? Path.Combine(UserDataPaths.Local, "TelleZo"), mp3 ? "last-mp3-folder-v1.json" : "last-project-folder-v1.json");
    /// <summary>
    /// A saved record counts only if it parses, has Version 1 and its directory still exists. Read
    /// or parse errors fall through silently. Example: with no file and a fallback that no longer
    /// exists, mp3 true yields the MyMusic folder.
    /// </summary>
    public static string Folder(bool mp3, string? fallback=null){try{var s=JsonSerializer.Deserialize<SavedFolder>(File.ReadAllText(FilePath(mp3)));if(s is{Version:1} && Directory.Exists(s.Directory))return s.Directory;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){} return fallback is null || !Directory.Exists(fallback) ? Environment.GetFolderPath(mp3?Environment.SpecialFolder.MyMusic:Environment.SpecialFolder.MyDocuments) : fallback;}
    public static void Remember(bool mp3, string savedFile){
        string? temporary = null;
        try{
            var directory = Path.GetDirectoryName(Path.GetFullPath(savedFile));
            var destination = FilePath(mp3);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Writing to a uniquely named temp file and then moving it over the destination means
            // readers see either the old JSON or the complete new JSON.
            temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new SavedFolder(1,directory!)));
            File.Move(temporary, destination, true);
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){
        }finally{
            // After a successful move the temp file is gone, so this deletion only matters when
            // writing or moving failed.
            if (temporary != null){
                try{File.Delete(temporary);}
                catch(IOException){}
                catch(UnauthorizedAccessException){}
            }
        }
    }
    private sealed record SavedFolder(int Version,string Directory);
}
