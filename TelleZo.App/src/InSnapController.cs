/*
 * Drives one drag of a transition's IN point. Begin records the transition, its current IN and its
 * placement. Update turns each pointer position into a snapped, clamped candidate and a preview,
 * and Commit turns the last candidate into an InEditCommit. Update and Commit need a prior Begin,
 * and Commit or Cancel returns the controller to Idle.
 */
namespace TelleZo.App;

using TelleZo.Core;

public sealed class InSnapController
{
    private TransitionId activeId;
    private MusicalTuple original;
    private double fixedPlacement;
    private int incomingSongIndex;
    private MusicalTuple? candidate;
    public OutControlState State { get; private set; }
    public InDragPreview? Preview { get; private set; }
    /// <summary>
    /// The pointer grabs the handle within 11 units either side, inclusive.
    /// </summary>
    public bool HitTest(double pointerX, double handleX) => Math.Abs(pointerX - handleX) <= 11d;
    public void Begin(PremierProject project, TransitionId id)
    {
        var i = project.Playlist.Transitions.ToList().FindIndex(t => t.Id == id);
        if (i < 0) throw new KeyNotFoundException();
        var t = project.Playlist.Transitions[i];
        (activeId, original, fixedPlacement) = (id, t.In.Current, t.PlacementSeconds);
        // The song after the transition in the playlist is the incoming one, e.g. transition 0
        // edits song 1.
        incomingSongIndex = i + 1;
        candidate = original;
        State = OutControlState.Active;
        Preview = new(id, original, fixedPlacement, 0);
    }
    public InDragPreview Update(PremierProject project, double desiredProjectSeconds, bool snapEnabled = true, int beatStep = 1)
    {
        if (State != OutControlState.Active) throw new InvalidOperationException("IN drag is not active.");
        var incomingSong = project.Playlist.Songs[incomingSongIndex];
        var mapping = SongSegmentEditing.MappingAt(project, incomingSongIndex, desiredProjectSeconds);
        var desiredSourceSeconds = mapping.SourceTime(desiredProjectSeconds);
        // The desired position is converted to the incoming song's source time and snapped on its
        // beat grid before clamping, which may move it again.
        candidate = MusicalSnapService.Resolve(incomingSong.BeatGrid, desiredSourceSeconds, snapEnabled, 0.65, beatStep);
        var clamped = TransitionEditing.ClampInTarget(project, activeId, candidate.Value, mapping.ProjectTime(candidate.Value.SourceTimeSeconds));
        candidate = clamped.Target;
        var delta = candidate.Value.SourceTimeSeconds - original.SourceTimeSeconds;
        // ProjectDeltaSeconds is the clamped project time minus the fixed placement, e.g. 122.5 −
        // 120 = 2.5.
        return Preview = new(activeId, candidate.Value, fixedPlacement, delta) { ProjectDeltaSeconds = clamped.ProjectSeconds - fixedPlacement };
    }
    public InEditCommit Commit(PremierProject project)
    {
        if (State != OutControlState.Active || candidate is null) throw new InvalidOperationException();
        var delta = Preview?.ProjectDeltaSeconds;
        // Adding the delta back gives the clamped project time from the last Update; with no
        // delta, null is passed.
        var targetProjectSeconds = delta is { } usedDelta ? fixedPlacement + usedDelta : (double?)null;
        var (next, undo) = TransitionEditing.MoveInToExactTarget(project, activeId, candidate.Value, targetProjectSeconds);
        var result = new InEditCommit(project, next, undo);
        Reset();
        return result;
    }
    public void Cancel() => Reset();
    private void Reset() { State = OutControlState.Idle; Preview = null; candidate = null; }
}
