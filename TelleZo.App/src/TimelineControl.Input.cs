/*
 * Handles a pointer press on the timeline by running a fixed chain of hit tests, where the first
 * test that claims the press marks the event handled and stops the chain. Lane headers,
 * measurements and monitoring come first. Labels, loops, the seek strip, range menus and volume
 * points follow, then the song context menu, edge trims, OUT and IN markers, and finally selection
 * and range start. Drag gestures capture the pointer so later pointer events keep reaching this
 * control. They also set shared fields such as the drag projections, selected point ids and marker
 * drag flags. HitVolumePoint finds the nearest volume handle by placing every point where the
 * curve shows it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia;
using Avalonia.Interactivity;
using TelleZo.Core;
using TelleZo.Localization;
using System.Linq;

namespace TelleZo.App;

public sealed partial class TimelineControl : Control
{
    /// <summary>
    /// Order decides priority, so moving a check earlier lets it take presses from every check
    /// below it. Every return path except a blocked planned-OUT edit marks the event handled.
    /// </summary>
    private void OnPointer(object? sender, PointerPressedEventArgs e)
    {
        var pointer = e.GetPosition(this);
        var properties = e.GetCurrentPoint(this).Properties;
        // Presses over the header column go only to the monitoring handler and are consumed
        // whatever it returns, so no timeline action starts from there.
        if (pointer.X < TimelineLayout.LaneHeaderWidth)
        {
            MonitoringPointer(pointer, properties.PointerUpdateKind);
            e.Handled = true;
            return;
        }
        // Measurement tools are tried before monitoring, and both run before the control takes
        // keyboard focus.
        if (MeasurementPointer(pointer, properties.PointerUpdateKind))
        {
            e.Handled = true;
            return;
        }
        if (MonitoringPointer(pointer, properties.PointerUpdateKind))
        {
            e.Handled = true;
            return;
        }
        // Focus is taken only for left presses that got past the measurement and monitoring
        // handlers.
        if (properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            Focus();
        if (TryLabelPointer(pointer, properties.PointerUpdateKind, e.Pointer))
        {
            e.Handled = true;
            return;
        }
        // With no songs the press is swallowed, although labels were already offered a chance
        // above.
        if (Layout.Songs.Count == 0)
        {
            e.Handled = true;
            return;
        }
        if (TryLoopPointer(pointer, properties.PointerUpdateKind, e.Pointer))
        {
            e.Handled = true;
            return;
        }
        var time = Layout.XToTime(pointer.X, Bounds.Width);
        // The top 14 pixels work as a seek strip for left presses only; other buttons fall through
        // to the tests below.
        if (pointer.Y < 14 && properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
        {
            SeekRequested?.Invoke(time);
            e.Handled = true;
            return;
        }
        if (TryRangeMenu(pointer, properties.PointerUpdateKind))
        {
            e.Handled = true;
            return;
        }
        // Picks the first song with at least two beats whose OUT badge is under the pointer. With
        // no match the tuple is default, so item is null and index is 0.
        var outMarker = Layout.Songs.Select((item, index) => (item, index))
            .FirstOrDefault(item => item.item.Song.BeatGrid.Beats.Count >= 2 && HitOutBadge(item.item, pointer));
        // A left press on an OUT badge skips the final-volume and volume-point tests so the badge
        // wins. Other buttons still test them.
        if (properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed || outMarker.item is null)
            if (BeginFinalVolume(pointer, properties.PointerUpdateKind, e.Pointer))
            {
                e.Handled = true;
                return;
            }

        // Null when the badge took priority, which makes both pattern checks below fail.
        var pointHit = properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed || outMarker.item is null ? HitVolumePoint(pointer) : null;
        // HitVolumePoint fills only one side of the tuple, and a transition point is checked
        // first.
        if (pointHit is { Item1: { } transitionPoint })
        {
            // A masked-volume drag gets first claim on a left press over a transition point.
            // Selection is skipped when it starts.
            if (properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed
                && BeginMaskedVolume(transitionPoint, pointer, e.Pointer))
            {
                e.Handled = true;
                return;
            }
            // Selecting a transition point clears any manual point selection, and the manual
            // branch below does the reverse.
            selectedTransitionPointId = transitionPoint.PointId;
            selectedManualPointId = null;
            Layout.SelectTransition(transitionPoint.TransitionId);
            TransitionSelected?.Invoke(transitionPoint.TransitionId);
            if (properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
            {
                var delete = new MenuItem { Header = Loc.T("Ui.DeleteVolumePoint") };
                delete.Click += (_, _) => TransitionVolumePointDeleteRequested?.Invoke(transitionPoint.TransitionId, transitionPoint.PointId);
                WithRangePaste(new ContextMenu { ItemsSource = new[] { delete } }).Open(this);
            }
            else if (properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            {
                // Snapshots the point's original beat and gain. HitVolumePoint passes this
                // projection into the curve math so handles follow the drag.
                transitionVolumeProjection = new TransitionVolumeDragProjection(
                    transitionPoint.TransitionId,
                    transitionPoint.PointId,
                    transitionPoint.RelativeBeat,
                    transitionPoint.Gain);
                // Capturing keeps move and release events coming here even if the pointer leaves
                // the control.
                capturedPointer = e.Pointer;
                capturedPointer.Capture(this);
                TransitionVolumePointDragStarted?.Invoke(
                    transitionPoint.TransitionId,
                    transitionPoint.PointId,
                    transitionPoint.RelativeBeat,
                    transitionPoint.Gain);
            }
            // Presses with other buttons are still consumed and still select the point.
            e.Handled = true;
            InvalidateVisual();
            return;
        }
        else if (pointHit is { Item2: { } manualPoint })
        {
            selectedManualPointId = manualPoint.Point.Id;
            selectedTransitionPointId = null;
            if (properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
            {
                var delete = new MenuItem { Header = Loc.T("Ui.DeleteVolumePoint") };
                delete.Click += (_, _) => VolumePointDeleteRequested?.Invoke(manualPoint.Song.Song.InstanceId, manualPoint.Point.Id);
                WithRangePaste(new ContextMenu { ItemsSource = new[] { delete } }).Open(this);
            }
            else if (properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            {
                // Keeps the hit song instance, including its visible span, alongside the drag
                // projection.
                manualVolumeSong = manualPoint.Song;
                manualVolumeProjection = new ManualVolumeDragProjection(
                    manualPoint.Song.Song.InstanceId, manualPoint.Point.Id,
                    manualPoint.Point.SourceTimeSeconds, manualPoint.Point.Gain);
                capturedPointer = e.Pointer;
                capturedPointer.Capture(this);
                VolumePointDragStarted?.Invoke(
                    manualPoint.Song.Song.InstanceId,
                    manualPoint.Point.Id,
                    manualPoint.Point.SourceTimeSeconds,
                    manualPoint.Point.Gain);
            }
            e.Handled = true;
            InvalidateVisual();
            return;
        }
        else if (outMarker.item is null
            && properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed
            && e.ClickCount == 1
            && BeginVolumeSegment(pointer, e.Pointer))
        {
            // Reached only for a single left click not on an OUT badge, so a double click can
            // still reach play-from further down.
            e.Handled = true;
            return;
        }
        // LastOrDefault lets the latest matching visible span win when spans in a lane overlap.
        // Both ends are inclusive.
        var lane = LaneAt(pointer.Y);
        var song = Layout.VisibleSongs.LastOrDefault(item => item.Lane == lane && time >= item.ProjectStartSeconds && time <= item.ProjectEndSeconds);
        if (song is not null && properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            // Starts from the calibration menu with range paste added. Each later block prepends
            // its items, so the final order from the top is planned-OUT items, add volume point,
            // add label, then the calibration entries.
            ContextMenu = WithRangePaste(CreateCalibrationMenu(song.Song));
            var labelItem = new MenuItem
            {
                Name = "AddLabelAtBeat",
                Header = Loc.T("Ui.AddLabelAtBeat"),
                IsEnabled = CanEditLabels?.Invoke() ?? true
            };
            labelItem.Click += (_, _) =>
            {
                labelInsertionSong = song.Song.InstanceId;
                LabelInsertionSeconds = time;
                AddLabelAtCurrentPosition();
            };
            ContextMenu.ItemsSource = new object[] { labelItem }.Concat(ContextMenu.Items.Cast<object>()).ToArray();
            // The volume item appears only when the pointer is over a drawn volume segment.
            if (HitVolumeSegment(pointer) is not null)
            {
                var volume = Layout.VolumeSong(song);
                var source = TimelineVisualMetrics.SourceTimeAtProjectTime(volume, time);
                var volumeEnd = volume.Song.BeatGrid.Beats.LastOrDefault()?.SourceTime.TotalSeconds;
                // Snaps only inside the beat grid. With no beats volumeEnd is null, the lifted
                // comparison is false and the raw source time is used. Snapping here is forced on,
                // unlike the planned OUT, which follows MusicalSnapEnabled.
                if (source <= volumeEnd)
                    source = MusicalSnapService.SnapSongSourceTime(song.Song.BeatGrid, source, enabled: true, beatStep: SnapBeatStep);
                // Gain is read at the snapped time when the menu opens, and the closure below
                // sends that captured value.
                var gain = TimelineVolumeCurve.GainAt(song.Song.VolumeAutomation, source, volume.DurationSeconds);
                var volumeItem = new MenuItem
                {
                    Name = "AddVolumePoint",
                    Header = Loc.T("Ui.AddVolumePoint")
                };
                volumeItem.Click += (_, _) =>
                    VolumePointAddRequested?.Invoke(song.Song.InstanceId, source, gain);
                ContextMenu.ItemsSource = new object[] { volumeItem }.Concat(ContextMenu.Items.Cast<object>()).ToArray();
            }
            // Planned-OUT items are offered only on the last song in the project, and only if its
            // grid has at least two beats.
            if (song.Song.InstanceId == Layout.Songs.LastOrDefault()?.Song.InstanceId
                && song.Song.BeatGrid.Beats.Count >= 2)
            {
                var setPlannedOut = new MenuItem
                {
                    Name = "SetPlannedOut",
                    Header = Loc.T("Ui.SetPlannedOutHere"),
                    IsEnabled = CanEditPlannedOut?.Invoke() ?? true
                };
                setPlannedOut.Click += (_, _) => PlannedOutChangeRequested?.Invoke(
                    song.Song.InstanceId,
                    MusicalSnapService.Resolve(
                        song.Song.BeatGrid,
                        TimelineVisualMetrics.SourceTimeAtProjectTime(song, time),
                        MusicalSnapEnabled,
                        beatStep: SnapBeatStep),
                    time);
                var restorePlannedOut = new MenuItem
                {
                    Name = "RestorePlannedOut",
                    Header = Loc.T("Ui.RestoreAutomaticOUT_ACA0A5"),
                    IsEnabled = CanEditPlannedOut?.Invoke() ?? true
                };
                // Restoring sends the automatic OUT position with a null project time.
                restorePlannedOut.Click += (_, _) => PlannedOutChangeRequested?.Invoke(
                    song.Song.InstanceId,
                    SongOutPlanning.State(song.Song).Auto,
                    null);
                ContextMenu.ItemsSource = new object[] { setPlannedOut, restorePlannedOut }
                    .Concat(ContextMenu.Items.Cast<object>()).ToArray();
            }
            // Measurement entries are added last, after all the prepends above.
            AddMeasurementMenu(ContextMenu, song, time, pointer.Y);
            ContextMenu.Open(this);
            e.Handled = true;
            return;
        }
        // Edge trimming runs after the context-menu branch, so right presses never trim and double
        // clicks skip it.
        if (properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed
            && e.ClickCount == 1
            && BeginEdgeTrim(pointer, e.Pointer))
        {
            e.Handled = true;
            return;
        }
        // Nearest OUT marker in the clicked lane by horizontal pixel distance. The default tuple
        // is used when the lane has none.
        var nearbyOut = Layout.Songs.Select((item, index) => (item, index))
            .Where(item => item.item.Lane == lane && item.item.OutMarkerVisible && item.item.Song.BeatGrid.Beats.Count >= 2)
            .OrderBy(item => Math.Abs(Layout.TimeToX(item.item.OutMarkerSeconds, Bounds.Width) - pointer.X))
            .FirstOrDefault();
        // A badge hit found earlier takes precedence over proximity.
        var resolvedOut = outMarker.item is not null ? outMarker : nearbyOut;
        // A marker counts as hit within 11 pixels horizontally, even when its badge is not under
        // the pointer.
        var outHit = resolvedOut.item is not null
            && (HitOutBadge(resolvedOut.item, pointer)
                || Math.Abs(Layout.TimeToX(resolvedOut.item.OutMarkerSeconds, Bounds.Width) - pointer.X) <= 11);
        if (resolvedOut.item is not null && outHit)
        {
            // Transition i leaves song i, so an index with no transition means this song has no
            // outgoing transition and its OUT is a planned OUT.
            if (resolvedOut.index >= Layout.Transitions.Count)
            {
                // When editing is refused the method returns without handling or redrawing.
                if (CanEditPlannedOut?.Invoke() == false)
                    return;
                plannedOutDrag = resolvedOut.item;
                plannedOutCandidate = null;
                outPress = pointer;
                outPressTime = time;
                outOriginalTime = resolvedOut.item.OutMarkerSeconds;
                capturedPointer = e.Pointer;
                capturedPointer.Capture(this);
                e.Handled = true;
                return;
            }
            // The drag starts as pending. outPress and outPressTime record where it began, and
            // outOriginalTime records the marker position to restore from.
            draggingOut = true;
            outDragActive = false;
            outPress = pointer;
            outPressTime = time;
            outOriginalTime = resolvedOut.item.OutMarkerSeconds;
            capturedPointer = e.Pointer;
            capturedPointer.Capture(this);
            var transition = Layout.Transitions[resolvedOut.index].Transition.Id;
            outPressedTransition = transition;
            Layout.SelectTransition(transition);
            TransitionSelected?.Invoke(transition);
            e.Handled = true;
            return;
        }
        // Song 0 has no incoming transition, which is why index 0 is excluded and song i maps to
        // transition i - 1 below.
        var dragSong = Layout.Songs.Select((item, index) => (item, index))
            .Where(item => item.item.Lane == lane && item.item.InMarkerVisible && item.index > 0)
            .OrderBy(item => Math.Abs(Layout.TimeToX(item.item.InSeconds, Bounds.Width) - pointer.X))
            .FirstOrDefault();
        // Uses the same 11-pixel tolerance as the OUT marker.
        if (dragSong.item is not null && Math.Abs(Layout.TimeToX(dragSong.item.InSeconds, Bounds.Width) - pointer.X) <= 11)
        {
            draggingIn = true;
            inPressTime = time;
            inOriginalTime = dragSong.item.InSeconds;
            capturedPointer = e.Pointer;
            capturedPointer.Capture(this);
            var transition = Layout.Transitions[dragSong.index - 1].Transition.Id;
            Layout.SelectTransition(transition);
            TransitionSelected?.Invoke(transition);
            InDragStarted?.Invoke(transition, inOriginalTime);
            e.Handled = true;
            return;
        }
        // Double clicks arrive here because the volume-segment and edge-trim checks require
        // ClickCount == 1.
        if (properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed && e.ClickCount >= 2)
        {
            PlayFromRequested?.Invoke(time);
            e.Handled = true;
            return;
        }
        // Song selection happens for any button, before the transition check, which can add a
        // transition selection on top.
        if (song is not null)
        {
            Layout.SelectSong(song.Song.InstanceId);
            SongSelected?.Invoke(song.Song.InstanceId);
        }
        // A transition counts as hit when the press is within 0.35 seconds of its start. The first
        // one in list order wins.
        var transitionHit = Layout.Transitions.FirstOrDefault(item => Math.Abs(time - item.StartSeconds) < 0.35);
        if (transitionHit is not null)
        {
            Layout.SelectTransition(transitionHit.Transition.Id);
            TransitionSelected?.Invoke(transitionHit.Transition.Id);
        }
        // Only left presses start a range, and song may be null for presses over empty lane space.
        if (properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            BeginRange(song, lane, time, pointer, e.Pointer);
        InvalidateVisual();
    }

    /// <summary>
    /// Places every volume handle where the curve draws it and returns the nearest one within 11
    /// pixels. Only one side of the tuple is non-null.
    /// </summary>
    private (TimelineTransitionVolumePoint? transitionPoint, ManualHit? manualPoint)? HitVolumePoint(Point pointer)
    {
        var candidates = new List<(double distance, TimelineTransitionVolumePoint? transitionPoint, ManualHit? manualPoint)>();
        for (var songIndex = 0; songIndex < Layout.Songs.Count; songIndex++)
        {
            var song = Layout.VolumeSong(Layout.Songs[songIndex]);
            var laneHeight = LaneHeight(song.Lane);
            // The curve baseline sits 22 pixels above the lane bottom, and amplitude is clamped to
            // 12–42. For example, a lane of height 100 gives 56, clamped to 42; height 60 gives
            // 16; height 50 gives 6, raised to 12.
            var baseline = LaneTop(song.Lane) + laneHeight - 22;
            var amplitude = Math.Max(12, Math.Min(42, baseline - LaneTop(song.Lane) - 22));
            foreach (var point in TimelineTransitionVolumeCurve.PointsForSong(Layout, songIndex, transitionVolumeProjection))
            {
                // Skips transition points outside every visible span of this song instance. The
                // 1e-6 margin keeps points exactly on a span edge.
                if (!Layout.VisibleSongs.Any(s =>
                    s.Song.InstanceId == song.Song.InstanceId
                    && point.ProjectSeconds >= s.ProjectStartSeconds - 1e-6
                    && point.ProjectSeconds <= s.ProjectEndSeconds + 1e-6))
                    continue;
                var manualGain = TimelineVolumeCurve.GainAt(
                    ProjectedManualPoints(song),
                    point.SourceTimeSeconds,
                    song.DurationSeconds);
                // Multiplies manual automation, the point's own gain and the companion song's gain
                // so the hit position matches the drawn height during drags.
                var displayedGain = manualGain * point.Gain
                    * TimelineTransitionGain.CompanionGain(Layout, songIndex, point.Side, point.ProjectSeconds, transitionVolumeProjection);
                candidates.Add((Distance(
                    pointer,
                    Layout.TimeToX(point.ProjectSeconds, Bounds.Width),
                    baseline - displayedGain * amplitude), point, null));
            }
            // One pass per distinct visible span start, so a song shown in several spans offers
            // its manual points in each span. Duplicate spans are skipped.
            foreach (var automatedSong in Layout.VisibleSongs
                .Where(visible => visible.Song.InstanceId == song.Song.InstanceId)
                .Select(Layout.VolumeSong)
                .DistinctBy(visible => visible.ProjectStartSeconds))
            foreach (var point in ProjectedManualPoints(automatedSong))
            {
                var projected = TimelineVisualMetrics.ProjectTimeAtSourceTime(automatedSong, point.SourceTimeSeconds);
                // Points that project outside this span are not drawn there, so they cannot be
                // hit.
                if (projected < automatedSong.ProjectStartSeconds || projected > automatedSong.ProjectEndSeconds)
                    continue;
                var displayedGain = TimelineTransitionGain.AutomaticGain(Layout, songIndex, projected, transitionVolumeProjection) * point.Gain;
                candidates.Add((Distance(
                    pointer,
                    Layout.TimeToX(projected, Bounds.Width),
                    baseline - displayedGain * amplitude), null, new ManualHit(automatedSong, songIndex, point)));
            }
        }
        if (candidates.Count == 0) return null;
        var nearest = candidates.OrderBy(candidate => candidate.distance).First();
        // OrderBy is stable, so on equal distance the candidate added first wins. Within a song,
        // transition points are added before manual points.
        return nearest.distance <= 11 ? (nearest.transitionPoint, nearest.manualPoint) : null;
    }

    /// <summary>
    /// Euclidean pixel distance; for example, offsets of 3 and 4 give 5.
    /// </summary>
    private static double Distance(Point pointer, double x, double y)
        => Math.Sqrt(Math.Pow(x - pointer.X, 2) + Math.Pow(y - pointer.Y, 2));
}
