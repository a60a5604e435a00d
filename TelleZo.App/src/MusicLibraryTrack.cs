/*
 * Holds one library entry's file identity, tag metadata, beat-analysis results and manual grid
 * settings as an immutable record. It turns them into display strings for list columns, with
 * dashes or the file name standing in for missing data.
 */
using TelleZo.Contracts;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed record MusicLibraryTrack(
    string SourcePath,
    string ContentFingerprint,
    long FileLength,
    long LastWriteUtcTicks,
    string? Title,
    string? Artist,
    double? Bpm,
    string? KeyCode,
    int? BitrateKbps,
    double? DurationSeconds,
    IReadOnlyList<double> BeatTimesSeconds,
    IReadOnlyList<int> MasterBeatIndices,
    string AnalyzerCacheKey,
    LibraryAnalysisState State,
    string? Error = null)
{
    public IReadOnlyList<int> DownbeatIndices { get; init; } = Array.Empty<int>();

    public IReadOnlyList<int> PhraseStartIndices { get; init; } = Array.Empty<int>();

    public IReadOnlyList<AnalysisPhaseReset> PhaseResets { get; init; } = Array.Empty<AnalysisPhaseReset>();

    public int BlockPhase { get; init; }

    public IReadOnlyList<double> SourceActivity { get; init; } = Array.Empty<double>();

    public double? StructureConfidence { get; init; }

    public double? AnalyzerElapsedSeconds { get; init; }

    public string AnalysisRevision { get; init; } = "legacy";

    public ManualGridCalibration? Calibration { get; init; }

    public int? ManualMasterBeatIndex { get; init; }

    public AutomaticMasterPhase? AutomaticMasterPhase { get; init; }

    public long SourceGridRevision { get; init; }

    /// <summary>
    /// A blank title or a lone dash, even padded with spaces, falls back to the file name without
    /// extension, so a path ending in song.mp3 shows song; a kept title is returned untrimmed.
    /// </summary>
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) && Title.Trim() != "-"
        ? Title
        : Path.GetFileNameWithoutExtension(SourcePath);

    public string DisplayArtist => string.IsNullOrWhiteSpace(Artist) ? "-" : Artist;

    /// <summary>
    /// While State holds its default value, the column shows the localized analyzing text;
    /// otherwise Bpm gets one decimal in the current culture, so 128 becomes 128.0.
    /// </summary>
    public string DisplayBpm => State != default
        ? (Bpm?.ToString("0.0", Loc.Culture) ?? "-")
        : Loc.T("Ui.Analyzing");

    public string DisplayKeyCode => CamelotKey.OpenKey(KeyCode) ?? "—";

    public string DisplayBitrate => BitrateKbps is { } value ? $"{value} kbps" : "-";

    /// <summary>
    /// Hours appear only from 3600 seconds on: 185 seconds gives 03:05, and 3725 gives 01:02:05.
    /// </summary>
    public string DisplayDuration => DurationSeconds is { } seconds
        ? TimeSpan.FromSeconds(seconds).ToString(seconds >= 3600 ? @"hh\:mm\:ss" : @"mm\:ss")
        : "-";
}
