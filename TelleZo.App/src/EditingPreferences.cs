/*
 * Persists the snap beat step as versioned JSON, and a non-empty TELLEZO_EDITING_PREFERENCES
 * overrides the path. Writes go to a temp file first, which then replaces the target.
 */
namespace TelleZo.App;

using System.Text.Json;

public static class EditingPreferences
{
    private static string FilePath => Environment.GetEnvironmentVariable("TELLEZO_EDITING_PREFERENCES") is { Length:>0 } p ? p : Path.Combine(UserDataPaths.Local, "TelleZo", "editing-preferences-v1.json");
    /// <summary>
    /// Only 1, 2 or 4 are kept, and on both load and save any other value becomes 1, so 3 is stored
    /// as 1.
    /// </summary>
    private static int Valid(int step)=>step is 1 or 2 or 4 ? step : 1;
    /// <summary>
    /// A missing, unreadable or unparsable file, or any schema other than 1, yields the default
    /// step 1.
    /// </summary>
    public static int LoadSnapBeatStep(){try{var s=JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));return s?.SchemaVersion==1 ? Valid(s.SnapBeatStep) : 1;}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){return 1;}}
    public static void SaveSnapBeatStep(int step){
        string? temporary = null;
        try{var p=Path.GetFullPath(FilePath);Directory.CreateDirectory(Path.GetDirectoryName(p)!);temporary=p+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(temporary,JsonSerializer.Serialize(new Saved(1,Valid(step))));File.Move(temporary,p,true);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}
        finally{if(temporary!=null){try{File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}}}
    }
    private sealed record Saved(int SchemaVersion,int SnapBeatStep);
}
