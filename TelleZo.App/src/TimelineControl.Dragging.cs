/*
 * Routes the timeline control's pointer move, release, wheel and key events through a fixed
 * priority chain of gesture handlers, so the first handler that owns a drag consumes the event and
 * the rest never see it. Shared fields such as manualVolumeProjection, transitionVolumeProjection,
 * plannedOutDrag, draggingOut and draggingIn carry each drag from press, through moves, to release
 * or Escape. Moves turn the pointer into project time and gain, update the in-progress state and
 * raise a Moved event. Release raises Completed and Escape raises Canceled, with the state cleared
 * and the pointer released through ReleasePointer. With no drag active, moves only refresh hover
 * targets, cursor and tooltip, and the planned-out fade handles are computed and hit-tested here
 * as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed partial class TimelineControl : Control
{
    /// <summary>
    /// Order matters: a measurement that is not fixed takes the move before anything else, then
    /// each Move helper returns true only when it owns the current drag; the code after the drag
    /// branches runs only when no drag is active.
    /// </summary>
    private void OnMoved(object sender, PointerEventArgs e)
    {
        var point = e.GetPosition(this); var measurement = Measurement;
        if (measurement is not null && !measurement.IsFixed) { measurement.Move(Layout.XToTime(point.X, Bounds.Width)); InvalidateVisual(); e.Handled = true; return; }
        if (MoveEdgeTrim(point)) { e.Handled = true; return; }
        if (MoveMaskedVolume(point)) { e.Handled = true; return; }
        if (MoveFinalVolume(point)) { e.Handled = true; return; }
        if (MoveLabelDrag(point)) { e.Handled = true; return; }
        if (MoveVolumeSegment(point)) { e.Handled = true; return; }
        var time = Layout.XToTime(point.X, Bounds.Width);
        if (MoveLoopPointer(point)) { e.Handled = true; return; }
        // MoveRange claims the move without marking the event handled.
        if (MoveRange(point, time)) return;
        if (manualVolumeProjection is not null)
        {
            var song = manualVolumeSong ?? Layout.Songs.First(item => item.Song.InstanceId == manualVolumeProjection.SongInstanceId);
            var songIndex = Layout.Songs.ToList().FindIndex(item => item.Song.InstanceId == song.Song.InstanceId);
            var laneHeight = LaneHeight(song.Lane);
            // The baseline sits 22 px above the lane bottom; amplitude is the lane's inner height
            // between 22 px margins, clamped to 12..42, e.g. a 100 px lane gives 100-44=56, so 42
            // px.
            var baselineY = LaneTop(song.Lane) + laneHeight - 22;
            var amplitude = Math.Max(12, Math.Min(42, baselineY - (LaneTop(song.Lane) + 22)));
            var rawSourceTime = Math.Clamp(TimelineVisualMetrics.SourceTimeAtProjectTime(song, time), 0, song.DurationSeconds);
            var lastSourceTime = song.Song.BeatGrid.Beats.LastOrDefault()?.SourceTime.TotalSeconds;
            // Past the last beat there is nothing to snap to, so the raw time is kept; a grid with
            // no beats gives null here and snapping still applies.
            var sourceTime = (lastSourceTime.HasValue && (rawSourceTime > lastSourceTime.Value)) ? rawSourceTime : Math.Clamp(MusicalSnapService.SnapSongSourceTime(song.Song.BeatGrid, rawSourceTime, VolumeSnapEnabled, SnapBeatStep), 0, song.DurationSeconds);
            // The time goes out to project time so ClampVolumePointTime can bound it there, then
            // comes back to source time.
            sourceTime = TimelineVisualMetrics.SourceTimeAtProjectTime(song, ClampVolumePointTime(song, songIndex, new(song.Song.InstanceId, manualVolumeProjection.PointId), TimelineVisualMetrics.ProjectTimeAtSourceTime(song, sourceTime)));
            // The automatic transition gain is floored at 0.05 so the divisor below stays at least
            // 0.6 px.
            var automaticGain = Math.Max(.05, TimelineTransitionGain.AutomaticGain(Layout, songIndex, TimelineVisualMetrics.ProjectTimeAtSourceTime(song, sourceTime)));
            // Gain is the pointer's height above the baseline over the pixel height of unity gain,
            // e.g. baseline 200, pointer 158, automatic gain 1, amplitude 42 gives 42/42 = 1.0,
            // clamped to 0..2.
            var gain = Math.Clamp((baselineY - point.Y) / (automaticGain * amplitude), 0, 2);
            manualVolumeProjection = manualVolumeProjection with { SourceTimeSeconds = sourceTime, Gain = gain };
            VolumePointDragMoved?.Invoke(manualVolumeProjection.SongInstanceId, manualVolumeProjection.PointId, sourceTime, gain);
            InvalidateVisual();
            return;
        }
        if (transitionVolumeProjection is not null)
        {
            var transitionIndex = Layout.Transitions.ToList().FindIndex(item => item.Transition.Id == transitionVolumeProjection.TransitionId);
            var envelopePoint = Layout.Transitions[transitionIndex].Transition.VolumeEnvelope.Points.First(point => point.Id == transitionVolumeProjection.PointId);
            // An outgoing point belongs to the song at the transition's index, an incoming point
            // to the song after it.
            var songIndex = envelopePoint.Side == TransitionVolumeSide.Outgoing ? transitionIndex : transitionIndex + 1;
            var song = Layout.Songs[songIndex];
            var laneHeight = LaneHeight(song.Lane);
            var baselineY = LaneTop(song.Lane) + laneHeight - 22;
            var amplitude = Math.Max(12, Math.Min(42, baselineY - (LaneTop(song.Lane) + 22)));
            var envelope = TimelineTransitionGain.Envelope(Layout, transitionIndex);
            // The beat is snapped, bounded by the transition's editing rules, then bounded again
            // in time by ClampVolumePointTime and mapped back to a beat.
            var relativeBeat = VolumeEditing.ClampTransitionPointBeat(
                Layout.Project, transitionVolumeProjection.TransitionId, envelopePoint,
                MusicalSnapService.SnapTransitionBeat(
                envelope.BeatAtTime(time),
                VolumeSnapEnabled,
                SnapBeatStep
                ));
            relativeBeat = envelope.BeatAtTime(ClampVolumePointTime(
                song, songIndex,
                new(song.Song.InstanceId, null, transitionVolumeProjection.TransitionId, transitionVolumeProjection.PointId),
                envelope.TimeAtBeat(relativeBeat)));
            var clampedTime = envelope.TimeAtBeat(relativeBeat);
            // The reference gain multiplies the song's own automation at that time by the gain
            // from the other side of the transition, floored at 0.05 like the manual case.
            var companionGain = Math.Max(.05, TimelineVolumeCurve.GainAt(song.Song.VolumeAutomation, TimelineVisualMetrics.SourceTimeAtProjectTime(song, clampedTime), song.DurationSeconds) * TimelineTransitionGain.CompanionGain(Layout, songIndex, envelopePoint.Side, clampedTime));
            var gain = Math.Clamp((baselineY - point.Y) / (companionGain * amplitude), 0, 2);
            transitionVolumeProjection = transitionVolumeProjection with { RelativeBeat = relativeBeat, Gain = gain };
            // The preview holds the project as it would look after the move, passing true as the
            // last argument, so drawing can show the result before it is committed.
            volumeSegmentPreview = new(VolumeEditing.MoveTransitionPoint(Layout.Project, transitionVolumeProjection.TransitionId, transitionVolumeProjection.PointId, relativeBeat, gain, true).After, 1);
            TransitionVolumePointDragMoved?.Invoke(transitionVolumeProjection.TransitionId, transitionVolumeProjection.PointId, relativeBeat, gain);
            InvalidateVisual();
            return;
        }
        if (plannedOutDrag is not null) { UpdatePlannedOut(point); return; }
        if (draggingOut) { UpdateOutPointer(point); return; }
        // The in-point follows the pointer's offset since the press, e.g. original 30 s, press at
        // 12 s, pointer at 15 s gives 33 s.
        if (draggingIn) { InDragMoved?.Invoke(inOriginalTime + time - inPressTime); return; }
        // Over the lane header, every hover target is cleared so no handle stays highlighted.
        if (point.X < TimelineLayout.LaneHeaderWidth) { hoverTransitionPointId = null; hoverManualPointId = null; hoverFinalVolumePoint = null; hoverVolumeLine = null; Cursor = Cursor.Default; ToolTip.SetTip(this, null); InvalidateVisual(); return; }
        var shownPoint = HitVolumePoint(point); hoverTransitionPointId = shownPoint?.Item1?.PointId; hoverManualPointId = shownPoint?.Item2?.Point.Id;
        hoverFinalVolumePoint = HitFinalVolume(point);
        // Hover priority is volume point, then final-volume handle, then volume line, then song
        // edge; each later test runs only when the earlier ones found nothing.
        hoverVolumeLine = shownPoint is null && hoverFinalVolumePoint is null ? HitVolumeSegment(point) : null;
        var songEdge = shownPoint is null && hoverFinalVolumePoint is null && hoverVolumeLine is null ? HitSongEdge(point) : null;
        Cursor = new(shownPoint is not null || hoverFinalVolumePoint is not null ? StandardCursorType.SizeAll : hoverVolumeLine is not null ? StandardCursorType.SizeNorthSouth : songEdge is not null ? StandardCursorType.SizeWestEast : StandardCursorType.Arrow);
        ToolTip.SetTip(this, songEdge is not null && shownPoint is null && hoverVolumeLine is null ? Loc.T("Ui.TrimSongGesture") : null); InvalidateVisual();
    }
    /// <summary>
    /// Release follows the same priority as moves, except for measurement; each Complete/End helper
    /// returns false unless its own drag is active.
    /// </summary>
    private void OnReleased(object sender, PointerReleasedEventArgs e)
    {
        if (CompleteMaskedVolume(e.GetPosition(this))) { e.Handled = true; return; }
        if (CompleteFinalVolume(e.GetPosition(this))) { e.Handled = true; return; }
        if (CompleteEdgeTrim(e.GetPosition(this))) { e.Handled = true; return; }
        if (CompleteVolumeSegment(e.GetPosition(this))) { e.Handled = true; return; }
        if (EndLabelDrag(e.GetPosition(this))) { e.Handled = true; return; }
        if (EndLoopPointer(e.GetPosition(this))) { e.Handled = true; return; }
        if (EndRange(e.GetPosition(this))) { e.Handled = true; return; }
        if (manualVolumeProjection is not null)
        {
            // The projection is copied and cleared before the event is raised, so the control is
            // already idle while handlers run.
            var finalVolume = manualVolumeProjection;
            manualVolumeProjection = null;
            ReleasePointer();
            VolumePointDragCompleted?.Invoke(finalVolume.SongInstanceId, finalVolume.PointId, finalVolume.SourceTimeSeconds, finalVolume.Gain);
            InvalidateVisual();
            return;
        }
        if (transitionVolumeProjection is not null)
        {
            var finalVolume = transitionVolumeProjection;
            transitionVolumeProjection = null;
            volumeSegmentPreview = null;
            ReleasePointer();
            TransitionVolumePointDragCompleted?.Invoke(
                finalVolume.TransitionId, finalVolume.PointId, finalVolume.RelativeBeat, finalVolume.Gain);
            InvalidateVisual();
            return;
        }
        var plannedSong = plannedOutDrag; if (plannedSong is not null)
        {
            // The release position is applied once more so the last pointer step is not lost; the
            // candidate is read before CancelPlannedOut wipes it.
            UpdatePlannedOut(e.GetPosition(this)); var candidate = plannedOutCandidate; var explicitSeconds = plannedOutCandidateSeconds; CancelPlannedOut(); ReleasePointer();
            // No change is requested when no candidate was ever computed, e.g. the pointer never
            // left the 3 px dead zone or every candidate was rejected.
            if (candidate is not null) PlannedOutChangeRequested?.Invoke(plannedSong.Song.InstanceId, candidate.Value, explicitSeconds); return;
        }
        if (!draggingOut && !draggingIn) return;
        var outDrag = draggingOut;
        var time = Layout.XToTime(e.GetPosition(this).X, Bounds.Width);
        if (outDrag) UpdateOutPointer(e.GetPosition(this)); else InDragMoved?.Invoke(inOriginalTime + time - inPressTime);
        // An out drag that never crossed its start threshold ends without any completion event; an
        // in drag always completes.
        var started = outDrag && outDragActive; draggingOut = false; outDragActive = false; draggingIn = false; PreviewLine = null; ReleasePointer();
        if (started) OutDragCompleted?.Invoke(); else if (!outDrag) InDragCompleted?.Invoke();
    }
    /// <summary>
    /// Does nothing when no planned-out drag is active, so it is harmless to call on Escape or
    /// release paths.
    /// </summary>
    private void CancelPlannedOut()
    {
        if (plannedOutDrag is null) return;
        plannedOutDrag = null; plannedOutCandidate = null; plannedOutCandidateSeconds = null; PreviewLine = null; InvalidateVisual();
    }
    private void UpdatePlannedOut(Point pointer)
    {
        // Moves within 3 px of the press are ignored, keeping the previous candidate and preview.
        var song = plannedOutDrag; if (song is null || Math.Abs(pointer.X - outPress.X) <= 3) return;
        // Raw seconds shift the original out time by the pointer's time offset since the press.
        var rawSeconds = outOriginalTime + Layout.XToTime(pointer.X, Bounds.Width) - outPressTime;
        // The last beat of the song's grid caps the out point.
        var beats = song.Song.BeatGrid.Beats; var limit = beats[^1].SourceTime.TotalSeconds;
        var mapping = SongSegmentEditing.MappingAt(Layout.Project, Layout.Songs.Count - 1, rawSeconds);
        var raw = Math.Min(limit, mapping.SourceTime(rawSeconds));
        // Snapping is off once the raw time has reached the cap, so the out point can sit exactly
        // on the last beat.
        var tuple = MusicalSnapService.Resolve(song.Song.BeatGrid, raw, raw < limit && MusicalSnapEnabled, 0.65, SnapBeatStep);
        var projected = mapping.ProjectTime(tuple.SourceTimeSeconds);
        PremierProject playlist;
        // A rejected selection leaves the previous candidate and preview in place.
        try { playlist = SongOutPlanning.Select(Layout.Project, song.Song.InstanceId, tuple, projected); }
        catch (InvalidOperationException) { return; }
        // The stored candidate is whatever planning accepted for the last song, which may differ
        // from the snapped request.
        tuple = playlist.Playlist.Songs[^1].PlannedOut.Current;
        plannedOutCandidate = tuple; plannedOutCandidateSeconds = projected;
        // The preview line carries a volume layout built from the planned playlist, so the fade is
        // drawn as it would play.
        PreviewLine = new(song.Song.InstanceId, TransitionSide.Out, tuple, projected) { VolumeLayout = new(playlist, 1600, Layout.Songs.ToDictionary(s => s.Song.InstanceId, s => s.Waveform)) }; InvalidateVisual();
    }
    private void UpdateOutPointer(Point pointer)
    {
        if (!outDragActive)
        {
            // With musical snap on, the out drag starts after more than 3 px; with snap off, any
            // horizontal movement starts it.
            if (Math.Abs(pointer.X - outPress.X) <= (MusicalSnapEnabled ? 3 : 0)) return;
            outDragActive = true; OutDragStarted?.Invoke(outPressedTransition, outOriginalTime);
        }
        OutDragMoved?.Invoke(outOriginalTime + Layout.XToTime(pointer.X, Bounds.Width) - outPressTime);
    }

    private void OnWheel(object sender, PointerWheelEventArgs e)
    {
        // Wheel input is ignored while trimming an edge or when it came from a child element.
        if (IsTrimmingEdge || !ReferenceEquals(e.Source, this)) return;
        // Each wheel unit scales zoom by 1.18 around the pointer's x, e.g. Delta.Y 1 multiplies by
        // 1.18 and -1 divides by it.
        var position = e.GetPosition(this); WheelZoomRequested?.Invoke(Layout.Zoom * Math.Pow(1.18, e.Delta.Y), position.X); e.Handled = true;
    }

    /// <summary>
    /// Escape cancels the active gesture in priority order; edge trim and label drag consume every
    /// key while active.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (maskedVolumeDrag is not null && e.Key == Key.Escape) { CancelMaskedVolume(); e.Handled = true; return; }
        if (finalVolumeDrag is not null && e.Key == Key.Escape) { CancelFinalVolume(); e.Handled = true; return; }
        if (e.Key == Key.Escape && Measurement is not null) { ClearTimeMeasurement(); e.Handled = true; return; }
        if (IsTrimmingEdge) { if (e.Key == Key.Escape) CancelEdgeTrim(); e.Handled = true; return; }
        if (volumeSegmentDrag is not null && e.Key == Key.Escape) { CancelVolumeSegment(); e.Handled = true; return; }
        if (draggedLabel is not null) { if (e.Key == Key.Escape) CancelLabelDrag(); e.Handled = true; return; }
        // A plain L adds a label at the current position only when the shortcut check allows the
        // focused source and the timeline has songs.
        if (e.Key == Key.L && e.KeyModifiers == KeyModifiers.None && ClassTransportShortcut.AllowsSpace(e.Source as Visual) && Layout.Songs.Count > 0) { AddLabelAtCurrentPosition(); e.Handled = true; return; }
        if (HandleRangeKey(e)) return;
        // Only Escape is handled past this point.
        if (e.Key != Key.Escape) return;
        if (plannedOutDrag is not null)
        {
            CancelPlannedOut(); ReleasePointer(); e.Handled = true; return;
        }
        if (manualVolumeProjection is not null)
        {
            manualVolumeProjection = null; ReleasePointer();
            VolumePointDragCanceled?.Invoke();
        }
        else if (transitionVolumeProjection is not null)
        {
            transitionVolumeProjection = null; volumeSegmentPreview = null; ReleasePointer();
            TransitionVolumePointDragCanceled?.Invoke();
        }
        else if (draggingOut)
        {
            draggingOut = false; ReleasePointer();
            if (outDragActive) OutDragCanceled?.Invoke();
            outDragActive = false;
        }
        else if (draggingIn)
        {
            draggingIn = false; ReleasePointer(); InDragCanceled?.Invoke();
        }
        else return;
        InvalidateVisual(); e.Handled = true;
    }
    private void ReleasePointer() { capturedPointer?.Capture(null); capturedPointer = null; }
    /// <summary>
    /// Drops every volume drag, including the song held for a manual drag, and raises a cancel
    /// event only for drags that existed; unlike the Escape path it does not release the pointer.
    /// </summary>
    private void CancelIndividualVolume()
    {
        CancelMaskedVolume();
        CancelFinalVolume();
        var hadPoint = manualVolumeProjection is not null; var hadSegment = transitionVolumeProjection is not null;
        manualVolumeProjection = null; manualVolumeSong = null; transitionVolumeProjection = null; volumeSegmentPreview = null;
        if (hadPoint) VolumePointDragCanceled?.Invoke();
        if (hadSegment) TransitionVolumePointDragCanceled?.Invoke();
        if (hadPoint || hadSegment) InvalidateVisual();
    }
    /// <summary>
    /// Picks the nearest final-volume handle within 8 px of the pointer, or null.
    /// </summary>
    private VolumePointId? HitFinalVolume(Point pointer) => FinalVolumeHandles(Layout, Layout, Bounds.Width).Where(handle => Distance(pointer, handle.Point.X, handle.Point.Y) <= 8).OrderBy(handle => Distance(pointer, handle.Point.X, handle.Point.Y)).Select(handle => (VolumePointId?)handle.Envelope.Id).FirstOrDefault();
    /// <summary>
    /// Yields nothing without a planned-out fade; layout supplies the data and coordinates the x
    /// mapping, so a handle can be placed on another layout's scale.
    /// </summary>
    private IEnumerable<(TransitionVolumePoint Envelope, Point Point, double Time)> FinalVolumeHandles(TimelineLayout layout, TimelineLayout coordinates, double width)
    {
        var fade = layout.PlannedOutVolume; if (fade is null) yield break; var song = layout.VolumeSong(layout.Songs[fade.SongIndex]);
        // Same amplitude rule as in OnMoved: lane height minus both 22 px margins, clamped to
        // 12..42.
        var baseline = LaneTop(song.Lane) + LaneHeight(song.Lane) - 22; var amplitude = Math.Max(12, Math.Min(42, LaneHeight(song.Lane) - 44));
        foreach (var envelope in fade.Envelope.Points)
        {
            // Relative beats are in 32nds of the fade window, e.g. RelativeBeat 16 with an 8-beat
            // window lands 4 beats after StartBeat.
            var time = fade.Clock.TimeAtBeat(fade.StartBeat + envelope.RelativeBeat * fade.WindowBeats / 32);
            var source = TimelineVolumeCurve.GainAt(ProjectedManualPoints(song), TimelineVisualMetrics.SourceTimeAtProjectTime(song, time), song.DurationSeconds);
            var companion = TimelineTransitionGain.CompanionGain(layout, fade.SongIndex, TransitionVolumeSide.Outgoing, time);
            // Height is the product of manual automation, companion gain and the point's own gain,
            // scaled by amplitude and drawn upward from the baseline.
            yield return (envelope, new(coordinates.TimeToX(time, width), baseline - source * companion * envelope.Gain * amplitude), time);
        }
    }
    private void DrawFinalVolume(DrawingContext context, TimelineLayout layout, TimelineLayout coordinates, int index, double width)
    {
        // Handles are drawn only in the row of the song that fades out.
        if (layout.PlannedOutVolume?.SongIndex != index) return;
        foreach (var (envelope, point, time) in FinalVolumeHandles(layout, coordinates, width))
            DrawPoint(context, point.X, point.Y, selectedFinalVolumePoint == envelope.Id, hoverFinalVolumePoint == envelope.Id, finalVolumeDrag?.Point == envelope.Id, time, envelope.Gain);
    }
    private bool BeginFinalVolume(Point pointer, PointerUpdateKind kind, IPointer device)
    {
        if (kind != PointerUpdateKind.LeftButtonPressed) return false;
        // Handles are sorted by distance so the closest one wins when several overlap.
        var hit = FinalVolumeHandles(Layout, Layout, Bounds.Width).OrderBy(handle => Distance(pointer, handle.Point.X, handle.Point.Y)).ToArray();
        if (hit.Length == 0 || Distance(pointer, hit[0].Point.X, hit[0].Point.Y) > 8) return false;
        selectedFinalVolumePoint = hit[0].Envelope.Id;
        // The drag records the project and the press position; the pointer is then captured so
        // moves keep arriving outside the control.
        finalVolumeDrag = new(Layout.Project, hit[0].Envelope.Id, new(Layout.Project, Layout.Project), pointer);
        capturedPointer = device; device.Capture(this); Cursor = new(StandardCursorType.SizeAll); InvalidateVisual(); return true;
    }
}
