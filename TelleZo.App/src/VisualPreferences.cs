/*
 * Keeps two display flags, labels and light waveforms, in one JSON file whose path an environment
 * variable can override. Each loader parses the file on its own and reads any listed I/O,
 * permission or format failure as false. Each saver first reads the other flag back so that
 * writing one does not reset the other, then rewrites the whole object.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TelleZo.App;

public static class VisualPreferences
{
    /// <summary>
    /// An empty variable is ignored, like an unset one.
    /// </summary>
    public static string DefaultPath =>
        Environment.GetEnvironmentVariable("TELLEZO_VISUAL_PREFERENCES") is { Length: > 0 } custom
            ? custom
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelleZo", "visual-preferences-v1.json");

    public static bool LoadLabels(string? path = null)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path ?? DefaultPath));
            // Any schema version other than 1, or a missing, wrongly typed or out-of-range property,
            // reads as false.
            return document.RootElement.GetProperty("schemaVersion").GetInt32() == 1 &&
                   document.RootElement.GetProperty("showLabels").GetBoolean();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same rules as LoadLabels, applied to the lightWaveforms property.
    /// </summary>
    public static bool LoadLightWaveforms(string? path = null)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path ?? DefaultPath));
            return document.RootElement.GetProperty("schemaVersion").GetInt32() == 1 &&
                   document.RootElement.GetProperty("lightWaveforms").GetBoolean();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Because a missing or unreadable file loads as false, saving one flag over such a file also
    /// writes the other as false.
    /// </summary>
    public static void SaveLabels(bool value, string? path = null)
        => Save(value, LoadLightWaveforms(path), path);

    public static void SaveLightWaveforms(bool value, string? path = null)
        => Save(LoadLabels(path), value, path);

    private static void Save(bool labels, bool light, string? path)
    {
        path = Path.GetFullPath(path ?? DefaultPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file and then moving it over the target replaces the file in one step;
        // the finally block removes the side file if the write or move failed.
        var temporaryPath = path + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                showLabels = labels,
                lightWaveforms = light
            }));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
