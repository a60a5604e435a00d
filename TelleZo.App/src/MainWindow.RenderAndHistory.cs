/*
 * Renders a project to a WAV file and manages the window's global undo/redo history, plus a few
 * pieces of the header and bottom-bar layout. RenderExportWav flattens the playlist into parallel
 * arrays and passes them to the native renderer. Edits reach ObserveProjectEdit as before/after
 * project pairs. It records them in globalHistory with the clipboard state, using any pending name
 * or grid change set by callers such as RestoreInOutAsync. Recording is held back while a tempo
 * gesture is open; CompleteTempoGestureAsync clears tempoGestureBefore and then records the whole
 * gesture as one entry.
 */
using TelleZo.Analyzer;
using TelleZo.Core;
using TelleZo.Metadata;
using TelleZo.Audio;
using TelleZo.Audio.Interop;
using TelleZo.Platform;
using TelleZo.Export;
using TelleZo.Project;
using TelleZo.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;
using Beat = TelleZo.Core.Beat;
using BeatGrid = TelleZo.Core.BeatGrid;
using Transition = TelleZo.Core.Transition;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;


namespace TelleZo.App;

public sealed partial class MainWindow : Window
{
    public static void RenderExportWav(PremierProject project, string output, CancellationToken token=default, Action<double>? progress=null)
    {
        // Checks cancellation before any file checks or array building, so an already cancelled
        // export does no work.
        token.ThrowIfCancellationRequested();
        string[] source=project.Playlist.Songs.Select(s=>s.SourceReference).ToArray();
        // Every source file must exist; one missing track stops the whole export before the native
        // renderer is called.
        if(source.Any(p=>!File.Exists(p)))throw new FileNotFoundException(Loc.T("Ui.AnOriginalTrackWasNotFoundRestoreTheFileBeforeExporting"));
        double[] bpm=project.Playlist.Songs.Select(s=>s.OriginalBpm).ToArray();
        ulong[] placements=project.Playlist.Transitions.Select(t=>Frames(t.PlacementSeconds)).ToArray();
        // Transition i joins song i to song i+1, so the playlist needs at least one more song than
        // it has transitions. The offset is the IN source time minus 480/BPM seconds (eight
        // beats), converted to frames at 48000 per second. For example, at 120 BPM with IN at 10
        // s: (10 − 4) × 48000 = 288000.
        long[] inOffset=project.Playlist.Transitions.Select((t,i)=>(long)Math.Round((t.In.Current.SourceTimeSeconds-480.0/project.Playlist.Songs[i+1].OriginalBpm)*48000.0)).ToArray();
        // Same calculation as the IN offset, but against the outgoing song i and its OUT point.
        long[] outOffset=project.Playlist.Transitions.Select((t,i)=>(long)Math.Round((t.Out.Current.SourceTimeSeconds-480.0/project.Playlist.Songs[i].OriginalBpm)*48000.0)).ToArray();
        var volume=NativeVolumes(project);
        var state=new TimelineLayout(project);
        // For each transition, samples its gain envelope at beats 0 through 32 inclusive, giving
        // 33 frame positions per transition.
        var frames=Enumerable.Range(0,project.Playlist.Transitions.Count).Select(i=>(IReadOnlyList<ulong>)Enumerable.Range(0,33).Select(beat=>Frames(TimelineTransitionGain.Envelope(state,i).TimeAtBeat(beat))).ToArray()).ToArray();
        // Flattens all transitions' volume points into one list tagged with the transition index;
        // the side is passed as 1 for outgoing and 0 for incoming.
        var volumePoints=project.Playlist.Transitions.SelectMany((t,i)=>t.VolumeEnvelope.Points.Select(p=>new NativePlaylistRenderer.TransitionVolumePoint(i,p.Side==TransitionVolumeSide.Outgoing?1:0,p.RelativeBeat,p.Gain))).ToArray();
        var grids=project.Playlist.Songs.Select(s=>(IReadOnlyList<double>)s.BeatGrid.Beats.Select(b=>b.SourceTime.TotalSeconds).ToArray()).ToArray();
        int[] incoming=project.Playlist.Transitions.Select(t=>t.In.Current.BeatIndex).ToArray();
        int[] outgoing=project.Playlist.Transitions.Select(t=>t.Out.Current.BeatIndex).ToArray();
        var curve=TimelineTempoCurve.Points(state).Select(p=>(p.ProjectSeconds,p.Bpm)).ToArray();
        // The scratch directory is disposed when the method exits, including when rendering throws
        // or is cancelled.
        using var scratch=new ExportScratchDirectory();
        // Continuous volume is passed as true only when the project enables it and also has
        // segments. The planned-out volume arguments are null when the layout has no planned OUT.
        NativePlaylistRenderer.Render(source,bpm,placements,output,scratch.DirectoryPath,inOffset,outOffset,volume,curve,frames,volumePoints,grids,incoming,outgoing,null,0,NativeSegments(project),project.AudioPremierEnabled,progress,token,null,project.ContinuousVolume&&project.Segments is not null,state.PlannedOutVolume?.Native,state.PlannedOutVolume?.Envelope.Points.Select(p=>(p.RelativeBeat,p.Gain)).ToArray());
        // Checks again after rendering so that a cancellation during the render still surfaces as
        // an exception.
        token.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// History is allowed only when no gesture is in progress (edge trim, OUT planning, tempo drag,
    /// IN/OUT drag) and no history state is being applied.
    /// </summary>
    bool CanUseHistory()=>!timeline.IsTrimmingEdge && !timeline.IsPlanningOut && CanEdit() && !historyApplying && tempoGestureBefore is null && outDrag.State==OutControlState.Idle && inDrag.State==OutControlState.Idle;
    void InitializeGlobalHistory()
    {
        // A cancelled tempo drag puts the project back to the snapshot taken when the drag began
        // and ends the gesture without recording history.
        tempoLane.MoveCanceled+=()=>
        {
            var before=tempoGestureBefore;
            if(before is null)return;
            edits.Synchronize(before);
            inEdits.Synchronize(before);
            RefreshLayout(before);
            tempoGestureBefore=null;
            status.Text=Loc.T("Ui.BPMEditCancelled");
            refreshEditingTools?.Invoke();
        };
        timeline.ClipboardChanged+=()=>
        {
            // Copying a segment changes only the clipboard, so the entry stores the same project
            // with the old and new clipboards, which lets undo restore the previous clipboard.
            if(historyReady && !historyApplying)globalHistory.Record(Loc.T("Ui.CopySegment_278830"),new ProjectHistoryState(edits.Project,historyClipboard),new ProjectHistoryState(edits.Project,timeline.SegmentClipboard));
            historyClipboard=timeline.SegmentClipboard;
            refreshEditingTools?.Invoke();
        };
        AddHandler(KeyDownEvent,(_,e)=>{
            // Ctrl+Z undoes; Ctrl+Y or Ctrl+Shift+Z redoes. The handler is registered for the
            // tunnel phase, so it runs before the focused control sees the key.
            if(!e.KeyModifiers.HasFlag(KeyModifiers.Control) || !ClassTransportShortcut.AllowsSpace(e.Source as Visual) || e.Key is not (Key.Z or Key.Y))return;
            e.Handled=true;bool redo=e.Key==Key.Y || e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            _=GuardUiAsync(()=>GlobalHistoryAsync(redo),Loc.T("Ui.CouldNotApplyHistory"));
        },RoutingStrategies.Tunnel,false);
    }
    void ObserveProjectEdit(PremierProject before,PremierProject after)
    {
        // Recovery is queued whenever the project instance changes outside a tempo gesture, even
        // when the history checks below skip recording.
        if(historyReady && tempoGestureBefore is null && !ReferenceEquals(before,after))QueueRecovery(after);
        // The pending name and grid change are consumed on every call, so they cannot carry over
        // to a later, unrelated edit.
        string? name=nextHistoryName;nextHistoryName=null;
        GridHistoryChange? grid=nextHistoryGrid;nextHistoryGrid=null;
        if(!historyReady || historyApplying || tempoGestureBefore is not null || ProjectHistory.Same(before,after))return;
        globalHistory.Record(name ?? DescribeEdit(before,after),new ProjectHistoryState(before,historyClipboard),new ProjectHistoryState(after,timeline.SegmentClipboard),grid);
        historyClipboard=timeline.SegmentClipboard;
    }
    /// <summary>
    /// Checks differences in a fixed order and returns the first match. Song-level changes win over
    /// transition changes, and those win over label and segment changes.
    /// </summary>
    static string DescribeEdit(PremierProject a,PremierProject b)
    {
        if(a.AudioPremierEnabled!=b.AudioPremierEnabled)return Loc.T("Ui.ToggleUdioPremier");
        if(a.Playlist.Songs.Count!=b.Playlist.Songs.Count)return a.Playlist.Songs.Count<b.Playlist.Songs.Count?Loc.T("Ui.InsertTrack"):Loc.T("Ui.RemoveTrack");
        if(!a.Playlist.Songs.Select(s=>s.InstanceId).SequenceEqual(b.Playlist.Songs.Select(s=>s.InstanceId)))return Loc.T("Ui.ReorderTracks");
        foreach(var (first,second) in a.Playlist.Songs.Zip(b.Playlist.Songs))
        {
            if(!ProjectHistory.Same(first.BeatGrid,second.BeatGrid))return Loc.T("Ui.AdjustManualGrid");
            if(!ProjectHistory.Same(first.VolumeAutomation,second.VolumeAutomation))return Loc.T("Ui.ChangeVolume");
            if(first.InBpm!=second.InBpm || first.OutBpm!=second.OutBpm || first.InBpmOffsetSeconds!=second.InBpmOffsetSeconds || first.OutBpmOffsetSeconds!=second.OutBpmOffsetSeconds || !ProjectHistory.Same(first.TempoAutomation,second.TempoAutomation))return Loc.T("Ui.ChangeBPM");
        }
        foreach(var (before,after) in a.Playlist.Transitions.Zip(b.Playlist.Transitions))
        {
            if(!before.Out.Current.MusicallyEquals(after.Out.Current,1e-6))return Loc.T("Ui.MoveOUT");
            if(!before.In.Current.MusicallyEquals(after.In.Current,1e-6))return Loc.T("Ui.MoveIN");
            if(!ProjectHistory.Same(before.VolumeEnvelope,after.VolumeEnvelope))return Loc.T("Ui.ChangeTransitionVolume");
        }
        // If the label counts differ, the edit is an add or a delete. With equal counts, a changed
        // timestamp or ProjectQn counts as an edit; any other difference is treated as a move.
        return !ProjectHistory.Same(a.Labels,b.Labels)
            ? a.Labels.Count!=b.Labels.Count ? (a.Labels.Count<b.Labels.Count ? Loc.T("Ui.AddLabel_3E74B8") : Loc.T("Ui.DeleteLabel")) : a.Labels.Zip(b.Labels).Any(p=>p.First.Timestamp!=p.Second.Timestamp || p.First.ProjectQn!=p.Second.ProjectQn) ? Loc.T("Ui.EditLabel") : Loc.T("Ui.MoveLabel")
            : !ProjectHistory.Same(a.Segments,b.Segments) ? Loc.T("Ui.EditSegment") : Loc.T("Ui.EditProject");
    }
    async Task CompleteTempoGestureAsync()
    {
        // Clears the gesture marker before calling ObserveProjectEdit, because that method skips
        // recording while tempoGestureBefore is set.
        var before=tempoGestureBefore;tempoGestureBefore=null;
        if(before is not null)ObserveProjectEdit(before,edits.Project);
        await RebuildTempoPreviewAsync(lastTempoDragSeconds);
    }
    async Task RestoreInOutAsync(bool incoming)
    {
        if(!CanEdit() || layout.SelectedTransitionId is not { } id)return;
        var before=edits.Project;
        var transition=before.Playlist.Transitions.First(t=>t.Id==id);
        // Moves the selected IN or OUT point back to its Auto target. First throws if the selected
        // transition id is not in the project.
        var (after,_)=incoming?TransitionEditing.MoveInToExactTarget(before,id,transition.In.Auto):TransitionEditing.MoveOutToExactTarget(before,id,transition.Out.Auto);
        loadingPreview=true;
        try
        {
            // Sets the entry name that the next ObserveProjectEdit call will use in place of
            // DescribeEdit.
            nextHistoryName=incoming ? Loc.T("Ui.RestoreAutomaticIN_933A44") : Loc.T("Ui.RestoreAutomaticOUT_ACA0A5");
            edits.Synchronize(after);
            inEdits.Synchronize(after);
            RefreshLayout(after);
            var result=await PublishRealtimeAsync(after,CancellationToken.None);
            edits.AcceptPreview(after,result);
            inEdits.AcceptPreview(after,result);
            SaveQaProject(after);
        }
        finally
        {
            // Runs even if publishing fails, so the loading flag and the editing tools never stay
            // stuck.
            loadingPreview=false;
            refreshEditingTools?.Invoke();
        }
    }
    void InitializeLabelCommands()
    {
        timeline.VolumePointAddRequested+=(song,time,gain)=>GuardUiAsync(()=>AddVolumePointAsync(song,time,gain),Loc.T("Ui.AddVolumePoint"));
        timeline.CanEditLabels=CanEdit;
        timeline.LabelsChanged+=project=>
        {
            // Label changes made while editing is disallowed are ignored and not synchronized.
            if(!CanEdit())return;
            edits.Synchronize(project);inEdits.Synchronize(project);RefreshLayout(project);
            SaveQaProject(project);status.Text=Loc.T("Ui.LabelSavedLAddsClickTheMarkerToEdit");
        };
    }
    Control CreateTopHeader(Control tools)
    {
        // Left-aligns the tools inside a named single-cell grid.
        var shell=new Grid{Name="StudioTopHeader"};tools.HorizontalAlignment=HorizontalAlignment.Left;tools.Margin=new(10,3,10,4);shell.Children.Add(tools);return shell;
    }
    Grid CreatePlaylistBottomBar(StackPanel transport)
    {
        var shell=new Grid{Name="PlaylistBottomBar",ColumnDefinitions=new("Auto,*"),RowDefinitions=new("Auto,Auto")};
        var group=new Grid{Name="PlaylistExportGroup",ColumnDefinitions=new("*,Auto"),MaxWidth=380,HorizontalAlignment=HorizontalAlignment.Right};
        var progress=libraryPane.ExportProgress;progress.HorizontalAlignment=HorizontalAlignment.Stretch;group.Children.Add(progress);
        var export=CreatePlaylistExportButton();export.Height=28;export.MinHeight=0;export.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(export,1);group.Children.Add(export);
        shell.Children.Add(transport);shell.Children.Add(group);
        void Layout(double width)
        {
            // At 1500 px or wider, transport and export share two equal columns. From 980 px they
            // share one row with the transport sized to fit. Below 980 px the export group moves
            // to a second row.
            bool splitEvenly=width>=1500,singleRow=splitEvenly||width>=980;
            shell.ColumnDefinitions=splitEvenly?new("*,*"):new("Auto,*");
            shell.RowDefinitions=singleRow?new("Auto"):new("Auto,Auto");
            Grid.SetRow(transport,0);Grid.SetColumn(transport,0);
            if(splitEvenly){Grid.SetColumn(group,1);Grid.SetRow(group,0);group.HorizontalAlignment=HorizontalAlignment.Right;}
            else if(singleRow){Grid.SetColumn(group,1);Grid.SetRow(group,0);group.HorizontalAlignment=HorizontalAlignment.Stretch;}
            else {Grid.SetColumn(group,0);Grid.SetRow(group,1);group.HorizontalAlignment=HorizontalAlignment.Stretch;}
            // For example, at 1200 px the margin is (0,6,0,0); when stacked it is (10,6,0,0); when
            // split evenly it is (0,0,10,0).
            group.Margin=new Thickness(singleRow ? 0 : 10,splitEvenly ? 0 : 6,splitEvenly ? 10 : 0,0);
        }
        // Starts in the narrow stacked layout until the first SizeChanged event reports a real
        // width.
        Layout(0);
        shell.SizeChanged+=(_,e)=>Layout(e.NewSize.Width);
        return shell;
    }
}
