/*
 * Saves, opens and recovers editable project files, and runs the full-screen preview, which is
 * drawn by a separate renderer process that trades files with this window. WriteProPreview writes
 * the project as a JSON snapshot with a rising revision number. The renderer answers with a
 * per-revision frame report and PNG, which RefreshProPreview polls for every 100 ms and caches.
 * Closing the preview writes a ".paused" marker and starts a 60-second idle timer that ends the
 * renderer, so reopening soon reuses the running process. The rest converts projects into native
 * renderer volume and segment lists and applies segment edits from the timeline.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TelleZo.Analyzer;
using TelleZo.Audio.Interop;
using TelleZo.Contracts;
using TelleZo.Core;
using TelleZo.Export;
using TelleZo.Metadata;
using TelleZo.Project;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The picker opens only for Save As or when the window has no file yet, and the savingProject
    /// flag is cleared in finally even when the save throws. Returns false when the user cancels
    /// and true after the file is written.
    /// </summary>
    private async Task<bool> SaveProjectCoreAsync(bool saveAs)
    {
        savingProject = true;
        try
        {
            var path = ProjectFilePath;
            var initialFolder = DestinationPreferences.Folder(false, path is null ? null : Path.GetDirectoryName(path));
            if (saveAs || path is null)
            {
                // ChooseAsync receives two dialog routes: the cross-platform save picker and a
                // native save dialog given the window handle, or 0 when there is none. Both
                // produce a local path or null.
                path = await ExportDestination.ChooseAsync(
                    async () => (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(initialFolder),
                        Title = Loc.T("Ui.SaveEditableProject"),
                        SuggestedFileName = path is null ? Loc.T("Ui.MyClassP360s") : Path.GetFileName(path),
                        DefaultExtension = "p360s",
                        FileTypeChoices = [new FilePickerFileType(Loc.T("Ui.TelleZoProject")) { Patterns = ["*.p360s"] }],
                        ShowOverwritePrompt = true
                    }))?.TryGetLocalPath(),
                    () => WindowsSaveDestination.ShowAsync(TryGetPlatformHandle()?.Handle ?? 0, Loc.T("Ui.SaveEditableProject"),
                        path is null ? Loc.T("Ui.MyClassP360s") : Path.GetFileName(path),
                        initialFolder, "p360s", Loc.T("Ui.TelleZoProject")));
            }
            // A null path means the dialog was cancelled, so nothing is written and the caller
            // learns the save did not happen.
            if (path is null) return false;
            // A missing or wrong extension throws rather than being appended, and this check runs
            // for existing paths too.
            if (!path.EndsWith(".p360s", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Loc.T("Ui.UseTheP360sExtensionForTheEditableProject"));
            // The project is captured before the background write, so edits made during the await
            // are not recorded as saved.
            var snapshot = edits.Project;
            await Task.Run(() => PremierProjectCodec.Save(path, snapshot));
            ProjectFilePath = path;
            lastSavedProject = snapshot;
            DestinationPreferences.Remember(false, path);
            // The recovery autosave is cleared only when nothing changed during the save;
            // otherwise it still holds edits that the file lacks.
            if (ReferenceEquals(edits.Project, snapshot)) await ClearRecoveryAsync();
            Title = Path.GetFileName(path) + " — Premier 360 Studio";
            status.Text = Loc.T("Ui.ProjectSaved") + Path.GetFileName(path);
            return true;
        }
        finally { savingProject = false; }
    }

    /// <summary>
    /// The project opens in a new window, leaving the current one as it is. The load runs off the
    /// UI thread.
    /// </summary>
    private async Task OpenProjectAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Ui.OpenProject"),
            AllowMultiple = false,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(DestinationPreferences.Folder(false)),
            FileTypeFilter = [new FilePickerFileType(Loc.T("Ui.TelleZoProject")) { Patterns = ["*.p360s"] }]
        });
        // A selected item with no local path yields null and is treated like a cancel.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        new MainWindow(await Task.Run(() => PremierProjectCodec.Load(path)))
        { ProjectFilePath = path, PreserveProjectGrid = true }.Show();
    }

    /// <summary>
    /// The status bar is updated instead of showing an empty dialog when no recovery is configured
    /// or it lists no candidates.
    /// </summary>
    private async Task RecoverProjectAsync()
    {
        if (recovery is null || recovery.Candidates().Count == 0)
        {
            status.Text = Loc.T("Ui.NoAutosaveIsAvailable");
            return;
        }
        var recovered = await RecoverAsync(recovery, this);
        if (recovered is null) return;
        recovered.Show();
        status.Text = Loc.T("Ui.RecoveredCopyOpenedUseSaveAsToChooseADestination");
    }

    /// <summary>
    /// Shows the autosave candidates and opens the chosen one as an unsaved copy; null when the
    /// dialog is cancelled. Used by the File menu and by the offline start window.
    /// </summary>
    internal static async Task<MainWindow?> RecoverAsync(ProjectRecovery recovery, Window owner)
    {
        // The candidate list is read once, so the index the dialog returns matches the same list
        // it displayed.
        var candidates = recovery.Candidates();
        var list = new ListBox
        {
            ItemsSource = candidates.Select(p => File.GetLastWriteTime(p).ToString("dd/MM HH:mm:ss") + " · " + Path.GetFileName(p)).ToArray(),
            SelectedIndex = 0
        };
        var open = new Button { Content = Loc.T("Ui.OpenRecoveredCopy"), Margin = new Thickness(8) };
        // The docked button is added before the list, so the list, as the last DockPanel child,
        // fills the remaining space.
        DockPanel.SetDock(open, Dock.Bottom);
        var dialog = new Window
        {
            Title = Loc.T("Ui.RecoverAutosave"),
            Width = 580,
            Height = 300,
            Content = new DockPanel
            {
                Children =
                {
                    open,
                    list
                }
            },
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The dialog's result is the selected index. Closing the window any other way returns
        // null.
        open.Click += (_, _) => dialog.Close(list.SelectedIndex);
        var index = await dialog.ShowDialog<int?>(owner);
        // A null result means the dialog was dismissed, and a negative one means nothing was
        // selected.
        if (index is null or < 0) return null;
        // No ProjectFilePath is set, so the first save of the recovered window goes through the
        // destination picker.
        return new MainWindow(await Task.Run(() => recovery.Recover(candidates[index.Value])))
        { PreserveProjectGrid = true, lastSavedProject = null };
    }

    /// <summary>
    /// Does nothing while a preview is already open. Any failure after the overlay is added closes
    /// it again and rethrows. The snapshot path is a random file name made once per window and
    /// reused on later openings, so the same renderer keeps reading it.
    /// </summary>
    private void OpenProPreview()
    {
        if (embeddedPreview is not null) return;
        timeline.CancelLabelEdit();
        if (Content is not Grid root) throw new InvalidOperationException("A área do Studio não foi encontrada.");
        // Label edits made inside the preview are forwarded to the timeline's own save routine.
        embeddedPreview = new EmbeddedProPreview((expected, id, zone, load, method) => timeline.SavePreviewLabelEdit(expected, id, zone, load, method));
        embeddedPreview.SetCards(timeline.ShowLabelCards);
        embeddedPreview.CloseRequested += CloseProPreview;
        // Toggling cards in the preview is stored as a visual preference and redraws the timeline
        // labels.
        embeddedPreview.CardsChanged += value =>
        {
            timeline.ShowLabelCards = value;
            VisualPreferences.SaveLabels(value);
            timeline.InvalidateLabels();
        };
        embeddedPreview.HistoryRequested += redo => GuardUiAsync(() => GlobalHistoryAsync(redo), "Não foi possível aplicar o histórico");
        previewOverlay = new Border
        {
            Name = "ProPreviewOverlay",
            Background = Brush.Parse("#b0000000"),
            Child = embeddedPreview,
            ZIndex = 500
        };
        // Math.Max keeps a span of at least 1 when the root grid defines no rows or columns.
        Grid.SetRowSpan(previewOverlay, Math.Max(1, root.RowDefinitions.Count));
        Grid.SetColumnSpan(previewOverlay, Math.Max(1, root.ColumnDefinitions.Count));
        root.Children.Add(previewOverlay);
        // Stopping the idle timer keeps a renderer left alive by the last close from being ended
        // while it is reused.
        proPreviewIdle?.Stop();
        if (proPreviewSnapshot is null)
        {
            var dir = Path.Combine(UserDataPaths.Local, "TelleZo", "ProPreview", "sessions");
            Directory.CreateDirectory(dir);
            proPreviewSnapshot = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        }
        try
        {
            // Removing the ".paused" marker accompanies reopening, just as CloseProPreview writes
            // it on close.
            File.Delete(proPreviewSnapshot + ".paused");
            // If the project and card setting match the last rendered frame, the cached graph
            // appears at once instead of the loading state.
            if (ReferenceEquals(proPreviewCachedProject, edits.Project) && proPreviewCachedCards == timeline.ShowLabelCards && proPreviewPng is not null)
                embeddedPreview.ShowGraph(proPreviewCachedProject, proPreviewPng, proPreviewPoints, proPreviewCachedDuration);
            else embeddedPreview.ShowLoading();
            if (!ReferenceEquals(proPreviewProject, edits.Project) || proPreviewCards != timeline.ShowLabelCards) WriteProPreview();
            // The renderer starts only if a written revision is still waiting for its frame.
            if (proPreviewRendered != proPreviewRevision) EnsureProRenderer();
            proPreviewTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // Removing the handler before adding it keeps repeated openings from adding it twice
            // to the reused timer.
            proPreviewTimer.Tick -= RefreshProPreview;
            proPreviewTimer.Tick += RefreshProPreview;
            proPreviewTimer.Start();
            if (!proPreviewCloseWired)
            {
                // Wired once per window. On close the preview is shut and then the renderer is
                // ended, which also cancels the idle timer CloseProPreview just started.
                Closed += (_, _) => { CloseProPreview(); StopProRenderer(); };
                proPreviewCloseWired = true;
            }
        }
        catch
        {
            CloseProPreview();
            throw;
        }
    }

    /// <summary>
    /// Reuses a live renderer. A process that has exited is disposed and replaced.
    /// </summary>
    private void EnsureProRenderer()
    {
        if (proPreview is not null && !proPreview.HasExited) return;
        proPreview?.Dispose();
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PreviewRuntime", "electron.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Preview"));
        start.ArgumentList.Add("--snapshot=" + proPreviewSnapshot);
        start.ArgumentList.Add("--embedded");
        // The variable is removed from the environment the child inherits, so a value set for this
        // process does not change how the runtime starts.
        start.Environment.Remove("ELECTRON_RUN_AS_NODE");
        proPreview = Process.Start(start) ?? throw new IOException("Falha ao iniciar a renderização da prévia.");
    }

    /// <summary>
    /// Kill(true) ends the renderer's whole process tree, and the field is set to null so the next
    /// refresh starts a fresh one.
    /// </summary>
    private void StopProRenderer()
    {
        proPreviewIdle?.Stop();
        if (proPreview is null) return;
        if (!proPreview.HasExited) proPreview.Kill(true);
        proPreview.Dispose();
        proPreview = null;
    }

    /// <summary>
    /// Runs on each 100 ms tick. A report that is missing or from another revision leaves the state
    /// unchanged until a later tick. For example, with revision 5 written and 4 rendered, ticks
    /// wait for revision 5's report, then load its PNG and set rendered to 5.
    /// </summary>
    private void RefreshProPreview(object sender, EventArgs args) { embeddedPreview?.AdvanceLoading();
        try
        {
            if (!ReferenceEquals(proPreviewProject, edits.Project) || proPreviewCards != timeline.ShowLabelCards)
                WriteProPreview();
            if (proPreviewRendered == proPreviewRevision) return;
            if (proPreview is null) EnsureProRenderer();
            // A renderer that exited stops polling for good, because only reopening the preview
            // restarts the timer.
            if (proPreview!.HasExited)
            {
                proPreviewTimer?.Stop();
                embeddedPreview?.ShowError("O renderizador encerrou. Feche a prévia e abra novamente.");
                return;
            }
            var reportPath = PreviewFileExchange.FrameReport(proPreviewSnapshot, proPreviewRevision);
            if (!File.Exists(reportPath)) return;
            using var document = JsonDocument.Parse(PreviewFileExchange.ReadText(reportPath));
            var root = document.RootElement;
            var rendered = root.GetProperty("revision").GetInt64();
            // The report must name the current revision and one not yet shown, so late reports for
            // superseded snapshots are skipped.
            if (rendered != proPreviewRevision || rendered == proPreviewRendered) return;
            // Points missing either coordinate are dropped. labelId is optional and parsed only
            // when it is a string.
            var points = root.GetProperty("points").EnumerateArray()
                .Where(point => point.TryGetProperty("cor", out _) && point.TryGetProperty("yCor", out _))
                .Select(point => new PreviewChartPoint(
                    point.TryGetProperty("labelId", out var labelId) && labelId.ValueKind == JsonValueKind.String ? Guid.Parse(labelId.GetString()!) : null,
                    point.GetProperty("cor").GetDouble(),
                    point.GetProperty("yCor").GetDouble()))
                .ToArray();
            proPreviewPng = File.ReadAllBytes(proPreviewSnapshot + "." + rendered + ".png");
            proPreviewPoints = points;
            // The cache records which project and card setting the frame belongs to, and reopening
            // checks it to show the graph at once.
            proPreviewCachedProject = proPreviewProject;
            proPreviewCachedCards = proPreviewCards;
            proPreviewCachedDuration = layout.ProjectDurationSeconds;
            embeddedPreview?.ShowGraph(proPreviewProject, proPreviewPng, points, proPreviewCachedDuration);
            embeddedPreview?.SetCards(timeline.ShowLabelCards);
            proPreviewRendered = rendered;
            proPreviewFailures = 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            // Consecutive file and JSON failures are counted and reset on success. The eighth,
            // about 0.8 s of failed ticks, and each one after it shows the error.
            if (++proPreviewFailures >= 8) embeddedPreview?.ShowError(PreviewFileExchange.UserError);
        }
    }

    /// <summary>
    /// The file records revision + 1, and the counter and source fields change only after the move
    /// succeeds. A failed write therefore changes nothing and is retried on the next tick, because
    /// the project still differs.
    /// </summary>
    private void WriteProPreview()
    {
        var snapshot = edits.Project;
        // hidden lists every label ID, ordered by each label's derived ProjectSeconds.
        var hidden = snapshot.Labels.Select(l => (Label: l, Y: LabelEditing.Derive(snapshot, l).ProjectSeconds))
            .OrderBy(x => x.Y).Select(x => x.Label.LabelId).ToArray();
        var json = JsonSerializer.Serialize(new
        {
            revision = proPreviewRevision + 1,
            duration = layout.ProjectDurationSeconds,
            cards = timeline.ShowLabelCards,
            hidden,
            labels = LabelIntervals.Derive(snapshot)
        }, PremierPayload.Json);
        // Writing to ".tmp" and then moving over the snapshot keeps the renderer from reading a
        // half-written file.
        File.WriteAllText(proPreviewSnapshot + ".tmp", json);
        File.Move(proPreviewSnapshot + ".tmp", proPreviewSnapshot, true);
        proPreviewRevision++;
        proPreviewProject = snapshot;
        proPreviewCards = timeline.ShowLabelCards;
    }

    /// <summary>
    /// Fires 60 seconds after the preview closes unless it is reopened first.
    /// </summary>
    private void OnProPreviewIdle(object sender, EventArgs args)
    {
        StopProRenderer();
    }

    /// <summary>
    /// Every step checks for null, so calling it again after the preview has closed, as the Closed
    /// handler may, does nothing harmful. A failed marker write is ignored so closing continues.
    /// </summary>
    private void CloseProPreview()
    {
        proPreviewTimer?.Stop();
        if (proPreviewSnapshot is not null)
            try { File.WriteAllText(proPreviewSnapshot + ".paused", ""); }
            catch (IOException) { }
        if (proPreview is not null)
        {
            // The renderer stays alive for the idle interval so a quick reopen avoids a restart.
            proPreviewIdle ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            proPreviewIdle.Tick -= OnProPreviewIdle;
            proPreviewIdle.Tick += OnProPreviewIdle;
            proPreviewIdle.Start();
        }
        if (previewOverlay is not null && Content is Grid root) root.Children.Remove(previewOverlay);
        embeddedPreview?.Dispose();
        embeddedPreview = null;
        previewOverlay = null;
    }

    /// <summary>
    /// Without continuous volume or segments, point indexes are playlist song positions. Otherwise
    /// they are positions in TimelineLayout's song list. Source times and gains are passed as they
    /// are.
    /// </summary>
    private static NativePlaylistRenderer.VolumePoint[] NativeVolumes(PremierProject project)
    {
        if (!project.ContinuousVolume || project.Segments is null)
            return project.Playlist.Songs.SelectMany((song, index) => song.VolumeAutomation.Select(p => new NativePlaylistRenderer.VolumePoint(index, p.SourceTimeSeconds, p.Gain))).ToArray();
        var layout = new TimelineLayout(project, 1);
        return layout.Songs.SelectMany((song, index) => song.Song.VolumeAutomation.Select(p => new NativePlaylistRenderer.VolumePoint(index, p.SourceTimeSeconds, p.Gain))).ToArray();
    }

    /// <summary>
    /// Timeline segment edits, undo/redo requests and range messages are routed through
    /// GuardUiAsync with their error texts.
    /// </summary>
    private void InitializeSegmentCommands()
    {
        timeline.SegmentEditRequested += edit => GuardUiAsync(() => ApplySongSegmentEditAsync(edit), Loc.T("Ui.CouldNotEditTheSegment"));
        timeline.SegmentHistoryRequested += redo => GuardUiAsync(() => GlobalHistoryAsync(redo), Loc.T("Ui.CouldNotRestoreTheEdit"));
        timeline.RangeStatus += message => status.Text = message;
    }

    /// <summary>
    /// Edits computed against a project other than the current one are ignored, so stale timeline
    /// edits are dropped.
    /// </summary>
    private async Task ApplySongSegmentEditAsync(SongSegmentEdit edit)
    {
        if (!CanEdit() || !ReferenceEquals(edit.Before, edits.Project)) return;
        nextHistoryName = timeline.SegmentActionName;
        await PublishSegmentProjectAsync(edit.After);
    }

    private Task SegmentHistoryAsync(bool redo) => GlobalHistoryAsync(redo);

    /// <summary>
    /// The new project is rendered first, and both edit histories change only after that succeeds.
    /// On failure the previous project is published again and the error rethrown.
    /// </summary>
    private async Task PublishSegmentProjectAsync(PremierProject project)
    {
        loadingPreview = true;
        var before = edits.Project;
        try
        {
            var rendered = await PublishRealtimeAsync(project, CancellationToken.None);
            SaveQaProject(project);
            edits.ResetForGridChange(project);
            inEdits.ResetForGridChange(project);
            edits.AcceptPreview(project, rendered);
            inEdits.AcceptPreview(project, rendered);
            timeline.ClearRange();
            RefreshLayout(project);
            status.Text = Loc.T("Ui.SegmentAppliedSourcePreservedCtrlZUndoesCtrlYRedoes");
        }
        catch
        {
            await PublishRealtimeAsync(before, CancellationToken.None);
            throw;
        }
        finally { loadingPreview = false; }
    }

    /// <summary>
    /// Returns null when the project has no segments. SongIndex is the playlist position with the
    /// matching InstanceId, or -1 when none matches.
    /// </summary>
    private static IReadOnlyList<NativePlaylistRenderer.Segment> NativeSegments(PremierProject project)
    {
        if (project.Segments is not null)
            return SongSegmentEditing.State(project).Segments
                .Select(s => new NativePlaylistRenderer.Segment
                {
                    SongIndex = project.Playlist.Songs.ToList().FindIndex(song => song.InstanceId == s.Reference.Source.InstanceId),
                    StartBeat = s.StartProjectQn,
                    SourceStartSeconds = s.Reference.Start.SourceTimeSeconds,
                    SourceEndSeconds = s.Reference.End.SourceTimeSeconds
                }).ToArray();
        return null;
    }
}
