/*
 * Immutable records for a tempo map, transitions between songs and a playlist; edits return
 * modified copies through with-expressions and leave the original unchanged.
 */
namespace TelleZo.Core;

public sealed record TempoNode(
    TempoNodeId Id,
    double TimelineSeconds,
    double Bpm,
    bool Linear,
    int Numerator = 4,
    int Denominator = 4
)
{
    /// <summary>
    /// True only when time and bpm each differ by at most the tolerance (default 1e-6) and the
    /// Linear flag matches exactly; numerator and denominator are not compared.
    /// </summary>
    public bool IsCompatibleAt(double timelineSeconds, double bpm, bool linear, double tolerance = 1e-6)
        => Math.Abs(TimelineSeconds - timelineSeconds) <= tolerance
        && Math.Abs(Bpm - bpm) <= tolerance
        && Linear == linear;
}

public sealed record Transition(
    TransitionId Id,
    TransitionSideState Out,
    TransitionSideState In,
    int BeatmixBeats,
    double PlacementSeconds,
    IReadOnlyList<TempoNodeId> TempoNodeIds
)
{
    public TransitionVolumeEnvelope VolumeEnvelope { get; init; } = TransitionVolumeEnvelope.Automatic();

    /// <summary>
    /// Only the In side changes; Out, placement and tempo nodes carry over.
    /// </summary>
    public Transition EditIn(MusicalTuple target) => this with { In = In.Select(target) };

    public Transition ReturnAutoIn() => this with { In = In.ReturnAuto() };

    public Transition ReturnAutoOut() => this with { Out = Out.ReturnAuto() };
}

public sealed record Playlist(
    IReadOnlyList<SongInstance> Songs,
    IReadOnlyList<Transition> Transitions
);
