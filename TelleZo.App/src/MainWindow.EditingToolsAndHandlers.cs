/*
 * Builds the timeline's editing toolbar and holds the thin handlers that pass timeline, playlist,
 * library, transport and tempo events on to the window's edit operations, most wrapped in GuardUi
 * or GuardUiAsync with a localized failure message. Two edit stores, edits and inEdits, are kept
 * on the same project instance: a change committed through one is synchronized into the other, and
 * the layout is refreshed. OUT and IN drags each run Began, then Changed, then Completed or
 * Canceled. A suppress flag set in Began decides the whole gesture, so a drag started while
 * editing is blocked never commits. The toolbar also stores a refresh callback so that history and
 * project state can update its buttons later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Linq;
using System.Runtime.InteropServices;
using TelleZo.Audio;
using TelleZo.Audio.Interop;
using TelleZo.Core;
using TelleZo.Export;
using TelleZo.Metadata;
using TelleZo.Localization;
using Path = Avalonia.Controls.Shapes.Path;
namespace TelleZo.App;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the horizontal tool row in this order: label eye, audio toggle, transition preview,
    /// restore menu, volume snap, add label, copy, cut, paste, delete, loop, undo and redo.
    /// timeline and edits must already exist, because the row reads and subscribes to them while it
    /// is built.
    /// </summary>
    private Control EditingTools(Button preview, Button autoIn, Button autoOut, Button resetVolume,
        VolumeSnapButton snapVolume)
    {
        var row = new StackPanel { Name = "TimelineEditingTools", Orientation = Orientation.Horizontal, Spacing = 3,
            Margin = new Thickness(3, 0), VerticalAlignment = VerticalAlignment.Center };
        // One icon instance is built here and used by whichever eye variant the platform branch
        // creates.
        var labelIcon = new Path { Data = Geometry.Parse("M1,9 Q9,-1 17,9 Q9,19 1,9 M12,9 A3,3 0 1 1 6,9 A3,3 0 1 1 12,9"), Stroke = Brush.Parse("#bcd595"), StrokeThickness = 1.5, Width = 18, Height = 18, Stretch = Stretch.Uniform };
        Button eye;
        // On Windows the eye is a plain button whose right-click menu controls labels. On other
        // platforms it is a toggle that flips and saves the label setting directly.
        if (OperatingSystem.IsWindows())
        {
            eye = new() { Name = "LabelVisibilityEye", Content = labelIcon, Width = 32, Height = 28, Padding = new Thickness(5) };
            ToolTip.SetTip(eye, "Prévia no Premier PRO · Botão direito: mostrar labels na timeline");
            // The saved preference is applied to the timeline before the menu item is built, so
            // the check mark starts in step with what is drawn.
            timeline.ShowLabelCards = VisualPreferences.LoadLabels();
            // Opens the Premier PRO chart preview named by the tooltip; the label flag
            // itself is only changed from the context menu.
            eye.Click += (_, _) => OpenProPreview();
            MenuItem labels = new() { Header = Loc.T("Ui.ShowLabels"), ToggleType = MenuItemToggleType.CheckBox, IsChecked = timeline.ShowLabelCards };
            // The menu item's checked state is read after the click has toggled it, then copied to
            // the timeline, saved and redrawn.
            labels.Click += (_, _) => { var show = labels.IsChecked; timeline.ShowLabelCards = show; VisualPreferences.SaveLabels(show); timeline.InvalidateVisual(); };
            eye.ContextMenu = new ContextMenu { ItemsSource = new[] { labels } };
            row.Children.Add(eye);
        }
        else
        {
            var legacyEye = StudioPresentation.Toggle("LabelVisibilityEye",
                labelIcon, Loc.T("Ui.ShowLabels"), VisualPreferences.LoadLabels());
            // The toggle's initial state comes from the saved preference, so the timeline is set
            // from the toggle rather than read a second time.
            timeline.ShowLabelCards = legacyEye.IsChecked == true;
            legacyEye.IsCheckedChanged += (_, _) =>
            {
                bool show = legacyEye.IsChecked == true;
                timeline.ShowLabelCards = show;
                VisualPreferences.SaveLabels(show);
                timeline.InvalidateVisual();
            };
            row.Children.Add(legacyEye);
            eye = legacyEye;
        }
        // The toggle starts from the project's stored flag, not from any saved UI preference.
        var premier = StudioPresentation.Toggle("PremierAudio", Loc.T("Ui.UdioPremier"),
            Loc.T("Ui.ProtectsTheMixAgainstClippingAndAppliesGentleAutomaticTonalPolish"), edits.Project.AudioPremierEnabled);
        var spark = new Path { Name = "PremierAiSpark", Width = 13, Height = 14, Stretch = Stretch.Uniform,
            Data = Geometry.Parse("M7,0 L9,5 L14,7 L9,9 L7,14 L5,9 L0,7 L5,5 Z M13,0 L14,2 L16,3 L14,4 L13,6 L12,4 L10,3 L12,2 Z") };
        // Binding Fill to the toggle's Foreground makes the spark follow the toggle's colour
        // through its checked and hover states.
        spark.Bind(Shape.FillProperty, new Binding("Foreground") { Source = premier });
        // Replaces the toggle's text content with the spark next to the same localized label.
        premier.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children =
            { spark,
              new TextBlock { Text = Loc.T("Ui.UdioPremier"), VerticalAlignment = VerticalAlignment.Center } } };
        premier.Width = 108;
        premier.FontSize = 11;
        row.Children.Add(premier);
        // The toggle edits the project like any other change, so it is recorded in the history and
        // published to the engine; history replay brings the toggle back through the refresh below.
        premier.IsCheckedChanged += (_, _) => GuardUi(() =>
        {
            // The refresh callback below writes IsChecked from the project, which raises this
            // event. When the values already match, the handler stops here, so no edit is
            // recorded.
            if (premier.IsChecked == edits.Project.AudioPremierEnabled) return;
            // While editing is blocked, the toggle is put back to the project value. That
            // assignment raises the event again, and the check above ends it.
            if (!CanEdit()) { premier.IsChecked = edits.Project.AudioPremierEnabled; return; }
            // The record `with` expression creates a new project, so both stores receive the same
            // new instance.
            var project = edits.Project with { AudioPremierEnabled = premier.IsChecked == true };
            // Both stores get the identical instance. The drag-completion code depends on that
            // when it compares Project references.
            edits.Synchronize(project); inEdits.Synchronize(project); RefreshLayout(project);
            // With no audio engine the project is still changed and saved; only the live engine
            // call is skipped.
            audio?.SetAudioPremier(project.AudioPremierEnabled); SaveQaProject(project);
        }, Loc.T("Ui.ToggleUdioPremier"));
        StudioPresentation.Compact(preview, "PreviewTransition", "▷│", Loc.T("Ui.PreviewTheSelectedTransition"));
        row.Children.Add(preview);
        // The three restore buttons are gathered into a single menu control, which is then
        // compacted like the other tools.
        var restore = StudioPresentation.Restore(autoIn, autoOut, resetVolume);
        StudioPresentation.Compact(restore, "RestoreMenu", "↺", Loc.T("Ui.RestoreAutomaticINOUTOrVolume"));
        row.Children.Add(restore);
        // An empty glyph is passed because the content is replaced on the next line with the
        // cycling icon.
        var addLabel = MakeIconButton("AddLabel", "", Loc.T("Command.AddLabelTooltip"), timeline.AddLabelAtCurrentPosition);
        addLabel.Content = new CyclingLabelIcon();
        // PropertyChanged fires for every property change, so the status text is written only
        // while the pointer is over the button.
        addLabel.PropertyChanged += (_, _) => { if (addLabel.IsPointerOver) status.Text = Loc.T("Command.AddLabelTooltip"); };
        // The button shows an icon rather than text, so an automation name is set for
        // accessibility tools.
        Avalonia.Automation.AutomationProperties.SetName(addLabel, Loc.T("Command.AddLabel"));
        var copy = MakeIconButton("CopyRange", "⧉", Loc.T("Ui.CopySegmentCtrlC"), timeline.CopyRange);
        var cut = MakeIconButton("CutRange", "✂", Loc.T("Ui.CutSegmentCtrlX"), timeline.CutRange);
        var paste = MakeIconButton("PasteRange", "▣", Loc.T("Ui.PasteSegmentCtrlV"), timeline.PasteRange);
        var delete = MakeIconButton("DeleteRange", "×", Loc.T("Ui.DeleteSelectedSegmentDelete"), timeline.DeleteRange);
        var loop = MakeIconButton("ExtendLoop", "⟳", Loc.T("Ui.RepeatSegmentByDragging"), timeline.EnableLoopExtension);
        // The returned task is discarded; GuardUiAsync is relied on to report failures with the
        // history message. false means undo and true means redo.
        var undoGlobal = MakeIconButton("UndoGlobal", "↶", Loc.T("Ui.UndoCtrlZ"), () => _ = GuardUiAsync(() => GlobalHistoryAsync(false), Loc.T("Ui.CouldNotApplyHistory")));
        var redoGlobal = MakeIconButton("RedoGlobal", "↷", Loc.T("Ui.RedoCtrlY"), () => _ = GuardUiAsync(() => GlobalHistoryAsync(true), Loc.T("Ui.CouldNotApplyHistory")));
        undoGlobal.PointerEntered += (_, _) => status.Text = Loc.T("Ui.UndoGlobalTooltip");
        redoGlobal.PointerEntered += (_, _) => status.Text = Loc.T("Ui.RedoGlobalTooltip");
        // Stored as a callback so later changes to the history state can refresh the tool mode
        // without rebuilding this row. It runs on every 30 ms tick, so it leaves the status line alone.
        void UpdateEditingToolsMode() { var usable = CanUseHistory(); undoGlobal.IsEnabled = usable && globalHistory.UndoCount > 0; redoGlobal.IsEnabled = usable && globalHistory.RedoCount > 0; premier.IsChecked = edits.Project.AudioPremierEnabled; }
        refreshEditingTools = UpdateEditingToolsMode;
        row.Children.AddRange(new Control[] { snapVolume, addLabel, copy, cut, paste, delete, loop, undoGlobal, redoGlobal });
        return row;
    }
    /// <summary>A compact glyph button (StudioPresentation.Compact) that runs the given action on click.</summary>
    private static Button MakeIconButton(string name, string glyph, string tooltip, Action onClick)
    {
        var button = new Button();
        StudioPresentation.Compact(button, name, glyph, tooltip);
        button.Click += (_, _) => onClick();
        return button;
    }
    /// <summary>
    /// Subscribes the timeline's volume-segment drag events. Drag previews publish the project in
    /// real time, a completed drag commits it, and a canceled drag goes to CancelVolumeDrag.
    /// </summary>
    private void WireVolumeSegments()
    {
        timeline.VolumeSegmentDragPreview += project => _ = GuardUiAsync(async () =>
        {
            status.Text = Loc.T("Ui.VolumeSegmentGesture");
            await PublishRealtimeAsync(project);
        }, Loc.T("Ui.CouldNotPreviewVolume"));
        timeline.VolumeSegmentDragCompleted += commit => _ = GuardUiAsync(async () =>
        {
            // The commit carries the project it began from. If volumeEdits has moved to another
            // instance in the meantime, the drag is stale and is canceled instead of applied.
            if (!ReferenceEquals(commit.Before, volumeEdits.Project))
            {
                CancelVolumeDrag(); return;
            }
            // The history name is set, the commit is applied, and the preview is rebuilt at the
            // current playhead, in that order.
            nextHistoryName = Loc.T("Ui.MoveVolumeSegment");
            ApplyVolumeCommit(commit);
            await RebuildVolumePreviewAsync(commit.After, timeline.PlayheadSeconds);
        }, Loc.T("Ui.CouldNotPreviewVolume"));
        timeline.VolumeSegmentDragCanceled += CancelVolumeDrag;
    }
    /// <summary>
    /// Before layout the timeline width can be 0, so the hint never drops below 100. A width of 0
    /// gives 100, and a width of 1280 gives 1280.
    /// </summary>
    private double CacheHintWidth() => Math.Max(100, timeline.Bounds.Width);
    /// <summary>
    /// Only raises the manual navigation flag; no audio call is made here.
    /// </summary>
    private void PauseForViewportNavigation()
    {
        manualViewportNavigation = true;
    }
    private void PauseForTransportSeek() => audio?.Pause();
    private void PlaylistSelected(object? sender, SelectionChangedEventArgs e)
    {
        // The selected index is checked against the project's song count. It is -1 when nothing is
        // selected, and the list can hold more rows than the project has songs.
        if (playlist.SelectedIndex >= 0 && playlist.SelectedIndex < edits.Project.Playlist.Songs.Count)
        {
            layout.SelectSong(edits.Project.Playlist.Songs[playlist.SelectedIndex].InstanceId);
            timeline.InvalidateVisual();
        }
    }
    private void PlaylistReordered(int from, int to) => _ = GuardUiAsync(
        () => ReorderPlaylistAsync(from, to), Loc.T("Ui.CouldNotReorderThePlaylist"));
    private void PlaylistRemoved(int index) => _ = GuardUiAsync(
        () => DeletePlaylistSongAsync(index), Loc.T("Ui.CouldNotRemoveTheSong"));
    private void PlaylistStatus(string message) => status.Text = message;
    private void LibraryAdd(string path, int index) => _ = GuardUiAsync(
        () => AddLibraryTrackAsync(path, index), Loc.T("Ui.CouldNotAddTheSongToTheClass"));
    private void LibraryStatus(string message) => status.Text = message;
    private void AddMusicFolder() => _ = GuardUiAsync(AddMusicFolderAsync, Loc.T("Ui.CouldNotAddTheFolder"));
    private void LibrarySelectionChanged(MusicLibraryTrack track) => libraryPreview.Select(track);
    private void PreviewPlayPause() => GuardUi(() =>
    {
        libraryPreview.PlayPause();
    }, Loc.T("Ui.CouldNotPlayThePreview"));
    private void PreviewPlayFromStart(MusicLibraryTrack track) => GuardUi(() =>
        {
            libraryPreview.PlayFromStart(track);
            libraryPane.UpdatePreview(libraryPreview.CurrentSeconds, libraryPreview.DurationSeconds, libraryPreview.IsPlaying);
        }, Loc.T("Ui.CouldNotPlayThePreview"));
    private void PreviewSeek(double fraction) => GuardUi(() => libraryPreview.Seek(fraction), Loc.T("Ui.CouldNotNavigateThePreview"));
    /// <summary>
    /// FindIndex returns -1 when no song has the id, and that value is assigned directly to the
    /// selection.
    /// </summary>
    private void SongSelected(Guid id) => playlist.SelectedIndex =
        edits.Project.Playlist.Songs.ToList().FindIndex(s => s.InstanceId == id);
    private void CalibrateSong(Guid id) => _ = GuardUiAsync(
        () => CalibrateGridAsync(id), Loc.T("Ui.CouldNotCalibrateTheGrid"));
    private void RestoreSongGrid(Guid id) => _ = GuardUiAsync(
        () => RestoreOriginalGridAsync(id), Loc.T("Ui.CouldNotRestoreMasterBeats"));
    /// <summary>
    /// Seconds are turned into a position at 48000 per second, with rounding. For example, 2.5 s
    /// becomes 120000. The playhead and status update even when there is no audio.
    /// </summary>
    private void SoundSeek(double s)
    {
        audio?.Seek((ulong)Math.Round(s * 48000));
        timeline.PlayheadSeconds = s;
        UpdateStatus();
    }
    /// <summary>
    /// Unlike SoundSeek, this does nothing without audio. It pauses the library preview before
    /// seeking and playing the main audio.
    /// </summary>
    private void SoundPreview(double s)
    {
        if (audio is null) return;
        libraryPreview.Pause();
        audio.Seek((ulong)Math.Round(s * 48000));
        audio.Play();
        timeline.PlayheadSeconds = s;
        timeline.InvalidateVisual();
    }
    private void VolumeDeletePoint(Guid id, Guid pointId) => _ = GuardUiAsync(
        () => DeleteVolumePointAsync(id, pointId), Loc.T("Ui.CouldNotDeleteTheVolumePoint"));
    private void VolumeAuditionBegin(Guid id, Guid pointId, double source, double gain) => BeginVolumeAudition(id, pointId, source, gain);
    /// <summary>
    /// The ids are ignored during audition changes; only the source position and gain are passed
    /// on.
    /// </summary>
    private void VolumeAuditionChanged(Guid id, Guid pointId, double source, double gain) => PreviewManualVolumePoint(source, gain);
    private void VolumeApply(Guid id, Guid pointId, double source, double gain) => _ = GuardUiAsync(
        () => CommitVolumePointAsync(id, pointId, source, gain), Loc.T("Ui.CouldNotApplyVolume"));
    private void TransitionVolumeDelete(TransitionId id, VolumePointId pointId) => _ = GuardUiAsync(
        () => DeleteTransitionVolumePointAsync(id, pointId), Loc.T("Ui.CouldNotDeleteTheTransitionPoint"));
    private void TransitionVolumeAuditionBegin(TransitionId id, VolumePointId pointId, double beat, double gain) =>
        BeginTransitionVolumeAudition(id, pointId, beat, gain);
    /// <summary>
    /// Unlike the song volume variant, the transition id is passed along with the beat and gain.
    /// </summary>
    private void TransitionVolumeAuditionChanged(TransitionId id, VolumePointId pointId, double beat, double gain) =>
        PreviewTransitionVolumePoint(id, beat, gain);
    private void TransitionVolumeApply(TransitionId id, VolumePointId pointId, double beat, double gain) => _ = GuardUiAsync(
        () => CommitTransitionVolumePointAsync(id, pointId, beat, gain), Loc.T("Ui.CouldNotApplyTransitionVolume"));
    private void TransitionVolumeCaptured(TransitionId id) => UpdateStatus();
    private void OutApply(Guid id, MusicalTuple target, double? occurrence) => _ = GuardUiAsync(
        () => ApplyPlannedOutAsync(id, target, occurrence), Loc.T("Ui.CouldNotApplyTheOUTPoint"));
    /// <summary>
    /// Decides once, when the gesture starts, whether it may edit. The second argument is ignored.
    /// When editing is blocked, every later Changed call returns early and Completed only clears
    /// the flag.
    /// </summary>
    private void OutDragBegan(TransitionId id, double _)
    {
        suppressOutDrag = !CanEdit();
        if (suppressOutDrag)
            status.Text = Loc.T("Ui.PleaseWaitConnectingNewAudio");
        else
        {
            outDrag.Begin(edits.Project, id);
            UpdateStatus();
        }
    }
    private void OutDragChanged(double seconds)
    {
        if (suppressOutDrag) return;
        // The preview is computed from the current project with the snap setting and the
        // timeline's beat step. The resulting candidate drives both the preview line and the
        // status text.
        var preview = outDrag.Update(edits.Project, seconds, musicalSnapEnabled, timeline.SnapBeatStep);
        timeline.PreviewLine = InOutLinePreview.From(layout, preview);
        timeline.InvalidateVisual();
        status.Text = Loc.T("Ui.OUTBeat0Master12MmSsFff", preview.Candidate.BeatIndex,
            preview.Candidate.MasterBeatIndex, TimeSpan.FromSeconds(preview.Candidate.SourceTimeSeconds));
    }
    /// <summary>
    /// Clears the suppress flag and the drag state, then points the tempo lane back at the current
    /// layout so that no preview geometry is left drawn.
    /// </summary>
    private void OutDragCanceled()
    {
        suppressOutDrag = false;
        outDrag.Cancel();
        timeline.PreviewLine = null;
        tempoLane.Layout = layout;
        tempoLane.InvalidateVisual();
        timeline.InvalidateVisual();
        UpdateStatus();
    }
    /// <summary>
    /// The preview line is cleared first, so it disappears whether the gesture was suppressed,
    /// inactive or committed.
    /// </summary>
    private void OutDragCompleted() => _ = GuardUiAsync(async () =>
    {
        timeline.PreviewLine = null;
        if (suppressOutDrag) { suppressOutDrag = false; timeline.InvalidateVisual(); UpdateStatus(); return; }
        // Only an active drag commits; any other state ends the gesture without an edit.
        if (outDrag.State == OutControlState.Active)
        {
            // ApplyAsync is started but not awaited yet. edits.Project, read on the next line, is
            // the committed project only if ApplyAsync sets it before its first await.
            var rendering = edits.ApplyAsync(outDrag.Commit(edits.Project));
            var committedProject = edits.Project;
            // The other store and the layout are updated before the render is awaited, so the
            // timeline shows the new OUT point at once.
            inEdits.Synchronize(committedProject);
            RefreshLayout(committedProject);
            await rendering;
            // After rendering, the preview path is passed to inEdits only if both stores still
            // hold the committed instance and the preview is ready. A newer edit made during the
            // render skips this step.
            if (ReferenceEquals(edits.Project, committedProject) &&
                ReferenceEquals(inEdits.Project, committedProject) &&
                edits.PreviewState == PreviewState.Ready &&
                edits.PreviewPath is { } opposite)
            {
                inEdits.AcceptPreview(committedProject, opposite);
                UpdateStatus();
            }
        }
    }, Loc.T("Ui.CouldNotApplyTheOUTPoint"));
    /// <summary>
    /// Mirror of OutDragBegan that uses inEdits and inDrag, with its own suppress flag.
    /// </summary>
    private void InDragBegan(TransitionId id, double _)
    {
        suppressInDrag = !CanEdit();
        if (suppressInDrag)
            status.Text = Loc.T("Ui.PleaseWaitConnectingNewAudio");
        else
        {
            inDrag.Begin(inEdits.Project, id);
            UpdateStatus();
        }
    }
    private void InDragChanged(double seconds)
    {
        if (suppressInDrag) return;
        // Same as the OUT preview, but computed against inEdits. The status text also shows the
        // fixed transition length from the preview.
        var preview = inDrag.Update(inEdits.Project, seconds, musicalSnapEnabled, timeline.SnapBeatStep);
        timeline.PreviewLine = InOutLinePreview.From(layout, preview);
        timeline.InvalidateVisual();
        status.Text = Loc.T("Ui.INBeat0Master12MmSsFffFixedTransition30000S",
            preview.Candidate.BeatIndex, preview.Candidate.MasterBeatIndex,
            TimeSpan.FromSeconds(preview.Candidate.SourceTimeSeconds), preview.FixedTransitionSeconds);
    }
    /// <summary>
    /// Same cleanup as OutDragCanceled, for the IN gesture's state.
    /// </summary>
    private void InDragCanceled()
    {
        suppressInDrag = false;
        inDrag.Cancel();
        timeline.PreviewLine = null;
        tempoLane.Layout = layout;
        tempoLane.InvalidateVisual();
        timeline.InvalidateVisual();
        UpdateStatus();
    }
    /// <summary>
    /// Mirror of OutDragCompleted with the roles swapped: inEdits renders, edits is synchronized,
    /// and edits takes over the rendered preview.
    /// </summary>
    private void InDragCompleted() => _ = GuardUiAsync(async () =>
    {
        timeline.PreviewLine = null;
        if (suppressInDrag) { suppressInDrag = false; timeline.InvalidateVisual(); UpdateStatus(); return; }
        // The IN drag reports its state with the same OutControlState values as the OUT drag.
        if (inDrag.State == OutControlState.Active)
        {
            var rendering = inEdits.ApplyAsync(inDrag.Commit(inEdits.Project));
            var committedProject = inEdits.Project;
            edits.Synchronize(committedProject);
            RefreshLayout(committedProject);
            await rendering;
            if (ReferenceEquals(inEdits.Project, committedProject) &&
                ReferenceEquals(edits.Project, committedProject) &&
                inEdits.PreviewState == PreviewState.Ready &&
                inEdits.PreviewPath is { } opposite)
            {
                edits.AcceptPreview(committedProject, opposite);
                UpdateStatus();
            }
        }
    }, Loc.T("Ui.CouldNotApplyTheINPoint"));
    private void ReturnTempoAuto(TransitionId id) => _ = GuardUiAsync(
        () => ReturnTempoAutoAsync(id), Loc.T("Ui.CouldNotRestoreAutomaticBPM"));
    private void TempoEdit(TimelineTempoPoint p, PixelPoint position) => _ = GuardUiAsync(
        () => EditTempoPointAsync(p, position), Loc.T("Ui.CouldNotEditBPM"));
    private void TempoAdd(Guid id, double time, PixelPoint position) => _ = GuardUiAsync(
        () => AddTempoPointAsync(id, time, position), Loc.T("Ui.CouldNotAddBPM"));
    private void TempoDelete(TimelineTempoPoint p) => _ = GuardUiAsync(
        () => DeleteTempoPointAsync(p), Loc.T("Ui.CouldNotDeleteBPM"));
    /// <summary>
    /// Called directly, with no guard or await; the gesture is committed later through
    /// TempoComplete.
    /// </summary>
    private void TempoMove(TimelineTempoPoint point, double source) => MoveTempoPoint(point, source);
    private void TempoComplete() => _ = GuardUiAsync(CompleteTempoGestureAsync,
        Loc.T("Ui.CouldNotApplyTheBPMPosition"));
    private void Play(object? sender, RoutedEventArgs e) => ToggleClassPlayback();
    /// <summary>
    /// The playhead returns to 0 and is redrawn even when there is no audio engine.
    /// </summary>
    private void Stop(object? sender, RoutedEventArgs e)
    {
        audio?.Stop();
        timeline.PlayheadSeconds = 0;
        timeline.InvalidateVisual();
    }
    private void Preview(object? sender, RoutedEventArgs e) => PreviewSelected();
    /// <summary>
    /// false selects the OUT point; RestoreIn passes true for the IN point.
    /// </summary>
    private void RestoreOut(object? sender, RoutedEventArgs e) =>
        _ = GuardUiAsync(() => RestoreInOutAsync(false), Loc.T("Ui.CouldNotRestoreOUT"));
    private void RestoreIn(object? sender, RoutedEventArgs e) =>
        _ = GuardUiAsync(() => RestoreInOutAsync(true), Loc.T("Ui.CouldNotRestoreIN"));
    private void RestoreVolume(object? sender, RoutedEventArgs e) =>
        _ = GuardUiAsync(ResetSelectedTransitionVolumeAsync, Loc.T("Ui.CouldNotRestoreAutomaticVolume"));
    /// <summary>
    /// Forwards viewport changes to OnViewportChanged without any guard.
    /// </summary>
    private void Viewport() => OnViewportChanged();
}
