/*
 * Immutable project state with positional core data and init-only extras, plus a beat keyed by
 * song instance and segment.
 */
namespace TelleZo.Core;

public sealed record PremierProject(
    Guid ProjectId,
    ProjectVersion Version,
    Playlist Playlist,
    IReadOnlyList<TempoNode> TempoNodes,
    IReadOnlyList<LabelEvent> Labels)
{
    public bool ContinuousVolume { get; init; }
    public bool BoundaryLabelsInitialized { get; init; }
    /// <summary>
    /// Defaults to true, while Segments has no initializer and stays null unless set.
    /// </summary>
    public bool AudioPremierEnabled { get; init; } = true;
    public IReadOnlyList<PasteSegment> Segments { get; init; }
}
public sealed record LabelBeatAnchor(Guid SongInstanceId, Guid SegmentId, MusicalTuple Beat);
