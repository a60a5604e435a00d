namespace TelleZo.Core;

/// <summary>
/// Immutable beat grid; optional analysis data defaults to empty arrays, never null, so readers can
/// enumerate without checks.
/// </summary>
public sealed record BeatGrid(
    IReadOnlyList<Beat> Beats,
    IReadOnlyList<MasterBeat> MasterBeats)
{
    public IReadOnlyList<int> DownbeatIndices { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> PhraseStartIndices { get; init; } = Array.Empty<int>();
    public IReadOnlyList<MusicalPhaseReset> PhaseResets { get; init; } = Array.Empty<MusicalPhaseReset>();
    /// <summary>
    /// Defaults to zero when not set by an initializer.
    /// </summary>
    public int BlockPhase { get; init; }
    public IReadOnlyList<double> SourceActivity { get; init; } = Array.Empty<double>();
    public double? StructureConfidence { get; init; }

    /// <summary>
    /// Setting only this index leaves GridSource as AUTO; the Calibration overlay alone marks a
    /// grid as manual.
    /// </summary>
    public int? ManualMasterBeatIndex { get; init; }

    public AutomaticMasterPhase? AutomaticMasterPhase { get; init; }

    /// <summary>
    /// The presence/absence of this value — not the
    /// <see cref="ManualMasterBeatIndex"/> — determines the <see cref="GridSource"/>.
    /// </summary>
    public ManualGridCalibration? Calibration { get; init; }

    public long SourceGridRevision { get; init; }

    public string? ContentFingerprint { get; init; }

    /// <summary>
    /// Describes which grid produced this effective graph. <c>"MANUAL_CALIBRATED"</c> when a
    /// <see cref="Calibration"/> overlay was applied; <c>"AUTO"</c> otherwise.
    /// </summary>
    public string GridSource =>
        Calibration is not null ? "MANUAL_CALIBRATED" : "AUTO";
}
