/*
 * Holds one placement of a song on the timeline as an immutable record. Identity, source, original
 * tempo and beat grid are fixed at construction, while manual cues, the planned outgoing
 * transition, tempo overrides and automation are optional init properties changed through
 * with-expressions.
 */
namespace TelleZo.Core;

/// <summary>
/// One timeline occurrence of a song.
/// </summary>
public sealed record SongInstance(
    SongId SongId,
    Guid InstanceId,
    string SourceReference,
    double OriginalBpm,
    BeatGrid BeatGrid)
{
    public MusicalTuple? DormantManualIn { get; init; }
    public MusicalTuple? DormantManualOut { get; init; }
    public TransitionSideState? PlannedOut { get; init; }
    public Guid? PlannedOutSegmentId { get; init; }
    /// <summary>
    /// Both automation lists start empty rather than null unless an initializer assigns them.
    /// </summary>
    public IReadOnlyList<VolumeAutomationPoint> VolumeAutomation { get; init; } =
        [];
    public TransitionVolumeEnvelope? PlannedOutVolumeEnvelope { get; init; }
    public double? InBpm { get; init; }
    public double? OutBpm { get; init; }
    public double? InBpmOffsetSeconds { get; init; }
    public double? OutBpmOffsetSeconds { get; init; }
    public IReadOnlyList<TempoAutomationPoint> TempoAutomation { get; init; } = [];
}
