/*
 * Drives pointer drags of volume automation on the timeline: it finds which stretch of a song's
 * drawn volume line lies under the pointer, and it moves planned-out (final) volume handles and
 * transition points that lie beyond relative beat 32. A drag keeps the project from press time and
 * a prepared project. Each move rebuilds the candidate from that base, not from the previous move,
 * and stores it as a before/after commit. The candidate is also shown through volumeSegmentPreview
 * and VolumeSegmentDragPreview, and the control is repainted. Pointer height maps to gain through
 * the same lane geometry used in hit testing: the baseline sits 22 px above the lane foot, with a
 * range of height − 44 kept within 12..42 px.
 */
namespace TelleZo.App;

using Avalonia;
using Avalonia.Input;
using TelleZo.Core;

public sealed partial class TimelineControl
{
    /// <summary>
    /// Raised on every move that passes the 2 px dead zone, with the candidate project, so the host
    /// can preview it before anything is committed.
    /// </summary>
    public event Action<PremierProject>? VolumeSegmentDragPreview;
    /// <summary>
    /// Raised on release only when the drag produced a different project instance than the one at
    /// press time.
    /// </summary>
    public event Action<VolumeEditCommit>? VolumeSegmentDragCompleted;
    /// <summary>
    /// Raised when a final-volume or transition-point drag is abandoned; no commit is made.
    /// </summary>
    public event Action? VolumeSegmentDragCanceled;

    /// <summary>
    /// Limits a point's new project time against every other handle on the song. These are manual
    /// automation points (mapped from source time), transition points for this song index, and the
    /// final handles if the planned-out volume sits on this song.
    /// </summary>
    private double ClampVolumePointTime(
        TimelineSong song,
        int index,
        VolumePointTarget target,
        double requested)
    {
        var points = song.Song.VolumeAutomation.Select(p =>
            (TimelineVisualMetrics.ProjectTimeAtSourceTime(song, p.SourceTimeSeconds),
                new VolumePointTarget(song.Song.InstanceId, p.Id))).Concat(
            TimelineTransitionVolumeCurve.PointsForSong(Layout, index).Select(p => (p.ProjectSeconds,
                new VolumePointTarget(song.Song.InstanceId, null, p.TransitionId, p.PointId))));
        if (Layout.PlannedOutVolume?.SongIndex == index) points = points.Concat(
            FinalVolumeHandles(Layout, Layout, Bounds.Width).Select(h =>
                (h.Time, new VolumePointTarget(song.Song.InstanceId, null, null, null, h.Envelope.Id))));
        // The dragged point is picked out by record equality on its target, so it is kept apart
        // from the neighbours that bound it.
        return VolumeEditing.ClampPointTime(points, p => p.Item2 == target, p => p.Item1, requested);
    }

    /// <summary>
    /// Returns the song and the pair of neighbouring handles whose drawn segment passes within 7 px
    /// of the pointer. A null end means the segment runs open to the song's start or end. Returns
    /// null if no segment is hit.
    /// </summary>
    private VolumeLine? HitVolumeSegment(Point pointer)
    {
        var time = Layout.XToTime(pointer.X, Bounds.Width);
        // DistinctBy keeps one entry per song instance and start, so a song listed more than once
        // among the visible songs is tested once.
        foreach (var song in Layout.VisibleSongs.Select(Layout.VolumeSong)
                     .DistinctBy(s => (s.Song.InstanceId, s.ProjectStartSeconds))
                     .Where(s => time >= s.ProjectStartSeconds && time <= s.ProjectEndSeconds))
        {
            var top = LaneTop(song.Lane);
            var height = LaneHeight(song.Lane);
            if (pointer.Y < top || pointer.Y > top + height) continue;
            // Vertical pixels for gain 1. For example, a 100 px lane gives 56, capped to 42, and a
            // 50 px lane gives 6, raised to 12.
            var range = Math.Max(12, Math.Min(42, height - 44));
            var audioBottom = top + height - 22;
            var songIndex = Layout.Songs.ToList().FindIndex(s => s.Song.InstanceId == song.Song.InstanceId);
            var sourceTime = TimelineVisualMetrics.SourceTimeAtProjectTime(song, time);
            var gain = TimelineVolumeCurve.GainAt(song.Song.VolumeAutomation, sourceTime,
                song.DurationSeconds) * TimelineTransitionGain.AutomaticGain(Layout, songIndex, time);
            if (Math.Abs(pointer.Y - (audioBottom - range * gain)) > 7) continue;
            // Every kind of handle is gathered inside the song's project span and sorted by time,
            // so neighbours can be found by a linear scan.
            var points = song.Song.VolumeAutomation
                .Select(p => (TimelineVisualMetrics.ProjectTimeAtSourceTime(song, p.SourceTimeSeconds),
                    new VolumePointTarget(song.Song.InstanceId, p.Id)))
                .Concat(TimelineTransitionVolumeCurve.PointsForSong(Layout, songIndex).Select(p =>
                    (p.ProjectSeconds, new VolumePointTarget(song.Song.InstanceId, null, p.TransitionId, p.PointId))))
                .Concat(Layout.PlannedOutVolume?.SongIndex == songIndex
                    ? FinalVolumeHandles(Layout, Layout, Bounds.Width).Select(h =>
                        (h.Time, new VolumePointTarget(song.Song.InstanceId, null, null, null, h.Envelope.Id)))
                    : [])
                .Where(p => p.Item1 >= song.ProjectStartSeconds &&
                    p.Item1 <= song.ProjectEndSeconds).OrderBy(p => p.Item1).ToArray();
            // The comparisons are strict, so a pointer exactly at a handle's time matches no
            // segment here.
            for (var i = 1; i < points.Length; i++)
                if (points[i - 1].Item1 < time && time < points[i].Item1)
                    return new(song, points[i - 1].Item2, points[i].Item2, points[i - 1].Item1,
                        points[i].Item1, range);
            if (points.Length == 0) return new(song, null, null, song.ProjectStartSeconds, song.ProjectEndSeconds,
                range);
            if (time < points[0].Item1)
                return new(song, null, points[0].Item2, song.ProjectStartSeconds, points[0].Item1, range);
            if (time > points[^1].Item1)
                return new(song, points[^1].Item2, null, points[^1].Item1, song.ProjectEndSeconds, range);
        }
        return null;
    }

    /// <summary>
    /// Starts a vertical segment drag. The press-time project is kept as the commit base. Missing
    /// ends are filled in on a prepared copy, so the later move code always has two targets.
    /// </summary>
    private bool BeginVolumeSegment(Point pointer, IPointer device)
    {
        var line = HitVolumeSegment(pointer);
        if (line is null) return false;
        var before = Layout.Project;
        var prepared = before;
        var factors = PrepareCombinedSegment(ref line, ref prepared);
        // An open end beside a manual point, or in a song without points, gets a manual point at
        // that end with the gain drawn there, so the segment has a point on each side to move.
        VolumePointTarget Boundary(double at)
        {
            var source = TimelineVisualMetrics.SourceTimeAtProjectTime(line.Song, at);
            (prepared, var target) = VolumeSegmentEditing.EnsureBoundary(prepared, line.Song.Song.InstanceId, source,
                TimelineVolumeCurve.GainAt(line.Song.Song.VolumeAutomation, source, line.Song.DurationSeconds));
            return target;
        }
        // When the other end is a transition or final point, both ends name that point and no
        // manual point is added. Left is filled before Right, so in a song without points Right
        // sees a new manual Left and gets its own boundary.
        if (line.Left is null) line = line with
        {
            Left = line.Right?.TransitionId is not null || line.Right?.FinalPointId is not null
                ? line.Right : Boundary(line.Start)
        };
        if (line.Right is null) line = line with
        {
            Right = line.Left?.TransitionId is not null || line.Left?.FinalPointId is not null
                ? line.Left : Boundary(line.End)
        };
        // The commit starts as (before, before), so a press alone changes nothing. The starting
        // gain is read from the prepared project at the left end.
        volumeSegmentDrag = new(line, pointer, before, prepared, new(before, before),
            VolumeSegmentEditing.Gain(prepared, line.Left), factors.LeftFactor, factors.RightFactor,
            factors.Changed);
        capturedPointer = device;
        device.Capture(this);
        Cursor = new(StandardCursorType.SizeNorthSouth);
        return true;
    }

    /// <summary>
    /// Moves the dragged final-volume handle to the pointer and rebuilds the candidate commit from
    /// drag.Before.
    /// </summary>
    private bool MoveFinalVolume(Point pointer)
    {
        if (finalVolumeDrag is not { } drag || Layout.PlannedOutVolume is not { } final) return false;
        // Until something has changed, movements under 2 px are swallowed, so a plain click does
        // not nudge the handle.
        if (ReferenceEquals(drag.Commit.Before, drag.Commit.After) &&
            Distance(pointer, drag.Press.X, drag.Press.Y) < 2)
            return true;
        var song = Layout.VolumeSong(Layout.Songs[final.SongIndex]);
        var beat = MusicalSnapService.SnapTransitionBeat(
            final.Clock.BeatsAt(Layout.XToTime(pointer.X, Bounds.Width)) - final.StartBeat,
            VolumeSnapEnabled, SnapBeatStep);
        // Beats are rescaled to 32 units per window. With WindowBeats 16, a snapped beat of 4
        // becomes 8. The upper bound is the song's last visible end in those units, but never
        // below 32.
        beat = VolumeEditing.ClampPointTime(final.Envelope.Points, p => p.Id == drag.Point,
            p => p.RelativeBeat, Math.Clamp(beat * 32 / final.WindowBeats, 0,
                Math.Max(32, (final.Clock.BeatsAt(Layout.VisibleSongs.Where(s =>
                    s.Song.InstanceId == song.Song.InstanceId).Max(s => s.ProjectEndSeconds)) -
                    final.StartBeat) * 32.0 / final.WindowBeats)));
        // The candidate is clamped again in project time against the song's other handles, then
        // converted back to window units so beat and time agree.
        var time = ClampVolumePointTime(song, final.SongIndex,
            new(song.Song.InstanceId, null, null, null, drag.Point),
            final.Clock.TimeAtBeat(final.StartBeat + beat * final.WindowBeats / 32));
        beat = (final.Clock.BeatsAt(time) - final.StartBeat) * 32 / final.WindowBeats;
        var source = TimelineVolumeCurve.GainAt(song.Song.VolumeAutomation,
            TimelineVisualMetrics.SourceTimeAtProjectTime(song, time), song.DurationSeconds);
        var companion = TimelineTransitionGain.CompanionGain(Layout, final.SongIndex,
            TransitionVolumeSide.Outgoing, time);
        var range = Math.Max(12, Math.Min(42, LaneHeight(song.Lane) - 44));
        // Gain is taken relative to what is already applied there. For example, a pointer 21 px
        // above the baseline with source × companion 0.5 and range 42 gives 1. The 0.05 floor
        // keeps the divisor above zero, and the result is held within 0..2.
        var gain = Math.Clamp((LaneTop(song.Lane) + LaneHeight(song.Lane) - 22 - pointer.Y) /
            (Math.Max(.05, source * companion) * range), 0, 2);
        var commit = PlannedOutVolumeEditing.Move(drag.Before, drag.Point, beat, gain);
        finalVolumeDrag = drag with { Commit = commit };
        volumeSegmentPreview = new(commit.After, 1, null);
        VolumeSegmentDragPreview?.Invoke(commit.After);
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Applies the release position, clears drag state and the pointer capture, and commits only a
    /// changed project.
    /// </summary>
    private bool CompleteFinalVolume(Point pointer)
    {
        if (finalVolumeDrag is null) return false;
        MoveFinalVolume(pointer);
        var commit = finalVolumeDrag.Commit;
        finalVolumeDrag = null;
        volumeSegmentPreview = null;
        ReleasePointer();
        if (!ReferenceEquals(commit.Before, commit.After)) VolumeSegmentDragCompleted?.Invoke(commit);
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Drops the drag and its preview without touching the project.
    /// </summary>
    private void CancelFinalVolume()
    {
        if (finalVolumeDrag is null) return;
        finalVolumeDrag = null;
        volumeSegmentPreview = null;
        ReleasePointer();
        VolumeSegmentDragCanceled?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Starts a drag of a transition point beyond relative beat 32, always as an outgoing point of
    /// transition hit.SongIndex. It returns false when the point cannot be taken over.
    /// </summary>
    private bool BeginMaskedVolume(TimelineTransitionVolumePoint hit, Point pointer,
        IPointer device)
    {
        var index = hit.SongIndex;
        if (index >= Layout.Transitions.Count) return false;
        var clock = TimelineTransitionGain.Envelope(Layout, index);
        var beat = clock.BeatAtTime(hit.ProjectSeconds);
        // Points at or before beat 32 (with a small tolerance) are not handled by this drag.
        if (beat <= 32.000001) return false;
        var transition = Layout.Project.Playlist.Transitions[index];
        var commitProject = Layout.Project;
        // An incoming point is moved out of the earlier transition into this transition's outgoing
        // curve, and this song's outgoing gains are rescaled to make up for it.
        if (hit.Side == TransitionVolumeSide.Incoming)
        {
            var incoming = Layout.Project.Playlist.Transitions[index - 1];
            var incomingClock = TimelineTransitionGain.Envelope(Layout, index - 1);
            var remaining = new TransitionVolumeEnvelope([.. incoming.VolumeEnvelope.Points
                .Where(p => p.Id != hit.PointId)]);
            // The earlier transition must keep at least two incoming points after the removal.
            if (remaining.Points.Count(p => p.Side == TransitionVolumeSide.Incoming) < 2) return false;

            // Rescales a gain so the audible result stays the same once the hit point is dropped
            // from the earlier transition's incoming curve: the old incoming gain divided by the
            // remaining one at that beat. Only this song's outgoing points are rescaled; the
            // incoming ones belong to the next song.
            double CompensatedGain(double gain, double time)
            {
                var incomingBeat = incomingClock.BeatAtTime(time);
                return gain * incoming.VolumeEnvelope.GainAt(TransitionVolumeSide.Incoming, incomingBeat) /
                    remaining.GainAt(TransitionVolumeSide.Incoming, incomingBeat);
            }

            // For example, if the old incoming gain is 0.8 and the remaining one is 0.4, the
            // factor is 2, so an outgoing 0.6 becomes 1.2.
            var outgoing = CompensatedGain(
                transition.VolumeEnvelope.GainAt(TransitionVolumeSide.Outgoing, beat), hit.ProjectSeconds);
            var points = transition.VolumeEnvelope.Points
                .Where(p => p.Id != hit.PointId)
                .Select(p => p.Side == TransitionVolumeSide.Outgoing ? p with { Gain = CompensatedGain(p.Gain, clock.TimeAtBeat(p.RelativeBeat)) } : p)
                .ToList();
            // The rescaled gains must stay within the 0..2 range the drag can produce.
            if (outgoing > 2 || points.Any(p => p.Gain > 2)) return false;
            // The point keeps its id, so later moves can find it on this transition.
            points.Add(new(hit.PointId, TransitionVolumeSide.Outgoing, beat, outgoing, VolumePointMode.Manual));
            commitProject = Layout.Project with
            {
                Playlist = Layout.Project.Playlist with
                {
                    Transitions = [.. Layout.Project.Playlist.Transitions.Select(t =>
                        t.Id == incoming.Id ? t with { VolumeEnvelope = remaining }
                        : t.Id == transition.Id ? t with { VolumeEnvelope = new(points) }
                        : t)]
                }
            };
        }
        // For an outgoing hit the prepared project is the current one. The commit starts
        // unchanged, so a click with no drag commits nothing.
        maskedVolumeDrag = new(Layout.Project, commitProject, index, transition.Id, hit.PointId,
            TransitionVolumeSide.Outgoing, pointer, new(Layout.Project, Layout.Project));
        capturedPointer = device;
        device.Capture(this);
        Cursor = new(StandardCursorType.SizeAll);
        return true;
    }

    /// <summary>
    /// Moves the taken-over point within the prepared project, always starting again from Prepared.
    /// </summary>
    private bool MoveMaskedVolume(Point pointer)
    {
        if (maskedVolumeDrag is not { } drag) return false;
        if (ReferenceEquals(drag.Commit.Before, drag.Commit.After) &&
            Distance(pointer, drag.Press.X, drag.Press.Y) < 2)
            return true;
        // The transition is looked up again by id, because the stored index is the song index and
        // transitions are found by id.
        var index = Layout.Transitions.ToList().FindIndex(t => t.Transition.Id == drag.Transition);
        var clock = TimelineTransitionGain.Envelope(Layout, index);
        var song = Layout.VolumeSong(Layout.Songs[drag.SongIndex]);
        var beat = MusicalSnapService.SnapTransitionBeat(clock.BeatAtTime(Layout.XToTime(pointer.X,
            Bounds.Width)), VolumeSnapEnabled, SnapBeatStep);
        // Single requires the id to exist exactly once in the prepared envelope.
        var point = drag.Prepared.Playlist.Transitions[index].VolumeEnvelope.Points
            .Single(p => p.Id == drag.Point);
        // The beat is first limited by the transition's own rule, then kept between neighbouring
        // points on the same side.
        beat = VolumeEditing.ClampPointTime(
            drag.Prepared.Playlist.Transitions[index].VolumeEnvelope.Points.Where(p => p.Side == drag.Side),
            p => p.Id == drag.Point, p => p.RelativeBeat,
            VolumeEditing.ClampTransitionPointBeat(drag.Prepared, drag.Transition, point, beat));
        var time = clock.TimeAtBeat(beat);
        // The companion gain is read from a layout of the prepared project, so it already reflects
        // the rescaled envelopes.
        var projectedLayout = new TimelineLayout(drag.Prepared);
        var source = TimelineVolumeCurve.GainAt(song.Song.VolumeAutomation,
            TimelineVisualMetrics.SourceTimeAtProjectTime(song, time), song.DurationSeconds) *
            TimelineTransitionGain.CompanionGain(projectedLayout, drag.SongIndex, drag.Side, time);
        var range = Math.Max(12, Math.Min(42, LaneHeight(song.Lane) - 44));
        var gain = Math.Clamp((LaneTop(song.Lane) + LaneHeight(song.Lane) - 22 - pointer.Y) /
            (Math.Max(.05, source) * range), 0, 2);
        // Before stays the press-time project, so a completed commit also includes the point taken
        // over from the earlier transition.
        var after = VolumeEditing.MoveTransitionPoint(drag.Prepared, drag.Transition, drag.Point,
            beat, gain, false).After;
        maskedVolumeDrag = drag with { Commit = new(drag.Before, after) };
        volumeSegmentPreview = new(after, 1, null);
        VolumeSegmentDragPreview?.Invoke(after);
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Applies the release position, then commits only if the project changed. If the pointer never
    /// moved, the prepared takeover is discarded.
    /// </summary>
    private bool CompleteMaskedVolume(Point pointer)
    {
        if (maskedVolumeDrag is null) return false;
        MoveMaskedVolume(pointer);
        var commit = maskedVolumeDrag.Commit;
        maskedVolumeDrag = null;
        volumeSegmentPreview = null;
        ReleasePointer();
        if (!ReferenceEquals(commit.Before, commit.After)) VolumeSegmentDragCompleted?.Invoke(commit);
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Abandons the drag, along with any takeover prepared at press time.
    /// </summary>
    private void CancelMaskedVolume()
    {
        if (maskedVolumeDrag is null) return;
        maskedVolumeDrag = null;
        volumeSegmentPreview = null;
        ReleasePointer();
        VolumeSegmentDragCanceled?.Invoke();
        InvalidateVisual();
    }
}
