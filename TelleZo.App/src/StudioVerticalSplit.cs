/*
 * Stacks a library control above a timeline control in a three-row grid, with a 6-pixel splitter
 * row between them. The saved library share is loaded at construction and becomes the two rows'
 * star weights. It is written back after a drag, after Escape, Up or Down is released on the
 * focused handle, and when the grid leaves the visual tree. If saving fails with an I/O or access
 * error, the handle's tooltip reports it instead of an exception escaping.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Loc = TelleZo.Localization.Loc;

namespace TelleZo.App;

public sealed class StudioVerticalSplit : Grid
{
    public const double LibraryMinHeight = 200;
    public const double TimelineMinHeight = 360;
    private static readonly string Hint = Loc.T("Ui.LibraryTimelineDividerDragToAdjustSpaceUpDownArrowsWhenFocused");
    private readonly string preferencesPath;

    public GridSplitter Handle { get; }

    /// <summary>
    /// Dividing by the sum of both star weights gives the library's share between 0 and 1 whatever
    /// their scale; for example, weights 600 and 400 give 0.6. The fixed pixel row 1 is left out.
    /// </summary>
    public double LibraryFraction =>
        RowDefinitions[0].Height.Value / (RowDefinitions[0].Height.Value + RowDefinitions[2].Height.Value);

    public StudioVerticalSplit(Control library, Control timeline, string? preferencesPath = null)
    {
        this.preferencesPath = preferencesPath ?? LayoutPreferences.DefaultPath;
        var savedFraction = LayoutPreferences.Load(this.preferencesPath);
        Name = "LibraryTimelineSplit";
        // The weights savedFraction and 1 - savedFraction sum to 1, and the MinHeights stop the
        // splitter from shrinking either pane below 200 or 360. LibraryFraction and the SetRow
        // calls rely on rows 0, 1 and 2 in this order.
        RowDefinitions = new RowDefinitions
        {
            new RowDefinition(savedFraction, GridUnitType.Star) { MinHeight = LibraryMinHeight },
            new RowDefinition(new GridLength(6, GridUnitType.Pixel)),
            new RowDefinition(1 - savedFraction, GridUnitType.Star) { MinHeight = TimelineMinHeight }
        };
        Grid.SetRow(library, 0);
        Children.Add(library);
        Grid.SetRow(timeline, 2);
        Children.Add(timeline);

        // This 1-pixel stripe sits centred inside the transparent 6-pixel template, so the grab
        // area is wider than the visible divider.
        var line = new Border
        {
            Height = 1,
            Background = Brush.Parse("#354b5a"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        Handle = new GridSplitter
        {
            Name = "VerticalLayoutSplitter",
            Height = 6,
            MinHeight = 0,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ShowsPreview = false,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            Focusable = true,
            Template = new Avalonia.Controls.Templates.FuncControlTemplate<GridSplitter>((_, _) =>
                new Border { Background = Brushes.Transparent, Child = line })
        };
        AutomationProperties.SetName(Handle, Loc.T("Ui.ResizeLibraryAndTimeline"));
        ToolTip.SetTip(Handle, Hint);
        // Only the stripe's colour changes on hover; the hit area stays transparent.
        Handle.PointerEntered += (_, _) => line.Background = Brush.Parse("#8aaec2");
        Handle.PointerExited += (_, _) => line.Background = Brush.Parse("#354b5a");
        Handle.DragCompleted += (_, _) => Persist();
        // Keyboard resizing happens while the handle has focus, so the ratio is saved on releasing
        // the keys that change or end it.
        Handle.KeyUp += (_, e) =>
        {
            if (e.Key is Key.Escape or Key.Up or Key.Down)
            {
                Persist();
            }
        };
        // This saves the last ratio even when no drag or key event followed the final change.
        DetachedFromVisualTree += (_, _) => Persist();
        Grid.SetRow(Handle, 1);
        Children.Add(Handle);
    }

    private void Persist()
    {
        try
        {
            LayoutPreferences.Save(preferencesPath, LibraryFraction);
            // Setting the normal hint again clears a failure message left by an earlier save.
            ToolTip.SetTip(Handle, Hint);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ToolTip.SetTip(Handle, Loc.T("Ui.LayoutAdjustedButThePreferenceCouldNotBeSaved"));
        }
    }
}
