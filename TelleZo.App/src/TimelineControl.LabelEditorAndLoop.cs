/*
 * Implements two editing tools of the timeline: a pop-up form for editing one label, and a drag
 * handle that extends a selected segment by whole repeats. OpenLabel builds the form over a draft
 * copy of the label and attaches pointer, focus and window handlers. It stores a cleanup delegate
 * that CancelLabelEdit or the pop-up's Closed event runs to detach them. SaveLabelEdit writes the
 * draft into a new project only if the project is still the one captured when the form opened. The
 * loop drag runs EnableLoopExtension, then TryLoopPointer, MoveLoopPointer and EndLoopPointer, and
 * commits through RepeatSelected; CancelLoopExtension restores the preview end and scroll.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed partial class TimelineControl : Control
{
    /// <summary>
    /// Returns at once when CanEditLabels reports false. Any open edit is cancelled first, so only
    /// one pop-up and one set of handlers exist at a time. labelBefore keeps the project reference
    /// that SaveLabelEdit later compares by identity.
    /// </summary>
    public void OpenLabel(LabelEvent label)
    {
        if (CanEditLabels?.Invoke() == false) return;
        CancelLabelEdit();
        // Attaches the instance id of the label's song, or null when LabelSong finds none.
        label = AttachLabelSong(label, LabelSong(label)?.Song.InstanceId);
        labelBefore = Layout!.Project;
        LabelDraft = label;
        // The zone spinner covers 1 to 6 in steps of 0.1. The stored zone is parsed with the
        // invariant culture, and anything unparsable starts the spinner at 1.
        labelZone = new ZoneNumericUpDown {
            Name = "LabelZone", Minimum = 1, Maximum = 6, Increment = 0.1M,
            NumberFormat = Loc.Culture.NumberFormat, ParsingNumberStyle = NumberStyles.AllowDecimalPoint,
            FormatString = "0.##",
            Value = decimal.TryParse(label.Zone, NumberStyles.Number, CultureInfo.InvariantCulture, out var zone) ? zone : 1,
            MinHeight = 28
        };
        // Selects the load option whose Legacy value equals the label's load; with no match
        // nothing is selected, and SaveLabelInputs will refuse to save.
        labelLoad = new ComboBox {
            Name = "LabelLoad", ItemsSource = LocalizedLabels.Loads,
            SelectedItem = LocalizedLabels.Loads.FirstOrDefault(o => o.Legacy == label.Load),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 28
        };
        labelMethod = new TextBox { Name = "LabelMethod", Text = LocalizedLabels.Method(label), MinHeight = 28 };
        // labelMethodPreset holds the preset id only while the text still stands for that preset;
        // typing or editing clears it, so a changed text is saved as free text.
        labelMethodPreset = label.MethodPresetId;
        labelMethod.TextChanged += (sender, e) =>
        {
            // Compares the text with LocalizedLabels.Method's result for the current preset,
            // passing an empty id when there is none, and drops the preset on any difference.
            if (sender is TextBox box && box.Text != LocalizedLabels.Method(labelMethodPreset ?? "", box.Text))
                labelMethodPreset = null;
            UpdateLabelReadouts();
        };
        // These tunnel handlers run before the text box handles the input, so typed text, Delete,
        // Backspace or any key whose name is a single character all clear the preset.
        labelMethod.AddHandler(TextInputEvent, (_, __) => labelMethodPreset = null, RoutingStrategies.Tunnel);
        labelMethod.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Delete || e.Key == Key.Back || e.Key.ToString().Length == 1)
                labelMethodPreset = null;
        }, RoutingStrategies.Tunnel);
        // The preset id is assigned after the text is set because setting Text raises TextChanged,
        // which may already have cleared it.
        void SetLabelMethod(LabelOption option)
        {
            choosingMethod = true;
            labelMethod.Text = option.Caption;
            choosingMethod = false;
            labelMethodPreset = option.Id;
            labelMethod.Focus(NavigationMethod.Unspecified);
        }
        // The arrow button cannot take focus, so clicking it leaves focus in the form; its menu
        // lists the localized method presets.
        var suggestions = new Button { Content = "▾", Focusable = false, Padding = new Thickness(6, 0) };
        suggestions.ContextMenu = new ContextMenu { ItemsSource = LocalizedLabels.Methods.Select(o =>
            new MenuItem { Header = o.Caption, Command = new SimpleCommand(() => SetLabelMethod(o)) }).ToArray() };
        suggestions.Click += (_, _) => suggestions.ContextMenu.Open(suggestions);
        // The text box takes the remaining width and the arrow button only what it needs.
        var methodRow = new Grid { ColumnDefinitions = new("*,Auto") };
        methodRow.Children.Add(labelMethod); Grid.SetColumn(suggestions, 1); methodRow.Children.Add(suggestions);
        var panel = new StackPanel { Spacing = 4, Width = 246 };
        // Builds one form row: a localized title in a fixed 58-pixel column and the input in the
        // rest.
        Control Caption(string title, Control input)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("58,*")
            };
            var item = new TextBlock
            {
                Text = Loc.T(title),
                Foreground = Brushes.WhiteSmoke,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(item);
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);
            return grid;
        }
        labelTime = new TextBlock { Name = "LabelTime", FontSize = 12, Foreground = Brushes.WhiteSmoke };
        labelTempo = new TextBlock { Name = "LabelTempo", FontSize = 12, Foreground = Brushes.WhiteSmoke };
        panel.Children.Add(labelTime); panel.Children.Add(labelTempo);
        // Runs now because the draft and both read-out blocks have just been set; earlier calls
        // return without doing anything.
        UpdateLabelReadouts();
        panel.Children.Add(Caption("Ui.Zone", labelZone));
        panel.Children.Add(Caption("Ui.Load", labelLoad));
        panel.Children.Add(Caption("Ui.Method", methodRow));
        labelError = new TextBlock { Foreground = Brushes.OrangeRed, FontSize = 11, IsVisible = false };
        panel.Children.Add(labelError);
        var save = new Button { Name = "LabelSave", Content = Loc.T("Ui.Save"), Foreground = Brushes.WhiteSmoke, Background = new SolidColorBrush(Color.Parse("#31414c")), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(10, 3) };
        save.Click += (_, _) => SaveLabelInputs();
        panel.Children.Add(save);
        // Tunnel routing lets the panel see these keys before the inner inputs do: Meta+Enter
        // saves and Escape cancels, both marked handled.
        panel.AddHandler(KeyDownEvent, (_, e) => {
            if (e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Meta) != 0) {
                SaveLabelInputs(); e.Handled = true;
            } else if (e.Key == Key.Escape) { CancelLabelEdit(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Once);
        // Light dismiss is off because outside presses are handled by the tunnel handler below.
        // The pop-up sits above the rectangle from PositionLabelPopup and slides on both axes to
        // stay in view.
        labelPopup = new Popup { ShouldUseOverlayLayer = true, PlacementTarget = this, Placement = PlacementMode.Top,
            IsLightDismissEnabled = false,
            PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX |
                PopupPositionerConstraintAdjustment.SlideY,
            Child = new Border { Cursor = new(StandardCursorType.Arrow), Background = new SolidColorBrush(Color.Parse("#18252e")), BorderBrush = LabelBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(10), Child = panel } };
        labelMethod.Cursor = new Cursor(StandardCursorType.Ibeam);
        // Added as a logical child of the timeline; the cleanup delegate removes it again.
        LogicalChildren.Add(labelPopup);
        // The handlers capture this local copy, so they keep referring to this pop-up after the
        // labelPopup field is cleared or replaced.
        var popup = labelPopup;
        void PointerPressed(object? _, PointerPressedEventArgs e)
        {
            if (!InsideOpenPopup(e.Source)) CancelLabelEdit();
        }
        var topLevel = TopLevel.GetTopLevel(this);
        bool InsideOpenPopup(object? source)
        {
            // Presses in another top-level or inside the pop-up are ignored; only presses outside
            // the pop-up cancel the edit.
            Visual visual = source as Visual;
            return visual != null && (TopLevel.GetTopLevel(visual) != topLevel || visual == popup.Child || popup.Child.IsVisualAncestorOf(visual));
        }
        // Registered with handledEventsToo, so a press outside the form cancels the edit even if
        // another control already handled it.
        topLevel?.AddHandler(PointerPressedEvent, PointerPressed, RoutingStrategies.Tunnel, true);
        // Per-pop-up focus state: the last focused input in the form, and whether focus must go
        // back to it.
        IInputElement? lastFocused = null; bool restoreFocus = false;
        void FocusChanged(object? _, GotFocusEventArgs e)
        {
            // Records only focus targets inside this editor's popup, and only while a draft is
            // open. While focus is waiting to be restored, focus changes are not recorded, so the
            // element focused before minimizing is kept.
            if (!restoreFocus && LabelDraft != null && (e.Source as ILogical)?.FindLogicalAncestorOfType<Popup>() == popup)
                lastFocused = e.Source as IInputElement;
        }
        panel.AddHandler(GotFocusEvent, FocusChanged, RoutingStrategies.Bubble, true);
        // Also listens on the timeline itself, with handled events included; FocusChanged records
        // only sources whose nearest Popup ancestor is this pop-up.
        AddHandler(GotFocusEvent, FocusChanged, RoutingStrategies.Bubble, true);
        void RestoreFocus()
        {
            // Focus is restored only once the window is not minimized, is active and the pop-up is
            // open; otherwise the flag stays set for a later attempt.
            if (restoreFocus && topLevel is Window { WindowState: not WindowState.Minimized } owner && owner.IsActive && popup.IsOpen)
            {
                lastFocused?.Focus(NavigationMethod.Unspecified);
                restoreFocus = false;
            }
        }
        // Minimizing marks focus for restoring. Any other window-state change posts the restore at
        // Input priority so it runs after the state change is processed.
        void WindowPropertyChanged(object? _, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != Window.WindowStateProperty)
            {
                return;
            }
            if (topLevel is Window { WindowState: WindowState.Minimized })
            {
                restoreFocus = true;
            }
            else
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(RestoreFocus, Avalonia.Threading.DispatcherPriority.Input);
            }
        }
        // On activation the open pop-up is made topmost again and focus restore is retried.
        void WindowActivated(object? _, EventArgs __) { if (popup.IsOpen) popup.Topmost = true; Avalonia.Threading.Dispatcher.UIThread.Post(RestoreFocus, Avalonia.Threading.DispatcherPriority.Input); }
        void Closed(object? _, EventArgs __) => CancelLabelEdit();
        if (topLevel is Window window) {
            window.PropertyChanged += WindowPropertyChanged; window.Activated += WindowActivated; window.Closed += Closed;
        }
        // Every handler attached above must be detached here. CancelLabelEdit calls this, and each
        // OpenLabel attaches a fresh set. It also clears the draft, so a later edit starts from an
        // empty state, and clears its own reference so it runs once per pop-up.
        labelPopupCleanup = () => {
            // Removing the same delegate instances that were added above detaches exactly this
            // pop-up's handlers.
            topLevel?.RemoveHandler(PointerPressedEvent, PointerPressed);
            panel.RemoveHandler(GotFocusEvent, FocusChanged);
            RemoveHandler(GotFocusEvent, FocusChanged);
            if (topLevel is Window w) {
                w.PropertyChanged -= WindowPropertyChanged; w.Activated -= WindowActivated; w.Closed -= Closed;
            }
            LogicalChildren.Remove(popup);
            LabelDraft = null;
            labelBefore = null;
            labelPopupCleanup = null;
            InvalidateLabels();
        };
        // Runs the cleanup only if it has not run yet, since the delegate clears itself, then
        // gives focus back to the timeline.
        void LabelPopupClosed(object? sender, EventArgs e)
        {
            labelPopupCleanup?.Invoke();
            Focus(NavigationMethod.Unspecified);
        }
        labelPopup.Closed += LabelPopupClosed;
        // The placement rectangle must be set before the pop-up opens.
        PositionLabelPopup();
        labelPopup.IsOpen = true;
        // Focus moves to the zone box after the pop-up has opened, by posting at Input priority.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => labelZone?.Focus(NavigationMethod.Unspecified),
            Avalonia.Threading.DispatcherPriority.Input);
        InvalidateLabels();
    }
    /// <summary>
    /// Anchors the pop-up on a 1-by-1 rectangle at the draft label's time on the x axis and its top
    /// on the y axis.
    /// </summary>
    private void PositionLabelPopup()
    {
        if (labelPopup == null || LabelDraft == null) return;
        labelPopup.PlacementRect = new Rect(
            Layout!.TimeToX(LabelEditing.Time(Layout.Project, LabelDraft), Bounds.Width),
            LabelTop(LabelDraft), 1, 1);
    }
    /// <summary>
    /// Seconds are rounded to three decimals before being split into minutes and seconds, for
    /// example 125.4996 becomes 125.5, shown as 2 and 5. A missing RPM shows a dash.
    /// </summary>
    private void UpdateLabelReadouts()
    {
        if (LabelDraft is null || labelTime is null || labelTempo is null) return;
        var metadata = LabelEditing.Derive(Layout!.Project, LabelDraft);
        var seconds = Math.Round(metadata.ProjectSeconds, 3);
        labelTime.Text = Loc.T("Ui.Time000100", (int)(seconds / 60), (int)(seconds % 60));
        labelTempo.Text = "BPM  " + metadata.Bpm.ToString("0.0", Loc.Culture) +
            "     RPM  " + (metadata.Rpm?.ToString("0.#", Loc.Culture) ?? "—");
    }
    private void SaveLabelInputs()
    {
        // Commas become dots so both "2,5" and "2.5" parse as 2.5; the styles allow no sign, and
        // the value must lie in 1 to 6.
        bool valid = decimal.TryParse(labelZone?.Text?.Replace(',', '.'), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var zone) && zone >= 1 && zone <= 6;
        if (valid == false || labelLoad?.SelectedItem is not LabelOption load) {
            if (labelError is { } e) { e.Text = Loc.T("Ui.EnterAZoneFrom1To6AndALoad"); e.IsVisible = true; }
            return;
        }
        // A kept preset saves its Legacy value and id; otherwise the typed text is saved, or an
        // empty string, with no preset id.
        var method = LocalizedLabels.Methods.FirstOrDefault(o => o.Id == labelMethodPreset);
        SaveLabelEdit(zone, load.Legacy, method?.Legacy ?? labelMethod?.Text ?? "", method?.Id);
    }
    public void SaveLabelEdit(decimal zone, string load, string method, string? presetId = null)
    {
        if (LabelDraft == null || CanEditLabels?.Invoke() == false) return;
        // Compares by reference: any replacement of the project since OpenLabel counts as a
        // change.
        if (!ReferenceEquals(labelBefore, Layout!.Project)) {
            // Another scored view changed the project while this editor was open. Never replay
            // its stale draft onto that newer project.
            CancelLabelEdit();
            return;
        }
        var edited = LabelEditing.Edit(LabelDraft, zone, load, method) with { MethodPresetId = presetId };
        // Removes every label with the same LabelId and appends the edited one, so it ends up last
        // in the array; if none matched, the label is simply added.
        var next = Layout!.Project with { Labels = Layout.Project.Labels
            .Where(l => l.LabelId != edited.LabelId).Append(edited).ToArray() };
        // The edit is cancelled before LabelsChanged is raised, so the draft and pop-up are gone
        // when listeners receive the new project.
        CancelLabelEdit(); LabelsChanged?.Invoke(next); InvalidateLabels();
    }
    public void CancelLabelEdit()
    {
        CancelLabelDrag();
        if (labelPopup != null) labelPopup.IsOpen = false;
        labelPopupCleanup?.Invoke();
        labelPopup = null; LabelDraft = null; labelBefore = null; InvalidateLabels();
    }
    /// <summary>
    /// Every lane gets the same height: the control height less 28 pixels, at least 4, divided by
    /// the lane count. For a height of 228, that is 200 divided by LaneCount.
    /// </summary>
    public double LaneHeight(int lane) => Math.Max(4, Bounds.Height - 28) / TimelineLayout.LaneCount;
    /// <summary>
    /// A lane's top is the 14-pixel top margin plus the heights of all lanes before it.
    /// </summary>
    public double LaneTop(int lane) => 14 + Enumerable.Range(0, lane).Sum(LaneHeight);
    private int LaneAt(double y)
    {
        // Returns the first of lanes 0 to 2 whose bottom edge is below y; any lower point, even
        // past the bottom, maps to lane 3.
        for (int i = 0; i < 3; i++) if (y < LaneTop(i) + LaneHeight(i)) return i;
        return 3;
    }

    public int LoopPreviewCopies { get; private set; }
    public bool IsExtendingLoop => loopRange is not null;
    /// <summary>
    /// Zero when no loop extension is active.
    /// </summary>
    private double LoopLength => loopRange is { } range ? range.EndQn - range.StartQn : 0;
    /// <summary>
    /// For a range from 8 to 12 with 3 preview copies, the preview ends at 12 + 3 × 4 = 24.
    /// </summary>
    public double? LoopPreviewEndQn => loopRange is { } range
        ? range.EndQn + LoopPreviewCopies * LoopLength : null;
    public Rect? LoopExtensionHandleBounds
    {
        get
        {
            // Null when no extension is active or the range's song is not visible; otherwise a
            // 10-by-24 box centred on the preview end, 9 pixels below the lane top.
            if (loopRange is not { } range || LoopPreviewEndQn is not { } end) return null;
            var song = Layout!.VisibleSongs.FirstOrDefault(s => s.Song.InstanceId == range.SongInstanceId);
            if (song is null) return null;
            double x = Layout.TimeToX(Layout.Clock.TimeAtBeat(end), Bounds.Width), top = LaneTop(song.Lane);
            return new Rect(x - 5, top + 9, 10, 24);
        }
    }
    /// <summary>
    /// Adds a submenu for 1, 2 or 4 extra repeats and an item that starts the drag-to-extend
    /// handle.
    /// </summary>
    private void AddLoopMenu(List<MenuItem> items)
    {
        var repeat = new MenuItem {
            Header = Loc.T("Ui.RepeatSegment"),
            ItemsSource = new[]{1,2,4}.Select(count => {
                var item = new MenuItem {
                    Header = $"+{count} {(count == 1 ? Loc.T("Ui.Repeat_90078D") : Loc.T("Ui.Repeats"))}"
                };
                item.Click += (_, _) => RepeatSelected(count);
                return item;
            }).ToArray()
        };
        var extend = new MenuItem {
            Header = Loc.T("Ui.ExtendWithLoop")
        };
        extend.Click += (_, _) => EnableLoopExtension();
        items.Add(repeat);
        items.Add(extend);
    }
    public void RepeatSelected(int additionalCopies)
    {
        // The action name is set before the range check, so it changes even when no repeat
        // follows. Near-empty ranges are ignored, and argument or state errors from Repeat go to
        // RangeStatus.
        SegmentActionName = Loc.T("Ui.RepeatSegment01", additionalCopies,
                additionalCopies == 1 ? Loc.T("Ui.Time") : Loc.T("Ui.Times"));
        if (SelectedRange is not { } range || range.EndQn - range.StartQn < 1e-7) return;
        CancelLoopExtension();
        try {
            SegmentEditRequested?.Invoke(SongSegmentEditing.Repeat(EditProject, range, additionalCopies) with { Before = Layout!.Project }); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { RangeStatus?.Invoke(Loc.Error(e)); }
    }
    public void EnableLoopExtension()
    {
        if (SelectedRange is not { } range || range.EndQn - range.StartQn < 1e-7) return;
        CancelLoopExtension();
        // Checks that the copied parts' total length matches the range length to within 1e-6
        // before a drag can start.
        var clip = SongSegmentEditing.Copy(EditProject, range);
        // Disjoint selections can have equal bounds while naming several different source
        // families. The part list is copyable only when its total duration is contiguous.
        if (Math.Abs(clip.Parts.Sum(p => p.DurationQn()) - (range.EndQn - range.StartQn)) > 1e-6) {
            RangeStatus?.Invoke(Loc.T("Ui.SelectAContinuousSegmentFromTheSameTrack"));
            return;
        }
        (loopRange, loopReference, loopLayout) = (range, clip, Layout);
        LoopPreviewCopies = 0;
        // The handle is commonly at the right edge. Keep enough temporary horizontal space for
        // dragging, then restore the exact pre-drag scroll on cancel.
        loopSavedScroll = Layout.ScrollSeconds;
        // Temporarily extends the timeline to four loop lengths past the range end; for a range
        // from 8 to 12 that is beat 28.
        Layout.SetPreviewEnd(Layout.Clock.TimeAtBeat(range.EndQn + 4 * LoopLength));
        RangeStatus?.Invoke(Loc.T("Ui.DragTheHandleToAddCompleteRepeatsEscCancels"));
        Focus();
        InvalidateVisual();
    }
    private void CancelLoopExtension()
    {
        if (loopRange is null) return;
        // Restores through the layout captured at the start, even if Layout has since changed, and
        // passes a width of at least 1.
        var layout = loopLayout;
        loopRange = null; loopReference = null; loopLayout = null; loopPointerDown = false; LoopPreviewCopies = 0;
        layout?.SetPreviewEnd(null);
        layout?.SetScroll(loopSavedScroll, Math.Max(1, Bounds.Width));
        ReleasePointer();
        InvalidateVisual();
    }
    private bool TryLoopPointer(Point pointer, PointerUpdateKind kind, IPointer device)
    {
        // Only left presses during an extension are handled. A press within 6 pixels of the handle
        // starts the drag and stores the pointer's offset from the handle centre so the handle
        // does not jump. Any other press cancels, and both cases count as handled.
        if (loopRange is null || kind != PointerUpdateKind.LeftButtonPressed) return false;
        if (LoopExtensionHandleBounds is { } handle && handle.Inflate(6).Contains(pointer))
        { loopPointerDown = true; loopPointerOffset = pointer.X - handle.Center.X; capturedPointer = device; device.Capture(this); }
        else CancelLoopExtension();
        return true;
    }
    private double SnapLoopCandidate(double qn)
    {
        if (!MusicalSnapEnabled || loopRange is not { } range || loopReference is null) return qn;
        // Splits the distance past the range end into whole copies and a position inside one copy.
        // For range 8 to 12 and qn 17.3, excess 9.3 gives 2 copies and a local 1.3.
        double length = LoopLength, excess = Math.Max(0, qn - range.EndQn), copies = Math.Floor(excess / length);
        double copyLocal = excess - copies * length, previous = 0;
        foreach (var part in loopReference.Parts)
        {
            double duration = part.DurationQn();
            // The small tolerance assigns a point on a part boundary to the earlier part.
            if (copyLocal <= previous + duration + 1e-8)
            {
                var sourceMap = part.SourceMapping();
                double startBeat = sourceMap.SourceBeat(part.Start.SourceTimeSeconds);
                double seconds = sourceMap.SourceSeconds(startBeat + Math.Clamp(copyLocal - previous, 0, duration));
                // The local position is turned into source seconds, snapped on that part's beat
                // grid, then turned back into a beat offset kept within the part.
                var snapped = MusicalSnapService.Resolve(part.Source.BeatGrid, seconds, true, 0.65, SnapBeatStep);
                double localLoop = Math.Clamp(sourceMap.SourceBeat(snapped.SourceTimeSeconds) - startBeat, 0, duration);
                return range.EndQn + copies * length + previous + localLoop;
            }
            previous += duration;
        }
        // Reached when the position lies past the last part.
        return qn;
    }
    private bool MoveLoopPointer(Point pointer)
    {
        if (!loopPointerDown || loopRange is not { } range) return false;
        // A replaced layout ends the extension, but the move still counts as handled.
        if (Layout != loopLayout) { CancelLoopExtension(); return true; }
        double pointerSeconds = Math.Max(0, Layout!.ScrollSeconds +
            (pointer.X - loopPointerOffset - TimelineLayout.LeftPadding) / Layout.PixelsPerSecond(Bounds.Width));
        double candidate = SnapLoopCandidate(Layout.Clock.BeatsAt(pointerSeconds));
        // Counts only whole copies, with a 1e-7 tolerance against rounding, clamped to 0 through
        // MaximumDragLoopCopies; with end 12, length 4 and candidate 20, that is 2.
        LoopPreviewCopies = (int)Math.Clamp(Math.Floor((candidate - range.EndQn + 1e-7) / LoopLength), 0, MaximumDragLoopCopies);
        RangeStatus?.Invoke(Loc.T("Ui.Preview0Repeats10Beats", LoopPreviewCopies, LoopPreviewCopies * LoopLength) +
            (LoopPreviewCopies == MaximumDragLoopCopies ? Loc.T("Ui.LimitPerDrag0", MaximumDragLoopCopies) : ""));
        InvalidateVisual();
        return true;
    }
    private bool EndLoopPointer(Point pointer)
    {
        if (!loopPointerDown || loopRange is null) return false;
        // Applies the final pointer position, then reads the copy count before CancelLoopExtension
        // resets it to zero.
        MoveLoopPointer(pointer);
        int copies = LoopPreviewCopies;
        loopPointerDown = false;
        CancelLoopExtension();
        if (copies > 0) RepeatSelected(copies);
        return true;
    }
    private bool HandleLoopKey(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && loopRange is not null)
        { CancelLoopExtension(); e.Handled = true; return true; }
        // While the handle is being dragged, every key is swallowed.
        if (loopPointerDown) { e.Handled = true; return true; }
        return false;
    }
}
