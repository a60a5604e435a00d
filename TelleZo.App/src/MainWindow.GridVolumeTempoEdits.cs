/*
 * Applies timeline and dialog edits to the project: beat-grid calibration and master-32 phase,
 * playlist song removal, manual and transition volume points, and tempo points. Each edit builds a
 * new immutable project through record copies or editing helpers and hands the same instance to
 * both edits and inEdits before RefreshLayout redraws it. Most edits then publish the project to
 * the realtime engine and pass the returned token to AcceptPreview. Drag previews skip history:
 * volume drags publish a projected project, and tempo drags synchronize until
 * RebuildTempoPreviewAsync publishes. The loadingPreview flag brackets the long grid and playlist
 * operations.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TelleZo.Analyzer;
using TelleZo.Audio;
using TelleZo.Audio.Interop;
using TelleZo.Core;
using TelleZo.Export;
using TelleZo.Localization;
using TelleZo.Platform;
using TelleZo.Project;
using System.Threading.Channels;

namespace TelleZo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the calibration dialog on the song's source waveform and shows each candidate grid
    /// live on the timeline. A confirmed result is committed; the library track must be analyzed
    /// and Ready first.
    /// </summary>
    private async Task CalibrateGridAsync(Guid songId)
    {
        if (!CanEdit()) return;
        var song=edits.Project.Playlist.Songs.First(s=>s.InstanceId==songId);
        var track=library.FindByPath(song.SourceReference);
        if(track is null || track.State!=LibraryAnalysisState.Ready) throw new InvalidOperationException(Loc.T("Ui.TheSongMustBeAnalyzedInTheLibraryBeforeSavingCalibration"));
        // Playback stops so the dialog does not compete with it; loadingPreview is cleared in the
        // outer finally even on cancel or error.
        audio?.Pause();libraryPreview.Pause();loadingPreview=true;
        try
        {
            status.Text=Loc.T("Ui.OpeningSourceTimeWaveform");
            // Requests about 1000 peaks per second of duration, clamped to 32768..2,000,000;
            // unknown duration counts as 600 s. A 20 s track asks for 20000, raised to 32768; a 3
            // min track asks for 180000.
            var waveform=await Task.Run(()=>NativeWaveformExtractor.ExtractDetailed(song.SourceReference,Math.Clamp((int)Math.Ceiling((track.DurationSeconds??600)*1000),32768,2_000_000)));
            // The instance's own grid is reused only if it is calibrated and its
            // SourceGridRevision is at least the library's; otherwise the dialog starts from the
            // library grid.
            var initial=song.BeatGrid.Calibration is not null && song.BeatGrid.SourceGridRevision>=track.SourceGridRevision ? song.BeatGrid : LibraryGrid(track);
            // The BPM must match the chosen grid: the instance's original BPM for its own grid,
            // the library BPM otherwise (Bpm! requires it to be set).
            var initialBpm=ReferenceEquals(initial,song.BeatGrid) ? song.OriginalBpm : track.Bpm!.Value;
            var window=new GridCalibrationWindow(song.SourceReference,initial,initialBpm,waveform.Peaks,waveform.DurationSeconds);
            // Captured so that previews only ever swap the visible layout and never replace it for
            // good.
            var originalLayout=layout;
            // Each preview builds a throwaway layout from a projected project that never enters
            // edits, copying the current zoom and scroll; timeline width is floored at 100.
            window.GridPreviewChanged+=grid=>{
                var visual=new TimelineLayout(SourceGridCalibration.Apply(edits.Project,song.SourceReference,grid,initialBpm),1600,waveformCache);
                visual.SetZoom(originalLayout.Zoom,Math.Max(100,timeline.Bounds.Width));
                visual.SetScroll(originalLayout.ScrollSeconds,Math.Max(100,timeline.Bounds.Width));
                timeline.Layout=visual;timeline.InvalidateVisual();
            };
            GridCalibrationResult? result;
            try{result=await window.ShowDialog<GridCalibrationResult?>(this);}
            finally{timeline.Layout=originalLayout;timeline.InvalidateVisual();}
            if(result is null){status.Text=Loc.T("Ui.CalibrationCancelledClassPreserved");return;}
            await CommitGridCalibrationAsync(song,track,result,Loc.T("Ui.CalibrateMasterBeat"));
        }
        finally{loadingPreview=false;}
    }

    /// <summary>
    /// Saves the grid to the library and builds the project from the grid SaveGrid returns, so
    /// project and library hold the same value. The history name and grid change are set before the
    /// edit models are reset.
    /// </summary>
    private async Task CommitGridCalibrationAsync(
        SongInstance song,MusicLibraryTrack track,GridCalibrationResult result,string historyName)
    {
        var next=SourceGridCalibration.Apply(edits.Project,song.SourceReference,result.Grid,result.Bpm);
        var stored=library.SaveGrid(track,result.Grid,result.Bpm);
        nextHistoryName=historyName;
        // Records the library grid and BPM as read from track, paired with the stored grid and the
        // new BPM.
        nextHistoryGrid=new GridHistoryChange(track.SourcePath,track.ContentFingerprint,
            LibraryGrid(track),track.Bpm!.Value,stored,result.Bpm);
        next=SourceGridCalibration.Apply(edits.Project,song.SourceReference,stored,result.Bpm);
        edits.ResetForGridChange(next);inEdits.ResetForGridChange(next);RefreshLayout(next);
        try{SaveQaProject(next);var token=await PublishRealtimeAsync(next);edits.AcceptPreview(next,token);inEdits.AcceptPreview(next,token);}
        catch{audio?.Stop();audio?.Dispose();audio=null;liveProject=null;throw;}
        status.Text=Loc.T("Ui.GridAppliedTransitionPositionsPreservedTimelineAndAudioUpdated");
    }

    /// <summary>
    /// A null beatIndex restores the automatic master beats; otherwise the master-32 phase is
    /// defined at that beat and saved to the library grid.
    /// </summary>
    private async Task RephaseMasterBeatAsync(Guid songId,int? beatIndex)
    {
        if(!CanEdit()) return;
        var song=edits.Project.Playlist.Songs.Single(s=>s.InstanceId==songId);
        var track=library.FindByPath(song.SourceReference)
            ?? throw new InvalidOperationException(Loc.T("Ui.TheSongMustBeInTheLibraryBeforeSavingPhase"));
        var libraryGrid=LibraryGrid(track);
        // Phase is set only when the instance's beats and downbeats equal the library's exactly; a
        // stale grid is rejected.
        if(!song.BeatGrid.Beats.SequenceEqual(libraryGrid.Beats)
           ||!song.BeatGrid.DownbeatIndices.SequenceEqual(libraryGrid.DownbeatIndices))
            throw new InvalidOperationException(Loc.T("Ui.ThisInstanceUsesAnOldGridUpdateItFromTheLibraryBeforeSettingPhase"));
        // Starts from the library grid unless the instance already carries a manual master beat
        // index.
        var baseline=song.BeatGrid.ManualMasterBeatIndex is null?libraryGrid:song.BeatGrid;
        var defined=beatIndex is null?MasterBeatPhase.Reset(baseline):MasterBeatPhase.Define(baseline,beatIndex.Value);
        var next=MasterBeatPhase.Apply(edits.Project,song.SourceReference,defined);
        var stored=library.SaveGrid(track,defined,song.OriginalBpm);
        nextHistoryName=beatIndex is null?Loc.T("Ui.RestoreAutomaticMaster32"):Loc.T("Ui.SetMaster32Phase");
        nextHistoryGrid=new GridHistoryChange(track.SourcePath,track.ContentFingerprint,
            LibraryGrid(track),track.Bpm!.Value,stored,song.OriginalBpm);
        next=MasterBeatPhase.Apply(edits.Project,song.SourceReference,stored);
        edits.ResetForGridChange(next);inEdits.ResetForGridChange(next);RefreshLayout(next);
        // No realtime publish here; the status text says grid and audio are preserved.
        SaveQaProject(next);
        status.Text=beatIndex is null?Loc.T("Ui.AutomaticMasterBeatsRestored"):Loc.T("Ui.Master32PhaseSavedGridAndAudioPreserved");
        // The method holds no other await, so this keeps its async Task signature.
        await Task.CompletedTask;
    }

    private async Task DeletePlaylistSongAsync(int index)
    {if(!CanEdit()){status.Text=Loc.T("Ui.WaitForTheCurrentAudioOperationToFinish");return;}
     var source=edits.Project;var songs=source.Playlist.Songs;if(index<0||index>=songs.Count)return;
     // Focus moves to the next song, or the previous one when the last is removed, or Guid.Empty
     // when the playlist empties. With 3 songs, deleting index 2 focuses index 1; deleting index 0
     // focuses the song at index 1, which becomes index 0.
     var focus=songs.Count==1?Guid.Empty:songs[index==songs.Count-1?index-1:index+1].InstanceId;
     var changed=PlaylistEditing.Remove(source,index);await RebuildPlaylistPreviewAsync(changed,focus,Loc.T("Ui.Song0RemovedFromPlaylist",index+1));}

    /// <summary>
    /// Publishes first and only then swaps waveforms and synchronizes the edit models, so if
    /// publishing throws, the models keep the old project and loadingPreview is still reset.
    /// </summary>
    private async Task RebuildPlaylistPreviewAsync(
        PremierProject changed,Guid focusSong,string completed,IReadOnlyDictionary<Guid,WaveformPeaks>? preparedWaveforms=null)
    {
        changed=ProjectMusicalTiming.AlignFollowingTransitions(changed);
        loadingPreview=true;status.Text=Loc.T("Ui.ValidatingAndConnectingPlaylistAudio");
        try
        {
            var token=await PublishRealtimeAsync(changed);
            if(preparedWaveforms is not null)waveformCache=preparedWaveforms;
            edits.Synchronize(changed);inEdits.Synchronize(changed);RefreshLayout(changed);
            // FindIndex gives -1 for Guid.Empty or a missing song, which leaves the list with no
            // selection.
            layout.SelectSong(focusSong);playlist.SelectedIndex=changed.Playlist.Songs.ToList().FindIndex(s=>s.InstanceId==focusSong);
            edits.AcceptPreview(changed,token);inEdits.AcceptPreview(changed,token);SaveQaProject(changed);UpdateStatus();
            status.Text=Loc.T("Ui.0TimelineAndAudioUpdated",completed);
        }
        finally{loadingPreview=false;}
    }

    /// <summary>
    /// A new point replaces any existing point within 0.05 s of it, and the list stays sorted by
    /// source time. Adding at 10.00 drops a point at 10.03 but keeps one at 10.06.
    /// </summary>
    private async Task AddVolumePointAsync(Guid songId,double sourceTime,double gain)
    {
        var before=volumeEdits.Project;
        var song=layout.Songs.First(s=>s.Song.InstanceId==songId);
        var songs=before.Playlist.Songs.Select(song=>song.InstanceId!=songId?song:song with{
            VolumeAutomation=song.VolumeAutomation
                .Where(p=>Math.Abs(p.SourceTimeSeconds-sourceTime)>.05)
                .Append(new VolumeAutomationPoint(sourceTime,gain))
                .OrderBy(p=>p.SourceTimeSeconds).ToArray()}).ToArray();
        var changed=before with{Version=ProjectVersion.V8,Playlist=before.Playlist with{Songs=songs}};
        ApplyVolumeCommit(new(before,changed));
        // Audition starts 2 s before the point in project time, floored at 0: song start 60 and
        // source time 5 give 63.
        await RebuildVolumePreviewAsync(changed,Math.Max(0,song.StartSeconds+sourceTime-2));
    }

    private async Task DeleteVolumePointAsync(Guid songId,Guid pointId)
    {
        var song=layout.Songs.First(s=>s.Song.InstanceId==songId);
        var actual=volumeEdits.Project.Playlist.Songs.First(s=>s.InstanceId==songId).VolumeAutomation
            .FirstOrDefault(p=>p.Id==pointId);
        // A point id no longer present in volumeEdits is ignored.
        if(actual is null)return;
        var commit=VolumeEditing.DeleteManualPoint(volumeEdits.Project,songId,pointId);
        ApplyVolumeCommit(commit);
        await RebuildVolumePreviewAsync(commit.After,Math.Max(0,song.StartSeconds+actual.SourceTimeSeconds-2));
    }

    /// <summary>
    /// Stores the ids that PreviewManualVolumePoint needs; until set, previews do nothing.
    /// </summary>
    private void BeginVolumeAudition(Guid songId,Guid pointId,double sourceTime,double gain)
    {
        auditionSong=songId;auditionPoint=pointId;
        status.Text=Loc.T("Ui.Volume0P0DragToEdit",gain);
    }

    private void PreviewManualVolumePoint(double sourceTime,double gain)
    {
        if(auditionSong is not {} songId || auditionPoint is not {} pointId)return;
        // Projected live through the same command that will commit, without
        // entering history: each pointer sample would otherwise flood the stack.
        var projected=VolumeEditing.MoveManualPoint(volumeEdits.Project,songId,pointId,sourceTime,gain).After;
        // Fire-and-forget; a failed publish shows the given message.
        GuardUiAsync(async()=>await PublishRealtimeAsync(projected),Loc.T("Ui.CouldNotPreviewVolume"));
    }
    private async Task CommitVolumePointAsync(Guid songId,Guid pointId,double sourceTime,double gain)
    {
        var song=layout.Songs.First(s=>s.Song.InstanceId==songId);
        var commit=VolumeEditing.MoveManualPoint(volumeEdits.Project,songId,pointId,sourceTime,gain);
        ApplyVolumeCommit(commit);
        await RebuildVolumePreviewAsync(commit.After,Math.Max(0,song.StartSeconds+sourceTime-2));
    }

    private void BeginTransitionVolumeAudition(TransitionId id,VolumePointId point,double beat,double gain)
    {auditionTransitionPoint=point;status.Text=Loc.T("Ui.TransitionVolume0P0",gain);}
    private void PreviewTransitionVolumePoint(TransitionId id,double beat,double gain)
    {
        if(auditionTransitionPoint is not {} point)return;
        // The same projection-without-history approach as manual points, for a transition's
        // envelope.
        var projected=VolumeEditing.MoveTransitionPoint(volumeEdits.Project,id,point,beat,gain,true).After;
        GuardUiAsync(async()=>await PublishRealtimeAsync(projected),Loc.T("Ui.CouldNotPreviewVolume"));
    }
    private async Task CommitTransitionVolumePointAsync(TransitionId transitionId,VolumePointId pointId,double relativeBeat,double gain)
    {
        // The layout index is also used against the project's transitions below, so both lists
        // must share one order.
        var index=layout.Transitions.ToList().FindIndex(item=>item.Transition.Id==transitionId);
        // Converts the relative beat to project time through the transition's gain envelope, then
        // starts 2 s earlier, floored at 0.
        var seconds=Math.Max(0,TimelineTransitionGain.Envelope(layout,index).TimeAtBeat(relativeBeat)-2);
        var commit=VolumeEditing.MoveTransitionPoint(volumeEdits.Project,transitionId,pointId,relativeBeat,gain,true);
        ApplyVolumeCommit(commit);await RebuildVolumePreviewAsync(commit.After,seconds);
    }
    private async Task DeleteTransitionVolumePointAsync(TransitionId transitionId,VolumePointId pointId)
    {
        var index=layout.Transitions.ToList().FindIndex(item=>item.Transition.Id==transitionId);
        var point=volumeEdits.Project.Playlist.Transitions[index].VolumeEnvelope.Points
            .First(item=>item.Id==pointId);
        var seconds=Math.Max(0,TimelineTransitionGain.Envelope(layout,index).TimeAtBeat(point.RelativeBeat)-2);
        var commit=VolumeEditing.DeleteTransitionPoint(volumeEdits.Project,transitionId,pointId);
        ApplyVolumeCommit(commit);await RebuildVolumePreviewAsync(commit.After,seconds);
    }

    /// <summary>
    /// Clears every audition id and republishes edits.Project, so the engine drops the dragged gain
    /// it was previewing.
    /// </summary>
    private void CancelVolumeDrag()
    {
        auditionSong=null;auditionPoint=null;auditionTransitionPoint=null;
        GuardUiAsync(async()=>await PublishRealtimeAsync(edits.Project),Loc.T("Ui.CouldNotRestoreVolume"));
        status.Text=Loc.T("Ui.VolumeEditCancelled");timeline.InvalidateVisual();
    }

    private async Task ReturnTempoAutoAsync(TransitionId id)
    {
        // Set before synchronizing so the change gets this history name.
        nextHistoryName=Loc.T("Ui.RestoreAutomaticBPM");
        var next=TimelineTempoCurve.ReturnTransitionToAuto(edits.Project,id);
        // Audition starts at the transition's placement after the return to automatic tempo.
        SynchronizeTempoProject(next);await RebuildTempoPreviewAsync(next.Playlist.Transitions.First(t=>t.Id==id).PlacementSeconds);
    }

    private async Task EditTempoPointAsync(TimelineTempoPoint point,PixelPoint position)
    {
        // Deletion is offered in the dialog only for custom points; In and Out points cannot be
        // removed.
        var bpm=await AskBpmAsync(point.Bpm,position,Loc.T("Ui.EditBPM"),
            point.Kind==TempoPointKind.Custom?()=>DeleteTempoPointAsync(point):null);
        if(bpm is null)return;
        var before=edits.Project;
        var songs=before.Playlist.Songs.Select(song=>{
            if(song.InstanceId!=point.SongInstanceId)return song;
            // In and Out kinds set the song's InBpm or OutBpm; any other kind updates the matching
            // tempo automation point.
            if(point.Kind==TempoPointKind.In)return song with{InBpm=bpm};
            if(point.Kind==TempoPointKind.Out)return song with{OutBpm=bpm};
            return song with{TempoAutomation=song.TempoAutomation
                .Select(p=>p.Id!=point.PointId?p:p with{Bpm=bpm.Value}).ToArray()};
        }).ToArray();
        SynchronizeTempoProject(before with{Version=ProjectVersion.V8,Playlist=before.Playlist with{Songs=songs}});
        await RebuildTempoPreviewAsync(point.ProjectSeconds);
    }

    private async Task AddTempoPointAsync(Guid songId,double projectSeconds,PixelPoint position)
    {
        var song=layout.Songs.First(s=>s.Song.InstanceId==songId);
        var currentBpm=TimelineTempoCurve.BpmAt(TimelineTempoCurve.Points(layout),projectSeconds);
        var bpm=await AskBpmAsync(currentBpm,position,Loc.T("Ui.AddBPM"));if(bpm is null)return;
        // Converts to source seconds and clamps into the song's in/out window. With start 100, in
        // 105 and out 300, a click at 102 gives 2, raised to 5.
        var source=Math.Clamp(projectSeconds-song.StartSeconds,song.InSeconds-song.StartSeconds,song.OutSeconds-song.StartSeconds);
        var before=edits.Project;
        var songs=before.Playlist.Songs.Select(item=>{
            if(item.InstanceId!=songId)return item;
            var points=item.TempoAutomation.Append(new TempoAutomationPoint(Guid.NewGuid(),source,bpm.Value))
                .OrderBy(p=>p.SourceTimeSeconds).ToArray();
            return item with{TempoAutomation=points};
        }).ToArray();SynchronizeTempoProject(before with{Version=ProjectVersion.V8,Playlist=before.Playlist with{Songs=songs}});
        await RebuildTempoPreviewAsync(projectSeconds);
    }

    private async Task DeleteTempoPointAsync(TimelineTempoPoint point)
    {
        if(point.Kind!=TempoPointKind.Custom)return;
        var before=edits.Project;
        var songs=before.Playlist.Songs.Select(song=>song.InstanceId!=point.SongInstanceId?song:song with{
            TempoAutomation=song.TempoAutomation.Where(p=>p.Id!=point.PointId).ToArray()}).ToArray();
        SynchronizeTempoProject(before with{Version=ProjectVersion.V8,Playlist=before.Playlist with{Songs=songs}});
        await RebuildTempoPreviewAsync(point.ProjectSeconds);
    }

    private void MoveTempoPoint(TimelineTempoPoint point,double sourceSeconds)
    {
        // Moves are ignored while history is being applied.
        if(historyApplying)return;
        var before=edits.Project;
        var changed=TimelineTempoCurve.MoveWithinNeighbors(before,point,sourceSeconds);
        // An unchanged reference means the move was rejected.
        if(ReferenceEquals(changed,before))return;
        // Keeps the project from before the gesture, set only on its first accepted move.
        tempoGestureBefore??=before;
        edits.Synchronize(changed);inEdits.Synchronize(changed);RefreshLayout(changed);
        // Reads the position back from the rebuilt layout, which reflects any neighbour limits.
        lastTempoDragSeconds=TimelineTempoCurve.Points(layout).Single(p=>
            p.SongInstanceId==point.SongInstanceId&&p.PointId==point.PointId&&p.Kind==point.Kind).ProjectSeconds;
        status.Text=Loc.T("Ui.BPM0Position1MmSsFffReleaseToApply",point.Kind,TimeSpan.FromSeconds(lastTempoDragSeconds));
    }

    private void SynchronizeTempoProject(PremierProject project){
        // Timing is realigned against the current project before both edit models take it.
        project=ProjectMusicalTiming.AlignTempoChange(edits.Project,project);
        edits.Synchronize(project);inEdits.Synchronize(project);RefreshLayout(project);
    }

    private async Task RebuildTempoPreviewAsync(double auditionSeconds)
    {
        // Tempo feeds both musical timing and the playback engine. At least
        // the source BPM must be published together with the geometry;
        // otherwise hit-testing and rendering would follow the new curve while
        // the audio still uses the previous one.
        var changed=edits.Project;
        SaveQaProject(changed);
        var token=await PublishRealtimeAsync(changed);
        // If another edit replaced the project during publishing, this token is stale and is not
        // accepted.
        if(!ReferenceEquals(edits.Project,changed))return;
        edits.AcceptPreview(changed,token);inEdits.AcceptPreview(changed,token);UpdateStatus();
        status.Text=Loc.T("Ui.BPMAppliedToTheMusicalClockOfAllSources");
    }
}
