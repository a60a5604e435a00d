/*
 * Immutable records for what a timeline shows: waveform peak data, songs placed on lanes with in
 * and out points, and transitions spanning a start and end time.
 */
namespace TelleZo.App;

using TelleZo.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Input;
using TelleZo.Analyzer;
using TelleZo.Audio.Interop;
using TelleZo.Localization;
using System.Timers;

public sealed record WaveformPeaks(float[] Peaks, double BuildMilliseconds, long MemoryBytes, double? SourceDurationSeconds = null)
{
    public string? Error { get; init; }
}

public sealed record TimelineSong(
    SongInstance Song,
    int Lane,
    double StartSeconds,
    double DurationSeconds,
    double InSeconds,
    double OutSeconds,
    WaveformPeaks Waveform)
{
    public double? PlannedOutSeconds { get; init; }
    /// <summary>
    /// Falls back to OutSeconds when no planned out point is set.
    /// </summary>
    public double OutMarkerSeconds => PlannedOutSeconds ?? OutSeconds;
    public bool InMarkerVisible { get; init; } = true;
    public bool OutMarkerVisible { get; init; } = true;
    public SongMusicalMapping? Mapping { get; init; }
    public PasteSegment? Segment { get; init; }
    public double? VolumeStartSeconds { get; init; }
    /// <summary>
    /// Uses VolumeStartSeconds first, then the mapping's project time for the segment's start
    /// source time (0 without a segment), then StartSeconds when there is no mapping.
    /// </summary>
    public double ProjectStartSeconds => VolumeStartSeconds ?? Mapping?.ProjectTime(Segment?.Reference.Start.SourceTimeSeconds ?? 0) ?? StartSeconds;
    /// <summary>
    /// Without a mapping this is StartSeconds + DurationSeconds, e.g. 10 + 30 = 40; with a mapping
    /// but no segment, DurationSeconds is mapped as a source time.
    /// </summary>
    public double ProjectEndSeconds => Mapping?.ProjectTime(Segment?.Reference.End.SourceTimeSeconds ?? DurationSeconds) ?? StartSeconds + DurationSeconds;
}

public sealed record TimelineTransition(Transition Transition, double StartSeconds, double EndSeconds);
