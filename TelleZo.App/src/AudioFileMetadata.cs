/*
 * Carries title, artist, key, bitrate and duration, each null when absent.
 */
namespace TelleZo.App;

public sealed record AudioFileMetadata(
    string? Title,
    string? Artist,
    string? KeyCode,
    int? BitrateKbps,
    double? DurationSeconds);
