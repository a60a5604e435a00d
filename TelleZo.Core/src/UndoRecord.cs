/*
 * Immutable records holding one transition edit's before and after values, with nested suffix
 * placements and repairs kept as further undo records.
 */
namespace TelleZo.Core;

public sealed record SuffixPlacement(
    TransitionId TransitionId,
    double BeforeSeconds,
    double AfterSeconds);

public sealed record SuffixUndoRecord(
    IReadOnlyList<SuffixPlacement> Placements);

public sealed record UndoRecord(
    TransitionId EditedTransitionId,
    TransitionSide Side,
    MusicalTuple Before,
    MusicalTuple After,
    double PlacementBefore,
    double PlacementAfter,
    SuffixUndoRecord Suffix)
{
    public IReadOnlyList<PasteSegment> SegmentsBefore { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, while SegmentsBefore and OccurrenceBeforeSeconds stay
    /// null unless set.
    /// </summary>
    public IReadOnlyList<UndoRecord> CoverageRepairs { get; init; }
        = Array.Empty<UndoRecord>();

    public double? OccurrenceBeforeSeconds { get; init; }
}
