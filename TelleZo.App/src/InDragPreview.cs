/*
 * Immutable records for a live drag preview of a transition candidate and for a committed project
 * edit with its undo record.
 */
using TelleZo.Core;

namespace TelleZo.App;

public sealed record InDragPreview(TransitionId TransitionId, MusicalTuple Candidate, double FixedTransitionSeconds, double SourceDeltaSeconds)
{
    public double? ProjectDeltaSeconds { get; init; }
}
public sealed record InEditCommit(PremierProject Before, PremierProject After, UndoRecord Undo);
