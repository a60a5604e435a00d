/*
 * Keeps user-chosen display names for library folders, keyed by full path and compared
 * case-insensitively on Windows. The constructor loads them from a JSON file. Rename writes the
 * whole updated map back and only then changes memory, while Display and PreserveRelocatedAlias
 * read the map.
 */
using System.Text.Json;

namespace TelleZo.App;

/// <summary>
/// Local folder aliases. Each record key is the canonical absolute folder path;
/// display falls back to the filesystem leaf if the machine-specific preferences are absent.
/// </summary>
public sealed class LibraryFolderNames
{
    private readonly string file;
    private readonly Dictionary<string, string> names;
    public LibraryFolderNames(string? path = null)
    {
        names = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        file = path ?? LibraryPreferences.DefaultPath + ".folder-names-v1.json";
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            // A missing file, a wrong schema, a missing property or a non-string alias ends
            // loading silently; names read before the failure are kept.
            if (document.RootElement.GetProperty("schema_version").GetInt32() != 1) return;
            foreach (var record in document.RootElement.GetProperty("names").EnumerateObject())
            {
                var alias = record.Value.GetString();
                if (!string.IsNullOrEmpty(alias)) names[Path.GetFullPath(record.Name)] = alias;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or KeyNotFoundException or ArgumentException or InvalidOperationException) { }
    }

    /// <summary>
    /// Without an alias, the leaf name is shown after trailing separators are trimmed, e.g. a path
    /// ending in "House/" shows House.
    /// </summary>
    public string Display(string path) => names.GetValueOrDefault(Path.GetFullPath(path)) ?? Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    public void PreserveRelocatedAlias(string source, string destination)
    {   // A relocation preserves the alias at the new canonical folder.
        // An alias already on the destination is never overwritten, and the source keeps its
        // alias.
        if (names.TryGetValue(Path.GetFullPath(source), out var alias) && !names.ContainsKey(Path.GetFullPath(destination)))
            Rename(destination, alias);
    }

    public void Rename(string path, string name)
    {
        path = Path.GetFullPath(path);
        name = name.Trim();
        if (name.Length is < 1 or > 120 || name.Any(char.IsControl)) throw new ArgumentException("Use de 1 a 120 caracteres.");
        // Working on a copy means a failed write leaves the in-memory names unchanged.
        var next = new Dictionary<string, string>(names, names.Comparer) { [path] = name };
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(new { schema_version = 1, names = next })); File.Move(temporary, file, true); names[path] = name; }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
