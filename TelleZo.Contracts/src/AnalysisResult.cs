/*
 * Carries one audio source's analysis: tempo, beat times in seconds, several integer index lists
 * over those beats, phase resets with confidences, and optional timing and confidence figures.
 */
namespace TelleZo.Contracts;

public sealed record AnalysisResult(
    double OriginalBpm,
    IReadOnlyList<double> BeatTimesSeconds,
    IReadOnlyList<int> MasterBeatIndices,
    string CacheKey,
    double? DurationSeconds = null,
    double? Confidence = null)
{
    /// <summary>
    /// Every init-only list defaults to an empty array rather than null, so callers can enumerate
    /// results without null checks; record equality compares these lists by reference.
    /// </summary>
    public IReadOnlyList<int> DownbeatIndices { get; init; } = Array.Empty<int>();

    /// <summary>Beat indices that start new phrases.</summary>
    public IReadOnlyList<int> PhraseStartIndices { get; init; } = Array.Empty<int>();

    public IReadOnlyList<AnalysisPhaseReset> PhaseResets { get; init; } = Array.Empty<AnalysisPhaseReset>();

    public int BlockPhase { get; init; }

    public IReadOnlyList<double> SourceActivity { get; init; } = Array.Empty<double>();

    public double? StructureConfidence { get; init; }

    public double? AnalyzerElapsedSeconds { get; init; }

    public string AnalysisRevision { get; init; } = "legacy";
}

public sealed record AnalysisPhaseReset(int BeatIndex, double Confidence);
