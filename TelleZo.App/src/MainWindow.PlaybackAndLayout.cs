/*
 * Handles the main window's transport, its periodic UI refresh and the rebuilding of the timeline
 * layout whenever the project changes. Edits produce a new project, and RefreshLayout turns it
 * into a fresh TimelineLayout that is shared by the timeline, tempo lane, navigator and playlist.
 * Tick polls the audio engine and drives the playhead, meter, viewport following and BPM readout.
 * The async loaders set loadingPreview, which makes CanEdit refuse edits until they finish. Engine
 * positions are converted between seconds and frames at a fixed 48000 per second.
 */
using TelleZo.Audio.Interop;
using TelleZo.Analyzer;
using TelleZo.Core;
using TelleZo.Export;
using TelleZo.Localization;
using TelleZo.Metadata;
using TelleZo.Project;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelleZo.App;

public sealed partial class MainWindow: Window
{
    /// <summary>
    /// Invoking syncViewportControls can move the viewport and raise ViewportChanged again, so the
    /// syncingViewport flag turns that nested call into a no-op. The finally block clears the flag
    /// even if a control update throws.
    /// </summary>
    private void OnViewportChanged()
    {
        if (syncingViewport)
            return;
        syncingViewport = true;
        try
        {
            syncViewportControls?.Invoke();
            timeline.InvalidateVisual();
            tempoLane.InvalidateVisual();
            navigator.InvalidateVisual();
        }
        finally
        {
            syncingViewport = false;
        }
        UpdateStatus();
    }

    private static Button TextButton(string text)
    {
        return new Button { Content = text };
    }

    /// <summary>
    /// Builds one playlist row per song, numbered from 1. Library details come from the track found
    /// by source path, and each missing value shows as "-".
    /// </summary>
    private Control[] PlaylistRows(PremierProject project)
    {
        return project.Playlist.Songs.Select((song, index) =>
        {
            var track = library.FindByPath(song.SourceReference);
            // Falls back to the file name when the library has no track or its title is "-". For
            // example, an unlisted "C:\music\a.mp3" is shown as "a".
            var title = track?.DisplayTitle is { } displayTitle && displayTitle != "-" ? displayTitle : Path.GetFileNameWithoutExtension(song.SourceReference);
            return MusicTableVisuals.ClassRow(
                song.InstanceId,
                index + 1,
                title,
                track?.DisplayArtist ?? "-",
                song.OriginalBpm.ToString("0.0", Loc.Culture),
                track?.DisplayKeyCode ?? "-",
                track?.DisplayBitrate ?? "-",
                track?.DisplayDuration ?? "-");
        }).ToArray();
    }
/// <summary>
/// Plays the selected transition alone, using transition i with song i as the outgoing song and
/// song i+1 as the incoming one.
/// </summary>
private void PreviewSelected()
    {
        var selected = layout.Transitions
            .ToList()
            .FindIndex(x =>
                x.Transition.Id ==
                layout.SelectedTransitionId);

        // FindIndex yields -1 when no transition matches the selected id, and that case returns
        // here before any song index is used.
        if (selected < 0 || audio is null || !CanEdit())
            return;

        libraryPreview.Pause();

        var transition = layout.Transitions[selected];

        // 240 divided by BPM is the length of four beats in seconds. At 120 BPM that is 2 s, which
        // becomes 96000 frames.
        var sourceBeat =
            240d /
            layout.Songs[selected].Song.OriginalBpm;

        var nextBeat =
            240d /
            layout.Songs[selected + 1].Song.OriginalBpm;

        audio.PreviewTransition(
            Frames(transition.StartSeconds),
            Frames(transition.EndSeconds),
            Frames(sourceBeat),
            Frames(nextBeat));
    }

    /// <summary>
    /// Rounds to the nearest frame at 48000 frames per second. For example, 1.5 s becomes 72000.
    /// </summary>
    private static ulong Frames(double s) => (ulong)Math.Round(s * 48000);

    /// <summary>
    /// Publishes the current project to the realtime engine. A failure is shown in the status bar
    /// instead of being thrown, and loadingPreview is cleared either way so that CanEdit can
    /// succeed again.
    /// </summary>
    private async Task LoadInitialAudioAsync()
    {
        try
        {
            await PublishRealtimeAsync(edits.Project, CancellationToken.None);
        }
        catch (Exception ex)
        {
            status.Text = Loc.T("Ui.AudioUnavailable_782A7C") + Loc.Error(ex);
        }
        finally
        {
            loadingPreview = false;
        }

        UpdateStatus();
    }

    private async Task LoadWaveformsAsync()
    {
        var project = edits.Project;
        // Extracts peaks for every song on the thread pool, keyed by InstanceId. The project is
        // captured first so that the result can be checked against the current one afterwards.
        var peaks = await Task.Run(() =>
            project.Playlist.Songs.ToDictionary(s => s.InstanceId, s =>
            {
                var stopwatch = Stopwatch.StartNew();

                try
                {
                    var (values, sourceSeconds)
                        = NativeWaveformExtractor.ExtractDetailed(
                            s.SourceReference);

                    // Normalises the peaks so the loudest becomes 1. The 0.0001 floor prevents
                    // division by zero on silence. For example, [0.2, 0.5] becomes [0.4, 1.0]. An
                    // empty peak array makes Max throw, and that song then takes the catch path.
                    var maximum =
                        Math.Max(
                            0.0001f,
                            values.Max());

                    for (var index = 0;
                        index < values.Length;
                        index++)
                        values[index] =
                            Math.Clamp(
                                values[index] / maximum,
                                0f,
                                1f);

                    return new WaveformPeaks(
                        values,
                        stopwatch.Elapsed.TotalMilliseconds,
                        (long)values.Length *
                            sizeof(float),
                        sourceSeconds);
                }
                catch (Exception ex)
                {
                    // A failed song gets a single zero peak and the size of one float, and its
                    // message is kept in Error so the song can be counted below.
                    return new WaveformPeaks(
                        new[]
                        {
                            0f
                        },
                        stopwatch
                            .Elapsed
                            .TotalMilliseconds,
                        sizeof(float))
                    {
                        Error =
                            ex.Message
                    };
                }
            }));

        // The peaks are dropped if the window closed or another project replaced this one while
        // extraction ran.
        if (closed ||
            !ReferenceEquals(edits.Project, project))
            return;

        // The cache is assigned before RefreshLayout because the new TimelineLayout is constructed
        // from waveformCache.
        waveformCache = peaks;

        RefreshLayout(project);

        var unavailable =
            peaks.Count(item =>
                item.Value.Error is not null);

        // The other songs' waveforms are already shown, so failures only produce a status message
        // that gives their count.
        if (unavailable > 0)
            status.Text =
                Loc.T(
                    "Ui.WaveformUnavailableFor0SongSOtherSourcesLoaded",
                    unavailable);
    }


    /// <summary>
    /// Folders without a local path are skipped. Each folder is added in turn, and the pane
    /// refreshes once after all of them. A cancelled picker returns no folders and only refreshes.
    /// </summary>
    private async Task AddMusicFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Loc.T("Ui.AddMusicFolder_2B5359"), AllowMultiple = true });
        foreach (var folder in folders)
        {
            var path = folder.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
                await library.AddFolderAsync(path);
        }
        libraryPane.Refresh();
    }

    /// <summary>
    /// Inserts a library track and extracts the waveform for that song only. The lookup throws
    /// before loadingPreview is set, so a missing track leaves the flag untouched.
    /// </summary>
    private async Task AddLibraryTrackAsync(string sourcePath, int insertionIndex)
    {
        if (!CanEdit())
        {
            status.Text = Loc.T("Ui.WaitForTheCurrentAudioOperationToFinish");
            return;
        }

        var track = library.FindByPath(sourcePath) ?? throw new FileNotFoundException(Loc.T("Ui.TheSongIsNoLongerAvailableInTheLibrary"), sourcePath);
        loadingPreview = true;
        try
        {
            // Out-of-range positions are clamped, so index 7 in a five-song playlist appends the
            // song at position 5.
            var target = Math.Clamp(insertionIndex, 0, edits.Project.Playlist.Songs.Count);
            var changed = ClassPlaylistWorkflow.Insert(edits.Project, track, target);
            var added = changed.Playlist.Songs[target];
            var extracted = await Task.Run(() => NativeWaveformExtractor.ExtractDetailed(added.SourceReference));
            var values = extracted.Peaks;
            var maximum = Math.Max(0.0001f, values.Max());
            for (var index = 0; index < values.Length; index++) values[index] = Math.Clamp(values[index] / maximum, 0f, 1f);
            // The existing cache is copied rather than modified, and the rebuild receives the
            // copy.
            var cache = waveformCache?.ToDictionary(item => item.Key, item => item.Value) ?? new Dictionary<Guid, WaveformPeaks>();
            cache[added.InstanceId] = new WaveformPeaks(values, 0, (long)values.Length * sizeof(float), extracted.SourceDurationSeconds);
            await RebuildPlaylistPreviewAsync(changed, added.InstanceId, Loc.T("Ui.0AddedAtPosition1", track.DisplayTitle, target + 1), cache);
        }
        finally
        {
            loadingPreview = false;
        }
    }

    /// <summary>
    /// Runs a UI action and reports any exception as "message: error" in the status bar instead of
    /// letting it propagate.
    /// </summary>
    private void GuardUi(Action action, string message)
    {
        try { action(); }
        catch (Exception ex) { status.Text = message + ": " + Loc.Error(ex); }
    }
    /// <summary>
    /// Negative values are clamped to zero. For example, 3725 s is formatted as 01:02:05.
    /// </summary>
    private static string FormatClassDuration(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss");
    /// <summary>
    /// Clearing manualViewportNavigation lets Tick resume following the playhead. The button label
    /// is read from the engine state after the call, not from the branch that was taken.
    /// </summary>
    private void ToggleClassPlayback()
    {
        if (audio is null)
            return;
        manualViewportNavigation = false;
        if (audio.State == NativePlaybackState.Playing)
        {
            audio.Pause();
            status.Text = Loc.T("Ui.PausedPlayResumesFromHere");
        }
        else
        {
            libraryPreview.Pause();
            audio.Play();
            status.Text = Loc.T("Ui.Playing");
        }
        classPlay.Content = audio.State == NativePlaybackState.Playing ? "Ⅱ" : "▶";
    }

    /// <summary>
    /// Only handles an unmodified Space when the shortcut allows the focused element. The event is
    /// marked handled before the spaceHeld check, so key repeats are consumed without toggling
    /// playback again.
    /// </summary>
    private void OnClassSpaceDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || e.KeyModifiers != KeyModifiers.None ||
            !ClassTransportShortcut.AllowsSpace(e.Source as Visual))
            return;
        e.Handled = true;
        if (spaceHeld)
            return;
        spaceHeld = true;
        // When focus is in the library, Space controls the library preview instead of the class
        // playback.
        if (ClassTransportShortcut.TargetsLibrary(e.Source as Visual))
        {
            GuardUi(libraryPreview.PlayPause, Loc.T("Ui.CouldNotPlayThePreview"));
            return;
        }
        ToggleClassPlayback();
    }

    private void UpdateClassTime()
    {
        // Takes the engine position in seconds (for example, 96000 frames is 2 s), or the timeline
        // playhead when there is no engine. The result is clamped to the project length.
        var playhead = Math.Clamp(
            audio?.Position is { } framePosition
                ? framePosition / 48000d
                : timeline.PlayheadSeconds,
            0d,
            layout.ProjectDurationSeconds);
        classTotal.Text = Loc.T(
            "Ui.ClassPlaybackTime",
            FormatClassDuration(playhead),
            FormatClassDuration(layout.ProjectDurationSeconds));
    }

    /// <summary>
    /// Called repeatedly to poll the state. Every call samples diagnostics, updates the master
    /// meter and transport labels, and refreshes the playlist and library preview progress.
    /// </summary>
    private void Tick()
    {
        UpdateBackgroundAnalysisActivity();
        playbackDiagnostics.Sample(
            audio,
            libraryPreview,
            library.Status);
        refreshEditingTools?.Invoke();
        // The meter falls to zero when there is no audio engine.
        var meter = audio?.ConsumeOutputPeaks() ?? (Left: 0f, Right: 0f);
        masterMeter.Update(
            meter.Left,
            meter.Right,
            meterClock.Elapsed.TotalSeconds);

        var playing =
            audio is not null &&
            audio.State ==
            NativePlaybackState.Playing;

        classPlay.Content =
            playing
                ? "Ⅱ"
                : "▶";

        playbackStatus.Text =
            playing
                ? Loc.T("Ui.Playing_8F4AF0")
                : audio is not null &&
                  audio.State ==
                  NativePlaybackState.Paused
                    ? Loc.T("Ui.Paused")
                    : Loc.T("Ui.Stopped");

        // The playhead moves from the engine only while playing. When paused or stopped, the
        // timeline keeps its own value, which UpdateClassTime then uses.
        if (playing)
        {
            timeline.PlayheadSeconds =
                audio!.Position / 48000.0;

            // Following is suspended while an in or out control or the navigator is being dragged,
            // and after manual navigation, so the view is not pulled away from the user. The width
            // is floored at 100 px.
            if (outDrag.State ==
                    OutControlState.Idle &&
                inDrag.State ==
                    OutControlState.Idle &&
                !navigator.IsDragging &&
                !manualViewportNavigation)
            {
                layout.Follow(
                    timeline.PlayheadSeconds,
                    Math.Max(
                        100,
                        timeline.Bounds.Width));
            }

            timeline.InvalidateLabels();
        }
        UpdateClassTime();
        playlist.UpdatePlayback(layout.Songs, timeline.PlayheadSeconds, playing);
        libraryPane.UpdatePreview(libraryPreview.CurrentSeconds, libraryPreview.DurationSeconds, libraryPreview.IsPlaying);
        if (layout.Songs.Count == 0)
            currentBpm.Text = Loc.T("Ui.CurrentBPM");
        else
        {
            // Reads the BPM at the playhead from the tempo curve built from the current layout.
            var bpm = TimelineTempoCurve.BpmAt(TimelineTempoCurve.Points(layout), timeline.PlayheadSeconds);
            currentBpm.Text = Loc.T("Ui.CurrentBPM0000", bpm);
        }
    }

    /// <summary>
    /// Editing requires the preservation check to pass and no pending close, loading preview,
    /// history replay or tempo gesture in progress.
    /// </summary>
    private bool CanEdit() => PreservationAllowsUse && !closePending && !loadingPreview && !historyApplying && tempoGestureBefore is null;

    private void RefreshLayout(PremierProject project)
    {
        // Fast path for a change that only touches labels: the labels are updated in place and the
        // existing layout, viewport and selection are kept.
        if (!ReferenceEquals(layout.Project.Labels, project.Labels) &&
            ProjectHistory.SameNonLabelState(layout.Project, project))
        {
            ObserveProjectEdit(layout.Project, project);
            volumeEdits.Synchronize(project);
            layout.UpdateLabels(project);
            timeline.InvalidateLabels();
            refreshEditingTools?.Invoke();
            return;
        }
        ObserveProjectEdit(layout.Project, project);
        if (!ReferenceEquals(volumeEdits.Project, project))
            volumeEdits.Synchronize(project);
        // The selections are saved before the layout is replaced, and they are restored only if
        // those ids still exist in the new project.
        var transitionId = layout.SelectedTransitionId;
        var songId = layout.SelectedSongInstanceId;
        var previous = layout;
        // The handler is removed from the old layout so that only the new layout can trigger
        // viewport refreshes.
        previous.ViewportChanged -= OnViewportChanged;
        layout = new TimelineLayout(project, 1600, waveformCache);
        // Zoom and scroll are carried over from the previous layout, with the viewport width
        // floored at 100 px.
        layout.SetZoom(previous.Zoom, Math.Max(100, timeline.Bounds.Width));
        layout.SetScroll(previous.ScrollSeconds, Math.Max(100, timeline.Bounds.Width));
        navigator.Layout = layout;
        layout.ViewportChanged += OnViewportChanged;

        if (transitionId is { } selectedTransition &&
            project.Playlist.Transitions.Any(t => t.Id == selectedTransition))
        {
            layout.SelectTransition(selectedTransition);
        }

        if (songId is { } selectedSong &&
            project.Playlist.Songs.Any(s => s.InstanceId == selectedSong))
        {
            layout.SelectSong(selectedSong);
        }
        timeline.Layout = layout;
        timeline.PreviewLine = null;
        tempoLane.Layout = layout;
        playlist.ItemsSource= PlaylistRows(project);
        // FindIndex yields -1 when the selected song is gone, which clears the playlist selection.
        playlist.SelectedIndex = songId is { } selected ? project.Playlist.Songs.ToList().FindIndex(s => s.InstanceId == selected) : -1;
        UpdateClassTime(); OnViewportChanged();
    }

    private async Task ReorderPlaylistAsync(int from, int to)
    {
        if (!CanEdit()) { status.Text = Loc.T("Ui.WaitForTheCurrentAudioOperationToFinish"); return; }
        // The moved song's id is captured before reordering so that the rebuild can reselect it at
        // its new position. The status message uses 1-based positions.
        var current = edits.Project; var id = current.Playlist.Songs[from].InstanceId;
        var next = PlaylistEditing.Reorder(current, from, to);
        await RebuildPlaylistPreviewAsync(next, id, Loc.T("Ui.Song0MovedToPosition1", from + 1, to + 1));
    }

    /// <summary>
    /// Brings each song's grid in line with its library analysis, once per distinct source. A track
    /// is skipped unless it is ready with a BPM and its file length and write time still match the
    /// analysed file.
    /// </summary>
    private void RestoreSavedCalibrations()
    {
        var project = edits.Project;
        foreach (var song in project.Playlist.Songs.DistinctBy(s => s.SourceReference).ToArray())
        {
            var track = library.FindByPath(song.SourceReference);
            if (track is null || track.State != LibraryAnalysisState.Ready || track.Bpm == null) continue;
            var file = new FileInfo(track.SourcePath);
            if (!file.Exists || file.Length != track.FileLength || file.LastWriteTimeUtc.Ticks != track.LastWriteUtcTicks) continue;
            // If the library grid has a newer revision, or a calibrated grid's fingerprint
            // differs, the grid is refreshed. When the beats and downbeats are unchanged, only the
            // master beat phase is reapplied. Otherwise the full calibration is redone with the
            // library BPM.
            if (track.SourceGridRevision > song.BeatGrid.SourceGridRevision ||
                (song.BeatGrid.Calibration is not null &&
                 song.BeatGrid.ContentFingerprint != track.ContentFingerprint))
            {
                var refreshed = LibraryGrid(track);
                project = song.BeatGrid.Beats.SequenceEqual(refreshed.Beats) &&
                    song.BeatGrid.DownbeatIndices.SequenceEqual(refreshed.DownbeatIndices)
                        ? MasterBeatPhase.Apply(
                            project,
                            song.SourceReference,
                            refreshed)
                        : SourceGridCalibration.Apply(project, song.SourceReference, refreshed, track.Bpm.Value);
            }
            else if (song.BeatGrid.Calibration is null &&
                     !song.BeatGrid.ManualMasterBeatIndex.HasValue &&
                     track.ManualMasterBeatIndex is null &&
                     track.AnalysisRevision == "premier-precision-grid-v10")
            {
                var refreshed = LibraryGrid(track);
                if (song.BeatGrid.Beats.SequenceEqual(refreshed.Beats) &&
                    song.BeatGrid.DownbeatIndices.SequenceEqual(refreshed.DownbeatIndices) &&
                    !song.BeatGrid.MasterBeats.SequenceEqual(refreshed.MasterBeats))
                    project = MasterBeatPhase.Apply(
                        project,
                        song.SourceReference,
                        refreshed);
            }
        }
        // The project differs by reference only when an Apply call returned a new instance. Both
        // edit histories are then reset to it so that undo cannot return to the old grid.
        if (!ReferenceEquals(project, edits.Project))
        {
            edits.ResetForGridChange(project);
            inEdits.ResetForGridChange(project);
            RefreshLayout(project);
        }
    }
    /// <summary>
    /// Converts a library analysis into a BeatGrid. Each beat time is rounded to ticks, so 0.5 s
    /// becomes 5,000,000 ticks.
    /// </summary>
    private static BeatGrid LibraryGrid(MusicLibraryTrack track)
    {
        var beats = track.BeatTimesSeconds.Select((t, i) =>
            new Beat(i, TimeSpan.FromTicks((long)Math.Round(t * TimeSpan.TicksPerSecond))))
            .ToArray();

        // Master indices outside the beat array are dropped. If none remain, every 32nd beat is
        // used instead, so 70 beats give masters at 0, 32 and 64.
        var masterIndices = track.MasterBeatIndices
            .Where(index =>
                index >= 0 &&
                index < beats.Length)
            .ToArray();

        if (masterIndices.Length == 0)
        {
            masterIndices = beats
                .Where(beat => beat.Index % 32 == 0)
                .Select(beat => beat.Index)
                .ToArray();
        }

        // Master beats are numbered in order, and each one takes the source time of the beat it
        // points to.
        var masterBeats = masterIndices
            .Select((beatIndex, masterIndex) => new MasterBeat(
                masterIndex,
                beatIndex,
                beats[beatIndex].SourceTime))
            .ToArray();

        return new BeatGrid(
            beats,
            masterBeats)
        {
            Calibration = track.Calibration,
            ManualMasterBeatIndex =
                track.ManualMasterBeatIndex,
            AutomaticMasterPhase =
                track.AutomaticMasterPhase,
            SourceGridRevision =
                track.SourceGridRevision,
            ContentFingerprint =
                track.ContentFingerprint,
            DownbeatIndices = track.DownbeatIndices,
            PhraseStartIndices = track.PhraseStartIndices,
            BlockPhase = track.BlockPhase,
            SourceActivity = track.SourceActivity,
            StructureConfidence = track.StructureConfidence,
            PhaseResets = track.PhaseResets.Select(r => new MusicalPhaseReset(r.BeatIndex, r.Confidence)).ToArray()
        };
    }

    private Control CreateViewMenu()
    {
        // Opening the menu builder also switches on rhythmic accents on the timeline.
        timeline.RhythmicAccentEnabled = true;
        MenuItem dark, light;
        var button = new Button
        {
            Name = "ViewMenu",
            Content = Loc.T("Ui.View") + " ▾",
            Height = 28,
            MinHeight = 0,
            Padding = new Thickness(8, 3),
            FontSize = 12
        };
        var menu = new MenuItem
        {
            Header = Loc.T("Ui.WaveformAppearance"),
            ItemsSource = new[]
            {
                (dark = new MenuItem
                {
                    Name = "WaveformDark",
                    Header = Loc.T("Ui.WaveformDark"),
                    ToggleType = MenuItemToggleType.Radio,
                    GroupName = "WaveformAppearance",
                    IsChecked = !timeline.LightWaveforms
                }),
                (light = new MenuItem
                {
                    Name = "WaveformLight",
                    Header = Loc.T("Ui.WaveformLight"),
                    ToggleType = MenuItemToggleType.Radio,
                    GroupName = "WaveformAppearance",
                    IsChecked = timeline.LightWaveforms
                })
            }
        };
        // The timeline setting and the saved preference receive the same value. After a radio
        // click, dark is checked, so LightWaveforms becomes false.
        dark.Click += (_, _) => GuardUi(() => VisualPreferences.SaveLightWaveforms(timeline.LightWaveforms =
            !dark.IsChecked),
            Loc.T("Ui.CouldNotChangeTheWaveform"));
        light.Click += (_, _) => GuardUi(() => VisualPreferences.SaveLightWaveforms(timeline.LightWaveforms =
            light.IsChecked),
            Loc.T("Ui.CouldNotChangeTheWaveform"));
        button.ContextMenu = new ContextMenu { ItemsSource = new[] { menu } };
        // The context menu is opened on a normal click, so the button behaves like a drop-down.
        button.Click += (_, _) => GuardUi(() =>
        {
            button.ContextMenu.Open(button);
        }, Loc.T("Ui.CouldNotOpenTheMenu"));
        return button;
    }



    /// <summary>
    /// Resets the song's grid to its uncalibrated master beats and commits the result. Nothing
    /// happens when there is neither a calibration nor an automatic phase to undo.
    /// </summary>
    private async Task RestoreOriginalGridAsync(Guid songId)
    {
        if (!CanEdit()) return;
        // Single throws if no song has this id.
        var song = edits.Project.Playlist.Songs.Single(s => s.InstanceId == songId);
        if (song.BeatGrid.Calibration is null && song.BeatGrid.AutomaticMasterPhase is null) return;
        var track = library.FindByPath(song.SourceReference) ?? throw new InvalidOperationException(Loc.T("Ui.TheSongMustBeInTheLibraryBeforeSavingPhase"));
        var original = SourceGridCalibration.Reset(song.BeatGrid);
        // Uses the calibration's automatic BPM when one exists, and otherwise the song's original
        // BPM.
        var bpm = song.BeatGrid.Calibration?.AutomaticBpm ?? song.OriginalBpm;
        // Both players are paused and loadingPreview blocks other edits until the commit completes
        // or fails.
        loadingPreview = true; audio?.Pause(); libraryPreview.Pause();
        try
        {
            await CommitGridCalibrationAsync(song, track, new GridCalibrationResult(original, bpm), Loc.T("Ui.RestoreOriginalMasterBeats"));
        }
        finally { loadingPreview = false; }
    }
}
