using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TelleZo.Contracts;

namespace TelleZo.App;

/// <summary>
/// The music library state file (schema 1): root folders, exclusions, tracks with their analysis
/// and saved grids, analysis failures and the background pause. Written to a temporary file and
/// moved over the target, like the other preference files.
/// </summary>
public static class LibraryPersistence
{
    /// <summary>Why a track could not be analysed; see LibraryAnalysisFailure.Permanent.</summary>
    public enum LibraryFailureKind
    {
        UnreadableFile,
        UnsupportedFormat,
        CorruptOrZeroAudio,
        NoMusicalGrid,
        FileBusy,
        AnalyzerFailed
    }

    public sealed record LibraryState(
        IReadOnlyList<string> Folders,
        IReadOnlyList<string> ExcludedFolders,
        IReadOnlyList<string> ExcludedFiles,
        IReadOnlyList<MusicLibraryTrack> Tracks,
        IReadOnlyList<LibraryAnalysisFailure> Failures,
        bool BackgroundPaused,
        int SchemaVersion = 1);

    // Computed properties (Display*, Permanent, GridSource) are left out of the file: only
    // properties that can be set are written.
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { info => { foreach (var property in info.Properties.Where(p => p.Set is null).ToArray()) info.Properties.Remove(property); } }
        }
    };

    private static LibraryState Empty => new([], [], [], [], [], false);

    /// <summary>
    /// A missing file or another schema version starts an empty library.
    /// </summary>
    public static LibraryState Load(string path)
    {
        try
        {
            var state = JsonSerializer.Deserialize<LibraryState>(File.ReadAllText(path), Options);
            return state is { SchemaVersion: 1 } ? state : Empty;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return Empty;
        }
    }

    public static void Save(string path, LibraryState state)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(state, Options));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static LibraryFailureKind Classify(Exception error) => error switch
    {
        SourceAnalysisException { Reason: SourceAnalysisFailure.Unsupported } => LibraryFailureKind.UnsupportedFormat,
        SourceAnalysisException { Reason: SourceAnalysisFailure.Corrupt } => LibraryFailureKind.CorruptOrZeroAudio,
        SourceAnalysisException => LibraryFailureKind.NoMusicalGrid,
        FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException => LibraryFailureKind.UnreadableFile,
        IOException => LibraryFailureKind.FileBusy,
        _ => LibraryFailureKind.AnalyzerFailed
    };
}
