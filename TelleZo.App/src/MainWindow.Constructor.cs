/*
 * Builds the studio's main window from a project. The constructor creates separate edit sessions
 * for OUT points, IN points and volume, then builds the timeline, tempo lane, navigator, library
 * pane and playlist and subscribes handlers to their events. Most handlers go through GuardUi or
 * GuardUiAsync with a localized failure message. OUT and IN drags follow a begin, move, then
 * cancel-or-complete sequence on the snap controllers, and each committed edit is mirrored into
 * the other session so both hold the same project. Audio, waveforms and analysis load only after
 * the window opens, while a 30 ms render timer keeps calling Tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TelleZo.Localization;
using TelleZo.Audio;
using TelleZo.Analyzer;
using TelleZo.Core;
using TelleZo.Contracts;
using TelleZo.Project;
using TelleZo.Export;
using TelleZo.Metadata;
using TelleZo.Platform;

namespace TelleZo.App;
public sealed partial class MainWindow:Window
{
 MasterPeakMeter masterMeter=new();
 Stopwatch meterClock=Stopwatch.StartNew();
 /// <summary>
 /// The play/pause button is a field rather than a constructor local; its Click is wired to
 /// ToggleClassPlayback below and it sits in the playlist transport bar.
 /// </summary>
 Button classPlay=new(){Name="ClassPlayPause",Content="▶",Width=34,Height=27,MinHeight=0,Padding=new(4)};
 OutSnapController outDrag=new();
 InSnapController inDrag=new();
 /// <summary>
 /// Starts enabled and follows the musical snap toggle; both drag controllers read it on every
 /// move.
 /// </summary>
 bool musicalSnapEnabled=true;
 PlaybackDiagnostics playbackDiagnostics=new();
 /// <summary>
 /// Metadata requests share one HttpClient, and any request that takes longer than 45 seconds fails
 /// with a timeout.
 /// </summary>
 PremierBackendClient metadataBackend=new(new HttpClient{Timeout=TimeSpan.FromSeconds(45)},new Uri("https://studio-backend.example/"),"YOUR_PUBLISHABLE_KEY",new PremierAccountProcess(null));
 ProjectHistory globalHistory=new();
 TextBlock playbackStatus=new(){Name="PlaybackStatus",Text=Loc.T("Ui.Stopped"),FontSize=11,Foreground=Brush.Parse("#a9bdc9"),VerticalAlignment=VerticalAlignment.Center,Margin=new(12,0)};
 /// <summary>
 /// A new identifier is made for each window instance, so recovery data from separate windows does
 /// not share an identity.
 /// </summary>
 Guid recoverySession=Guid.NewGuid();
 /// <summary>
 /// These tasks start already completed, so awaiting one before any real work has been assigned
 /// returns at once.
 /// </summary>
 Task recoveryWrite=Task.CompletedTask;
 Task preservationReady=Task.CompletedTask;
 Task authorizationRefresh=Task.CompletedTask;
 /// <summary>
 /// Starts as an empty list rather than null, so code that reads the points can enumerate them
 /// before any preview data exists.
 /// </summary>
 IReadOnlyList<PreviewChartPoint> proPreviewPoints=Array.Empty<PreviewChartPoint>();
 public MainWindow(PremierProject project)
 {
  // Access is checked before any session or control is built; if this call throws, the constructor
  // stops and no window is created.
  TelleZo.Project.ProjectProtection.EnsureAccess(project.ProjectId);
  // The OUT and IN sessions receive the same project and the same realtime publish callback; later
  // handlers keep them pointing at one shared project.
  RequestedThemeVariant=Avalonia.Styling.ThemeVariant.Dark;edits=new OutEditSession(project,PublishRealtimeAsync);
  inEdits=new InEditSession(project,PublishRealtimeAsync);
  volumeEdits=new VolumeEditHistory(project);
 Title=Loc.T("Brand.Header");Icon=StudioBranding.CreateIcon();Width=1440;Height=900;MinWidth=1100;MinHeight=720;Background=new SolidColorBrush(Color.Parse("#0d141b"));Foreground=Brushes.LightGray;
 layout=new TimelineLayout(project);timeline=new TimelineControl(layout){MinHeight=240,LightWaveforms=VisualPreferences.LoadLightWaveforms()};
 tempoLane=new TempoLaneControl(layout);
 // The width callback clamps to at least 100. Before the timeline has been measured, its
 // Bounds.Width is 0, and the navigator then works with 100.
 navigator=new TimelineNavigatorControl(layout,()=>Math.Max(100,timeline.Bounds.Width));
 layout.ViewportChanged+=OnViewportChanged;
 navigator.NavigationStarted+=()=>manualViewportNavigation=true;
  library=CreateLibrary();libraryPane=new LibraryPane(library);
  // Starting a library preview pauses class playback; the null-conditional call skips the pause
  // while audio has not been loaded.
  libraryPreview=new LibraryPreviewSession(
   new NativeLibraryPreviewAudioFactory(),
   () => audio?.Pause());
 var classStop=new Button{Name="ClassStop",Content="■",Width=34,Height=27,MinHeight=0,Padding=new(4)};ToolTip.SetTip(classPlay,Loc.T("Ui.PlayPauseClassSpace"));ToolTip.SetTip(classStop,Loc.T("Ui.StopClassPlayback"));
    playlist=new PlaylistControl{ItemsSource=PlaylistRows(project),Background=new SolidColorBrush(Color.Parse("#121c24")),Foreground=Brushes.LightGray};
  libraryPane.AttachDropTarget(playlist);
classTotal=new TextBlock{Text=Loc.T("Ui.ClassDuration0",FormatClassDuration(layout.ProjectDurationSeconds)),FontWeight=FontWeight.SemiBold,Foreground=new SolidColorBrush(Color.Parse("#c7ef55")),Margin=new(9,5)};
  // An empty playlist shows the plain BPM label, because there is no first song to read
  // OriginalBpm from.
  currentBpm=new TextBlock{Text=project.Playlist.Songs.Count==0?Loc.T("Ui.CurrentBPM"):Loc.T("Ui.CurrentBPM0000",project.Playlist.Songs[0].OriginalBpm),FontSize=13,FontWeight=FontWeight.SemiBold,Foreground=new SolidColorBrush(Color.Parse("#c7ef55")),Background=new SolidColorBrush(Color.Parse("#111b23")),Padding=new(10,5)};
 status=new TextBlock{Foreground=Brushes.LightGray,Margin=new(10,5)};
     // The range check ignores a cleared selection (-1) and any index that no longer matches the
     // current song list.
     playlist.SelectionChanged+=(_,_)=>{if(playlist.SelectedIndex>=0&&playlist.SelectedIndex<edits.Project.Playlist.Songs.Count){layout.SelectSong(edits.Project.Playlist.Songs[playlist.SelectedIndex].InstanceId);timeline.InvalidateVisual();}};
     playlist.ReorderRequested+=(from,to)=>GuardUiAsync(()=>ReorderPlaylistAsync(from,to),Loc.T("Ui.CouldNotReorderThePlaylist"));
     playlist.DeleteRequested+=index=>GuardUiAsync(()=>DeletePlaylistSongAsync(index),Loc.T("Ui.CouldNotRemoveTheSong"));
    playlist.InteractionStatus+=message=>status.Text=message;
    libraryPane.LibraryTrackDropped+=(path,index)=>GuardUiAsync(()=>AddLibraryTrackAsync(path,index),Loc.T("Ui.CouldNotAddTheSongToTheClass"));
    libraryPane.InteractionStatus+=message=>status.Text=message;
    libraryPane.AddFolderRequested+=()=>GuardUiAsync(AddMusicFolderAsync,Loc.T("Ui.CouldNotAddTheFolder"));
    libraryPane.SelectionChanged+=track=>libraryPreview.Select(track);
  libraryPane.PreviewPlayPauseRequested+=()=>GuardUi(() =>
  {
   libraryPreview.PlayPause();
  }, Loc.T("Ui.CouldNotPlayThePreview"));
  libraryPane.PreviewFromStartRequested+=track=>GuardUi(() =>
  {
   libraryPreview.PlayFromStart(track);
   libraryPane.UpdatePreview(
    libraryPreview.CurrentSeconds,
    libraryPreview.DurationSeconds,
    libraryPreview.IsPlaying);
   },Loc.T("Ui.CouldNotPlayThePreview"));
  libraryPane.PreviewSeekRequested+=fraction =>
   GuardUi(() =>
   {
    libraryPreview.Seek(fraction);
   }, Loc.T("Ui.CouldNotNavigateThePreview"));
 // FindIndex returns -1 when no song has that instance id, which clears the playlist selection.
 timeline.SongSelected+=id=>playlist.SelectedIndex=edits.Project.Playlist.Songs.ToList().FindIndex(s=>s.InstanceId==id);
 timeline.GridCalibrationRequested+=id=>GuardUiAsync(()=>CalibrateGridAsync(id),Loc.T("Ui.CouldNotCalibrateTheGrid"));
 timeline.MasterBeatResetRequested+=id=>GuardUiAsync(
  () => RestoreOriginalGridAsync(id),
  Loc.T("Ui.CouldNotRestoreMasterBeats"));
 // Seconds are converted to frames at 48000 per second; for example, 2.5 s seeks to frame 120000.
 // Without audio, only the playhead and status move.
 timeline.SeekRequested+=s=>{audio?.Seek((ulong)Math.Round(s*48000));timeline.PlayheadSeconds=s; UpdateStatus();};
 timeline.PlayFromRequested+=s=>
 {
  // Playing from a point needs loaded audio. The library preview is paused first, so the two
  // players never sound together.
  if(audio==null)return;
   libraryPreview.Pause();
  audio.Seek((ulong)Math.Round(s*48000));
  audio.Play();
  timeline.PlayheadSeconds=s; timeline.InvalidateVisual();
 };
 timeline.VolumePointDeleteRequested+=(id,pointId)=>
  GuardUiAsync(() => DeleteVolumePointAsync(id,pointId),Loc.T("Ui.CouldNotDeleteTheVolumePoint"));
 // A volume point drag runs as started, then moved (audition only), then completed (commit,
 // guarded) or canceled; both point kinds share CancelVolumeDrag.
 timeline.VolumePointDragStarted+=(id,pointId,source,gain)=>
  BeginVolumeAudition(id,pointId,source,gain);
 timeline.VolumePointDragMoved+=(id,pointId,source,gain)=>
  PreviewManualVolumePoint(source,gain);
 timeline.VolumePointDragCompleted+=(id,pointId,source,gain)=>
  GuardUiAsync(() => CommitVolumePointAsync(id,pointId,source,gain),Loc.T("Ui.CouldNotApplyVolume"));
 timeline.VolumePointDragCanceled+=CancelVolumeDrag;
 timeline.TransitionVolumePointDeleteRequested+=(id,pointId)=>
  GuardUiAsync(() => DeleteTransitionVolumePointAsync(id,pointId),Loc.T("Ui.CouldNotDeleteTheTransitionPoint"));
 timeline.TransitionVolumePointDragStarted+=(id,pointId,beat,gain)=>
  BeginTransitionVolumeAudition(id,pointId,beat,gain);
 timeline.TransitionVolumePointDragMoved+=(id,pointId,beat,gain)=>
  PreviewTransitionVolumePoint(id,beat,gain);
 timeline.TransitionVolumePointDragCompleted+=(id,pointId,beat,gain)=>
  GuardUiAsync(() => CommitTransitionVolumePointAsync(id,pointId,beat,gain),Loc.T("Ui.CouldNotApplyTransitionVolume"));
 timeline.TransitionVolumePointDragCanceled+=CancelVolumeDrag;
 timeline.TransitionSelected+=_=>UpdateStatus();
 // The timeline asks CanEdit before offering a planned OUT change.
 timeline.CanEditPlannedOut=CanEdit;
 timeline.PlannedOutChangeRequested+=(id,target,occurrence)=>
  GuardUiAsync(() => ApplyPlannedOutAsync(id,target,occurrence),Loc.T("Ui.CouldNotApplyTheOUTPoint"));
  timeline.OutDragStarted+=(id,_)=>
  {
   // Whether the drag may edit is decided once, when it starts. Every later move or complete event
   // of the same drag checks this flag, so a drag that began while editing was blocked stays inert
   // even if CanEdit becomes true during it.
   suppressOutDrag=!CanEdit();
   if(suppressOutDrag)
   {
    status.Text=Loc.T("Ui.PleaseWaitConnectingNewAudio");
    return;
   }
   outDrag.Begin(edits.Project,id);UpdateStatus();
  };
  timeline.OutDragMoved+=seconds=>
  {
   if(suppressOutDrag)return;
   // Each move asks the controller for a snapped candidate, using the current snap switch and beat
   // step, and draws it as a preview line.
   var preview=outDrag.Update(edits.Project,seconds,musicalSnapEnabled,timeline.SnapBeatStep);
   timeline.PreviewLine=InOutLinePreview.From(layout,preview);
   timeline.InvalidateVisual();
   status.Text=Loc.T("Ui.OUTBeat0Master12MmSsFff",preview.Candidate.BeatIndex,preview.Candidate.MasterBeatIndex,TimeSpan.FromSeconds(preview.Candidate.SourceTimeSeconds));
  };
  timeline.OutDragCanceled+=() =>
  {
   // Clearing the flag lets the next drag check CanEdit again.
   suppressOutDrag=false;
   outDrag.Cancel();
   timeline.PreviewLine=null;
   tempoLane.Layout=layout;
   tempoLane.InvalidateVisual();
   timeline.InvalidateVisual();
   UpdateStatus();
  };
  timeline.OutDragCompleted+=() => GuardUiAsync(async () =>
  {
   // The preview line is cleared on every exit path, including the early returns below.
   timeline.PreviewLine = null;
   if(suppressOutDrag)
   {
    suppressOutDrag = false;
    timeline.InvalidateVisual();
    UpdateStatus();
    return;
   }
   // Only a controller still in the Active state has an edit to commit.
   if(outDrag.State!=OutControlState.Active)return;
   // The mutation task is held but not awaited yet, so the IN session sync and layout refresh run
   // on the project read right after the call.
   var mutation = edits.ApplyAsync(outDrag.Commit(edits.Project));
   var committedProject = edits.Project;
   inEdits.Synchronize(committedProject);
   RefreshLayout(committedProject);
   await mutation;
   // While the mutation was awaited, another edit may have replaced either session's project, or
   // the preview may not be ready. In any of these cases the preview is not handed over, so an
   // older render never lands on newer state.
   if(!ReferenceEquals(edits.Project, committedProject)
    || !ReferenceEquals(inEdits.Project, committedProject)
    || edits.PreviewState != PreviewState.Ready)
    return;
   if(edits.PreviewPath is not { } outPreviewPath)
    return;
   // The IN session adopts the preview file that the OUT session rendered for the same project.
   inEdits.AcceptPreview(committedProject, outPreviewPath);
   UpdateStatus();
  },Loc.T("Ui.CouldNotApplyTheOUTPoint"));
  timeline.InDragStarted+=(id,_)=>
  {
   suppressInDrag=!CanEdit();
   if(suppressInDrag)
   {
    status.Text=Loc.T("Ui.PleaseWaitConnectingNewAudio");
    return;
   }
   inDrag.Begin(inEdits.Project,id);UpdateStatus();
  };
  timeline.InDragMoved+=seconds=>
  {
   if(suppressInDrag)return;
   var preview=inDrag.Update(inEdits.Project,seconds,musicalSnapEnabled,timeline.SnapBeatStep);
   timeline.PreviewLine=InOutLinePreview.From(layout,preview);
   timeline.InvalidateVisual();
   status.Text=Loc.T("Ui.INBeat0Master12MmSsFffFixedTransition30000S",preview.Candidate.BeatIndex,preview.Candidate.MasterBeatIndex,TimeSpan.FromSeconds(preview.Candidate.SourceTimeSeconds),preview.FixedTransitionSeconds);
  };
  timeline.InDragCanceled+=() =>
  {
   suppressInDrag=false;
   inDrag.Cancel();
   timeline.PreviewLine=null;
   tempoLane.Layout=layout;
   tempoLane.InvalidateVisual();
   timeline.InvalidateVisual();
   UpdateStatus();
  };
  // This mirrors OUT completion with the roles swapped: the IN session applies the edit, the OUT
  // session is synchronized, and on success the OUT session accepts the IN preview.
  timeline.InDragCompleted+=() => GuardUiAsync(async () =>
  {
   timeline.PreviewLine = null;
   if(suppressInDrag)
   {
    suppressInDrag = false;
    timeline.InvalidateVisual();
    UpdateStatus();
    return;
   }
   // The IN controller reports its state with the same OutControlState values as the OUT
   // controller.
   if(inDrag.State!=OutControlState.Active)return;
   var mutation = inEdits.ApplyAsync(inDrag.Commit(inEdits.Project));
   var committedProject = inEdits.Project;
   edits.Synchronize(committedProject);
   RefreshLayout(committedProject);
   await mutation;
   if(!ReferenceEquals(inEdits.Project, committedProject)
    || !ReferenceEquals(edits.Project, committedProject)
    || inEdits.PreviewState != PreviewState.Ready)
    return;
   if(inEdits.PreviewPath is not { } inPreviewPath)
    return;
   edits.AcceptPreview(committedProject, inPreviewPath);
   UpdateStatus();
  },Loc.T("Ui.CouldNotApplyTheINPoint"));
    tempoLane.ReturnAutoRequested+=id=>GuardUiAsync(()=>ReturnTempoAutoAsync(id),Loc.T("Ui.CouldNotRestoreAutomaticBPM"));
     tempoLane.EditRequested+=(p,position)=>GuardUiAsync(()=>EditTempoPointAsync(p,position),Loc.T("Ui.CouldNotEditBPM"));
     tempoLane.AddRequested+=(id,time,position)=>GuardUiAsync(()=>AddTempoPointAsync(id,time,position),Loc.T("Ui.CouldNotAddBPM"));
     tempoLane.DeleteRequested+=p=>GuardUiAsync(()=>DeleteTempoPointAsync(p),Loc.T("Ui.CouldNotDeleteBPM"));
   // Moves are applied synchronously while the gesture runs; only the completion of the gesture
   // goes through the guarded async path.
   tempoLane.MoveRequested += (point, source) =>
    MoveTempoPoint(point, source);
   tempoLane.MoveCompleted += () =>
    GuardUiAsync(CompleteTempoGestureAsync, Loc.T("Ui.CouldNotApplyTheBPMPosition"));
var previewTransition=TextButton(Loc.T("Ui.PreviewTransition"));
      var restoreOut=TextButton(Loc.T("Ui.RestoreAutomaticOUT"));
      var restoreIn=TextButton(Loc.T("Ui.RestoreAutomaticIN"));
      var resetVolume=TextButton(Loc.T("Ui.RestoreAutomaticTransitionVolume"));
      var snapMusical=new MusicalSnapButton();
      snapMusical.PropertyChanged+=(_,e)=>
      {
 if(e.Property==ToggleButton.IsCheckedProperty)
  timeline.MusicalSnapEnabled=musicalSnapEnabled=snapMusical.IsChecked!=false;
      };
     var snapStep=EditingPreferences.LoadSnapBeatStep();
     timeline.SnapBeatStep=snapStep;
// The saved step maps to a list index: 2 gives 1, 4 gives 2, and any other value, such as 1 or 3,
// gives 0, which is "1 beat".
var snapInterval=new ComboBox{Name="MusicalSnapInterval",ItemsSource=new[]{"1 beat","2 beats","4 beats"},SelectedIndex=snapStep switch{2=>1,4=>2,_=>0},Width=72,Height=24,MinHeight=0,FontSize=11,VerticalAlignment=VerticalAlignment.Center,Padding=new(3,1)};
     ToolTip.SetTip(snapInterval,Loc.T("Ui.SnapInterval"));
     snapInterval.SelectionChanged+=(_,_)=>
     {
       // This is the reverse mapping. For example, index 2 sets a step of 4 beats, and the step is
       // saved for the next session.
       timeline.SnapBeatStep=snapInterval.SelectedIndex switch{1=>2,2=>4,_=>1};
       EditingPreferences.SaveSnapBeatStep(timeline.SnapBeatStep);
     };
// Zoom runs from 1 to 256, and the reset button returns it to 1.
var snapVolume=new VolumeSnapButton();var zoomReset=TextButton("100%");var zoom=new CompactZoomSlider{Minimum=1,Maximum=256,Value=1};
 timeline.WheelZoomRequested+=(value,anchorX)=>
 {
  // Wheel zoom keeps the point under the cursor fixed. The slider then reads back layout.Zoom
  // rather than the requested value.
  layout.SetZoomAround(value,anchorX,Math.Max(100,timeline.Bounds.Width));
  zoom.Value=layout.Zoom;
  timeline.InvalidateVisual();
  UpdateStatus();
 };
classPlay.Click+=(_,_)=>ToggleClassPlayback();
    classStop.Click+=(_,_)=>
    {
        audio?.Stop();
        timeline.PlayheadSeconds=0;
        timeline.InvalidateVisual();
    };
 previewTransition.Click+=(_,_)=>PreviewSelected();
 restoreOut.Click+=(_,_)=>GuardUiAsync(()=>RestoreInOutAsync(false),Loc.T("Ui.CouldNotRestoreOUT"));
 restoreIn.Click+=(_,_)=>GuardUiAsync(()=>RestoreInOutAsync(true),Loc.T("Ui.CouldNotRestoreIN"));
  resetVolume.Click+=(_,_)=>
   GuardUiAsync(ResetSelectedTransitionVolumeAsync,Loc.T("Ui.CouldNotRestoreAutomaticVolume"));
 snapVolume.PropertyChanged+=(_,e)=>{if(e.Property==ToggleButton.IsCheckedProperty)timeline.VolumeSnapEnabled=snapVolume.IsChecked!=false;};
  // The stored delegate copies the layout's zoom into the slider; the reset and slider handlers
  // call it after changing the layout.
  syncViewportControls=()=>zoom.Value=layout.Zoom;
  zoomReset.Click+=(_,_)=>{layout.SetZoom(1,timeline.Bounds.Width);zoom.Value=1;syncViewportControls();};
  // Slider changes are ignored while syncingViewport is set. Otherwise, zoom anchors on the
  // insertion marker when one exists and is finite, and falls back to a plain SetZoom.
  zoom.PropertyChanged+=(_,e)=>{if(e.Property==RangeBase.ValueProperty&&!syncingViewport){var width=Math.Max(100,timeline.Bounds.Width);if(timeline.InsertionMarkerX is { } anchorX&&double.IsFinite(anchorX))layout.SetZoomAround(zoom.Value,anchorX,width);else layout.SetZoom(zoom.Value,width);syncViewportControls();}};
var menu=new StackPanel{Name="StudioToolbar",Orientation=Orientation.Horizontal,Spacing=8,Margin=new(10,6)};
     menu.Children.Add(CreateProjectMenu());
     menu.Children.Add(CreateHelpMenu());
     menu.Children.Add(CreateViewMenu());
     menu.Children.Add(CreateLanguageMenu());
     menu.Children.Add(CreateAccountButton());
// Columns hold the snap controls, the editing tools, a flexible spacer, the 100% button and a
// 126-pixel zoom slider.
var topBar=new Grid{Name="TimelineZoomStrip",Height=34,ColumnDefinitions=new("Auto,Auto,*,Auto,126"),Background=new SolidColorBrush(Color.Parse("#111b23"))};
 zoom.Margin=new(8,2);zoomReset.Margin=new(3,1);zoomReset.Padding=new(7,2);zoomReset.MinHeight=0;zoomReset.Height=26;zoomReset.FontSize=11;zoomReset.Background=Brushes.Transparent;zoomReset.BorderThickness=new(0);ToolTip.SetTip(zoomReset,Loc.T("Ui.100Zoom"));ToolTip.SetTip(zoom,Loc.T("Ui.TimelineZoom"));
var controlPanel=new StackPanel{Orientation=Orientation.Horizontal,Spacing=3};
controlPanel.Children.Add(snapMusical);
controlPanel.Children.Add(snapInterval);
topBar.Children.Add(controlPanel);
var editingTools=EditingTools(previewTransition,restoreIn,restoreOut,resetVolume,snapVolume);
Grid.SetColumn(editingTools,1);
topBar.Children.Add(editingTools);
     Grid.SetColumn(zoomReset,3);topBar.Children.Add(zoomReset);
      Grid.SetColumn(zoom,4);
      topBar.Children.Add(zoom);
// Rows hold the zoom strip, the timeline, the tempo lane and the navigator; the 112-pixel right
// column holds the BPM readout and the meter.
var main=new Grid{RowDefinitions=new("Auto,*,Auto,Auto"),ColumnDefinitions=new("*,112")};
main.Children.Add(new Border{Child=topBar,HorizontalAlignment=HorizontalAlignment.Stretch,BorderBrush=new SolidColorBrush(Color.Parse("#2a3c48")),BorderThickness=new(1),CornerRadius=new(5),Margin=new(7,3),ClipToBounds=true});
  // An 18-pixel ruler row sits above the timeline, and the label layer shares the timeline's row
  // so it draws over it.
  var timelineHost=new Grid{RowDefinitions=new("18,*")};
  timelineHost.Children.Add(timeline.CreateTimeRuler());
  Grid.SetRow(timeline,1);timelineHost.Children.Add(timeline);
  var labelLayer=timeline.CreateLabelLayer();Grid.SetRow(labelLayer,1);timelineHost.Children.Add(labelLayer);
  Grid.SetRow(timelineHost,1);main.Children.Add(timelineHost);
 Grid.SetRow(tempoLane,2);main.Children.Add(tempoLane);
 Grid.SetRow(navigator,3);main.Children.Add(navigator);
 currentBpm.Name="CurrentBpm";currentBpm.FontSize=16;currentBpm.TextWrapping=TextWrapping.Wrap;currentBpm.TextAlignment=TextAlignment.Center;currentBpm.VerticalAlignment=VerticalAlignment.Center;currentBpm.Padding=new(3);
 Grid.SetColumn(currentBpm,1);main.Children.Add(currentBpm);
 // The meter spans the timeline and tempo lane rows in the right column, under the BPM readout in
 // row 0.
 Grid.SetColumn(masterMeter,1);Grid.SetRow(masterMeter,1);Grid.SetRowSpan(masterMeter,2);main.Children.Add(masterMeter);
var title=new TextBlock{Text=Loc.T("Ui.CLASSTRACKS"),FontSize=15,FontWeight=FontWeight.SemiBold,VerticalAlignment=VerticalAlignment.Center,Margin=new(9,7)};
    // Remove does nothing when no song is selected (index -1).
    var remove=TextButton(Loc.T("Ui.Remove"));remove.HorizontalAlignment=HorizontalAlignment.Right;remove.Margin=new(5);remove.Click+=(_,_)=>{if(playlist.SelectedIndex>=0)GuardUiAsync(()=>DeletePlaylistSongAsync(playlist.SelectedIndex),Loc.T("Ui.CouldNotRemoveTheSong"));};
 var classHeader=new Grid{ColumnDefinitions=new("*,Auto")};
 classHeader.Children.Add(title);
 Grid.SetColumn(remove,1);
 classHeader.Children.Add(remove);
 var trackBar=new StackPanel{Orientation=Orientation.Horizontal,Spacing=5,VerticalAlignment=VerticalAlignment.Center};
 trackBar.Children.Add(classTotal);
 trackBar.Children.Add(classPlay);
 trackBar.Children.Add(classStop);
 var trackTransport=CreatePlaylistBottomBar(trackBar);
 Grid.SetRow(trackTransport,3);
 var classPanel=new Grid{RowDefinitions=new("Auto,Auto,*,Auto"),Background=new SolidColorBrush(Color.Parse("#101a22"))};
  classPanel.Children.Add(classHeader);
  var classColumns=MusicTableVisuals.ClassHeader();
  classColumns.Margin=new(6,0,6,3);
  Grid.SetRow(classColumns,1);
  classPanel.Children.Add(classColumns);
  var playlistHost=new Grid{RowDefinitions=new("*,Auto")};
  playlistHost.Children.Add(playlist);
  // The drag overlay is placed in the same row as the list so it draws over it, and the end drop
  // zone takes the row below.
  playlistHost.Children.Add(playlist.DragOverlay);
  Grid.SetRow(playlist.EndDropZone,1);
  playlistHost.Children.Add(playlist.EndDropZone);
  Grid.SetRow(playlistHost,2);
  classPanel.Children.Add(playlistHost);
classPanel.Children.Add(trackTransport);
var trackSplitter=new GridSplitter{Width=6,Background=new SolidColorBrush(Color.Parse("#31414c")),ResizeDirection=GridResizeDirection.Columns};
  // The library and the class panel share the width equally, with a 6-pixel draggable splitter
  // between them.
  var division=new Grid{ColumnDefinitions=new("*,6,*")};
  division.Children.Add(libraryPane);
  Grid.SetColumn(trackSplitter,1);
  division.Children.Add(trackSplitter);
  Grid.SetColumn(classPanel,2);
  division.Children.Add(classPanel);
  var footer=CreateUserFooter();
  var body=new Grid{RowDefinitions=new("Auto,*,Auto")};
  body.Children.Add(CreateTopHeader(menu));
  var split=new StudioVerticalSplit(division,main,null);
  Grid.SetRow(split,1);
  body.Children.Add(split);
  Grid.SetRow(footer,2);
  body.Children.Add(footer);
 Content=body;
 // Tunnel routing with handled events included lets the window see space before any child control,
 // even if a child has already handled it.
 AddHandler(KeyDownEvent,OnClassSpaceDown,RoutingStrategies.Tunnel,true);
 // Every space release clears spaceHeld, and the release is marked handled only when the press had
 // been taken as held.
 AddHandler(KeyUpEvent,(_,e)=>{if(e.Key==Key.Space){if(spaceHeld)e.Handled=true;spaceHeld=false;}},RoutingStrategies.Tunnel,true);
 // Losing focus clears the held state, so a release that happens while another window is active
 // cannot leave space stuck.
 Deactivated+=(_,_)=>spaceHeld=false;
    loadingPreview=true;
    // Startup work runs in a fixed order once the window is open: saved calibrations (unless the
    // project grid is preserved), then audio; history becomes ready only after audio loads, then
    // waveforms load and analysis starts.
    Opened+=async(_,_)=>
    {
     if(!PreserveProjectGrid) RestoreSavedCalibrations();
     await LoadInitialAudioAsync();
     historyReady=true;
     await LoadWaveformsAsync();
     StartAutomaticAnalysis();
    };
    // Tick runs every 30 ms, about 33 times a second, at render priority on the UI thread.
    timer=new(TimeSpan.FromMilliseconds(30),DispatcherPriority.Render,(_,_)=>Tick());
 timer.Start();
 // These setup calls run after all controls exist and before the first status update.
 InitializeSegmentCommands();
 InitializeGlobalHistory();
 WireVolumeSegments();
 InitializeLabelCommands();
 InitializeProjectFiles();
 InitializeBackgroundAnalysis();
 UpdateStatus();
 }
}
