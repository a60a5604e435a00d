/*
 * Connects volume edits, the live audio preview, and the MP3 and spreadsheet exports to the main
 * window. A volume commit is pushed into three edit histories and the layout. PublishRealtimeAsync
 * then turns the project into arrays of frame offsets, tempo points and volume points for a native
 * engine. A revision counter lets a superseded render end as canceled. Both exports share an
 * exporting flag, need an active license or a login first, and work from a snapshot of the
 * project.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TelleZo.Core;
using TelleZo.Contracts;
using TelleZo.Project;
using TelleZo.Export;

namespace TelleZo.App;
public sealed partial class MainWindow : Window
{
 /// <summary>
 /// Writes the project to the path in TELLEZO_QA_PROJECT when that variable is set and not blank;
 /// otherwise nothing is written.
 /// </summary>
 void SaveQaProject(PremierProject project)
 {
  string? path=Environment.GetEnvironmentVariable("TELLEZO_QA_PROJECT"); if(!string.IsNullOrWhiteSpace(path)) PremierProjectCodec.Save(path,project);
 }
 /// <summary>
 /// Brings the volume, main and IN edit histories to the committed project before the layout is
 /// redrawn, so all four read the same After state.
 /// </summary>
 void ApplyVolumeCommit(VolumeEditCommit commit)
 {
  volumeEdits.Synchronize(commit.After);
  edits.Synchronize(commit.After);
  inEdits.Synchronize(commit.After);
  RefreshLayout(commit.After);
 }
 async Task ResetSelectedTransitionVolumeAsync()
 {
  if(!CanEdit()||layout.SelectedTransitionId is not TransitionId id){status.Text=TelleZo.Localization.Loc.T("Ui.SelectATransitionToRestoreAutomaticVolume");return;}
  // The audition point is the selected transition's start minus two seconds, floored at zero: a
  // start of 1.5 s gives 0, and 75 s gives 73.
  int selectedIndex=layout.Transitions.ToList().FindIndex(item=>item.Transition.Id==id);
  double priorAudition=Math.Max(0,layout.Transitions[selectedIndex].StartSeconds-2d);
  nextHistoryName=TelleZo.Localization.Loc.T("Ui.RestoreAutomaticTransitionVolume_DEC0D8");
  // The reset starts from the volume history's project, not from edits.Project.
  var commit=VolumeEditing.ResetTransitionAutomatic(volumeEdits.Project,id);
  ApplyVolumeCommit(commit);
  await RebuildVolumePreviewAsync(commit.After,priorAudition);
 }
 /// <summary>
 /// Both histories accept the preview only if both still hold the changed project after the render;
 /// if either has moved on to another project, the older result is dropped.
 /// </summary>
 async Task RebuildVolumePreviewAsync(PremierProject changed,double auditionSeconds)
 {
  status.Text=TelleZo.Localization.Loc.T("Ui.ApplyingVolumeEnvelope");
  try{
   var preview=await PublishRealtimeAsync(changed,CancellationToken.None);
   if(ReferenceEquals(edits.Project,changed)&&ReferenceEquals(inEdits.Project,changed)){
    edits.AcceptPreview(changed,preview);inEdits.AcceptPreview(changed,preview);
    string? path=Environment.GetEnvironmentVariable("TELLEZO_QA_PROJECT");if(!string.IsNullOrWhiteSpace(path))PremierProjectCodec.Save(path,changed);
    UpdateStatus();
    status.Text=TelleZo.Localization.Loc.T("Ui.VolumeAppliedWithoutRestartingPlayback");
   }
  }finally{
   // Cleared even when the render throws or is superseded, so the status line stops showing the
   // connecting message.
   loadingPreview=false;
  }
 }
 /// <summary>
 /// Does nothing while a history step is being applied. A cancellation is swallowed silently. Any
 /// other failure clears the preview flag and shows the message prefix with the localized error,
 /// instead of escaping to the event handler.
 /// </summary>
 async Task GuardUiAsync(Func<Task> action,string message)
 {
  if(historyApplying)return;
  try{await action();}
  catch(OperationCanceledException){}
  catch(Exception ex){loadingPreview=false;status.Text=message+": "+TelleZo.Localization.Loc.Error(ex);}
 }
 /// <summary>
 /// Redraws synchronously from the given project, falling back to edits.Project when null, and
 /// returns an already finished task.
 /// </summary>
 Task RefreshProjectAsync(PremierProject? project=null,string? previewPath=null)
 {
  RefreshLayout(project??edits.Project);
  return Task.CompletedTask;
 }
 /// <summary>
 /// Feeds a project to the live engine and returns a "live:N" token naming the revision that was
 /// published.
 /// </summary>
 async Task<string> PublishRealtimeAsync(PremierProject project,CancellationToken token=default)
 {
  // Once the window has closed, no engine is created or fed; the call fails as canceled.
  if(closed)throw new OperationCanceledException();
  token.ThrowIfCancellationRequested();
  // previousProject lets a failed render restore the last published project. created marks an
  // engine made by this call, which a failure then tears down again.
  var previousProject=liveProject;bool created=audio==null;
  audio??= new Audio.Interop.NativeLivePlaylistEngine();
  var engine=audio!;
  // Unsubscribing first keeps a recreated engine from leaving the handler attached twice.
  if(created){timeline.MonitoringChanged-=ApplyMonitoring;timeline.MonitoringChanged+=ApplyMonitoring;}
  ApplyMonitoring();
  engine.SetAudioPremier(project.AudioPremierEnabled);
  // The revision advances only when a different project instance arrives, and the engine is asked
  // for that revision before rendering. unchecked lets the counter wrap instead of throwing on
  // overflow.
  if(!ReferenceEquals(liveProject,project)){liveProject=project;unchecked{liveRevision++;}engine.RequestRevision((ulong)liveRevision);}
  var revision=(ulong)liveRevision;
  // With no songs, the engine is stopped, disposed and dropped, and the playhead returns to zero.
  // The token is still returned without any render.
  if(project.Playlist.Songs.Count==0){engine.Stop();engine.Dispose();audio=null;liveProject=null;timeline.PlayheadSeconds=0;return $"live:{revision}";}
  try{
  engine.InitializeDevice();
  var paths=project.Playlist.Songs.Select(song=>song.SourceReference).ToArray();
  var bpms=project.Playlist.Songs.Select(s=>s.OriginalBpm).ToArray();
  var placements=project.Playlist.Transitions.Select(t=>Frames(t.PlacementSeconds)).ToArray();
  // Transition i joins song i on its OUT side and song i+1 on its IN side. Each offset is the
  // anchor source time minus 480/BPM seconds, scaled by 48000 and rounded. Example: an anchor at
  // 30 s in a 120 BPM song gives (30 − 4) × 48000 = 1,248,000.
  var inOffsets=project.Playlist.Transitions.Select((t,i)=>(long)Math.Round((t.In.Current.SourceTimeSeconds-480.0/project.Playlist.Songs[i+1].OriginalBpm)*48000.0)).ToArray();
  var outOffsets=project.Playlist.Transitions.Select((t,i)=>(long)Math.Round((t.Out.Current.SourceTimeSeconds-480.0/project.Playlist.Songs[i].OriginalBpm)*48000.0)).ToArray();
  var volumes=NativeVolumes(project);
  var stateLayout=new TimelineLayout(project,1);
  // For each transition, takes the envelope times at beats 0 through 32 (33 values) and converts
  // them with Frames. stateLayout is built from this same project, so the times match what is
  // rendered.
  var frames=Enumerable.Range(0,project.Playlist.Transitions.Count).Select(x=>(IReadOnlyList<ulong>)Enumerable.Range(0,33).Select(beat=>Frames(TimelineTransitionGain.Envelope(stateLayout,x).TimeAtBeat(beat))).ToArray()).ToArray();
  // The volume points are flattened across all transitions. Each point carries its transition
  // index and its side as an integer: 1 for outgoing, 0 for incoming.
  var volumePoints=project.Playlist.Transitions.SelectMany((t,i)=>t.VolumeEnvelope.Points.Select(p=>new Audio.Interop.NativePlaylistRenderer.TransitionVolumePoint(i,p.Side==TransitionVolumeSide.Outgoing?1:0,p.RelativeBeat,p.Gain))).ToArray();
  var beats=project.Playlist.Songs.Select(s=>(IReadOnlyList<double>)s.BeatGrid.Beats.Select(b=>b.SourceTime.TotalSeconds).ToArray()).ToArray();
  var inAnchors=project.Playlist.Transitions.Select(t=>t.In.Current.BeatIndex).ToArray();
  var outAnchors=project.Playlist.Transitions.Select(t=>t.Out.Current.BeatIndex).ToArray();
  var tempo=TimelineTempoCurve.Points(stateLayout).Select(p=>(p.ProjectSeconds,p.Bpm)).ToArray();
  // Segments, continuous volume and the planned final fade go to the engine as they go to the
  // export render, so playback follows segment edits and the final OUT.
  await Task.Run(()=>Audio.Interop.NativePlaylistRenderer.Render(paths,bpms,placements,"","",inOffsets,outOffsets,volumes,tempo,frames,volumePoints,
   beats,inAnchors,outAnchors,engine,revision,NativeSegments(project),monitoringIds:stateLayout.Songs.Select(s=>MonitoringLaneIdentity(s.Lane)).ToArray(),timelineVolume:project.ContinuousVolume&&project.Segments is not null,
   finalOut:stateLayout.PlannedOutVolume?.Native,finalOutPoints:stateLayout.PlannedOutVolume?.Envelope.Points.Select(p=>(p.RelativeBeat,p.Gain)).ToArray()),token);
  // A closed window, a newer revision or a different live project during the render makes this
  // result stale. Throwing cancellation keeps callers from accepting it.
  if(closed||liveRevision!=(long)revision||!ReferenceEquals(liveProject,project))throw new OperationCanceledException();
  return $"live:{revision}";
  }catch{
   // Rolls back only if no newer publish has taken over. In that case the live project reverts,
   // and an engine created by this call is stopped and discarded. The exception is rethrown either
   // way.
   if(liveRevision==(long)revision&&ReferenceEquals(audio,engine)){liveProject=previousProject;if(created){engine.Stop();engine.Dispose();audio=null;}}
   throw;
  }
 }
 /// <summary>
 /// Rebuilds the status line from the playhead, the selected transition's IN and OUT anchors and
 /// both preview states. An anchor reads AUTO when its current point musically equals the automatic
 /// one, otherwise MANUAL.
 /// </summary>
 void UpdateStatus()
 {
  refreshEditingTools?.Invoke();
  var id=layout.SelectedTransitionId;
  Transition? item=id is TransitionId selected?edits.Project.Playlist.Transitions.FirstOrDefault(x=>x.Id==selected):null;
  string transitionState=item is null?"":
   $" IN {item.In.Current.SourceTimeSeconds:0.000}s B{item.In.Current.BeatIndex} M{item.In.Current.MasterBeatIndex} "+
   $"{(item.In.Current.MusicallyEquals(item.In.Auto)?"AUTO":"MANUAL")} · "+
   $"OUT {item.Out.Current.SourceTimeSeconds:0.000}s B{item.Out.Current.BeatIndex} M{item.Out.Current.MasterBeatIndex} "+
   $"{(item.Out.Current.MusicallyEquals(item.Out.Auto)?"AUTO":"MANUAL")}";
  string preview=loadingPreview?TelleZo.Localization.Loc.T("Ui.ConnectingNewAudio"):"";
  // Only the first eight characters of the transition id's text are shown, or a dash when nothing
  // is selected.
  status.Text=$"Project {timeline.PlayheadSeconds:0.000}s · Transition {layout.SelectedTransitionId?.Value.ToString()[..8]??"—"}{transitionState} · Preview IN {inEdits.PreviewState} / OUT {edits.PreviewState}"+preview+$" · Zoom {layout.Zoom:0.0}x";
 }
 /// <summary>
 /// Uses TELLEZO_LIBRARY_STATE as the library state file when it is set, otherwise a fixed JSON
 /// file under local user data. The analyzer runtime is loaded from Runtime/Analyzer next to the
 /// executable.
 /// </summary>
 static MusicLibraryService CreateLibrary()
 {
  string resources=AppContext.BaseDirectory;
  string? state=Environment.GetEnvironmentVariable("TELLEZO_LIBRARY_STATE");
  string statePath=!string.IsNullOrWhiteSpace(state)?state:Path.Combine(
   UserDataPaths.Local,"TelleZo","music-library-v1.json");
  var analyzer=new TelleZo.Analyzer.PrivateAnalyzerRuntime(
   Path.Combine(resources,"Runtime","Analyzer"));
  return new MusicLibraryService(statePath,analyzer);
 }
 protected override void OnClosed(EventArgs e)
 {
  library.StopBackgroundAnalysis();
  // closed is set before the audio engine is stopped, so a publish still in flight ends as
  // canceled rather than reusing the engine. The preservation release is started without being
  // awaited.
  playbackDiagnostics.Complete();autosaveTimer?.Stop();closed=true;_=ReleasePreservationAsync();metadataBackend.Dispose();timer.Stop();libraryPreview.Dispose();audio?.Stop();audio?.Dispose();base.OnClosed(e);
 }
 /// <summary>
 /// The exporting flag is shared with the MP3 export, so only one export of either kind runs at a
 /// time.
 /// </summary>
 async Task ExportLabelsExcelAsync()
 {
  if(exporting)return;
  if(edits.Project.Labels.Count==0) { status.Text=TelleZo.Localization.Loc.T("Export.ExcelNoLabels"); return; }
  exporting=true;
  try{
   if(!await EnsureExportLoginAsync())return;
   // The project is captured before the file dialog, so edits made while it is open do not change
   // the exported rows.
   var snapshot=edits.Project;
   var provider=StorageProvider;
   var dialog=new FilePickerSaveOptions {Title=TelleZo.Localization.Loc.T("Export.ExcelMenu"),SuggestedFileName="Labels.xlsx",DefaultExtension="xlsx",ShowOverwritePrompt=true,FileTypeChoices=new[]{new FilePickerFileType("Excel"){Patterns=new[]{"*.xlsx"}}}};
   var file=await provider.SaveFilePickerAsync(dialog);
   var path=file?.TryGetLocalPath();
   // A canceled dialog, or a file without a local path, ends quietly.
   if(path==null)return;
   using var accountProcess=new PremierAccountProcess();
   status.Text=TelleZo.Localization.Loc.T("Export.ExcelAuthorizing");
   // The exporter calls the authorization callback with a token. Each call fetches the account
   // status and requires a fresh grant from it.
   await TelleZo.Export.LabelExcelExport.ExportAsync(path,PlaylistLabelExcel.Rows(snapshot),
    async token=>TelleZo.Metadata.OnlineExportAuthorization.RequireFreshGrant(await accountProcess.SuiteStatusAsync(true,token)),CancellationToken.None);
   status.Text=TelleZo.Localization.Loc.T("Export.ExcelCompleted");
  }catch(InvalidOperationException ex)when(ex.Message=="Export.ExcelOnlineRequired"){
   // The message, which is a localization key, is swapped for its localized text before
   // rethrowing; other exceptions pass through unchanged.
   throw new InvalidOperationException(TelleZo.Localization.Loc.T("Export.ExcelOnlineRequired"));
  }finally{exporting=false;}
 }
 Button CreatePlaylistExportButton()
 {
  var button=new Button {Name="PlaylistExportMp3",Content="EXPORTAR MP3",Width=112,FontSize=11,Background=Brush.Parse("#00bce5"),Foreground=Brush.Parse("#0d141b"),FontWeight=FontWeight.SemiBold,Margin=new Thickness(5),Padding=new Thickness(5,5)};
  // The click routes through GuardUiAsync, so export errors that escape end up in the status line.
  button.Click+=(_,_)=>GuardUiAsync(ExportProjectAsync,TelleZo.Localization.Loc.T("Ui.FileOperationWasNotCompleted"));
  return button;
 }
 /// <summary>
 /// An active license is enough; otherwise the outcome of the login prompt decides.
 /// </summary>
 async Task<bool> EnsureExportLoginAsync()
 {
  var license=await metadataBackend.GetLicenseStatusAsync();
  if(license.Active)return true;
  return await metadataBackend.LoginAsync();
 }
 async Task ExportProjectAsync()
 {
  if(exporting)return;
  var snapshot=edits.Project;
  if(snapshot.Playlist.Songs.Count==0){status.Text=TelleZo.Localization.Loc.T("Ui.AddTracksBeforeExporting");return;}
  // exportCancellation exposes the token source while the export runs. It is cleared in the inner
  // finally, before the outer finally disposes the source.
  exporting=true;var cancellation=new CancellationTokenSource();
  try{
   exportCancellation=cancellation;
   var indicator=libraryPane.ExportProgress;
   indicator.Begin();
   string lastStage="Export.Preparing";
   Action cancel=()=>cancellation.Cancel();
   indicator.CancelRequested+=cancel;
   // Stage keys are matched by substring, case-insensitively, in the listed order, so a stage
   // containing both "Cancel" and "Render" shows Canceling. An unmatched stage leaves the phase
   // unchanged. lastStage keeps the latest key for the failure dialog.
   var displayProgress=new Progress<Mp3ExportProgress>(value=>{
    lastStage=value.Stage;
    if(value.Stage.Contains("Cancel",StringComparison.OrdinalIgnoreCase))indicator.Phase=TelleZo.Localization.Loc.T("Export.Canceling");
    else if(value.Stage.Contains("Destination",StringComparison.OrdinalIgnoreCase))indicator.Phase=TelleZo.Localization.Loc.T("Export.ChoosingDestination");
    else if(value.Stage.Contains("Analyz",StringComparison.OrdinalIgnoreCase))indicator.Phase=TelleZo.Localization.Loc.T("Export.Analyzing");
    else if(value.Stage.Contains("Render",StringComparison.OrdinalIgnoreCase))indicator.Phase=TelleZo.Localization.Loc.T("Export.Rendering");
    else if(value.Stage.Contains("Encod",StringComparison.OrdinalIgnoreCase))indicator.Phase=TelleZo.Localization.Loc.T("Export.Encoding");
    else if(value.Stage.Contains("Complete",StringComparison.OrdinalIgnoreCase))indicator.Phase=TelleZo.Localization.Loc.T("Export.Completed");
    else if(value.Stage.Contains("Reject",StringComparison.OrdinalIgnoreCase))indicator.Phase=TelleZo.Localization.Loc.T("Export.Preparing");
   });
   var progress=new ExportStageProgress(value=>((IProgress<Mp3ExportProgress>)displayProgress).Report(value));
   try{
   try{
    // A declined login ends as canceled, not failed.
    if(!await EnsureExportLoginAsync()){indicator.Finish("Export.Canceled",false);return;}
    cancellation.Token.ThrowIfCancellationRequested();
    lastStage="Export.ChoosingDestination";
    string? initialFolder=DestinationPreferences.Folder(true);
    // ChooseAsync receives a folder-picker callback and a save-file callback. The folder callback
    // returns null when the platform cannot pick folders. Both build the default name from the
    // project file name without its extension.
    Task<string?> current=ExportDestination.ChooseAsync(async()=>{
      await Task.Yield();
      var provider=StorageProvider;
      if(!provider.CanPickFolder)return null;
      var folders=await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions{Title="Exportar MP3 → Destination",AllowMultiple=false});
      // A chosen folder takes the suggested file name; the export needs an .mp3 path.
      return folders.FirstOrDefault()?.TryGetLocalPath() is { } folder?Path.Combine(folder,ExportDestination.DefaultFileName(Path.GetFileNameWithoutExtension(ProjectFilePath))):null;
    },async()=>{
      await Task.Yield();
      var provider=StorageProvider;
      var save=await provider.SaveFilePickerAsync(new FilePickerSaveOptions{Title="Exportar MP3 → File",SuggestedFileName=ExportDestination.DefaultFileName(Path.GetFileNameWithoutExtension(ProjectFilePath)),SuggestedStartLocation=initialFolder==null?null:await provider.TryGetFolderFromPathAsync(initialFolder),DefaultExtension="mp3",FileTypeChoices=new[]{new FilePickerFileType("MP3 audio"){Patterns=new[]{"*.mp3"},MimeTypes=new[]{"audio/mpeg"}}},ShowOverwritePrompt=true});
      return save?.TryGetLocalPath();
    });
    string? path=await current;
    cancellation.Token.ThrowIfCancellationRequested();
    if(path==null){ indicator.Finish("Export.Canceled",false);return;}
    // The project is re-read after the dialogs, so edits made while choosing a destination are
    // included in the export.
    snapshot=edits.Project;
    status.Text=TelleZo.Localization.Loc.T("Ui.ExportingMP3");
    lastStage="Export.Rendering";
    var labels=LabelIntervals.Derive(snapshot);
    var exportService=new ProtectedMp3Export(metadataBackend);
    // The export service invokes this callback with a stage and a token. It rechecks
    // authorization, waits the backoff for one failure, checks account approval, then renders the
    // WAV on a worker thread. lastStage points at the final-review key during the checks and
    // returns to rendering before the render starts.
    await exportService.ExportAsync(path,snapshot.Playlist.Songs.Select(song=>song.SourceReference).ToArray(),async (stage,token)=>{
         await metadataBackend.EnsureAuthorizedAsync(token);
         token.ThrowIfCancellationRequested();
         lastStage="Export.EncodingForFinalReview";
         await Task.Delay(AccessRequestBackoff.ForFailures(1),token);
         token.ThrowIfCancellationRequested();
         using var account=new PremierAccountProcess();
         var saved=await account.SuiteStatusAsync(true,token);
         UserApprovalPresenter.AccessDecision(saved);
         lastStage="Export.Rendering";
         await Task.Run(()=>RenderExportWav(snapshot,stage,token),token);
        },
       SuitePlatform.Services.Component(SuitePlatform.Paths,TelleZo.Platform.SuiteComponent.Mp3Encoder),labels,cancellation.Token,detailedProgress:progress);
    // The destination folder is remembered only after a successful export.
    DestinationPreferences.Remember(true,path);
    indicator.Finish("Export.Completed",true);
    status.Text=TelleZo.Localization.Loc.T("Export.Completed");
   }catch(OperationCanceledException)when(cancellation.IsCancellationRequested){indicator.Finish("Export.Canceled",false);status.Text=TelleZo.Localization.Loc.T("Export.Canceled");}
   catch(Exception ex){
    // Reached by any failure that is not a cancellation requested through this token source. The
    // failure is recorded with its last stage and shown in a modal dialog; the diagnostic line
    // stays empty when no record path comes back.
    indicator.Finish("Export.Failed",false);
    string? diagnostic=ExportFailure.Record(ex,lastStage);
    string message=ExportFailure.Explain(ex);
    status.Text=TelleZo.Localization.Loc.T("Export.Failed")+": "+message;
    var dialog=new Window{
     Title=TelleZo.Localization.Loc.T("Export.Failed"),
     Width=610,
     SizeToContent=SizeToContent.Height,
     WindowStartupLocation=WindowStartupLocation.CenterOwner
    };
    var ok=new Button{Content="OK",HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Right};
    ok.Click+=(_,_)=>dialog.Close();
    dialog.Content=new StackPanel{
     Margin=new Thickness(18),Spacing=14,
     Children={
      new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap},
      new TextBlock{Text=TelleZo.Localization.Loc.T("Export.FailureStage",TelleZo.Localization.Loc.T(lastStage)),TextWrapping=TextWrapping.Wrap},
      new TextBlock{Text=diagnostic==null?"":TelleZo.Localization.Loc.T("Export.DiagnosticSaved",diagnostic),TextWrapping=TextWrapping.Wrap,FontSize=11},
      ok
    }};
    // Awaiting the dialog keeps exporting set until the dialog closes, because the finally blocks
    // run only afterwards.
    await dialog.ShowDialog(this);
   }
   }finally{indicator.CancelRequested-=cancel;exportCancellation=null;exporting=false;}
  }finally{cancellation.Dispose();}
 }
}
