/*
 * Builds a timeline's tempo curve and draws it as an editable BPM lane. Points turns each song
 * into an In point, its custom automation points and an Out point, all in project seconds and
 * sorted by time. ClampMove, MoveWithinNeighbors and ReturnTransitionToAuto use that sorted list
 * to keep points in order or to reset a transition's tempo. TempoLaneControl draws the list from
 * its Layout and hit-tests against it. The control does not change the project itself: on
 * right-click menus, double-clicks and drags it raises events, and their handlers make the edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public static class TimelineTempoCurve
{
    /// <summary>
    /// An In point sits at the song's source in-time plus InBpmOffsetSeconds when set. Otherwise,
    /// for every song but the first, it sits at the end of the previous transition. For example, a
    /// song starting at 100 with InSeconds 108 and an offset of 2 gets source time 10 and project
    /// time 110. The last song's Out point comes from FinalOutTempoSeconds and ignores its own
    /// offset. A missing In or Out BPM falls back to OriginalBpm.
    /// </summary>
    public static IReadOnlyList<TimelineTempoPoint> Points(TimelineLayout layout)
    {
        var points = new List<TimelineTempoPoint>();
        for (var i = 0; i < layout.Songs.Count; i++)
        {
            var s = layout.Songs[i];
            var song = s.Song;
            var sourceIn = s.InSeconds - s.StartSeconds;
            var inTempoSource = song.InBpmOffsetSeconds is { } inOffset ? sourceIn + inOffset : i > 0 ? layout.Transitions[i - 1].EndSeconds - s.StartSeconds : sourceIn;
            points.Add(new TimelineTempoPoint(song.InstanceId, Guid.Empty, TempoPointKind.In, s.StartSeconds + inTempoSource, inTempoSource, song.InBpm ?? song.OriginalBpm));
            points.AddRange(song.TempoAutomation.Select(p => new TimelineTempoPoint(song.InstanceId, p.Id, TempoPointKind.Custom, s.StartSeconds + p.SourceTimeSeconds, p.SourceTimeSeconds, p.Bpm)));
            var sourceOut = s.OutSeconds - s.StartSeconds;
            var outTempoSource = i == layout.Songs.Count - 1 ? ProjectMusicalTiming.FinalOutTempoSeconds(layout.Project) - s.StartSeconds : sourceOut + (song.OutBpmOffsetSeconds ?? 0);
            points.Add(new TimelineTempoPoint(song.InstanceId, Guid.Empty, TempoPointKind.Out, s.StartSeconds + outTempoSource, outTempoSource, song.OutBpm ?? song.OriginalBpm));
        }
        return points.OrderBy(p => p.ProjectSeconds).ToArray();
    }

    /// <summary>
    /// In and Out points both carry Guid.Empty, so Kind is what tells them apart within one song.
    /// </summary>
    static bool SamePoint(TimelineTempoPoint a, TimelineTempoPoint b) => a.SongInstanceId == b.SongInstanceId && a.PointId == b.PointId && a.Kind == b.Kind;
    /// <summary>
    /// A point that is not found keeps its position. Otherwise the move is bounded one microsecond
    /// inside each neighbour, with no bound past the first or last point. For neighbours at 10 and
    /// 20, a request of 25 gives 19.999999. The Min and Max with the current time stop a point that
    /// already overlaps a neighbour from being pulled further.
    /// </summary>
    public static double ClampMove(TimelineLayout layout, TimelineTempoPoint point, double requested)
    {
        var points = Points(layout);
        var index = points.ToList().FindIndex(p => SamePoint(p, point));
        if (index < 0) return point.ProjectSeconds;
        var current = points[index].ProjectSeconds;
        var lower = index == 0 ? double.NegativeInfinity : Math.Min(current, points[index - 1].ProjectSeconds + .000001);
        var upper = index == points.Count - 1 ? double.PositiveInfinity : Math.Max(current, points[index + 1].ProjectSeconds - .000001);
        return Math.Clamp(requested, lower, upper);
    }

    /// <summary>
    /// Clamps the requested source time to the song's span, then between the point's neighbours. It
    /// stores the result as an offset for In and Out points, or as a new time for a custom point,
    /// then re-sorts that automation. Any change that AlignTempoChange rejects, or that would
    /// reorder the points, returns the project unchanged.
    /// </summary>
    public static PremierProject MoveWithinNeighbors(PremierProject project, TimelineTempoPoint point, double requestedSource)
    {
        var oldLayout = new TimelineLayout(project, 1600, null);
        // Single throws unless exactly one song has this instance id.
        var item = oldLayout.Songs.Single(s => s.Song.InstanceId == point.SongInstanceId); if (!double.IsFinite(requestedSource)) return project;
        var requested = Math.Clamp(item.StartSeconds + requestedSource, item.StartSeconds, item.StartSeconds + item.DurationSeconds);
        var source = ClampMove(oldLayout, point, requested) - item.StartSeconds;
        var songs = project.Playlist.Songs.Select(song => song.InstanceId != point.SongInstanceId ? song
            : point.Kind == TempoPointKind.In ? song with { InBpmOffsetSeconds = source - (item.InSeconds - item.StartSeconds) }
            : point.Kind == TempoPointKind.Out ? song with
            {
                // The final point is read from this project's layout, since a drag hands in the
                // point as it was when the drag began.
                OutBpmOffsetSeconds = source - (oldLayout.Songs[^1].Song.InstanceId == song.InstanceId
                    ? Points(oldLayout).Single(p => SamePoint(p, point)).ProjectSeconds - item.StartSeconds - (song.OutBpmOffsetSeconds ?? 0)
                    : item.OutSeconds - item.StartSeconds)
            }
            : song with { TempoAutomation = [.. song.TempoAutomation.Select(p => p.Id == point.PointId ? p with { SourceTimeSeconds = source } : p).OrderBy(p => p.SourceTimeSeconds)] }).ToArray();
        PremierProject moved;
        try { moved = ProjectMusicalTiming.AlignTempoChange(project, project with { Playlist = project.Playlist with { Songs = songs } }); } catch (InvalidOperationException) { return project; }
        // Each point is looked up again in the new layout, in its old order, so any change in
        // order shows up as a descreasing time.
        var after = Points(new TimelineLayout(moved, 1600, null)); var before = Points(oldLayout); var times = before.Select(p => after.Single(a => SamePoint(a, p)).ProjectSeconds).ToArray();
        // A drop of more than one microsecond between neighbours means the move reordered points,
        // so the move is discarded.
        return times.Zip(times.Skip(1)).Any(p => p.First > p.Second + .000001) ? project : moved;
    }

    /// <summary>
    /// Transition i joins songs i and i+1. The reset removes custom points of both songs that fall
    /// within the span covered by the transition and its current Out and In points, bounds
    /// included. It then clears the explicit Out and In BPM and offsets, so Points falls back to
    /// OriginalBpm and the transition end.
    /// </summary>
    public static PremierProject ReturnTransitionToAuto(PremierProject project, TransitionId id)
    {
        var index = project.Playlist.Transitions.ToList().FindIndex(t => t.Id == id); if (index < 0) throw new KeyNotFoundException();
        var layout = new TimelineLayout(project, 1600, null); var transition = layout.Transitions[index]; var points = Points(layout);
        var outgoing = points.Single(p => p.SongInstanceId == layout.Songs[index].Song.InstanceId && p.Kind == TempoPointKind.Out);
        var incoming = points.Single(p => p.SongInstanceId == layout.Songs[index + 1].Song.InstanceId && p.Kind == TempoPointKind.In);
        var first = Math.Min(transition.StartSeconds, Math.Min(outgoing.ProjectSeconds, incoming.ProjectSeconds));
        var last = Math.Max(transition.EndSeconds, Math.Max(outgoing.ProjectSeconds, incoming.ProjectSeconds));
        var songs = project.Playlist.Songs.ToArray();
        for (var i = index; i <= index + 1; i++) { var item = layout.Songs[i]; songs[i] = songs[i] with { TempoAutomation = [.. songs[i].TempoAutomation.Where(p => item.StartSeconds + p.SourceTimeSeconds < first || item.StartSeconds + p.SourceTimeSeconds > last)] }; }
        songs[index] = songs[index] with { OutBpm = null, OutBpmOffsetSeconds = null };
        songs[index + 1] = songs[index + 1] with { InBpm = null, InBpmOffsetSeconds = null };
        return project with { Playlist = project.Playlist with { Songs = songs } };
    }
    /// <summary>
    /// Reads the tempo at a project time through a MusicalTempoClock built from the points' times
    /// and BPMs.
    /// </summary>
    public static double BpmAt(IReadOnlyList<TimelineTempoPoint> points, double seconds) => new MusicalTempoClock(points.Select(p => new TempoMapPoint(p.ProjectSeconds, p.Bpm)).ToArray()).BpmAt(seconds);
}

public sealed class TempoLaneControl : Control
{
    /// <summary>
    /// The point as it was when pressed. Move events keep reporting this copy even if Layout is
    /// replaced during the drag.
    /// </summary>
    TimelineTempoPoint? dragging;
    /// <summary>
    /// Kept so that CancelMove can release the capture without pointer event args.
    /// </summary>
    IPointer? dragPointer;
    public TimelineLayout Layout { get; set; }
    public event Action<TimelineTempoPoint, PixelPoint>? EditRequested;
    public event Action<Guid, double, PixelPoint>? AddRequested;
    public event Action<TimelineTempoPoint>? DeleteRequested;
    public event Action<TimelineTempoPoint, double>? MoveRequested;
    public event Action? MoveCompleted;
    public event Action? MoveCanceled;
    public event Action<TransitionId>? ReturnAutoRequested;
    /// <summary>
    /// Escape and a lost capture both cancel a drag. Focus is taken on press so that Escape reaches
    /// this handler.
    /// </summary>
    public TempoLaneControl(TimelineLayout layout) { Layout = layout; Height = 46; ClipToBounds = true; Focusable = true; PointerPressed += OnPressed; PointerMoved += OnMoved; PointerReleased += OnReleased; KeyDown += (_, e) => { if (e.Key == Key.Escape && dragging != null) { CancelMove(); e.Handled = true; } }; PointerCaptureLost += (_, _) => { if (dragging != null) CancelMove(); }; }
    public override void Render(DrawingContext c)
    {
        base.Render(c); var w = Bounds.Width; var h = Bounds.Height;
        c.FillRectangle(new SolidColorBrush(Color.Parse("#101920")), new Rect(Bounds.Size)); c.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#32434d")), 1), new Point(0, 0), new Point(w, 0));
        c.DrawText(new FormattedText("BPM", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10, new SolidColorBrush(Color.Parse("#9db0b9"))), new Point(6, 5));
        var points = TimelineTempoCurve.Points(Layout); if (points.Count == 0) return;
        // The scale runs from 10 BPM below the lowest point, but never below 40, to 10 BPM above
        // the highest.
        var min = Math.Max(40, points.Min(p => p.Bpm) - 10.0); var max = points.Max(p => p.Bpm) + 10.0;
        // Maps min to h-13 and max to h-13-(h-28). At the default height of 46, that is y 33 and y
        // 18. The divisor is kept at 1 or more.
        double Y(double bpm) => h - 13 - (bpm - min) / Math.Max(1, max - min) * (h - 28);
        var pen = new Pen(new SolidColorBrush(Color.Parse("#b6d84a")), 1.35);
        for (var i = 1; i < points.Count; i++) c.DrawLine(pen, new Point(Layout.TimeToX(points[i - 1].ProjectSeconds, w), Y(points[i - 1].Bpm)), new Point(Layout.TimeToX(points[i].ProjectSeconds, w), Y(points[i].Bpm)));
        // Right edges of the labels in the top and bottom rows.
        var labelEnds = new double[] { double.NegativeInfinity, double.NegativeInfinity };
        foreach (var p in points)
        {
            // Points more than 20 px outside the lane are not drawn, although the curve segments
            // to them are.
            var x = Layout.TimeToX(p.ProjectSeconds, w); var y = Y(p.Bpm); if (x < -20 || x > w + 20) continue;
            var color = p.Kind == TempoPointKind.Custom ? Color.Parse("#e6ef7a") : Color.Parse("#b6d84a");
            c.DrawEllipse(new SolidColorBrush(color), new Pen(Brushes.Black, .6), new Point(x, y), p.Kind == TempoPointKind.Custom ? 4 : 3, p.Kind == TempoPointKind.Custom ? 4 : 3);
            var text = new FormattedText($"{p.Bpm:0.##}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10, new SolidColorBrush(color));
            // Labels start at x 27 or later, which keeps them clear of the "BPM" caption, and stay
            // inside the right edge where the width allows.
            var tx = Math.Clamp(x + 5, 27, Math.Max(27, w - text.Width - 3));
            // A label goes in the top row if it starts at least 3 px past the last top label.
            // Otherwise it goes in the bottom row, where labels can still overlap.
            var row = tx >= labelEnds[0] + 3 ? 0 : 1;
            c.DrawText(text, new Point(tx, row == 0 ? 3 : h - 13));
            labelEnds[row] = tx + text.Width;
        }
    }
    void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        var p = e.GetPosition(this);
        var points = TimelineTempoCurve.Points(Layout);
        // The hit test uses only the horizontal distance to the nearest point, with a 9 px
        // tolerance.
        var hit = points.MinBy(x => Math.Abs(Layout.TimeToX(x.ProjectSeconds, Bounds.Width) - p.X));
        if (hit != null && Math.Abs(Layout.TimeToX(hit.ProjectSeconds, Bounds.Width) - p.X) <= 9)
        {
            if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
            {
                var edit = new MenuItem { Header = Loc.T("Ui.EditBPMPoint") };
                edit.Click += (_, _) => EditRequested?.Invoke(hit, ScreenPoint(p));
                var items = new List<MenuItem> { edit };
                var songIndex = Layout.Songs.ToList().FindIndex(s => s.Song.InstanceId == hit.SongInstanceId);
                // The In point of song k belongs to transition k-1, and its Out point to
                // transition k. The first song's In and the last song's Out have no transition, so
                // they get no restore item.
                var transitionIndex = hit.Kind == TempoPointKind.In ? songIndex - 1 : songIndex;
                if (hit.Kind != TempoPointKind.Custom && transitionIndex >= 0 && transitionIndex < Layout.Transitions.Count)
                {
                    var auto = new MenuItem { Header = Loc.T("Ui.RestoreAutomaticTransitionBPM32Beats") };
                    auto.Click += (_, _) => ReturnAutoRequested?.Invoke(Layout.Transitions[transitionIndex].Transition.Id);
                    items.Add(auto);
                }
                if (hit.Kind == TempoPointKind.Custom)
                {
                    var delete = new MenuItem { Header = Loc.T("Ui.DeleteBPMPoint") };
                    delete.Click += (_, _) => DeleteRequested?.Invoke(hit);
                    items.Add(delete);
                }
                new ContextMenu { ItemsSource = items }.Open(this); e.Handled = true; return;
            }
            if (e.ClickCount >= 2) { EditRequested?.Invoke(hit, ScreenPoint(p)); e.Handled = true; return; }
            // Only a left press starts a drag. The pointer is captured so that moves and the
            // release arrive here even outside the lane.
            if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed) { dragging = hit; dragPointer = e.Pointer; Focus(); e.Pointer.Capture(this); e.Handled = true; }
        }
        else if (e.GetCurrentPoint(this).Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            var time = Layout.XToTime(p.X, Bounds.Width);
            // During a transition two songs can contain the time. LastOrDefault then picks the
            // later one. The time is passed on in project seconds.
            var song = Layout.Songs.Where(s => time >= s.InSeconds && time <= s.OutSeconds).LastOrDefault();
            if (song != null)
            {
                var add = new MenuItem { Header = Loc.T("Ui.AddANewBPMPoint") };
                add.Click += (_, _) => AddRequested?.Invoke(song.Song.InstanceId, time, ScreenPoint(p));
                new ContextMenu { ItemsSource = new[] { add } }.Open(this);
            }
            e.Handled = true;
        }
    }
    void OnMoved(object? sender, PointerEventArgs e)
    {
        // The drag target is clamped to its song's span and its neighbours in the current Layout.
        // It is then reported as seconds from the song's start, which MoveWithinNeighbors accepts.
        if (dragging == null) return; var song = Layout.Songs.First(s => s.Song.InstanceId == dragging.SongInstanceId);
        var time = Math.Clamp(Layout.XToTime(e.GetPosition(this).X, Bounds.Width), song.StartSeconds, song.StartSeconds + song.DurationSeconds);
        time = TimelineTempoCurve.ClampMove(Layout, dragging, time); MoveRequested?.Invoke(dragging, time - song.StartSeconds);
    }

    /// <summary>
    /// Without a top level, the local coordinates are used as the pixel position.
    /// </summary>
    PixelPoint ScreenPoint(Point point) => TopLevel.GetTopLevel(this) is { } root ? root.PointToScreen(this.TranslatePoint(point, root) ?? point) : new PixelPoint((int)point.X, (int)point.Y);
    /// <summary>
    /// dragging is cleared before the capture is released, so the capture-lost handler this may
    /// trigger does not cancel a second time.
    /// </summary>
    void CancelMove() { dragging = null; dragPointer?.Capture(null); dragPointer = null; MoveCanceled?.Invoke(); }
    void OnReleased(object? sender, PointerReleasedEventArgs e) { if (dragging == null) return; dragging = null; dragPointer = null; e.Pointer.Capture(null); MoveCompleted?.Invoke(); }
}
