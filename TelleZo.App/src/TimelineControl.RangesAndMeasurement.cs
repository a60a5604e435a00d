/*
 * Draws loop-repeat previews, a time-measurement ruler and the lane headers with their monitoring
 * buttons, and handles range selection with copy, cut, paste, delete and undo/redo keys. A left
 * press runs BeginRange, which captures the pointer and stores the insertion point. MoveRange
 * grows a selection once the drag passes 3 px, EndRange finishes it, and CancelRangePreview
 * restores what BeginRange saved. Segment edits are never applied here: they are computed against
 * EditProject and raised through SegmentEditRequested with Before set to the current project. A
 * measurement starts through BeginTimeMeasurement, is fixed by a later left press and cleared by
 * the next press after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;
public sealed partial class TimelineControl : Control
{
    /// <summary>
    /// Draws LoopPreviewCopies repeats of loopReference's parts laid end to end from range.EndQn,
    /// each as a faded, clipped redraw of the song with a green frame and ↻ mark. For example,
    /// parts of 4 and 2 QN after EndQn 16 give 16–20, 20–22, then 22–26 and 26–28 for the second
    /// copy.
    /// </summary>
    void DrawLoopPreview(DrawingContext context, double laneHeight)
    {
        if (loopRange is not { } range || loopReference is null) return;
        // DrawSong needs the song's index, so the position is looked up; a range whose song is not
        // in the layout draws nothing.
        var songIndex = Layout.Songs.ToList().FindIndex(s => s.Song.InstanceId == range.SongInstanceId);
        if (songIndex < 0) return;
        var song = Layout.Songs[songIndex];
        var start = range.EndQn;
        for (var copy = 0; copy < LoopPreviewCopies; copy++)
        foreach (var part in loopReference.Parts)
        {
            // The segment is built at the current start before start moves on by the part's
            // length, so afterwards start holds this part's end beat, which gives the right edge.
            var segment = new PasteSegment(Guid.Empty, part, start, true);
            start += part.DurationQn();
            var mapping = segment.Mapping(Layout.Clock);
            var x = Layout.TimeToX(Layout.Clock.TimeAtBeat(segment.StartProjectQn), Bounds.Width);
            var end = Layout.TimeToX(Layout.Clock.TimeAtBeat(start), Bounds.Width);
            // Parts that are fully off screen are skipped, but start has already advanced, so the
            // following parts keep their positions.
            if (end < 0 || x > Bounds.Width) continue;
            // The laneHeight argument is replaced by the height of the song's own lane.
            laneHeight = LaneHeight(song.Lane);
            var preview = new Rect(x, LaneTop(song.Lane), Math.Max(0, end - x), laneHeight - 4);
            // The clip keeps the redrawn song inside the preview box, and the song record is
            // copied with the preview segment and mapping swapped in.
            using (context.PushClip(preview)) using (context.PushOpacity(.65)) DrawSong(context, Layout, songIndex, Bounds.Width, laneHeight, song with { Segment = segment, Mapping = mapping });
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 135, 221, 126)), new Pen(Brushes.LightGreen), preview);
            context.DrawText(new("↻", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 12, Brushes.LightGreen), new(x + 4, preview.Top + 3));
        }
        if (LoopExtensionHandleBounds is { } handle)
        {
            context.FillRectangle(Brushes.LightGreen, handle, 3);
            var text = new FormattedText($"↻ +{LoopPreviewCopies}", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 12, Brushes.LightGreen);
            // The inner Math.Max keeps the clamp's upper bound at or above 0 when the label is
            // wider than the control, since Math.Clamp throws when max is below min.
            context.DrawText(text, new(Math.Clamp(handle.Right + 5, 0, Math.Max(0, Bounds.Width - text.Width)), handle.Top + 27));
        }
    }
    /// <summary>
    /// Null while no measurement is active.
    /// </summary>
    public TimelineMeasurement? Measurement { get; private set; }
    public void BeginTimeMeasurement(double anchorSeconds, double y = 30)
    {
        // Rejects NaN and infinities so the ruler never gets a non-drawable anchor.
        if (!double.IsFinite(anchorSeconds)) throw new ArgumentOutOfRangeException(nameof(anchorSeconds));
        Measurement = new(anchorSeconds);
        measurementY = y;
        Focus();
        InvalidateVisual();
    }
    public void ClearTimeMeasurement() { Measurement = null; InvalidateVisual(); }
    /// <summary>
    /// Returns true only when it consumes the press. A fixed measurement is cleared by any left or
    /// right press, and false is returned so the press still reaches other handlers. An unfixed one
    /// ignores right presses and is fixed at the pointer's time by a left press.
    /// </summary>
    bool MeasurementPointer(Point pointer, PointerUpdateKind kind)
    {
        if (Measurement is null || kind is not (PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.RightButtonPressed)) return false;
        if (Measurement.IsFixed) { ClearTimeMeasurement(); return false; }
        if (kind is not PointerUpdateKind.LeftButtonPressed) return false;
        Measurement.Fix(Layout.XToTime(pointer.X, Bounds.Width));
        InvalidateVisual();
        return true;
    }
    /// <summary>
    /// Maps the song's beat-grid beats to project time, keeps those inside the song's project span
    /// (1e-9 tolerance), and anchors at the beat nearest the click. For example, beats at 10.0,
    /// 10.5 and 11.0 with a click at 10.6 anchor at 10.5.
    /// </summary>
    void AddMeasurementMenu(ContextMenu menu, TimelineSong song, double time, double y)
    {
        var grid = song.Song.BeatGrid.Beats.Select(b => TimelineVisualMetrics.ProjectTimeAtSourceTime(song, b.SourceTime.TotalSeconds))
            .Where(t => t >= song.ProjectStartSeconds - 1e-9 && t <= song.ProjectEndSeconds + 1e-9).ToArray();
        // A song with no beats in its visible span gets no measure entry.
        if (grid.Length == 0) return;
        var anchor = grid.MinBy(t => Math.Abs(t - time));
        var measure = new MenuItem { Name = "MeasureTimeFromHere", Header = Loc.T("Ui.MeasureTimeFromHere") };
        measure.Click += (_, _) => BeginTimeMeasurement(anchor, y);
        // ItemsSource is rebuilt so the measure entry comes first, ahead of the existing items.
        menu.ItemsSource = new object[] { measure }.Concat(menu.Items.Cast<object>()).ToArray();
    }
    void DrawTimeMeasurement(DrawingContext context)
    {
        if (Measurement is null) return;
        var x1 = Layout.TimeToX(Measurement.AnchorSeconds, Bounds.Width);
        var x2 = Layout.TimeToX(Measurement.EndSeconds, Bounds.Width);
        // Keeps the ruler between 18 px from the top and 12 px from the bottom; Math.Max stops the
        // bounds from crossing on very short controls.
        var y = Math.Clamp(measurementY, 18, Math.Max(18, Bounds.Height - 12));
        var pen = new Pen(Brush.Parse("#d9e995"));
        context.DrawLine(pen, new(x1, y - 5), new(x1, y + 5));
        context.DrawLine(pen, new(x2, y - 5), new(x2, y + 5));
        context.DrawLine(pen, new(x1, y), new(x2, y));
        var text = new FormattedText(Measurement.Caption, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new("Segoe UI"), 12, pen.Brush);
        // Centres the label on the visible part of the ruler, then keeps it 2 px inside the edges.
        // For example, width 800, x1 -100 and x2 300 clamp to 0 and 300; the midpoint is 150, so a
        // 60 px label starts at 120.
        var labelX = Math.Clamp((Math.Clamp(x1, 0, Bounds.Width) + Math.Clamp(x2, 0, Bounds.Width)) / 2 - text.Width / 2, 2, Math.Max(2, Bounds.Width - text.Width - 2));
        context.FillRectangle(Brush.Parse("#17232c"), new(labelX - 3, y - text.Height / 2, text.Width + 6, text.Height));
        context.DrawText(text, new(labelX, y - text.Height / 2));
    }
    /// <summary>
    /// Returns a new array on each read, so callers cannot change the muted set.
    /// </summary>
    public IReadOnlyCollection<int> MonitoringMutedLanes => monitoringMutedLanes.ToArray();
    public event Action? MonitoringChanged;
    public void ToggleMonitoring(int lane)
    {
        if (lane is < 0 or >= TimelineLayout.LaneCount) throw new ArgumentOutOfRangeException(nameof(lane));
        // HashSet.Add returns false when the lane is already muted, so the same call toggles it
        // off by removing it.
        if (!monitoringMutedLanes.Add(lane)) monitoringMutedLanes.Remove(lane);
        MonitoringChanged?.Invoke();
        InvalidateVisual();
    }
    /// <summary>
    /// Each lane's ON/OFF button sits in the header, 23 px below the lane top.
    /// </summary>
    Rect MonitoringBounds(int lane) => new(4, LaneTop(lane) + 23, 34, 17);
    bool MonitoringPointer(Point pointer, PointerUpdateKind kind)
    {
        if (kind != PointerUpdateKind.LeftButtonPressed) return false;
        // Only left presses count, and the first lane whose button contains the pointer is
        // toggled.
        for (var lane = 0; lane < TimelineLayout.LaneCount; lane++) if (MonitoringBounds(lane).Contains(pointer)) { ToggleMonitoring(lane); return true; }
        return false;
    }
    void DrawLaneHeaders(DrawingContext context)
    {
        context.FillRectangle(Brush.Parse("#101a22"), new(0, 0, TimelineLayout.LaneHeaderWidth, Bounds.Height));
        // The half-pixel x centres a 1 px line on a pixel column so it draws sharp.
        context.DrawLine(new Pen(Brush.Parse("#344854")), new(45.5, 0), new(45.5, Bounds.Height));
        for (var lane = 0; lane < TimelineLayout.LaneCount; lane++)
        {
            // Lanes are shown numbered from 1.
            var text = new FormattedText($"{lane + 1}", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Brush.Parse("#a9bac4"));
            context.DrawText(text, new(15, LaneTop(lane) + 7));
            DrawMonitoring(context, lane);
        }
    }
    void DrawMonitoring(DrawingContext context, int lane)
    {
        var bounds = MonitoringBounds(lane);
        // A lane in the muted set shows OFF in a warm colour, otherwise ON.
        var muted = monitoringMutedLanes.Contains(lane);
        context.FillRectangle(Brush.Parse("#17232c"), bounds);
        var label = new FormattedText(muted ? "OFF" : "ON", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new("Segoe UI"), 10, Brush.Parse(muted ? "#e0ad76" : "#91b1bc"));
        context.DrawText(label, new(bounds.X + 3, bounds.Y + 1));
    }
    public SongRange? SelectedRange { get; private set; }
    public SongSegmentClipboard? SegmentClipboard { get; private set; }
    public double? InsertionBeat { get; private set; }
    /// <summary>
    /// Null while an edge trim is active or no insertion beat is set; otherwise the beat is turned
    /// into project time, then into x.
    /// </summary>
    public double? InsertionMarkerX => !IsTrimmingEdge && InsertionBeat is { } beat ? Layout.TimeToX(Layout.Clock.TimeAtBeat(beat), Bounds.Width) : null;
    public int InsertionLane { get; private set; }
    public Guid? InsertionSongInstanceId { get; private set; }
    public event Action<SongSegmentEdit>? SegmentEditRequested;
    public event Action<bool>? SegmentHistoryRequested;
    public event Action? ClipboardChanged;
    /// <summary>
    /// Unlike CopyRange, this does not raise ClipboardChanged.
    /// </summary>
    public void RestoreClipboard(SongSegmentClipboard? value) => SegmentClipboard = value;
    public event Action<string>? RangeStatus;
    /// <summary>
    /// A project without Segments gets them built by MusicalPaste.FromProject, with each
    /// reference's End set to the musical position at the source song's full duration. A project
    /// that already has segments is used as it is. First throws InvalidOperationException when a
    /// segment's source song is missing from Layout.Songs.
    /// </summary>
    PremierProject EditProject => Layout.Project.Segments is null ? Layout.Project with { Segments = [.. MusicalPaste.FromProject(Layout.Project).Segments.Select(s => { var duration = Layout.Songs.First(song => song.Song.InstanceId == s.Reference.Source.InstanceId).DurationSeconds; return s with { Reference = s.Reference with { End = MusicalSnapService.Resolve(s.Reference.Source.BeatGrid, duration, false, 0.65, 1) } }; })] } : Layout.Project;
    (double Beat, MusicalTuple Tuple) ResolveRange(TimelineSong song, double seconds)
    {
        var source = TimelineVisualMetrics.SourceTimeAtProjectTime(song, seconds);
        var tuple = MusicalSnapService.Resolve(song.Song.BeatGrid, source, MusicalSnapEnabled, 0.65, SnapBeatStep);
        var projectSeconds = Math.Clamp(TimelineVisualMetrics.ProjectTimeAtSourceTime(song, tuple.SourceTimeSeconds), song.ProjectStartSeconds, song.ProjectEndSeconds);
        return (Layout.Clock.BeatsAt(projectSeconds), tuple);
    }
    void BeginRange(TimelineSong? song, int lane, double seconds, Point pointer, IPointer device)
    {
        // Saved so that Escape during the drag can restore the earlier insertion point.
        insertionBefore = (InsertionBeat, InsertionSongInstanceId, InsertionLane);
        InsertionLane = lane; InsertionSongInstanceId = song?.Song.InstanceId;
        // A press off any song snaps against the visible song whose start is nearest, but
        // InsertionSongInstanceId stays null.
        var targetSong = song ?? Layout.VisibleSongs.MinBy(s => Math.Abs(s.ProjectStartSeconds - seconds));
        InsertionBeat = MusicalSnapEnabled && targetSong is not null ? ResolveRange(targetSong, seconds).Beat : Layout.Clock.BeatsAt(seconds);
        rangeBefore = SelectedRange;
        // Capturing the pointer keeps move and release events coming when the drag leaves the
        // control.
        rangePointerStart = pointer; rangeSong = song; rangeAnchor = InsertionBeat.Value; rangePointerDown = true; capturedPointer = device; device.Capture(this);
        // A simple click is an insertion request, never a range selection.
        SelectedRange = null;
    }
    bool MoveRange(Point pointer, double seconds)
    {
        if (!rangePointerDown) return false;
        // A selection starts only when the press was on a song and the pointer has moved at least
        // 3 px sideways. Once started, every later move updates it.
        if (rangeSong is { } startSong && (SelectedRange is not null || Math.Abs(pointer.X - rangePointerStart.X) >= 3))
        {
            // Several visible entries can share the instance id. The one containing the time is
            // used, or else the one with the nearest start or end.
            var songs = Layout.VisibleSongs.Where(s => s.Song.InstanceId == rangeSong.Song.InstanceId).ToArray();
            var targetSong = songs.FirstOrDefault(s => seconds >= s.ProjectStartSeconds && seconds <= s.ProjectEndSeconds) ?? songs.MinBy(s => Math.Min(Math.Abs(s.ProjectStartSeconds - seconds), Math.Abs(s.ProjectEndSeconds - seconds)))!;
            var resolved = ResolveRange(targetSong, seconds);
            // Min/Max keep StartQn ≤ EndQn when dragging left: an anchor of 8 and a pointer beat
            // of 5 give 5–8.
            SelectedRange = new(rangeSong.Song.InstanceId, Math.Min(rangeAnchor, resolved.Beat), Math.Max(rangeAnchor, resolved.Beat));
            // Reports the length in beats, then the master beat index, the grid beat index, or
            // free when neither index is set.
            RangeStatus?.Invoke(Loc.T("Ui.Selection00Beats", SelectedRange.EndQn - SelectedRange.StartQn) + (resolved.Tuple.MasterBeatIndex >= 0 ? $"Master {resolved.Tuple.MasterBeatIndex}" : resolved.Tuple.BeatIndex >= 0 ? Loc.T("Ui.Beat0", resolved.Tuple.BeatIndex) : Loc.T("Ui.Free")));
        }
        // Returns true even below the drag threshold, so the move is treated as handled.
        InvalidateVisual(); return true;
    }
    bool EndRange(Point pointer)
    {
        if (!rangePointerDown) return false;
        // Applies the release position once more before the drag state is cleared.
        MoveRange(pointer, Layout.XToTime(pointer.X, Bounds.Width));
        rangePointerDown = false; rangeSong = null; ReleasePointer(); InvalidateVisual(); return true;
    }
    public void ClearRange()
    {
        CancelEdgeTrim();
        CancelLoopExtension();
        SelectedRange = null; rangePointerDown = false; rangeSong = null; ReleasePointer(); InvalidateVisual();
    }
    public void CopyRange()
    {
        if (CanEditLabels?.Invoke() == false) return;
        var range = SelectedRange;
        // Missing or near-empty ranges (under 1e-7 beats) do nothing.
        if (range is null || range.EndQn - range.StartQn < .0000001) return;
        // On failure the message goes to RangeStatus and the clipboard keeps its old contents.
        try { SegmentClipboard = SongSegmentEditing.Copy(EditProject, range); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { RangeStatus?.Invoke(Loc.Error(ex)); return; }
        ClipboardChanged?.Invoke();
        RangeStatus?.Invoke(Loc.T("Ui.Copied00Beats", SegmentClipboard.Parts.Sum(p => p.DurationQn())));
    }
    public void PasteRange()
    {
        if (CanEditLabels?.Invoke() == false) return;
        // The action name is set before the checks below, so it changes even when nothing is
        // pasted.
        SegmentActionName = Loc.T("Ui.PasteSegment_EE0CBC");
        if (SegmentClipboard is null || InsertionBeat is not { } beat) return;
        var target = InsertionSongInstanceId;
        // A paste is accepted only into the song instance the clipboard was copied from.
        if (target != SegmentClipboard.SongInstanceId) { RangeStatus?.Invoke("Este trecho só pode ser colado na mesma música."); return; }
        if (!SongSegmentEditing.CanPaste(EditProject, SegmentClipboard, target.Value, beat)) return;
        // Before is the current Layout.Project rather than EditProject, so undoing returns to the
        // project as it was shown.
        try { SegmentEditRequested?.Invoke(SongSegmentEditing.Paste(EditProject, SegmentClipboard, target.Value, beat) with { Before = Layout.Project }); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { RangeStatus?.Invoke(Loc.Error(ex)); }
    }
    public void DeleteRange()
    {
        if (CanEditLabels?.Invoke() == false) return;
        SegmentActionName = Loc.T("Ui.DeleteSegment_5A35A5");
        var range = SelectedRange;
        if (range is null || range.EndQn - range.StartQn < .0000001) return;
        try { SegmentEditRequested?.Invoke(SongSegmentEditing.Delete(EditProject, range) with { Before = Layout.Project }); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { RangeStatus?.Invoke(Loc.Error(ex)); }
    }
    public void CutRange()
    {
        if (CanEditLabels?.Invoke() == false) return;
        var range = SelectedRange;
        if (range is null || range.EndQn - range.StartQn < .0000001) return;
        try
        {
            // Copy and Delete are both computed before any state changes, so if either throws, the
            // clipboard and the project stay as they were.
            var clipboard = SongSegmentEditing.Copy(EditProject, range);
            var edit = SongSegmentEditing.Delete(EditProject, range) with { Before = Layout.Project };
            SegmentClipboard = clipboard;
            SegmentActionName = Loc.T("Ui.CutSegment_3F5E38");
            SegmentEditRequested?.Invoke(edit);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { RangeStatus?.Invoke(Loc.Error(ex)); }
    }
    /// <summary>
    /// Escape during a drag restores the selection and insertion point that BeginRange saved.
    /// </summary>
    void CancelRangePreview()
    {
        if (!rangePointerDown) return;
        SelectedRange = rangeBefore; rangePointerDown = false; rangeSong = null;
        InsertionBeat = insertionBefore.Beat; InsertionSongInstanceId = insertionBefore.Song; InsertionLane = insertionBefore.Lane;
        ReleasePointer(); InvalidateVisual();
    }
    bool HandleRangeKey(KeyEventArgs e)
    {
        // Loop keys are tried first. The Ctrl checks compare the modifiers exactly, so for example
        // Ctrl+Shift+C does not copy.
        if (HandleLoopKey(e)) return true;
        if (e.Key == Key.Escape && rangePointerDown) { CancelRangePreview(); e.Handled = true; return true; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.C) { CopyRange(); e.Handled = true; return true; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.X) { CutRange(); e.Handled = true; return true; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.V) { PasteRange(); e.Handled = true; return true; }
        // Ctrl+Z asks for undo (false); Ctrl+Y or Ctrl+Shift+Z asks for redo (true).
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Z) { SegmentHistoryRequested?.Invoke(false); e.Handled = true; return true; }
        if ((e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Y) || (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.Z)) { SegmentHistoryRequested?.Invoke(true); e.Handled = true; return true; }
        if (e.Key == Key.Delete && SelectedRange is not null) { DeleteRange(); e.Handled = true; return true; }
        return false;
    }
    /// <summary>
    /// On a right press, the press counts as in range when its beat falls inside the selection and
    /// a visible entry of the selected song sits in the clicked lane. If the clipboard is filled,
    /// the insertion target moves to the click even when no menu opens, so a later paste lands
    /// there. Returning false lets other menus open.
    /// </summary>
    bool TryRangeMenu(Point pointer, PointerUpdateKind kind)
    {
        if (kind != PointerUpdateKind.RightButtonPressed) return false;
        var lane = LaneAt(pointer.Y);
        var beat = Layout.Clock.BeatsAt(Layout.XToTime(pointer.X, Bounds.Width));
        var range = SelectedRange;
        var inRange = range is not null && beat >= range.StartQn && beat <= range.EndQn && Layout.VisibleSongs.Any(s => s.Song.InstanceId == range.SongInstanceId && s.Lane == lane);
        if (!inRange && SegmentClipboard is null) return false;
        InsertionLane = lane;
        // LastOrDefault takes the last song in the lane that covers the clicked time.
        var target = Layout.VisibleSongs.LastOrDefault(s => s.Lane == lane && Layout.XToTime(pointer.X, Bounds.Width) is var time && time >= s.ProjectStartSeconds && time <= s.ProjectEndSeconds);
        InsertionSongInstanceId = target?.Song.InstanceId;
        InsertionBeat = MusicalSnapEnabled && target is not null ? ResolveRange(target, Layout.XToTime(pointer.X, Bounds.Width)).Beat : beat;
        if (!inRange) return false;
        var copy = new MenuItem { Header = Loc.T("Ui.Copy"), IsEnabled = inRange };
        copy.Click += (_, _) => CopyRange();
        var delete = new MenuItem { Header = Loc.T("Ui.Delete"), IsEnabled = inRange };
        delete.Click += (_, _) => DeleteRange();
        var items = new List<MenuItem>();
        if (inRange) { items.Add(copy); items.Add(delete); AddLoopMenu(items); }
        if (items.Count == 0) return false;
        // The menu is passed through WithRangePaste before it is opened.
        ContextMenu = WithRangePaste(new ContextMenu { ItemsSource = items });
        ContextMenu.Open(this);
        return true;
    }
}
