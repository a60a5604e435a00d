/*
 * Shows the music library as a folder tree, a search box and a sortable track table, and turns
 * user actions into events for the window that hosts it. Library change notifications are
 * coalesced onto the UI thread. They rebuild the folder tree only when the roots or exclusions
 * change, and they rebuild the visible track list from the selected folder, the search text and
 * the sort. Pointer handlers on the table share a small set of drag fields: a press records the
 * track, a move past a threshold starts a drag toward the attached playlist, and the release
 * either drops the track or, after a double click, starts a preview. Sort column, sort direction
 * and folder-pane width live in the preferences record, which is rewritten and saved on each
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;
using TelleZo.Localization;
using Avalonia.Controls.Primitives;
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using System.Collections.Specialized;

namespace TelleZo.App;

public sealed class LibraryPane : Border
{
    private readonly MusicLibraryService library;
    private readonly TextBox search;
    private readonly TreeView folderTree;
    private readonly ListBox tracks;
    /// <summary>
    /// Filtered tracks from the previous refresh, kept with lastSort so a refresh whose results
    /// match item for item and whose sort is unchanged can return without touching the list.
    /// </summary>
    private MusicLibraryTrack[]? lastFiltered;
    private (LibrarySortColumn? Column, bool Descending) lastSort;
    /// <summary>
    /// Set to 1 while a refresh is posted to the dispatcher and not yet run, so a burst of library
    /// changes produces only one refresh.
    /// </summary>
    private int refreshPending;
    private readonly TextBlock status;
    private readonly Button previewButton;
    private readonly LibraryPreviewSlider previewSeek;
    private readonly TextBlock previewTime;
    private LibraryPreferences preferences = LibraryPreferences.Load();
    private readonly LibrarySort sort = new();
    /// <summary>
    /// One button per header column, indexed by the numeric value of LibrarySortColumn, so the sort
    /// arrow can be redrawn on every header after a toggle.
    /// </summary>
    private readonly Button[] sortHeaders = new Button[6];
    private readonly LibraryFolderNames folderNames = new();
    private Grid tableHeader = null!;
    /// <summary>
    /// Raised while the track list is being rebuilt, so the list's own SelectionChanged handler
    /// ignores the intermediate selections the rebuild causes.
    /// </summary>
    private bool refreshingTracks;
    private string? folderSignature;
    private string? selectedFolder;
    private bool refreshingFolders;
    /// <summary>
    /// Index of the row under the last left press, or -1 when no press is being tracked. The move
    /// handler does nothing while it is -1.
    /// </summary>
    private int pressedIndex = -1;
    private Point pressedAt;
    private bool dragging;
    private bool updatingPreview;
    private MusicLibraryTrack? draggedTrack;
    private PlaylistControl? dropTarget;
    private readonly TrackCollection trackItems = new();
    /// <summary>
    /// The sorted tracks in display order. SelectedTrack and the pointer handlers look tracks up
    /// here by list index.
    /// </summary>
    private IReadOnlyList<MusicLibraryTrack> visibleTracks = Array.Empty<MusicLibraryTrack>();
    private IPointer? libraryDragPointer;
    /// <summary>
    /// True when the press was a double click and the pointer has not moved far enough to start a
    /// drag. The release then asks for a preview from the beginning.
    /// </summary>
    private bool previewOnRelease;

    /// <summary>
    /// Builds the whole visual tree in code. Grid rows, from top to bottom, hold the title, the
    /// search box, the sort header, the folder/track browser and the footer. The constructor then
    /// subscribes to the library and fills everything once through Refresh.
    /// </summary>
    public LibraryPane(MusicLibraryService library)
    {
        this.library = library;
        sort.Restore(preferences.SortColumn, preferences.SortDescending);
        Background = new SolidColorBrush(Color.Parse("#101a22"));
        BorderBrush = new SolidColorBrush(Color.Parse("#31414c"));
        BorderThickness = new Thickness(0, 0, 1, 1);

        var title = new TextBlock { Text = Loc.T("Ui.LIBRARY"), FontWeight = FontWeight.SemiBold, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        var addFolder = new Button { Content = Loc.T("Ui.AddMusicFolder"), HorizontalAlignment = HorizontalAlignment.Right };
        addFolder.Click += (_, _) => AddFolderRequested?.Invoke();
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(9, 7, 9, 5) };
        titleRow.Children.Add(title);
        Grid.SetColumn(addFolder, 2);
        titleRow.Children.Add(addFolder);

        search = new TextBox { Watermark = Loc.T("Ui.SearchByTitleOrArtist"), Margin = new Thickness(8, 0, 8, 5) };
        search.TextChanged += (_, _) => RefreshTracks(true);
        folderTree = new TreeView { MinWidth = 0, Background = new SolidColorBrush(Color.Parse("#0d161d")), Margin = new Thickness(7, 0, 4, 0) };
        tracks = new ListBox { Focusable = true, AutoScrollToSelectedItem = false, Background = new SolidColorBrush(Color.Parse("#101a22")), Margin = new Thickness(3, 0, 7, 0) };

        foreach (Control child in new Control[] { folderTree, tracks })
        {
            ScrollViewer.SetAllowAutoHide(child, false);
            ScrollViewer.SetVerticalScrollBarVisibility(child, ScrollBarVisibility.Visible);
        }
        MusicTableVisuals.ApplyRowDensity(tracks);
        tracks.ItemsSource = trackItems;
        // Each MusicLibraryTrack in trackItems becomes one row built by MusicTableVisuals. A null
        // item gets an empty Border.
        tracks.ItemTemplate = new FuncDataTemplate<MusicLibraryTrack>((track, _) => track is null ? new Border() : MusicTableVisuals.LibraryRow(track));
        tracks.SelectionChanged += (_, _) =>
        {
            if (refreshingTracks) return;
            if (tracks.SelectedItem is not null) tracks.ScrollIntoView(tracks.SelectedItem);
            // SelectedTrack is read from visibleTracks by index, so listeners receive the model
            // object rather than the list item.
            SelectionChanged?.Invoke(SelectedTrack);
        };
        folderTree.SelectionChanged += (_, _) =>
        {
            if (refreshingFolders) return;
            // The "all tracks" node has no Tag, so choosing it sets selectedFolder to null, which
            // means no folder filter.
            selectedFolder = (folderTree.SelectedItem as TreeViewItem)?.Tag as string;
            RefreshTracks(true);
        };
        // The pointer handlers are added as tunnel handlers that also run for handled events. The
        // pane therefore sees presses and moves before the list items do, and still sees them
        // after an item has marked them handled.
        tracks.AddHandler(PointerPressedEvent, OnTrackPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        tracks.AddHandler(PointerMovedEvent, OnTrackMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        tracks.AddHandler(PointerReleasedEvent, OnTrackReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        tracks.PointerCaptureLost += (_, _) => ResetDrag();
        // Escape cancels a drag only while a press is being tracked. Otherwise the key is left to
        // the list.
        tracks.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && libraryDragPointer != null)
            {
                ResetDrag();
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);

        var browser = new Grid { Name = "LibraryFolderBrowser", ColumnDefinitions = new ColumnDefinitions("155,6,*") };
        browser.ColumnDefinitions[0].MinWidth = 110;
        browser.ColumnDefinitions[2].MinWidth = 160;
        // Column 0 holds the folder tree, column 1 this 6-pixel splitter, and column 2 the tracks.
        // With ResizeBehavior PreviousAndNext, dragging the splitter moves width between the tree
        // and the table.
        var folderSplit = new GridSplitter { Name = "LibraryFolderSplitter", Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, ShowsPreview = false, Cursor = new Cursor(StandardCursorType.SizeWestEast), Background = Brush.Parse("#273b46") };
        ToolTip.SetTip(folderSplit, Loc.T("Ui.DragToResizeTheFolderPane"));
        folderSplit.PointerEntered += (_, _) => folderSplit.Background = Brush.Parse("#7d9daa");
        folderSplit.PointerExited += (_, _) => folderSplit.Background = Brush.Parse("#273b46");
        Grid.SetColumn(folderSplit, 1);
        browser.Children.Add(folderSplit);
        browser.Children.Add(folderTree);
        Grid.SetColumn(tracks, 2);
        browser.Children.Add(tracks);

        previewButton = new Button { Name = "LibraryPreviewPlayPause", Content = "▶", Width = 28, Height = 24, MinHeight = 0, Padding = new Thickness(3), Margin = new Thickness(7, 2, 5, 2) };
        ToolTip.SetTip(previewButton, Loc.T("Ui.ListenPauseDoubleClickATrackToStartFromTheBeginning"));
        previewButton.Click += (_, _) => PreviewPlayPauseRequested?.Invoke();
        previewSeek = new LibraryPreviewSlider { Minimum = 0, Maximum = 1, Margin = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center };
        // A Value change that is neither set by UpdatePreview nor part of a drag on the thumb,
        // such as a click on the track, is reported as a fraction of the duration. For example,
        // Value 30 with Maximum 120 sends 0.25.
        previewSeek.PropertyChanged += (_, args) =>
        {
            if (!updatingPreview && !previewSeek.IsScrubbing && args.Property == RangeBase.ValueProperty && previewSeek.Maximum > 0)
                PreviewSeekRequested?.Invoke(previewSeek.Value / previewSeek.Maximum);
        };
        // At the end of a drag on the thumb the final position is sent once, since Value changes
        // made during the drag were not reported.
        previewSeek.SeekCommitted += () => PreviewSeekRequested?.Invoke(previewSeek.Value / previewSeek.Maximum);
        previewTime = new TextBlock { Text = "00:00 / 00:00", FontSize = 10, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
        var previewStrip = new Grid { Name = "LibraryPreviewStrip", Height = 28, ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Background = new SolidColorBrush(Color.Parse("#0d161d")) };
        previewStrip.Children.Add(previewButton);
        Grid.SetColumn(previewSeek, 1);
        previewStrip.Children.Add(previewSeek);
        Grid.SetColumn(previewTime, 2);
        previewStrip.Children.Add(previewTime);

        status = new TextBlock { Text = library.Status, FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(9, 2), Foreground = new SolidColorBrush(Color.Parse("#a9bac4")) };
        var footer = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        footer.Children.Add(previewStrip);
        var backgroundButton = new Button { Name = "BackgroundAnalysisPause", Content = Loc.T(library.BackgroundPaused ? "Ui.BackgroundResume" : "Ui.BackgroundPause"), FontSize = 10, MinHeight = 0, Padding = new Thickness(5, 2) };
        // The button text is updated only after SetBackgroundPaused returns. On an exception the
        // label stays as it was and the error goes to InteractionStatus.
        backgroundButton.Click += (_, _) =>
        {
            try
            {
                library.SetBackgroundPaused(!library.BackgroundPaused);
                backgroundButton.Content = Loc.T(library.BackgroundPaused ? "Ui.BackgroundResume" : "Ui.BackgroundPause");
            }
            catch (Exception ex) { InteractionStatus?.Invoke(Loc.Error(ex)); }
        };
        var statusRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        statusRow.Children.Add(status);
        Grid.SetColumn(backgroundButton, 1);
        statusRow.Children.Add(backgroundButton);
        Grid.SetRow(status, 0);
        Grid.SetRow(statusRow, 1);
        footer.Children.Add(statusRow);

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto") };
        layout.Children.Add(titleRow);
        Grid.SetRow(search, 1);
        layout.Children.Add(search);

        var labels = new[] { Loc.T("Ui.Title"), Loc.T("Ui.Artist"), "BPM", Loc.T("Ui.Key"), Loc.T("Ui.Bitrate"), Loc.T("Ui.Duration") };
        var header = MusicTableVisuals.Header(labels);
        tableHeader = header;
        // The header built by MusicTableVisuals keeps its column layout, but its labels are
        // replaced with buttons so each column can be clicked to sort.
        header.Children.Clear();
        for (var index = 0; index < labels.Length; index++)
        {
            // Header position and sort column are tied by cast: index 0 is the first
            // LibrarySortColumn value, and so on. The label order must match that enum.
            var column = (LibrarySortColumn)index;
            var headerButton = new Button { Content = labels[index], FontSize = 11, MinHeight = 0, Padding = new Thickness(4, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Foreground = Brush.Parse("#8fa4b0") };
            sortHeaders[index] = headerButton;
            Grid.SetColumn(headerButton, index);
            header.Children.Add(headerButton);
            headerButton.Click += (_, _) =>
            {
                // The sort and the saved preference are updated together, so the next start
                // restores the same column and direction.
                sort.Toggle(column);
                preferences = preferences with { SortColumn = column, SortDescending = sort.Descending };
                SavePreferences();
                for (var updated = 0; updated < labels.Length; updated++)
                    sortHeaders[updated].Content = labels[updated] + (sort.Column == (LibrarySortColumn)updated ? sort.Descending ? " ▼" : " ▲" : "");
                RefreshTracks(true);
            };
        }

        // The header sits above the track table only. Its left margin is the folder column width
        // plus 9, which is the 6-pixel splitter plus the table's 3-pixel left margin. The right
        // margin of 7 matches the table's right margin, so the header columns line up with the row
        // columns.
        void UpdateHeaderOffset() => header.Margin = new Thickness(browser.ColumnDefinitions[0].ActualWidth + 9, 0, 7, 3);
        void ClampFolderWidth()
        {
            // The folder column may grow only as far as leaves the table its 160-pixel minimum
            // plus the 6-pixel splitter, within 110 to 500. For example, a 600-pixel browser gives
            // min(500, 434) = 434, and a 200-pixel browser gives max(110, 34) = 110.
            var maxWidth = Math.Max(110, Math.Min(500, browser.Bounds.Width - 166));
            browser.ColumnDefinitions[0].MaxWidth = maxWidth;
            browser.ColumnDefinitions[0].Width = new GridLength(Math.Clamp(preferences.FolderWidth, 110, maxWidth));
        }
        browser.SizeChanged += (_, _) => ClampFolderWidth();
        folderTree.SizeChanged += (_, _) => UpdateHeaderOffset();
        // The width is saved only when a splitter drag finishes, not on every pixel of the drag.
        folderSplit.DragCompleted += (_, _) =>
        {
            preferences = preferences with { FolderWidth = browser.ColumnDefinitions[0].ActualWidth };
            SavePreferences();
            UpdateHeaderOffset();
        };
        browser.ColumnDefinitions[0].Width = new GridLength(preferences.FolderWidth);
        for (var index = 0; index < labels.Length; index++)
            sortHeaders[index].Content = labels[index] + (sort.Column == (LibrarySortColumn)index ? sort.Descending ? " ▼" : " ▲" : "");
        // The initial offset uses the saved width, because ActualWidth is not known until the
        // first layout pass.
        header.Margin = new Thickness(preferences.FolderWidth + 9, 0, 7, 3);
        Grid.SetRow(header, 2);
        layout.Children.Add(header);
        Grid.SetRow(browser, 3);
        layout.Children.Add(browser);
        Grid.SetRow(footer, 4);
        layout.Children.Add(footer);
        Child = layout;

        library.Changed += QueueRefresh;
        // The status event is posted to the UI thread, so the library may raise it from any
        // thread.
        library.StatusChanged += value => Dispatcher.UIThread.Post(() => status.Text = value);
        Refresh();
    }

    /// <summary>
    /// A library change may arrive from any thread. Only the first caller after a refresh has run
    /// posts a new one. The flag is cleared before Refresh runs, so a change made during the
    /// refresh queues another refresh.
    /// </summary>
    private void QueueRefresh()
    {
        if (Interlocked.Exchange(ref refreshPending, 1) != 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            Interlocked.Exchange(ref refreshPending, 0);
            Refresh();
        }, DispatcherPriority.Background);
    }

    private void SavePreferences()
    {
        // A failed save keeps the new preference in memory for this session and only reports the
        // failure in the status line.
        try { preferences.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { status.Text = Loc.T("Ui.CouldNotSaveTheLibraryPreference"); }
    }
    public event Action? AddFolderRequested;
    public event Action<MusicLibraryTrack?>? SelectionChanged;
    public event Action? PreviewPlayPauseRequested;
    public event Action<MusicLibraryTrack>? PreviewFromStartRequested;
    public event Action<double>? PreviewSeekRequested;
    public event Action<string, int>? LibraryTrackDropped;
    public event Action<string>? InteractionStatus;
    public ExportProgressControl ExportProgress { get; } = new();
    public void AttachDropTarget(PlaylistControl target) => dropTarget = target;
    /// <summary>
    /// Returns null for any index outside visibleTracks, including -1 when nothing is selected.
    /// </summary>
    public MusicLibraryTrack? SelectedTrack => tracks.SelectedIndex >= 0 && tracks.SelectedIndex < visibleTracks.Count ? visibleTracks[tracks.SelectedIndex] : null;

    /// <summary>
    /// Folders are rebuilt first because RefreshFolders may clear selectedFolder, and RefreshTracks
    /// filters on that value.
    /// </summary>
    public void Refresh()
    {
        RefreshFolders();
        RefreshTracks();
        status.Text = library.Status;
    }
    /// <summary>
    /// Called by the host with playback state. The updatingPreview flag keeps the Value change made
    /// here from being reported back as a user seek.
    /// </summary>
    public void UpdatePreview(double currentSeconds, double durationSeconds, bool playing)
    {
        updatingPreview = true;
        try
        {
            // A Maximum of at least 1 keeps the fraction in the seek handlers from dividing by
            // zero when the duration is 0 or not yet known.
            previewSeek.Maximum = Math.Max(1, durationSeconds);
            if (!previewSeek.IsScrubbing) previewSeek.Value = Math.Clamp(currentSeconds, 0, previewSeek.Maximum);
            // During a drag on the thumb, the time shows the position under the thumb instead of
            // the playing position.
            previewTime.Text = FormatTime(previewSeek.IsScrubbing ? previewSeek.Value : currentSeconds) + " / " + FormatTime(durationSeconds);
            previewButton.Content = playing ? "Ⅱ" : "▶";
        }
        finally { updatingPreview = false; }
    }

    /// <summary>
    /// When reorder is false, the list is updated in place and the scroll position is kept. When it
    /// is true, as after a search, sort or folder change, the list is replaced in new order with
    /// one reset notification.
    /// </summary>
    private void RefreshTracks(bool reorder = false)
    {
        using var timing = LibraryPerformance.Measure(0);
        var selectedTrack = SelectedTrack;
        var selectedPath = selectedTrack?.SourcePath;
        var query = search.Text?.Trim();
        // A track is kept if it lies inside the selected folder (or no folder is selected) and
        // either its display title or its artist contains the trimmed query, ignoring case. An
        // empty or blank query keeps every track.
        MusicLibraryTrack[] filtered = library.Tracks.Where(track => selectedFolder is null || IsWithinFolder(track.SourcePath, selectedFolder))
                                                .Where(track => string.IsNullOrWhiteSpace(query) || track.DisplayTitle.Contains(query, StringComparison.CurrentCultureIgnoreCase) || (track.Artist?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)).ToArray();
        var currentSort = (sort.Column, sort.Descending);
        // The early return compares instances, not paths. If the library replaced a track's
        // record, for example with new analysis data, the list is rebuilt even though the same
        // paths are shown.
        if (!reorder && lastFiltered is not null && lastSort == currentSort && filtered.Length == lastFiltered.Length && filtered.Zip(lastFiltered).All(pair => ReferenceEquals(pair.First, pair.Second))) return;
        lastFiltered = filtered; lastSort = currentSort;
        refreshingTracks = true;
        try
        {
            // The scroll offset is read before the items change, because removing or replacing
            // rows can move it.
            var viewer = tracks.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            var scroll = viewer?.Offset;
            visibleTracks = sort.Apply(filtered);
            if (reorder) trackItems.ReplaceOrder(visibleTracks);
            else
            {
                // In-place update. Rows whose path is no longer visible are removed from the end
                // backward, so removals do not shift indexes still to be checked. The rest are
                // then assigned or appended by position. For example, [A,B,C] becoming [A,C,D]
                // removes B, keeps A and C, and appends D.
                var visiblePaths = visibleTracks.Select(track => track.SourcePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                for (var index = trackItems.Count - 1; index >= 0; index--)
                    if (!visiblePaths.Contains(trackItems[index].SourcePath)) trackItems.RemoveAt(index);
                for (var index = 0; index < visibleTracks.Count; index++)
                {
                    if (index >= trackItems.Count) trackItems.Add(visibleTracks[index]);
                    else if (!ReferenceEquals(trackItems[index], visibleTracks[index])) trackItems[index] = visibleTracks[index];
                }
            }
            ApplyKeyVisibility();
            // Selection is restored by path, ignoring case, because the selected record may have
            // been replaced by a new instance. If the path is no longer visible, the index becomes
            // -1.
            tracks.SelectedIndex = selectedPath is null ? -1 : visibleTracks.ToList().FindIndex(track => string.Equals(track.SourcePath, selectedPath, StringComparison.OrdinalIgnoreCase));
            if (!reorder && viewer is not null && scroll is not null)
            {
                var restored = scroll.Value;
                // Layout is forced before the old offset is restored, so the offset applies to the
                // list's new extent.
                tracks.UpdateLayout(); viewer.Offset = restored;
            }
        }
        finally { refreshingTracks = false; }
        // Selection events are suppressed while refreshingTracks is set, so a single notification
        // is raised here only if the selected track changed, for example when the selected track
        // was filtered out or the library replaced its record (its analysis finished).
        if (!ReferenceEquals(selectedTrack, SelectedTrack)) SelectionChanged?.Invoke(SelectedTrack);
    }

    public bool ShowKeyColumn => true;
    public void SetKeyColumnVisible(bool visible)
    {
        preferences = preferences with { ShowKeyColumn = true };
        ApplyKeyVisibility();
    }
    /// <summary>
    /// Sets column 3 of the header to 68 pixels and makes every element placed in that column
    /// visible. Any rows found as Grid controls in the items source receive the same treatment.
    /// </summary>
    private void ApplyKeyVisibility()
    {
        void Apply(Grid grid)
        {
            grid.ColumnDefinitions[3].Width = new GridLength(68);
            foreach (var child in grid.Children)
                if (Grid.GetColumn(child) == 3) child.IsVisible = true;
        }
        if (tableHeader is not null) Apply(tableHeader);
        if (tracks.ItemsSource is IEnumerable<Control> rows)
            foreach (var row in rows.OfType<Grid>()) Apply(row);
    }

    /// <summary>
    /// Rebuilds the tree only when the JSON of the roots and exclusions differs from the last one.
    /// Clearing folderSignature forces a rebuild, which the rename and relocate actions use.
    /// </summary>
    private void RefreshFolders()
    {
        var roots = library.Folders;
        var signature = JsonSerializer.Serialize(new { roots, excluded = library.ExcludedFolders });
        if (signature == folderSignature) return;
        folderSignature = signature;
        // A selection that is now excluded, or that lies under no remaining root, falls back to
        // all tracks.
        if (selectedFolder is not null && (library.IsExcluded(selectedFolder) || !roots.Any(root => IsWithinFolder(selectedFolder, root)))) selectedFolder = null;
        refreshingFolders = true;
        try
        {
            var all = new TreeViewItem { Header = Loc.T("Ui.AllLibraryTracks") };
            var nodes = roots.Select(CreateFolderNode).ToArray();
            folderTree.ItemsSource = new[] { all }.Concat(nodes).ToArray();
            // The first root containing the previous selection supplies the node to select. If
            // none does, the "all tracks" node is selected. selectedFolder is then read back from
            // whichever node was chosen.
            folderTree.SelectedItem = nodes.Select(FindSelectedNode).FirstOrDefault(node => node is not null) ?? all;
            selectedFolder = (folderTree.SelectedItem as TreeViewItem)?.Tag as string;
        }
        finally { refreshingFolders = false; }
    }

    /// <summary>
    /// The folder is trimmed of trailing separators and one separator is added, so only whole path
    /// segments match. For example, C:\Music\ matches C:\Music\Rock\a.mp3 but not C:\Musical\a.mp3.
    /// </summary>
    private static bool IsWithinFolder(string path, string folder) => string.Equals(path, folder, StringComparison.OrdinalIgnoreCase) || path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each node starts with one placeholder child so the tree shows an expander. Its real
    /// subfolders are read from disk on the first Expanded event only.
    /// </summary>
    private TreeViewItem CreateFolderNode(string path)
    {
        var node = new TreeViewItem { Header = folderNames.Display(path), Tag = path, ContextMenu = CreateDeleteMenu(path, true) };
        var loaded = false;
        node.ItemsSource = new[] { new TreeViewItem { Header = "…" } };
        node.Expanded += (_, _) =>
        {
            if (loaded) return;
            loaded = true;
            try
            {
                // Excluded subfolders and reparse points, such as symbolic links and junctions,
                // are left out. The rest are sorted by name, ignoring case, and become lazy nodes
                // of the same kind.
                var children = Directory.EnumerateDirectories(path).Where(child => !library.IsExcluded(child) && (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0).OrderBy(child => child, StringComparer.CurrentCultureIgnoreCase).Select(CreateFolderNode).ToArray();
                node.ItemsSource = children;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { node.ItemsSource = Array.Empty<TreeViewItem>(); }
        };
        return node;
    }

    /// <summary>
    /// Walks down from a node toward selectedFolder. It returns null as soon as a node does not
    /// contain the selection. Each node passed on the way is expanded. The search continues through
    /// whatever ItemsSource the node holds, and a child without a string Tag, like the placeholder,
    /// yields null.
    /// </summary>
    private TreeViewItem? FindSelectedNode(TreeViewItem node)
    {
        if (node.Tag is not string path || selectedFolder is null || !IsWithinFolder(selectedFolder, path)) return null;
        if (string.Equals(path, selectedFolder, StringComparison.OrdinalIgnoreCase)) return node;
        node.IsExpanded = true;
        return node.ItemsSource?.Cast<TreeViewItem>().Select(FindSelectedNode).FirstOrDefault(item => item is not null);
    }

    private void OnTrackPressed(object? sender, PointerPressedEventArgs args)
    {
        // A right click cancels any tracked press, selects the row under the pointer and opens a
        // context menu built for that track's path. A click on empty space only closes the
        // previous menu.
        if (args.GetCurrentPoint(tracks).Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            ResetDrag();
            var right = IndexAt(args.GetPosition(tracks));
            tracks.ContextMenu?.Close(); tracks.ContextMenu = null;
            if (right >= 0 && right < visibleTracks.Count)
            {
                tracks.SelectedIndex = right;
                tracks.ContextMenu = CreateDeleteMenu(visibleTracks[right].SourcePath, false);
                tracks.ContextMenu.Open(tracks);
            }
            args.Handled = true; return;
        }
        if (args.GetCurrentPoint(tracks).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
        var index = IndexAt(args.GetPosition(tracks));
        var track = index >= 0 && index < visibleTracks.Count ? visibleTracks[index] : null;
        ResetDrag();
        if (track is null) return;
        tracks.SelectedIndex = index;
        tracks.Focus();
        // The pointer is captured so that moves and the release keep reaching the table while a
        // drag crosses over the playlist.
        args.Pointer.Capture(tracks);
        libraryDragPointer = args.Pointer;
        pressedIndex = index;
        draggedTrack = track;
        // A second press of a double click marks the release to start a preview, unless the
        // pointer moves far enough to turn the press into a drag.
        previewOnRelease = args.ClickCount >= 2;
        pressedAt = args.GetPosition(tracks);
        dragging = false;
        args.Handled = true;
    }

    /// <summary>
    /// Runs only while a left press recorded by OnTrackPressed is still held. The first move past
    /// the threshold decides whether a drag may start. Each later move updates the insertion
    /// preview on the playlist.
    /// </summary>
    private void OnTrackMoved(object? sender, PointerEventArgs args)
    {
        if (pressedIndex < 0 || !args.GetCurrentPoint(tracks).Properties.IsLeftButtonPressed) return;
        if (!dragging)
        {
            var point = args.GetPosition(tracks);
            // The threshold uses the sum of the horizontal and vertical distances. For example, 4
            // pixels right and 3 down totals 7, which starts a drag, while 3 and 3 does not.
            if (Math.Abs(point.X - pressedAt.X) + Math.Abs(point.Y - pressedAt.Y) < 7) return;
            // Only fully analysed tracks can be dragged. A track whose analysis failed is refused
            // without a message. Any other not-ready state asks the user to wait.
            if (draggedTrack is null || draggedTrack.State != LibraryAnalysisState.Ready)
            {
                if (draggedTrack?.State != LibraryAnalysisState.Failed) InteractionStatus?.Invoke(Loc.T("Ui.WaitForAnalysisToFinishBeforeAddingThisTrack"));
                ResetDrag();
                return;
            }
            dragging = true;
            previewOnRelease = false;
        }
        if (dropTarget is not null)
        {
            var point = args.GetPosition(dropTarget);
            // The position shown to the user is one-based, so insertion index 0 is announced as
            // position 1.
            if (dropTarget.ContainsDropPoint(point)) { var position = dropTarget.InsertionIndexAt(point); dropTarget.ShowInsertionPreview(position); InteractionStatus?.Invoke(Loc.T("Ui.Add0AtPosition1", draggedTrack!.DisplayTitle, position + 1)); }
            else { dropTarget.ClearInsertionPreview(); InteractionStatus?.Invoke(Loc.T("Ui.DragToTheDesiredPositionInClassTracks")); }
        }
        args.Handled = true;
    }

    /// <summary>
    /// A release without a drag only ends the press, starting a preview if it was a double click.
    /// After a drag, the track and target are copied into locals before ResetDrag clears the fields
    /// they come from.
    /// </summary>
    private void OnTrackReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (!dragging)
        {
            var previewTrack = previewOnRelease ? draggedTrack : null;
            ResetDrag();
            if (previewTrack is not null) PreviewFromStartRequested?.Invoke(previewTrack);
            return;
        }
        var track = draggedTrack;
        var target = dropTarget;
        var point = target is null ? default : args.GetPosition(target);
        // A release outside the playlist's drop area gives -1, so no drop event is raised and the
        // drag is simply cancelled.
        var position = target is not null && target.ContainsDropPoint(point) ? target.InsertionIndexAt(point) : -1;
        args.Pointer.Capture(null);
        ResetDrag();
        // The event is raised after all drag state is cleared, so a handler that refreshes the UI
        // sees no drag in progress.
        if (track is not null && position >= 0) LibraryTrackDropped?.Invoke(track.SourcePath, position);
        args.Handled = true;
    }

    /// <summary>
    /// Hit-tests the visual under the point and climbs to its ListBoxItem container. It returns -1
    /// when the point is not over a row.
    /// </summary>
    private int IndexAt(Point point)
    {
        Visual? visual = tracks.GetVisualAt(point);
        while (visual is not null && visual is not ListBoxItem) visual = visual.GetVisualParent();
        return visual is ListBoxItem item ? tracks.IndexFromContainer(item) : -1;
    }

    /// <summary>
    /// All fields are cleared before capture is released. Releasing capture raises
    /// PointerCaptureLost, which calls this method again, and that second call finds nothing left
    /// to undo.
    /// </summary>
    private void ResetDrag()
    {
        var pointer = libraryDragPointer; libraryDragPointer = null; previewOnRelease = false;
        dropTarget?.ClearInsertionPreview();
        pressedIndex = -1; dragging = false; draggedTrack = null;
        if (ReferenceEquals(pointer?.Captured, tracks)) pointer!.Capture(null);
    }

    /// <summary>
    /// Hours appear only from one hour up, and negative input shows as zero. For example, 125
    /// seconds gives 02:05 and 3725 seconds gives 01:02:05.
    /// </summary>
    private static string FormatTime(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return time.ToString(seconds >= 3600 ? @"hh\:mm\:ss" : @"mm\:ss");
    }
    /// <summary>
    /// Builds the context menu for a folder node (folder true) or a track row (folder false). The
    /// same path and flag drive deletion, prioritising and the second item, which adds a track to
    /// the playlist or renames a folder.
    /// </summary>
    private ContextMenu CreateDeleteMenu(string path, bool folder)
    {
        var delete = new MenuItem { Header = Loc.T(folder ? "Ui.DeleteLibraryFolder" : "Ui.DeleteLibraryTrack") };
        delete.Click += async (_, _) =>
        {
            var owner = TopLevel.GetTopLevel(this) as Window; if (owner is null) return;
            // Nothing is removed unless the confirmation dialog returns true.
            if (!await ConfirmLibraryDeletion(owner, path, folder)) return;
            try { library.RemoveFromCatalog(path, folder); Refresh(); }
            catch (Exception ex) { InteractionStatus?.Invoke(Loc.T("Common.OperationFailed") + ": " + Loc.Error(ex)); }
        };
        var add = new MenuItem { Name = folder ? "RenameLibraryFolder" : "AddLibraryTrackToClass", Header = folder ? "Renomear pasta" : "Adicionar à aula" };
        add.Click += async (_, _) =>
        {
            // For a track, int.MaxValue is passed as the insertion position to the same handler a
            // drag-and-drop uses.
            if (!folder) { LibraryTrackDropped?.Invoke(path, int.MaxValue); return; }
            var owner = TopLevel.GetTopLevel(this) as Window; if (owner is null) return;
            var input = new TextBox { Name = "FolderDisplayName", Text = folderNames.Display(path), MaxLength = 120 };
            var save = new Button { Content = Loc.T("Ui.Save") };
            var error = new TextBlock { Foreground = Brushes.OrangeRed };
            var dialog = new Window { Title = "Renomear pasta", Width = 380, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new StackPanel { Margin = new Thickness(18), Spacing = 10, Children = { input, error, save } } };
            save.Click += (_, _) =>
            {
                // The display name is stored in folderNames, and the signature is cleared so the
                // tree is rebuilt with the new name. A rejected name keeps the dialog open and
                // shows the exception message.
                try { folderNames.Rename(path, input.Text ?? ""); folderSignature = null; RefreshFolders(); dialog.Close(); }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { error.Text = ex.Message; }
            };
            await dialog.ShowDialog(owner);
        };
        var prioritize = new MenuItem { Name = "PrioritizeLibraryAnalysis", Header = Loc.T("Ui.BackgroundPrioritize") };
        prioritize.Click += (_, _) => { try { library.PrioritizeAnalysis(path, folder); InteractionStatus?.Invoke(Loc.T("Ui.BackgroundPriorityQueued")); } catch (Exception ex) { InteractionStatus?.Invoke(Loc.Error(ex)); } };
        return new ContextMenu { ItemsSource = folder ? new[] { add, prioritize, CreateRelocateFolderItem(path), delete } : new[] { add, prioritize, delete } };
    }
    /// <summary>
    /// Shows a modal confirmation and returns true only when the confirm button is clicked. Cancel
    /// and Escape both close with false.
    /// </summary>
    private static Task<bool> ConfirmLibraryDeletion(Window owner, string path, bool folder)
    {
        var cancel = new Button { Name = "CancelLibraryDeletion", Content = Loc.T("Ui.Cancel"), IsCancel = true };
        var confirm = new Button { Name = "ConfirmLibraryDeletion", Content = Loc.T(folder ? "Ui.DeleteLibraryFolder" : "Ui.DeleteLibraryTrack"), Background = Brush.Parse("#63323d") };
        var dialog = new Window
        {
            Name = "LibraryDeletionConfirmation",
            Title = Loc.T(folder ? "Ui.DeleteLibraryFolder" : "Ui.DeleteLibraryTrack"),
            Width = 450,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark,
            Background = Brush.Parse("#18252e"),
            Foreground = Brushes.LightGray,
            Content = new StackPanel
            {
                Margin = new Thickness(20), Spacing = 16,
                Children =
                {
                    new TextBlock { Text = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)), FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = Loc.T("Ui.DeleteLibraryConfirmation"), TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, confirm } }
                }
            }
        };
        cancel.Click += (_, _) => dialog.Close(false);
        confirm.Click += (_, _) => dialog.Close(true);
        dialog.KeyDown += (_, e) => { if (e.Key == Key.Escape) { dialog.Close(false); e.Handled = true; } };
        // Focus starts on Cancel, so pressing Enter right away does not delete.
        dialog.Opened += (_, _) => cancel.Focus();
        return dialog.ShowDialog<bool>(owner);
    }

    /// <summary>
    /// Builds the folder-menu item that rebinds a library folder to a new location on disk. It is
    /// enabled only while the stored folder no longer exists.
    /// </summary>
    private MenuItem CreateRelocateFolderItem(string path)
    {
        var item = new MenuItem { Name = "LocateLibraryFolder", Header = "Localizar pasta movida…", IsEnabled = !Directory.Exists(path) };
        item.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is not Window owner) return;
            try
            {
                var picked = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Localização atual das músicas", AllowMultiple = false });
                // Returns without changes when the picker is dismissed or the chosen folder has no
                // local path.
                if (picked.FirstOrDefault()?.TryGetLocalPath() is not { } destination) return;
                item.IsEnabled = false;
                InteractionStatus?.Invoke("Verificando conteúdo das músicas em segundo plano…");
                // Planning runs before the dialog opens, so the counts of matched, missing and
                // ambiguous files can be shown. The confirm button stays disabled when there are
                // no matches.
                var plan = await library.PlanFolderRelocationAsync(path, destination);
                var confirm = new Button { Content = "Reassociar correspondências verificadas", IsEnabled = plan.Matches.Count > 0 };
                var cancel = new Button { Content = "Cancelar" };
                var dialog = new Window { Title = "Reassociar pasta", Width = 510, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new StackPanel
                {
                    Margin = new Thickness(18), Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = $"Verificadas por SHA-256: {plan.Matches.Count}\nNão localizadas: {plan.Missing}\nAmbíguas ou com edição mais recente: {plan.Ambiguous}\n\nSomente as verificadas serão associadas. Arquivos musicais não serão modificados.", TextWrapping = TextWrapping.Wrap },
                        confirm,
                        cancel
                    }
                } };
                confirm.Click += (_, _) => dialog.Close(true);
                cancel.Click += (_, _) => dialog.Close(false);
                if (await dialog.ShowDialog<bool>(owner))
                {
                    var count = await library.ApplyFolderRelocationAsync(plan);
                    // The alias of the old folder is carried over to every distinct directory that
                    // received matched files, so renamed folders keep their display names.
                    foreach (var newFolder in plan.Matches.Select(m => Path.GetDirectoryName(m.Destination)).Distinct()!)
                        folderNames.PreserveRelocatedAlias(path, newFolder);
                    folderSignature = null; Refresh(); InteractionStatus?.Invoke($"{count} músicas reassociadas; análises preservadas.");
                }
            }
            catch (Exception ex) { InteractionStatus?.Invoke("Reassociação não concluída: " + ex.Message); }
            finally { item.IsEnabled = !Directory.Exists(path); }
        };
        return item;
    }
    /// <summary>
    /// An observable collection that can replace its whole contents at once.
    /// </summary>
    private sealed class TrackCollection : ObservableCollection<MusicLibraryTrack>
    {
        /// <summary>
        /// Writes straight into the inner Items list, so adding items raises no per-item
        /// notifications. It then raises the Count and indexer changes and a single Reset, and the
        /// ListBox rebuilds once instead of once per track.
        /// </summary>
        public void ReplaceOrder(IReadOnlyList<MusicLibraryTrack> items)
        {
            Items.Clear();
            foreach (var item in items) Items.Add(item);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
