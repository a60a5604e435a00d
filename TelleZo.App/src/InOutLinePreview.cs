/*
 * Builds a read-only preview of a transition endpoint being dragged, so volume drawing can follow
 * the drag before it is committed. Each From overload finds the dragged transition's index in the
 * layout and picks the song that owns the moved endpoint. It then applies the matching
 * TransitionEditing move to the project and rebuilds a volume layout from the moved project.
 */
using System.Linq;
using TelleZo.Core;

namespace TelleZo.App;

/// <summary>Non-mutating overlay so volume metadata follows either endpoint drag before mouse-up.</summary>
public sealed record InOutLinePreview(
    Guid SongInstanceId, TransitionSide Side, MusicalTuple Candidate, double ProjectSeconds)
{
    public TimelineLayout? VolumeLayout { get; init; }
    public TransitionId? EditedTransitionId { get; init; }
    public double InVolumeOffsetSeconds { get; init; }
    public double OutVolumeOffsetSeconds { get; init; }
    /// <summary>
    /// Only the edited transition gets a shift, and only on the side matching the dragged endpoint
    /// (Out with Outgoing, In with Incoming); every other combination returns 0.
    /// </summary>
    public double VolumeOffset(TransitionId id, TransitionVolumeSide side) =>
        EditedTransitionId == id && Side == TransitionSide.Out && side == TransitionVolumeSide.Outgoing ? OutVolumeOffsetSeconds :
        EditedTransitionId == id && Side == TransitionSide.In && side == TransitionVolumeSide.Incoming ? InVolumeOffsetSeconds : 0;

    /// <summary>
    /// Reuses the existing waveforms keyed by song instance id, so no waveform is recomputed;
    /// ToDictionary throws if two songs share an instance id.
    /// </summary>
    private static TimelineLayout ProjectVolumes(TimelineLayout layout, PremierProject project) =>
        new(project, 1600, layout.Songs.ToDictionary(s => s.Song.InstanceId, s => s.Waveform));

    public static InOutLinePreview From(TimelineLayout layout, OutDragPreview preview)
    {
        var transitions = layout.Transitions.ToList();
        var index = transitions.FindIndex(t => t.Transition.Id == preview.TransitionId);
        // Transition i is treated as following song i, so the outgoing endpoint belongs to song i.
        var owner = layout.Songs[index].Song.InstanceId;
        var moved = TransitionEditing.MoveOutToExactTarget(layout.Project, preview.TransitionId, preview.Candidate, preview.CandidateProjectSeconds);
        // The Out offset is the candidate time minus the current placement, for example 32 minus
        // 30 gives 2 seconds.
        return new(owner, TransitionSide.Out, preview.Candidate, preview.CandidateProjectSeconds)
        {
            EditedTransitionId = preview.TransitionId,
            OutVolumeOffsetSeconds = preview.CandidateProjectSeconds - transitions[index].Transition.PlacementSeconds,
            VolumeLayout = ProjectVolumes(layout, moved.Project)
        };
    }

    public static InOutLinePreview From(TimelineLayout layout, InDragPreview preview)
    {
        var transitions = layout.Transitions.ToList();
        var index = transitions.FindIndex(t => t.Transition.Id == preview.TransitionId);
        // The incoming endpoint belongs to the song after the transition, at index + 1.
        var owner = layout.Songs[index + 1].Song.InstanceId;
        // An exact project target is passed only when a project delta exists; otherwise null is
        // passed.
        var moved = TransitionEditing.MoveInToExactTarget(layout.Project, preview.TransitionId, preview.Candidate,
            preview.ProjectDeltaSeconds is null ? null : preview.FixedTransitionSeconds + preview.ProjectDeltaSeconds.Value);
        // Uses the project delta, or the source delta when there is none; for example, fixed 10
        // with only a source delta of 1.5 gives 11.5.
        return new(owner, TransitionSide.In, preview.Candidate, preview.FixedTransitionSeconds + (preview.ProjectDeltaSeconds ?? preview.SourceDeltaSeconds))
        {
            EditedTransitionId = preview.TransitionId,
            InVolumeOffsetSeconds = preview.ProjectDeltaSeconds ?? preview.SourceDeltaSeconds,
            VolumeLayout = ProjectVolumes(layout, moved.Project)
        };
    }
}
