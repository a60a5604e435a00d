/*
 * Draws a track whose thumb shows which fraction of the layout's navigation duration is visible,
 * and turns left-button drags into scroll or zoom changes on the shared TimelineLayout. A press
 * picks the drag mode, snapshots the visible range and duration, and captures the pointer. Each
 * move applies the pointer's fractional offset to that snapshot, and release applies one last move
 * before ending capture. The control repaints whenever the layout raises ViewportChanged, so the
 * thumb also follows scroll and zoom changes made elsewhere.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TelleZo.Localization;
using System;

namespace TelleZo.App;

/// <summary>Horizontal scroll thumb and zoom handles for the timeline.</summary>
public sealed class TimelineNavigatorControl : Control
{
    private enum DragMode { None, Pan, Left, Right }
    private TimelineLayout layout;
    private readonly Func<double> viewportWidth;
    /// <summary>
    /// The first three are track fractions captured at press; dragDuration freezes the navigation
    /// duration at press so every move converts fractions back to seconds with the same factor.
    /// </summary>
    private double pointerStart, rangeStart, rangeEnd, dragDuration;
    private DragMode drag = DragMode.None;
    public bool IsDragging => drag != DragMode.None;
    public event Action? NavigationStarted;
    public TimelineLayout Layout
    {
        get => layout;
        set
        {
            // Detach from the old layout first, or its viewport changes would keep repainting this
            // control.
            layout.ViewportChanged -= InvalidateVisual;
            layout = value;
            layout.ViewportChanged += InvalidateVisual;
            InvalidateVisual();
        }
    }
    /// <summary>
    /// Fractions of the navigation duration, e.g. duration 100 s, scroll 20 s, 30 s visible gives
    /// (0.2, 0.5); only the end is capped at 1, and a zero or negative duration shows the whole
    /// track.
    /// </summary>
    public (double Start, double End) VisibleRange =>
        layout.NavigationDurationSeconds <= 0
            ? (0, 1)
            : (layout.ScrollSeconds / layout.NavigationDurationSeconds,
               Math.Min(1, (layout.ScrollSeconds + layout.VisibleDurationSeconds(viewportWidth())) /
                                layout.NavigationDurationSeconds));
    public TimelineNavigatorControl(TimelineLayout layout, Func<double> viewportWidth)
    {
        this.layout = layout;
        this.viewportWidth = viewportWidth;
        layout.ViewportChanged += InvalidateVisual;
        Height = 32;
        Focusable = true;
        ToolTip.SetTip(this, Loc.T("Ui.DragToNavigateDragTheEdgesToAdjustZoom"));
        PointerPressed += Pressed;
        PointerMoved += Moved;
        PointerReleased += Released;
        // Losing capture ends the drag, so later moves are ignored until the next press.
        PointerCaptureLost += (_, _) => drag = DragMode.None;
    }
    /// <summary>
    /// The track is inset 8 px on each side; the floor of 1 keeps Fraction from dividing by zero
    /// when the control is very narrow.
    /// </summary>
    private double TrackWidth => Math.Max(1, Bounds.Width - 16);
    /// <summary>
    /// x = 8 maps to 0 and x = 8 + TrackWidth maps to 1; points outside the track give values below
    /// 0 or above 1.
    /// </summary>
    private double Fraction(double x) => (x - 8) / TrackWidth;
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        context.FillRectangle(new SolidColorBrush(Color.Parse("#101920")), new Rect(Bounds.Size));
        Rect track = new(8, 7, TrackWidth, 18);
        context.FillRectangle(new SolidColorBrush(Color.Parse("#263640")), track, 4);
        var (start, end) = VisibleRange;
        Rect range = new(8 + start * TrackWidth, 7, Math.Max(1, (end - start) * TrackWidth), 18);
        context.FillRectangle(new SolidColorBrush(Color.Parse("#637e8c")), range, 4);
        Pen handle = new(new SolidColorBrush(Color.Parse("#c7ef55")), 1.5);
        context.DrawLine(handle, new Point(range.Left + 3, 11), new Point(range.Left + 3, 21));
        context.DrawLine(handle, new Point(range.Right - 3, 11), new Point(range.Right - 3, 21));
    }
    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || layout.NavigationDurationSeconds <= 0) return;
        NavigationStarted?.Invoke();
        var (start, end) = VisibleRange;
        var position = e.GetPosition(this);
        dragDuration = layout.NavigationDurationSeconds;
        pointerStart = Fraction(position.X);
        rangeStart = start;
        rangeEnd = end;
        // Within 6 px of an edge resizes that edge, otherwise the press pans; the left edge is
        // tested first, so it wins when both edges are that close.
        drag = Math.Abs(position.X - (8 + rangeStart * TrackWidth)) <= 6 ? DragMode.Left
             : Math.Abs(position.X - (8 + rangeEnd * TrackWidth)) <= 6 ? DragMode.Right : DragMode.Pan;
        // Clicking empty track centers the current window at that point.
        if (drag == DragMode.Pan && (pointerStart < rangeStart || pointerStart > rangeEnd))
        {
            // Scroll is set so the window is centred on the click, e.g. click at 0.8 with a window
            // 0.2 wide scrolls to 0.7 × duration; the snapshot is then re-read so the following
            // drag pans from the new position.
            layout.SetScroll((pointerStart - (rangeEnd - rangeStart) / 2) * layout.NavigationDurationSeconds,
                viewportWidth());
            (rangeStart, rangeEnd) = VisibleRange;
        }
        // Capture keeps move and release events arriving while the pointer is outside the control.
        e.Pointer.Capture(this);
        Focus();
        e.Handled = true;
    }
    private void Moved(object? sender, PointerEventArgs e)
    {
        if (!IsDragging) return;
        double delta = Fraction(e.GetPosition(this).X) - pointerStart, duration = dragDuration;
        // Panning shifts the start by the pointer offset; edge drags clamp the moving edge so the
        // window stays at least 1/256 of the duration wide and within 0 to 1.
        if (drag == DragMode.Pan) layout.SetScroll((rangeStart + delta) * duration, viewportWidth());
        else if (drag == DragMode.Left)
            layout.SetVisibleRange(Math.Clamp(rangeStart + delta, 0, rangeEnd - 1.0 / 256) * duration,
                rangeEnd * duration, viewportWidth());
        else
            layout.SetVisibleRange(rangeStart * duration,
                Math.Clamp(rangeEnd + delta, rangeStart + 1.0 / 256, 1) * duration, viewportWidth());
        e.Handled = true;
    }
    private void Released(object? sender, PointerReleasedEventArgs e)
    {
        if (!IsDragging) return;
        // Applies the release position before the mode is cleared, since Moved ignores input once
        // drag is None.
        Moved(sender, e);
        drag = DragMode.None;
        e.Pointer.Capture(null);
        e.Handled = true;
    }
}
