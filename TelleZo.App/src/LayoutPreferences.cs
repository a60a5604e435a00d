/*
 * Load and Save read and write one JSON object holding schemaVersion 1 and libraryFraction. Both
 * accept a fraction only strictly between 0 and 1, so any value Save accepts also passes Load's
 * checks. Save writes a temporary file beside the target and then moves it into place.
 */
using System.Text.Json;

namespace TelleZo.App;

/// <summary>
/// Persists only the productive Library/Guide proportion. Missing, malformed or
/// future preference files fall back silently to the approved 28/72 initial view.
/// </summary>
public static class LayoutPreferences
{
    public const double DefaultLibraryFraction = 0.28d;
    /// <summary>
    /// A non-empty TELLEZO_LAYOUT_PREFERENCES variable overrides the per-user local application
    /// data location.
    /// </summary>
    public static string DefaultPath => Environment.GetEnvironmentVariable("TELLEZO_LAYOUT_PREFERENCES") is { Length: > 0 } configured
        ? configured
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelleZo", "window-layout-v1.json");

    public static double Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return DefaultLibraryFraction;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Any other schema version, a non-integer version, or a fraction that is not finite or
            // lies outside (0, 1), such as 0 or 1.0, yields the default.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("schemaVersion", out var version) ||
                !version.TryGetInt32(out var versionNumber) || versionNumber != 1 ||
                !document.RootElement.TryGetProperty("libraryFraction", out var value) ||
                !value.TryGetDouble(out var fraction) || !double.IsFinite(fraction) ||
                fraction <= 0d || fraction >= 1d)
                return DefaultLibraryFraction;
            return fraction;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return DefaultLibraryFraction;
        }
    }

    public static void Save(string path, double fraction)
    {
        if (!double.IsFinite(fraction) || fraction <= 0d || fraction >= 1d)
            throw new ArgumentOutOfRangeException(nameof(fraction));
        var normalized = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(normalized)!);
        var temporary = normalized + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The using block closes the writer and the stream before the move, so the moved file
            // is complete.
            using (var output = File.Create(temporary))
            using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", 1);
                writer.WriteNumber("libraryFraction", fraction);
                writer.WriteEndObject();
            }
            // If writing or the move fails, the finally removes the temporary file; after a
            // successful move it no longer exists.
            File.Move(temporary, normalized, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
