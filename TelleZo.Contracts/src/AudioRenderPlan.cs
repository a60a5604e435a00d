/*
 * Describes a render as a sample rate plus clips, each mapping a span of a source file onto the
 * timeline with a gain and tempo points. It also defines typed analysis failures.
 */
namespace TelleZo.Contracts;

public sealed record AudioRenderPlan(
    int SampleRate,
    IReadOnlyList<AudioClipPlan> Clips);

public sealed record AudioClipPlan(
    string SourcePath,
    double TimelineStartSeconds,
    double SourceStartSeconds,
    double DurationSeconds,
    double Gain,
    IReadOnlyList<TempoPoint> Tempo);

public sealed record TempoPoint(
    double TimelineSeconds,
    double Bpm,
    bool Linear);

public enum SourceAnalysisFailure
{
    Corrupt,
    Unsupported,
    NoMusicalGrid
}

/// <summary>Explicit source-analysis failure, so the UI can show the real reason for the refusal.</summary>
public sealed class SourceAnalysisException(SourceAnalysisFailure reason, string message) : Exception(message)
{
    /// <summary>
    /// Callers can branch on this enum instead of parsing the message text.
    /// </summary>
    public SourceAnalysisFailure Reason { get; } = reason;
}
