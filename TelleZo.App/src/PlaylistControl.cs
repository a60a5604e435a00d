/*
 * Turns a list box of playlist rows into a drag-to-reorder list that also supports removal via
 * right-click menu or Delete key, an end-of-list drop zone, and per-row playback progress.
 * Tunnelling pointer handlers record a left press, start a drag once the pointer moves far enough,
 * capture the pointer, run an auto-scroll timer, and on release raise ReorderRequested with source
 * and target indices; the control never moves items itself. The insertion preview index is shared
 * by Render, the separate DragOverlay control and the end drop zone colours. InsertionIndexAt,
 * ShowInsertionPreview and ClearInsertionPreview are public, so callers can drive the same preview
 * outside the internal drag.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed class PlaylistControl : ListBox
{
    private readonly TextBlock endDropText;
    private readonly DispatcherTimer dragScroll;
    private IPointer? dragPointer;
    private Point dragPoint;
    /// <summary>
    /// Index of the left-pressed row, or -1; it is set on press, before any drag has started.
    /// </summary>
    private int dragFrom = -1;
    private Point pressedAt;
    /// <summary>
    /// Becomes true only after the move threshold in OnMoved is passed.
    /// </summary>
    private bool dragging;
    /// <summary>
    /// -1 means no preview; otherwise 0..count, where count means after the last row and highlights
    /// the end drop zone.
    /// </summary>
    private int insertionPreviewIndex = -1;

    /// <summary>
    /// Makes the subclass pick up the ListBox theme instead of looking for its own style.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ListBox);

    public event Action<int, int>? ReorderRequested;
    public event Action<int>? DeleteRequested;
    public event Action<string>? InteractionStatus;
    public Control DragOverlay { get; }
    public Border EndDropZone { get; }
    public bool EndDropHighlighted { get; private set; }

    /// <summary>
    /// The end drop zone may sit outside this control's bounds, so it is tested separately in this
    /// control's coordinates; if TranslatePoint returns null, only the control's own bounds count.
    /// </summary>
    public bool ContainsDropPoint(Point point)
    {
        var endOrigin = EndDropZone.TranslatePoint(default, this);
        if (new Rect(Bounds.Size).Contains(point)) return true;
        return endOrigin != null && new Rect(endOrigin.Value, EndDropZone.Bounds.Size).Contains(point);
    }

    private void UpdateEndDrop()
    {
        endDropText.Text = ItemsSource?.Cast<object>().Any() == true
            ? Loc.T("Ui.DropATrackHere") : Loc.T("Ui.DragYourFirstTrackHere");
        // An empty list with no preview stays unhighlighted, because -1 never equals a count of 0.
        EndDropHighlighted = insertionPreviewIndex == (ItemsSource?.Cast<object>().Count() ?? 0);
        EndDropZone.Background = Brush.Parse(EndDropHighlighted ? "#344128" : "#17232c");
        EndDropZone.BorderBrush = Brush.Parse(EndDropHighlighted ? "#c7ef55" : "#344550");
        endDropText.Foreground = Brush.Parse(EndDropHighlighted ? "#d3f878" : "#8fa4b0");
    }

    public PlaylistControl()
    {
        endDropText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        MusicTableVisuals.ApplyRowDensity(this);
        EndDropZone = new Border
        {
            Name = "ClassEndDropZone",
            Height = 36,
            Margin = new Thickness(5, 3),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Child = endDropText
        };
        // Only replacing ItemsSource refreshes the drop zone here; preview changes refresh it
        // through ShowInsertionPreview and ClearInsertionPreview.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ItemsControl.ItemsSourceProperty) UpdateEndDrop();
        };
        UpdateEndDrop();
        DragOverlay = new ReorderOverlay(this) { IsHitTestVisible = false, ClipToBounds = true };
        // Ticks every 30 ms while a drag is active; it is started in OnMoved and stopped in
        // ResetDrag.
        dragScroll = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Input,
            (_, _) => ScrollDrag());
        DetachedFromVisualTree += (_, _) => CancelDrag();
        // Tunnel routing with handledEventsToo lets these handlers see pointer and key events even
        // when the ListBoxItems handle them for selection.
        AddHandler(PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        // If capture is taken away, the drag ends without raising a reorder.
        PointerCaptureLost += (_, _) => ResetDrag();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape only cancels an active drag; otherwise the key falls through to the Delete check.
        if (e.Key == Key.Escape && dragging)
        {
            CancelDrag();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Delete || SelectedIndex < 0) return;
        DeleteRequested?.Invoke(SelectedIndex);
        e.Handled = true;
    }

    /// <summary>
    /// Returns a slot from 0 to count: the end zone gives count, and a row gives its own index or
    /// the next one depending on which half was hit. Example: a row at index 2 with top 60 and
    /// height 30, point Y 80 &gt; 75, gives 3. Points over no row give count below the top edge,
    /// otherwise 0.
    /// </summary>
    public int InsertionIndexAt(Point point)
    {
        int count = ItemsSource?.Cast<object>().Count() ?? 0;
        var endOrigin = EndDropZone.TranslatePoint(default, this);
        if (endOrigin != null && new Rect(endOrigin.Value, EndDropZone.Bounds.Size).Contains(point)) return count;
        if (count == 0) return 0;
        int hit = IndexAt(point);
        if (hit >= 0)
        {
            var row = ContainerFromIndex(hit);
            double top = row?.TranslatePoint(default, this)?.Y ?? point.Y;
            return point.Y > top + (row?.Bounds.Height ?? 0) / 2 ? hit + 1 : hit;
        }
        return point.Y > 0 ? count : 0;
    }

    public void ShowInsertionPreview(int index)
    {
        int count = ItemsSource?.Cast<object>().Count() ?? 0;
        // Out-of-range requests are pinned, e.g. 9 with 4 items becomes 4, which highlights the
        // end zone.
        insertionPreviewIndex = Math.Clamp(index, 0, count);
        UpdateEndDrop();
        InvalidateVisual();
    }

    public void ClearInsertionPreview()
    {
        insertionPreviewIndex = -1;
        UpdateEndDrop();
        InvalidateVisual();
    }

    public void UpdatePlayback(
        IReadOnlyList<TimelineSong> songs,
        double playheadSeconds,
        bool isPlaying)
    {
        // Picks the song whose in/out range contains the playhead; with overlaps, the one with the
        // latest InSeconds wins. When not playing, every row gets null progress.
        TimelineSong? current = isPlaying
            ? songs
                .Where(song => playheadSeconds >= song.InSeconds
                               && playheadSeconds <= song.OutSeconds)
                .OrderBy(song => song.InSeconds)
                .LastOrDefault()
            : null;

        foreach (ClassPlaylistRow row in (ItemsSource?.Cast<object>()
                                      ?? Array.Empty<object>())
                                 .OfType<ClassPlaylistRow>())
        {
            TimelineSong? match = current?.Song.InstanceId == row.SongInstanceId
                ? current
                : null;
            // Progress is measured from StartSeconds over the duration, floored at .001 to avoid
            // dividing by zero; start 10, duration 40, playhead 30 gives 0.5.
            row.SetPlaybackProgress(match is null
                ? null
                : (playheadSeconds - match.StartSeconds) / Math.Max(.001, match.DurationSeconds));
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (insertionPreviewIndex < 0) return;
        int count = ItemsSource?.Cast<object>().Count() ?? 0;
        // Empty list draws at 3; a slot at or past count draws under the last row; otherwise it
        // draws at the target row's top. Fallbacks cover containers that are not realized.
        double y = count == 0 ? 3
            : insertionPreviewIndex >= count
                ? (ContainerFromIndex(count - 1)?.TranslatePoint(default, this)?.Y ?? Bounds.Height - 3)
                  + (ContainerFromIndex(count - 1)?.Bounds.Height ?? 0)
                : ContainerFromIndex(insertionPreviewIndex)?.TranslatePoint(default, this)?.Y ?? 3;
        context.DrawLine(
            new Pen(new SolidColorBrush(Color.Parse("#c7ef55")), 3),
            new Point(4, y),
            new Point(Math.Max(4, Bounds.Width - 4), y));
    }

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        int index = IndexAt(e.GetPosition(this));
        if (index < 0) return;
        // Right-click selects the row and opens a one-item menu whose click raises DeleteRequested
        // with the index captured at press time.
        if (point.Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            SelectedIndex = index;
            var delete = new MenuItem { Header = Loc.T("Ui.RemoveTrackFromPlaylist") };
            delete.Click += (_, _) => DeleteRequested?.Invoke(index);
            new ContextMenu { ItemsSource = new[] { delete } }.Open(this);
            e.Handled = true;
            return;
        }
        if (point.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
        // A left press only remembers the candidate row and position; the drag starts in OnMoved.
        dragFrom = index;
        pressedAt = e.GetPosition(this);
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        if (dragFrom < 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var position = e.GetPosition(this);
        // Manhattan threshold of 7 px: dx 4 and dy 2 (6) is ignored, dy 3 (7) starts the drag.
        if (!dragging && Math.Abs(position.X - pressedAt.X) + Math.Abs(position.Y - pressedAt.Y) < 7) return;
        if (!dragging)
        {
            dragging = true;
            dragPointer = e.Pointer;
            // Capture keeps moves and release arriving outside the bounds; the pointer is stored
            // so CancelDrag can release it.
            e.Pointer.Capture(this);
            dragScroll.Start();
        }
        dragPoint = position;
        ShowInsertionPreview(ReorderInsertionAt(position));
        DragOverlay.InvalidateVisual();
        int target = TargetAt(position);
        // The status text uses 1-based positions.
        InteractionStatus?.Invoke(target >= 0 ? Loc.T("Ui.MoveSong0ToPosition1", dragFrom + 1, target + 1) : Loc.T("Ui.DragToTheDesiredPosition"));
        e.Handled = true;
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release without a drag, such as a plain click, only clears the recorded press.
        if (!dragging) { ResetDrag(); return; }
        // The source and target are read before capture is released, because losing capture runs
        // ResetDrag, which clears dragFrom.
        int from = dragFrom;
        int target = TargetAt(e.GetPosition(this));
        e.Pointer.Capture(null);
        ResetDrag();
        if (target >= 0 && target != from) ReorderRequested?.Invoke(from, target);
        e.Handled = true;
    }

    /// <summary>
    /// Uses only realized rows, sorted by on-screen top, and returns the first row whose midpoint
    /// lies below the point. Past all rows it returns the last row's index + 1, and with no rows it
    /// returns 0. The end drop zone is not considered.
    /// </summary>
    private int ReorderInsertionAt(Point point)
    {
        var boundaries = this.GetVisualDescendants().OfType<ListBoxItem>()
            .Select(row => (Row: row, Index: IndexFromContainer(row), Top: row.TranslatePoint(default, this)?.Y ?? 0))
            .Where(x => x.Index >= 0)
            .OrderBy(x => x.Top)
            .ToArray();
        foreach (var item in boundaries)
            if (point.Y < item.Top + item.Row.Bounds.Height / 2) return item.Index;
        return boundaries.Length == 0 ? 0 : boundaries[^1].Index + 1;
    }

    private int TargetAt(Point point)
    {
        int count = ItemsSource?.Cast<object>().Count() ?? 0;
        if (count == 0) return -1;
        int insertion = ReorderInsertionAt(point);
        // Converts an insertion slot into the item's final index after it is removed from
        // dragFrom. With dragFrom 1, slot 4 becomes 3 and slot 0 stays 0. The result is clamped to
        // 0..count-1.
        return Math.Clamp(insertion > dragFrom ? insertion - 1 : insertion, 0, count - 1);
    }

    private void ScrollDrag()
    {
        if (!dragging) return;
        var viewer = this.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        if (viewer is null) return;
        // Within 30 px of the top or bottom edge, the list scrolls 10 px per tick, clamped to the
        // scrollable range.
        int direction = dragPoint.Y < 30 ? -1 : dragPoint.Y > Bounds.Height - 30 ? 1 : 0;
        if (direction == 0) return;
        viewer.Offset = new Vector(viewer.Offset.X,
            Math.Clamp(viewer.Offset.Y + direction * 10, 0, Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height)));
        // Rows have moved under a stationary pointer, so the preview is recomputed.
        ShowInsertionPreview(ReorderInsertionAt(dragPoint));
        DragOverlay.InvalidateVisual();
    }

    private void CancelDrag()
    {
        // The pointer is kept aside because ResetDrag nulls the field before capture is released.
        var pointer = dragPointer;
        ResetDrag();
        pointer?.Capture(null);
    }

    /// <summary>
    /// Draws in the owner's coordinate space, so the overlay only lines up when the host lays it
    /// exactly over the list.
    /// </summary>
    private sealed class ReorderOverlay(PlaylistControl owner) : Control
    {
        public override void Render(DrawingContext c)
        {
            base.Render(c);
            owner.DrawDragOverlay(c);
        }
    }

    private void DrawDragOverlay(DrawingContext c)
    {
        if (!dragging) return;
        IBrush accent = Brush.Parse("#c7ef55");
        var selected = ContainerFromIndex(dragFrom);
        if (selected?.TranslatePoint(default, this) is { } rowOrigin)
        {
            var rowRect = new Rect(2, rowOrigin.Y, Math.Max(0, Bounds.Width - 4), selected.Bounds.Height);
            c.FillRectangle(Brush.Parse("#303b4920"), rowRect);
            c.DrawRectangle(new Pen(accent, 2), rowRect);
        }
        int count = ItemsSource?.Cast<object>().Count() ?? 0;
        // When the slot equals count, the last row is used and its height is added below, putting
        // the line under it.
        var target = ContainerFromIndex(Math.Min(insertionPreviewIndex, count - 1));
        double y = target?.TranslatePoint(default, this)?.Y ?? (insertionPreviewIndex == 0 ? 2 : Bounds.Height - 2);
        if (insertionPreviewIndex == count) y += target?.Bounds.Height ?? 0;
        // Keeps the line inside the overlay even when rows are scrolled out of view.
        y = Math.Clamp(y, 3, Math.Max(3, Bounds.Height - 3));
        c.DrawLine(new Pen(Brushes.Black, 6), new Point(3, y), new Point(Math.Max(3, Bounds.Width - 3), y));
        c.DrawLine(new Pen(accent, 4), new Point(3, y), new Point(Math.Max(3, Bounds.Width - 3), y));
        // The label uses the second TextBlock in the dragged row, or a numbered fallback, and is
        // truncated to 32 characters plus an ellipsis.
        string title = ContainerFromIndex(dragFrom)?.GetVisualDescendants().OfType<TextBlock>().Skip(1).FirstOrDefault()?.Text ?? Loc.T("Ui.Song0", dragFrom + 1);
        if (title.Length > 32) title = title[..32] + "…";
        string text = Loc.T("Ui.0MoveToPosition1", title, TargetAt(dragPoint) + 1);
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 11, accent);
        // The label sits 12 px right of and 15 px below the pointer, clamped to stay within the
        // control.
        double x = Math.Clamp(dragPoint.X + 12, 4, Math.Max(4, Bounds.Width - formatted.Width - 12));
        double labelY = Math.Clamp(dragPoint.Y + 15, 4, Math.Max(4, Bounds.Height - 24));
        c.FillRectangle(Brush.Parse("#14212b"), new Rect(x, labelY, formatted.Width + 8, 22));
        c.DrawText(formatted, new Point(x + 4, labelY + 3));
    }

    /// <summary>
    /// Walks up from the hit visual to the enclosing ListBoxItem; padding, scrollbars or empty
    /// space give -1.
    /// </summary>
    private int IndexAt(Point point)
    {
        Visual? visual = this.GetVisualAt(point);
        while (visual is not null and not ListBoxItem) visual = visual.GetVisualParent();
        return visual is ListBoxItem row ? IndexFromContainer(row) : -1;
    }

    /// <summary>
    /// Can run repeatedly, e.g. once from OnReleased and again from PointerCaptureLost, with the
    /// same result.
    /// </summary>
    private void ResetDrag()
    {
        dragScroll.Stop();
        dragPointer = null;
        dragFrom = -1;
        dragging = false;
        ClearInsertionPreview();
        DragOverlay.InvalidateVisual();
    }
}
