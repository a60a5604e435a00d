/*
 * Paints the time ruler as two stacked layers: a scale layer with ticks and time labels, and a
 * marker layer with the playhead and insertion lines. Repaints are split so UpdatePlayhead redraws
 * only the marker layer, while UpdateViewport redraws the scale only when width, duration, zoom or
 * scroll differ from the key recorded at the last scale render. Each scale render rebuilds Plan
 * from TimelineTimeRulerScale and increments ScalePaintCount.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Globalization;

namespace TelleZo.App;

public sealed class TimelineTimeRuler : Grid
{
    private static readonly IBrush BackgroundBrush = Brush.Parse("#111b23");
    private static readonly IBrush TextBrush = Brush.Parse("#9bacb8");
    private static readonly Pen MajorPen = new(Brush.Parse("#80929f"));
    private static readonly Pen MinorPen = new(Brush.Parse("#425663"));
    private static readonly Pen BorderPen = new(Brush.Parse("#293b47"));
    private static readonly Pen HeadPen = new(Brushes.White, 1.5);
    private static readonly Pen InsertionPen = new(Brushes.LightGreen);
    private readonly TimelineControl timeline;
    public long ScalePaintCount { get; private set; }
    public double PlayheadX => timeline.Layout.TimeToX(timeline.PlayheadSeconds, Bounds.Width);
    public double? InsertionX
    {
        get
        {
            var value = timeline.InsertionMarkerX;
            // Any value outside 0 to Bounds.Width, including NaN, which fails the >= 0 test,
            // yields null, so no insertion line is drawn.
            return value is >= 0 and var finite && finite <= Bounds.Width ? finite : null;
        }
    }
    public TimelineTimeRulerPlan Plan { get; private set; } = new(1, []);
    private sealed class ScaleLayer : Control
    {
        private TimelineTimeRuler ruler;

        public ScaleLayer(TimelineTimeRuler ruler) => this.ruler = ruler;

        public override void Render(DrawingContext context)
        {
            static FormattedText Text(string value) => new(value, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Typeface.Default, 10, TextBrush);
            base.Render(context);
            ruler.ScalePaintCount++;
            // Records the inputs this render uses; UpdateViewport compares against them to skip
            // redundant scale repaints.
            ruler.scaleKey = ruler.Key();
            context.FillRectangle(BackgroundBrush, new Rect(Bounds.Size));
            context.DrawLine(BorderPen, new Point(0, 17.5), new Point(Bounds.Width, 17.5));
            // Labels are measured by a run of '8's as long as the formatted full duration, e.g.
            // "65:00" becomes "88888", so spacing fits labels up to the end of the timeline.
            var longest = Text(new string('8', TimelineTimeRulerScale.Format(
                ruler.timeline.Layout.NavigationDurationSeconds).Length));
            ruler.Plan = TimelineTimeRulerScale.Build(ruler.timeline.Layout, Bounds.Width, longest.Width);
            double previousRight = -1;
            foreach (var tick in ruler.Plan.Ticks)
            {
                context.DrawLine(tick.Label is null ? MinorPen : MajorPen,
                    new(tick.X, tick.Label is null ? 14 : 11), new(tick.X, 17));
                if (tick.Label is null) continue;
                var text = Text(tick.Label);
                double x = tick.X + 3;
                // A label is drawn only if it starts at least 8 px after the previous drawn label
                // and ends 2 px inside the right edge; skipped labels still keep their major tick.
                if (x >= previousRight + 8 && x + text.Width <= Bounds.Width - 2)
                {
                    context.DrawText(text, new(x, 0));
                    previousRight = x + text.Width;
                }
            }
        }
    }

    private sealed class MarkerLayer : Control
    {
        private TimelineTimeRuler ruler;

        public MarkerLayer(TimelineTimeRuler ruler) => this.ruler = ruler;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            double playhead = ruler.PlayheadX;
            // The playhead is hidden while it sits over the lane header area or past the right
            // edge.
            if (playhead >= TimelineLayout.LaneHeaderWidth && playhead <= Bounds.Width)
                context.DrawLine(HeadPen, new(playhead, 0), new(playhead, 18));
            if (ruler.InsertionX is { } insertion)
                context.DrawLine(InsertionPen, new(insertion, 0), new(insertion, 18));
        }
    }
    private readonly ScaleLayer scaleLayer;
    private readonly MarkerLayer markerLayer;
    private (double Width, double Duration, double Zoom, double Scroll)? scaleKey;
    private (double Width, double Duration, double Zoom, double Scroll) Key() =>
        (Bounds.Width, timeline.Layout.NavigationDurationSeconds, timeline.Layout.Zoom, timeline.Layout.ScrollSeconds);

    public TimelineTimeRuler(TimelineControl timeline)
    {
        this.timeline = timeline;
        Name = "TimelineTimeRuler";
        Height = 18;
        // Not hit-testable, so pointer input passes through the ruler.
        IsHitTestVisible = false;
        ClipToBounds = true;
        scaleLayer = new(this);
        markerLayer = new(this);
        Children.Add(scaleLayer);
        Children.Add(markerLayer);
    }
    public void UpdateViewport()
    {
        var key = Key();
        // scaleKey starts null, so the first call always invalidates the scale layer.
        if (scaleKey != key) scaleLayer.InvalidateVisual();
        UpdatePlayhead();
    }
    public void UpdatePlayhead()
        => markerLayer.InvalidateVisual();
}
