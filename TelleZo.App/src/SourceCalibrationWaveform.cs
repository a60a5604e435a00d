/*
 * An Avalonia control that draws a waveform from precomputed peaks over a zoomable window of the
 * source, with beat-grid lines, master beats, numbered reference markers and a playhead. The host
 * feeds playback time through UpdateTransport and listens to Changed, ViewChanged,
 * TransportChanged and SeekRequested. Pointer input has three outcomes: seeking, dragging one
 * reference, or shifting the whole grid. Every drag starts from a draft snapshot taken at press
 * time, and cancelling or losing capture restores that snapshot. All conversion between pixels and
 * seconds goes through Start, Span, SourceAt and X.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed class SourceCalibrationWaveform : Control
{
    private readonly GridCalibrationDraft draft;
    private readonly float[] peaks;
    private readonly double duration;
    private double gridPressX;
    private bool gridMoved;
    /// <summary>
    /// Set by wheel zoom so that playback no longer scrolls the view. Only Fit clears it.
    /// </summary>
    private bool viewPinned;
    private double? selectedPosition;
    /// <summary>
    /// Null when idle, -1 while the whole grid is being dragged, otherwise the index of the
    /// reference being dragged.
    /// </summary>
    private int? dragging;
    private IPointer? dragPointer;
    /// <summary>
    /// Draft state taken at press. Grid shifts are measured from it rather than added up, and
    /// CancelDrag restores it.
    /// </summary>
    private GridCalibrationSnapshot before;
    public SourceCalibrationWaveform(GridCalibrationDraft draft, float[] peaks, double duration)
    {
        this.draft = draft;
        this.peaks = peaks;
        this.duration = duration;
        Span = duration;
    }
    public event Action? Changed;
    public event Action? ViewChanged;
    public event Action? TransportChanged;
    public event Action<double>? SeekRequested;
    public double Start { get; private set; }
    public double Span { get; private set; }
    public double Playhead { get; set; }
    public bool RepositionGrid { get; set; }
    /// <summary>
    /// Maps a pixel to seconds. For example, with width 800, Start 10 and Span 4, x=200 gives
    /// 10+200/800*4=11. The result is clamped to the source, and the width floor of 1 avoids
    /// dividing by zero before layout.
    /// </summary>
    public double SourceAt(double x) => Math.Clamp(Start + x / Math.Max(1, Bounds.Width) * Span, 0, duration);
    private double X(double source) => (source - Start) / Span * Bounds.Width;
    public void SetView(double start, double span)
    {
        // Span is kept between 0.25 s (or the whole duration if shorter) and the duration, and
        // Start is kept so the window never runs past either end.
        Span = Math.Clamp(span, Math.Min(.25, duration), duration); Start = Math.Clamp(start, 0, duration - Span);
        ViewChanged?.Invoke(); InvalidateVisual();
    }
    public void UpdateTransport(double seconds)
    {
        Playhead = Math.Clamp(seconds, 0, duration);
        // Auto-follow only happens when the view is not pinned and no drag is active. It puts the
        // playhead 20% into the window.
        if (!viewPinned && dragging is null && (Playhead < Start || Playhead > Start + Span)) SetView(Playhead - Span * .2, Span);
        TransportChanged?.Invoke(); InvalidateVisual();
    }
    public void SelectPosition(double seconds)
    {
        selectedPosition = Playhead = Math.Clamp(seconds, 0, duration);
        if (Playhead < Start || Playhead > Start + Span) SetView(Playhead - Span * .5, Span);
        TransportChanged?.Invoke(); SeekRequested?.Invoke(Playhead); InvalidateVisual();
    }
    public void Fit() { viewPinned = false; selectedPosition = null; SetView(0, duration); }
    private void ZoomAtSelection(double delta)
    {
        // The zoom keeps the focus point at the same fraction of the width, clamped to 10–90%. For
        // example, delta 1 divides Span by 1.35, so 4 s becomes about 2.96 s.
        var center = selectedPosition ?? Playhead; var anchor = Math.Clamp((center - Start) / Span, .1, .9);
        var span = Math.Clamp(Span * Math.Pow(1.35, -delta), Math.Min(.25, duration), duration);
        viewPinned = true; SetView(center - anchor * span, span);
    }
    public void ZoomAtPlayhead(double delta)
    {
        var anchor = Math.Clamp((Playhead - Start) / Span, .1, .9);
        var span = Math.Clamp(Span * Math.Pow(1.35, -delta), Math.Min(.25, duration), duration);
        SetView(Playhead - anchor * span, span);
    }
    public bool CancelDrag()
    {
        if (dragging is null) return false;
        dragging = null; draft.Restore(before);
        dragPointer?.Capture(null); dragPointer = null;
        Changed?.Invoke(); return true;
    }
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    { if (dragging is not null) return; ZoomAtSelection(e.Delta.Y); e.Handled = true; }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var p = e.GetPosition(this); var time = SourceAt(p.X);
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            var add = new MenuItem { Name = "AddMasterReference", Header = Loc.T("Ui.AddMasterReference") };
            // The click time is captured at press. Adding a reference switches the draft to manual
            // mode and leaves grid-reposition mode.
            add.Click += (_, _) => { RepositionGrid = false; draft.BeginManual(); draft.Add(time); Changed?.Invoke(); };
            var items = new List<MenuItem> { add };
            var hit = HitReference(p.X);
            if (hit >= 0)
            {
                var remove = new MenuItem { Header = Loc.T("Ui.RemoveMasterReference") };
                remove.Click += (_, _) => { draft.Remove(hit); Changed?.Invoke(); };
                items.Add(remove);
            }
            ContextMenu = new ContextMenu { ItemsSource = items };
            ContextMenu.Open(this); e.Handled = true; return;
        }
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Parsed as RepositionGrid OR (a manual, visible, applicable grid AND a press below y=38
        // within 6 px of a master beat). In reposition mode, any left press starts a grid drag.
        if (RepositionGrid || draft is { ManualMode: true, GridVisible: true, CanApply: true } && p.Y >= 38 && draft.Grid.MasterBeats.Any(m => Math.Abs(X(m.SourceTime.TotalSeconds) - p.X) < 6))
        {
            dragging = -1; gridMoved = false; gridPressX = p.X; before = draft.Snapshot(); dragPointer = e.Pointer;
            e.Pointer.Capture(this); e.Handled = true; return;
        }
        // References are only hit in the top band above y=38, where their markers and labels are
        // drawn.
        var pressedReference = p.Y < 38 && !RepositionGrid ? HitReference(p.X) : -1;
        if (pressedReference >= 0) { dragging = pressedReference; before = draft.Snapshot(); dragPointer = e.Pointer; e.Pointer.Capture(this); }
        else SelectPosition(time);
        e.Handled = true;
    }
    /// <summary>
    /// A grid drag converts horizontal pixels to seconds and shifts from the press snapshot, so the
    /// offset stays absolute. Once moved, gridMoved stays true for the rest of the drag.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e) { if (dragging is { } i) { if (i < 0) { var dx = e.GetPosition(this).X - gridPressX; if (dx != 0) gridMoved = true; if (gridMoved) draft.Shift(before, dx / Math.Max(1, Bounds.Width) * Span); } else draft.Move(i, SourceAt(e.GetPosition(this).X)); Changed?.Invoke(); e.Handled = true; } }
    /// <summary>
    /// dragging is cleared before capture is released, so a capture-lost call into CancelDrag finds
    /// no drag and keeps the result. A grid press with no movement becomes a seek at the press
    /// position.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e) { if (dragging is { } released) { var plain = released < 0 && !gridMoved; dragging = null; e.Pointer.Capture(null); dragPointer = null; if (plain) SelectPosition(SourceAt(gridPressX)); e.Handled = true; } }
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { CancelDrag(); base.OnPointerCaptureLost(e); }
    public override void Render(DrawingContext c)
    {
        c.FillRectangle(new SolidColorBrush(Color.Parse("#0b131a")), Bounds.WithX(0).WithY(0));
        double center = Bounds.Height * .57, amp = Bounds.Height * .28;
        var wave = new Pen(new SolidColorBrush(Color.Parse("#77aebb")));
        for (int x = 0; x < Bounds.Width; x++)
        { var a = Math.Clamp((int)(SourceAt(x) / duration * peaks.Length), 0, peaks.Length - 1); var b = Math.Clamp((int)Math.Ceiling(SourceAt(x + 1) / duration * peaks.Length), a + 1, peaks.Length); var peak = 0f; for (int i = a; i < b; i++) peak = Math.Max(peak, peaks[i]); c.DrawLine(wave, new(x, center - peak * amp), new(x, center + peak * amp)); }
        var masters = draft.Grid.MasterBeats.Select(m => m.BeatIndex).ToHashSet();
        if (draft.GridVisible) foreach (var beat in draft.Grid.Beats)
        {
            var x = X(beat.SourceTime.TotalSeconds); if (x < 0 || x > Bounds.Width) continue;
            // Non-master lines are skipped when beats would be under 5 px apart. For example,
            // width 800, Span 40 s and 120 BPM give 800/40*60/120 = 10 px, so they are drawn.
            var master = masters.Contains(beat.Index); if (!master && Bounds.Width / Span * 60 / draft.GridBpm < 5) continue;
            c.DrawLine(new Pen(master ? Brushes.DarkOrange : Brushes.DimGray, master ? 1.4 : .5), new(x, 20), new(x, Bounds.Height - 20));
            if (master) Text(c, $"{beat.Index}", x + 3, 38, Brushes.DarkOrange);
        }
        // Six time labels at fifths of the width, with x clamped so a label about 75 px wide stays
        // inside the control.
        for (int i = 0; i <= 5; i++) Text(c, $"{Start + Span * i / 5:0.000}s", Bounds.Width * i / 5 is var tx ? Math.Clamp(tx, 0, Math.Max(0, Bounds.Width - 75)) : 0, Bounds.Height - 18, Brushes.Gray);
        for (int i = 0; i < draft.References.Count; i++)
        {
            var x = X(draft.References[i]); if (x < 0 || x > Bounds.Width) continue;
            var outlier = draft.IsOutlier(i); var brush = outlier ? Brushes.OrangeRed : Brushes.LightGreen;
            c.DrawLine(new Pen(brush, 2), new(x, 20), new(x, Bounds.Height - 20));
            c.FillRectangle(brush, new Rect(x - 6, 20, 12, 12), 3);
            // Labels alternate between rows 0 and 18 by index parity so neighbours overlap less,
            // and outliers get a " !" suffix.
            Text(c, $"{i + 1}{(outlier ? " !" : "")}", Math.Clamp(x + 5, 0, Math.Max(0, Bounds.Width - 40)), (i % 2) * 18, brush);
        }
        var playheadX = X(Playhead); if (playheadX >= 0 && playheadX <= Bounds.Width)
        { c.DrawLine(new Pen(Brushes.White, 2), new(playheadX, 0), new(playheadX, Bounds.Height - 20)); c.FillRectangle(Brushes.White, new Rect(Math.Clamp(playheadX - 5, 0, Math.Max(0, Bounds.Width - 10)), 0, 10, 7)); }
    }
    /// <summary>
    /// Returns the index of the nearest reference within 9 px, or -1 when none is that close.
    /// </summary>
    private int HitReference(double x) => Enumerable.Range(0, draft.References.Count).Where(i => Math.Abs(X(draft.References[i]) - x) < 9).OrderBy(i => Math.Abs(X(draft.References[i]) - x)).DefaultIfEmpty(-1).First();
    private static void Text(DrawingContext c, string value, double x, double y, IBrush brush) => c.DrawText(new FormattedText(value, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush), new(x, y));
}
