/*
 * Draws the selected beat range, the insertion marker and the boundaries between a song's internal
 * segments on the timeline, and adds a paste entry to the context menu. Positions are derived in
 * two steps: beats go through Layout.Clock.TimeAtBeat to seconds, then Layout.TimeToX turns
 * seconds into pixels. LaneTop and LaneHeight give the vertical placement. The file also samples
 * transition volume envelopes into time lists and declares the records that carry volume-drag
 * state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using TelleZo.Core;
using System.Globalization;
using System.Threading.Channels;
using TelleZo.Localization;
using TelleZo.Audio;

namespace TelleZo.App;

public sealed partial class TimelineControl : Control
{
    /// <summary>
    /// Each row is a pen set built once by RhythmicWaveformAccent.Palette from one color. Rows two,
    /// three, five and six pass it an extra value.
    /// </summary>
    private static readonly Pen[][] LightWaveformPens =
    [
        RhythmicWaveformAccent.Palette("#666b70"),
        RhythmicWaveformAccent.Palette("#484e54", 0.45),
        RhythmicWaveformAccent.Palette("#363c42", 0.55),
        RhythmicWaveformAccent.Palette("#505960"),
        RhythmicWaveformAccent.Palette("#3b444b", 0.45),
        RhythmicWaveformAccent.Palette("#2d363d", 0.55)
    ];

    private static readonly Pen[][] WaveformPens =
    [
        RhythmicWaveformAccent.Palette("#5e8298"),
        RhythmicWaveformAccent.Palette("#789bac", 0.45),
        RhythmicWaveformAccent.Palette("#84a6b8", 0.55),
        RhythmicWaveformAccent.Palette("#7399ac"),
        RhythmicWaveformAccent.Palette("#8eafbf", 0.45),
        RhythmicWaveformAccent.Palette("#9ab9c8", 0.55)
    ];
    private static readonly IBrush LabelBrush = Brush.Parse("#b889ff");

    /// <summary>Appends a paste action anchored to the current insertion point to the timeline context menu.</summary>
    private ContextMenu WithRangePaste(ContextMenu menu)
    {
        // The menu comes back unchanged when there is no insertion song or beat, or when
        // SongSegmentEditing.CanPaste refuses the clipboard at that spot.
        if (InsertionSongInstanceId is not { } owner || InsertionBeat is not { } at ||
            !SongSegmentEditing.CanPaste(EditProject, SegmentClipboard, owner, at)) return menu;
        // The lane, song and beat are captured now, so the click handler can put back the
        // insertion point as it was when the menu opened.
        var lane = InsertionLane;
        var paste = new MenuItem { Header = Loc.T("Ui.Paste"), Name = "ContextPasteRange" };
        paste.Click += (_, _) =>
        {
            // The insertion state is reset to the captured values before PasteRange runs, because
            // the user may have moved the insertion point since the menu opened.
            InsertionSongInstanceId = owner; InsertionBeat = at; InsertionLane = lane;
            PasteRange(); InvalidateVisual();
        };
        // Existing items are kept, with an empty sequence used when ItemsSource is null, and paste
        // is appended last as a new array.
        menu.ItemsSource = (menu.ItemsSource?.Cast<object>() ?? []).Append(paste).ToArray();
        return menu;
    }

    private void DrawRange(DrawingContext context, double laneHeight)
    {
        if (SelectedRange is { } range)
        {
            // When the range's song is not among the visible songs, no range highlight is drawn.
            var song = Layout.VisibleSongs.FirstOrDefault(s => s.Song.InstanceId == range.SongInstanceId);
            if (song is not null)
            {
                var start = Layout.TimeToX(Layout.Clock.TimeAtBeat(range.StartQn), Bounds.Width);
                var end = Layout.TimeToX(Layout.Clock.TimeAtBeat(range.EndQn), Bounds.Width);
                // The height comes from the range's own lane, not from the argument.
                laneHeight = LaneHeight(song.Lane);
                var top = LaneTop(song.Lane);
                // The width is at least 1 px, so a zero-length range (start 100, end 100) still
                // shows. Taking 4 px off the height leaves a gap at the bottom of the lane.
                context.FillRectangle(new SolidColorBrush(Color.FromArgb(65, 83, 230, 109)), new Rect(start, top, Math.Max(1, end - start), laneHeight - 4));
                var pen = new Pen(LightWaveforms ? Brush.Parse("#287736") : Brushes.LightGreen, 1.5);
                context.DrawLine(pen, new Point(start, top), new Point(start, top + laneHeight - 4));
                context.DrawLine(pen, new Point(end, top), new Point(end, top + laneHeight - 4));
            }
        }

        // The insertion marker is drawn on its own, whether or not a range is selected.
        if (InsertionMarkerX is { } marker)
        {
            laneHeight = LaneHeight(InsertionLane);
            var top = LaneTop(InsertionLane);
            context.DrawLine(new Pen(LightWaveforms ? Brush.Parse("#287736") : Brushes.LightGreen, 1), new Point(marker, top), new Point(marker, top + laneHeight - 4));
        }
    }

    private void DrawInternalSegments(DrawingContext context, double width)
    {
        var boundaryPen = new Pen(Brush.Parse("#b6bec5"), 1.5);
        var haloPen = new Pen(Brush.Parse("#101820"), 4);
        var tick = new Pen(Brush.Parse("#63717d"), 0.8);
        // Parts are grouped by instance id, so a song split into several segments is handled as
        // one span.
        foreach (var songParts in EdgePreviewSongs().GroupBy(s => s.Song.InstanceId))
        {
            // While an edge is being dragged, the boundaries are clipped to the previewed span of the song.
            var parts = songParts.OrderBy(s => s.ProjectStartSeconds).Where(HasEdgePreviewSpan).ToArray();
            if (parts.Length == 0) continue;
            var start = Layout.TimeToX(EdgePreviewBounds(parts[0]).Start, width);
            var end = Layout.TimeToX(EdgePreviewBounds(parts[^1]).End, width);
            // The clip is pushed only after an edge drag has actually moved. Otherwise the using
            // statement holds a default value and nothing is clipped. The clip width is clamped to
            // 0.
            using (edgeGesture is null || !edgeMoved ? default : context.PushClip(new Rect(start, LaneTop(parts[0].Lane), Math.Max(0, end - start), LaneHeight(parts[0].Lane))))
            {
                // A song with no segment data gets no boundaries. Leaving through continue still
                // disposes the clip.
                if (parts.All(s => s.Segment is null))
                {
                    continue;
                }
                // The markings sit 5 px below the lane top and 7 px above its bottom.
                var innerTop = LaneTop(parts[0].Lane) + 5;
                var innerBottom = LaneTop(parts[0].Lane) + LaneHeight(parts[0].Lane) - 7;
                // Inserted segments get thin horizontal ticks along the top and bottom of their
                // span.
                foreach (var segment in parts.Where(s => s.Segment?.Inserted ?? false))
                {
                    var inner = Layout.TimeToX(segment.ProjectStartSeconds, width);
                    var innerEnd = Layout.TimeToX(segment.ProjectEndSeconds, width);
                    context.DrawLine(tick, new Point(inner, innerTop), new Point(innerEnd, innerTop));
                    context.DrawLine(tick, new Point(inner, innerBottom), new Point(innerEnd, innerBottom));
                }
                // Boundaries are the starts of all parts but the first, the ends of all parts but
                // the last, and both edges of inserted segments. With parts [0,10] and [10,20],
                // both 10s collapse into one boundary through Distinct.
                foreach (var internalBoundary in parts.Skip(1).Select(s => s.ProjectStartSeconds).Concat(parts.SkipLast(1).Select(s => s.ProjectEndSeconds))
                    .Concat(parts.Where(s => s.Segment?.Inserted ?? false).SelectMany(s => new[] { s.ProjectStartSeconds, s.ProjectEndSeconds })).Distinct())
                {
                    var boundaryX = Layout.TimeToX(internalBoundary, width);
                    // Boundaries more than 3 px outside the control are skipped.
                    if (boundaryX < -3 || boundaryX > width + 3) continue;
                    // The dark 4 px halo goes first and the 1.5 px line over it, followed by short
                    // 4 px caps at both ends.
                    context.DrawLine(haloPen, new Point(boundaryX, innerTop), new Point(boundaryX, innerBottom));
                    context.DrawLine(boundaryPen, new Point(boundaryX, innerTop), new Point(boundaryX, innerBottom));
                    context.DrawLine(boundaryPen, new Point(boundaryX - 2, innerTop), new Point(boundaryX + 2, innerTop));
                    context.DrawLine(boundaryPen, new Point(boundaryX - 2, innerBottom), new Point(boundaryX + 2, innerBottom));
                }
            }
        }
    }

    private static void AddMaskSamples(int transitionIndex, TransitionVolumeSide side, List<double> destination, TimelineLayout layout, InOutLinePreview? preview)
    {
        var envelope = TimelineTransitionGain.Envelope(layout, transitionIndex);
        var offset = preview?.VolumeOffset(layout.Transitions[transitionIndex].Transition.Id, side) ?? 0;
        var points = layout.Transitions[transitionIndex].Transition.VolumeEnvelope.Points;
        // The sampled span covers at least beats -8 to 40 and widens to take in every envelope
        // point.
        var low = Math.Min(-8, points.Min(point => point.RelativeBeat));
        var high = Math.Max(40, points.Max(point => point.RelativeBeat));
        // The start is floored to a half beat, so -8.3 becomes -8.5. Samples then step by 0.5 up
        // to and including high, each shifted by the preview offset, which is 0 without a preview.
        for (var beat = Math.Floor(low * 2) / 2; beat <= high; beat += 0.5) destination.Add(envelope.TimeAtBeat(beat) + offset);
        // For each group of points sharing a side and beat, one extra sample is added 1e-5 seconds
        // before that time.
        foreach (var duplicate in points.GroupBy(p => (p.Side, p.RelativeBeat)).Where(g => g.Count() > 1))
            destination.Add(envelope.TimeAtBeat(duplicate.Key.RelativeBeat) + offset - 1e-5);
    }

    private bool IsManualProjectionSong(TimelineSong item) => item.Song.InstanceId == manualVolumeProjection.SongInstanceId;
    private bool IsProjectedTransition(TimelineTransition item) => item.Transition.Id == transitionVolumeProjection.TransitionId;
    private bool IsProjectedPoint(TransitionVolumePoint point) => point.Id == transitionVolumeProjection.PointId;

    private static void DrawLabelLine(string value, double offset, IBrush brush, DrawingContext context, Rect rect)
    {
        // The label is 10-point text on a single line, capped at 114 px wide and trimmed with an
        // ellipsis. It is drawn 5 px in from the left edge and offset down.
        var text = new FormattedText(value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10, brush) { MaxTextWidth = 114, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        context.DrawText(text, new Point(rect.X + 5, rect.Y + offset));
    }

    private bool HasEdgePreviewSpan(TimelineSong s)
    {
        var bounds = EdgePreviewBounds(s);
        // A zero or negative previewed span counts as empty.
        return bounds.End > bounds.Start;
    }

    /// <summary>
    /// These records hold drag state. Before is the project as it was when the press began.
    /// </summary>
    private sealed record ManualHit(TimelineSong Song, int SongIndex, VolumeAutomationPoint Point);
    private sealed record FinalVolumeDrag(PremierProject Before, VolumePointId Point, VolumeEditCommit Commit, Point Press);
    private sealed partial record MaskedVolumeDrag(PremierProject Before, PremierProject Prepared, int SongIndex, TransitionId Transition, VolumePointId Point, TransitionVolumeSide Side, Point Press, VolumeEditCommit Commit);
}
