/*
 * Stores library layout choices as versioned JSON: folder pane width, sort column and direction,
 * and key-column visibility. The file lives at a given path or DefaultPath, which is an
 * environment override or else the local application data folder. Load returns the defaults (155,
 * Bpm, ascending, key shown) on any listed read or parse failure. Save writes a uniquely named
 * temp file and then moves it over the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TelleZo.App;

public sealed record LibraryPreferences(double FolderWidth=155,LibrarySortColumn SortColumn=LibrarySortColumn.Bpm,bool SortDescending=false)
{
    public bool ShowKeyColumn{get;init;}=true;

    public static string DefaultPath=>Environment.GetEnvironmentVariable("TELLEZO_LIBRARY_PREFERENCES")is{Length:>0}path
        ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TelleZo","library-preferences-v1.json");

    public static LibraryPreferences Load(string? path=null)
    {
        try
        {
            using var document=JsonDocument.Parse(File.ReadAllText(path??DefaultPath));
            var root=document.RootElement;
            // Any schema version other than 1 yields the defaults instead of a partial read.
            if(root.GetProperty("schema_version").GetInt32()!=1)return new(155,LibrarySortColumn.Bpm,false);
            double width=root.GetProperty("folder_width").GetDouble();
            var column=Enum.Parse<LibrarySortColumn>(root.GetProperty("sort_column").GetString()!,ignoreCase:true);
            // Enum.Parse also accepts numeric strings such as "42", and IsDefined rejects those
            // when they match no member.
            if(!double.IsFinite(width)||!Enum.IsDefined(column))return new(155,LibrarySortColumn.Bpm,false);
            // Width is clamped to 110..500, so a stored 80 loads as 110. Any direction other than
            // "descending" means ascending. A missing show_key_column keeps the column shown.
            return new(Math.Clamp(width,110,500),column,root.GetProperty("sort_direction").GetString()=="descending"){
                ShowKeyColumn=!root.TryGetProperty("show_key_column",out var keyColumn)||keyColumn.GetBoolean()};
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException or FormatException)
        {
            return new(155,LibrarySortColumn.Bpm,false);
        }
    }

    public void Save(string? path=null)
    {
        path=Path.GetFullPath(path??DefaultPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            File.WriteAllText(temporary,JsonSerializer.Serialize(new{schema_version=1,show_key_column=ShowKeyColumn,folder_width=FolderWidth,sort_column=SortColumn.ToString(),sort_direction=SortDescending?"descending":"ascending"}));
            // The move replaces the target in one step, so a failed write leaves the previous file
            // untouched.
            File.Move(temporary,path,overwrite:true);
        }
        finally
        {
            // This removes the temp file if the write or the move failed; after a successful move
            // it no longer exists.
            if(File.Exists(temporary))File.Delete(temporary);
        }
    }
}
