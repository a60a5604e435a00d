/*
 * The main window's state, the startup of library background analysis, an inline BPM editor popup
 * whose answer comes back as a task, and the close-confirmation flow are shown here. OnClosing
 * cancels every close that is not yet approved and hands it to ConfirmCloseAsync. That method
 * waits for a running save, refuses while an export, preview load or history step is active, and
 * asks about unsaved changes. It then clears recovery data and calls Close again with
 * closeApproved set, so the second pass goes through.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using TelleZo.Audio;
using TelleZo.Audio.Interop;
using TelleZo.Core;
using TelleZo.Export;
using TelleZo.Localization;
using TelleZo.Metadata;
using TelleZo.Project;
using TelleZo.Platform;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelleZo.App;

public sealed partial class MainWindow:Window{
    Popup bpmPopup;
    /// <summary>
    /// closePending stops repeated close requests from starting a second confirmation, and
    /// closeApproved lets the final Close call pass OnClosing uncancelled.
    /// </summary>
    bool closePending,closeApproved;
    bool spaceHeld;
    TimelineLayout layout;
    readonly TimelineControl timeline;
    readonly TempoLaneControl tempoLane;
    readonly TimelineNavigatorControl navigator;
    Action syncViewportControls;
    bool syncingViewport,manualViewportNavigation;
    readonly PlaylistControl playlist;
    readonly MusicLibraryService library;
    readonly LibraryPane libraryPane;
    readonly LibraryPreviewSession libraryPreview;
    readonly TextBlock classTotal,currentBpm,status;
    NativeLivePlaylistEngine audio;
    long liveRevision;
    PremierProject liveProject;
    bool closed;
    Guid? auditionSong,auditionPoint;
    VolumePointId? auditionTransitionPoint;
    readonly Avalonia.Threading.DispatcherTimer timer;
    readonly OutEditSession edits;
    readonly InEditSession inEdits;
    readonly VolumeEditHistory volumeEdits;
    IReadOnlyDictionary<Guid,WaveformPeaks> waveformCache;
    bool loadingPreview,suppressOutDrag,suppressInDrag;
    double lastTempoDragSeconds;
    bool exporting;
    CancellationTokenSource exportCancellation;
    bool historyReady,historyApplying;
    PremierProject tempoGestureBefore;
    SongSegmentClipboard historyClipboard;
    string nextHistoryName;
    GridHistoryChange nextHistoryGrid;
    string projectFilePath;
    ProjectRecovery recovery;
    Avalonia.Threading.DispatcherTimer autosaveTimer;
    PremierProject lastSavedProject,lastRecoveryProject;
    bool savingProject;
    /// <summary>
    /// Holds the save in flight, if any; closing awaits it before looking at the project's state.
    /// </summary>
    Task<bool> activeSave;
    bool clearingRecovery;
    DurableProjectRecovery durableRecovery;
    DateTimeOffset nextAuthorizationRefresh;
    Process proPreview;
    Avalonia.Threading.DispatcherTimer proPreviewTimer;
    string proPreviewSnapshot;
    PremierProject proPreviewProject;
    bool proPreviewCards;
    long proPreviewRevision,proPreviewRendered;
    bool proPreviewCloseWired;
    int proPreviewFailures;
    Avalonia.Threading.DispatcherTimer proPreviewIdle;
    byte[] proPreviewPng;
    PremierProject proPreviewCachedProject;
    bool proPreviewCachedCards;
    double proPreviewCachedDuration;
    EmbeddedProPreview embeddedPreview;
    Border previewOverlay;
    Action refreshEditingTools;
    void InitializeBackgroundAnalysis(){UpdateBackgroundAnalysisActivity();}
    /// <summary>
    /// Passes the current export flag to the library, so background analysis can follow whether an
    /// export is running.
    /// </summary>
    void UpdateBackgroundAnalysisActivity(){library.SetBackgroundBusy(exporting);
    }
    /// <summary>
    /// Analysis starts unless the variable is exactly "0"; an unset variable or any other value
    /// starts it.
    /// </summary>
    void StartAutomaticAnalysis(){if(Environment.GetEnvironmentVariable("TELLEZO_BACKGROUND_ANALYSIS")!="0"){UpdateBackgroundAnalysisActivity();library.StartBackgroundAnalysis();}
    }
    /// <summary>
    /// Only one BPM popup exists at a time: closing the previous one fires its Closed handler,
    /// which resolves its pending task with null. The returned task yields the entered BPM, or null
    /// on delete, dismissal or window close.
    /// </summary>
    Task<double?> AskBpmAsync(double initial,PixelPoint position,string title,Func<Task>delete=null){if(bpmPopup!=null)bpmPopup.IsOpen=false;
        var result=new TaskCompletionSource<double?>();
        var panel=new BpmEditorPanel(initial,title,delete!=null){Cursor=Cursor.Default};
        Popup popup=null;
        // The screen position is turned into tempo-lane coordinates, and Y is clamped to the
        // lane's height. A click above the lane anchors at its top, so the popup still opens 8 px
        // below a point inside the lane.
        var point=tempoLane.PointToClient(position);
        popup=new Popup{PlacementTarget =tempoLane,Placement =PlacementMode.Bottom,PlacementRect =new Rect(point.X,Math.Clamp(point.Y,0,tempoLane.Bounds.Height),1,1),VerticalOffset =8,ShouldUseOverlayLayer =true,IsLightDismissEnabled =true,Child=panel};
        bpmPopup=popup;
        // Completion, delete and dismissal all go through TrySetResult, so only the first outcome
        // counts; delete and light dismiss both give null, and delete then runs the given action.
        // Saving, cancelling and deleting close the popup.
        LogicalChildren.Add(popup);panel.Completed+=value=>{result.TrySetResult(value);popup.IsOpen=false;};
        panel.DeleteRequested+=()=>{if(result.TrySetResult(null)&&delete!=null)_=GuardUiAsync(delete,Loc.T("Ui.CouldNotDeleteBPM"));popup.IsOpen=false;};
        // The window's handler and the popup are let go once the popup closes, so old popups are not
        // kept alive.
        EventHandler closeWithWindow=(_,_)=>popup.IsOpen=false;Closed+=closeWithWindow;
        popup.Closed+=(_,_)=>{result.TrySetResult(null);Closed-=closeWithWindow;LogicalChildren.Remove(popup);};
        // Focus is posted at Input priority so it runs after the popup has opened and its panel
        // exists in the visual tree.
        popup.IsOpen=true;Avalonia.Threading.Dispatcher.UIThread.Post(()=>panel.Input.Focus(),Avalonia.Threading.DispatcherPriority.Input);
        return result.Task;
    }
    /// <summary>
    /// A project that was never saved is always dirty; otherwise ProjectHistory.Same decides
    /// against the last saved snapshot.
    /// </summary>
    public bool ProjectIsDirty=>lastSavedProject==null||!ProjectHistory.Same(edits.Project,lastSavedProject);
    protected override void OnClosing(WindowClosingEventArgs e){base.OnClosing(e);
        if(e.Cancel||closeApproved)return;e.Cancel=true;if(closePending)return;closePending=true;_=ConfirmCloseAsync();
    }
    /// <summary>
    /// closePending is reset in finally, so a close that was refused or failed can be requested
    /// again.
    /// </summary>
    async Task ConfirmCloseAsync(){try{var save=activeSave;if(save!=null&&!save.IsCompleted)await activeSave!;if(exporting){status.Text=Loc.T("Export.CloseWait");return;}
            if(loadingPreview||historyApplying){status.Text=Loc.T("Ui.WaitForTheCurrentAudioOperationToFinish");return;}
            await preservationReady;
            // When preservation does not allow use, the project is preserved and the window closes
            // without the unsaved-changes prompt.
            if(!PreservationAllowsUse){await PreserveBeforeCloseAsync();closeApproved=true;Close();return;}
        if(ProjectIsDirty){var choice=await AskCloseAsync();
            // Choices are 0 cancel, 1 save, 2 discard. A failed save, or edits made during the
            // save that leave the project dirty again, stop the close.
            if(choice==0)return;if(choice==1&&(!await SaveProjectAsync(false)||ProjectIsDirty))return;}
        if(!PreservationAllowsUse){await PreserveBeforeCloseAsync();closeApproved=true;Close();return;}
        var acceptedProject=edits.Project;
        // If the project changed while recovery was being cleared, the close is dropped so the
        // newer edits are not closed over without a prompt.
        await ClearRecoveryAsync();if(!ReferenceEquals(acceptedProject,edits.Project))return;
        // Preservation is checked again because it may have changed during the awaits above.
        if(!PreservationAllowsUse)await PreserveBeforeCloseAsync();
        closeApproved=true;Close();}catch(Exception ex){status.Text=Loc.T("Ui.CouldNotSave")+": "+Loc.Error(ex);}finally{closePending=false;}}
    Task<int> AskCloseAsync(){
        var dialog=new Window{Name="UnsavedProjectDialog",Title=Loc.T("Close.Title"),Width=470,SizeToContent=SizeToContent.Height,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Avalonia.Media.Brush.Parse("#152330")};
        var root=new StackPanel{Margin=new Thickness(22),Spacing=18};
        root.Children.Add(new TextBlock{Text=Loc.T("Close.Message"),TextWrapping=Avalonia.Media.TextWrapping.Wrap,Foreground=Avalonia.Media.Brush.Parse("#E5EDF3")});
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Right};
        Button Add(string label,int value){var b=new Button{Content=Loc.T(label),MinWidth=100};b.Click+=(_,_)=>dialog.Close(value);buttons.Children.Add(b);return b;}
        // Buttons appear as Discard, Cancel, Save, and each closes the dialog with its own value.
        Button cancel=null;Add("Close.Discard",2);cancel=Add("Ui.Cancel",0);Add("Close.Save",1);root.Children.Add(buttons);dialog.Content=root;
        dialog.KeyDown+=(_,e)=>{if(e.Key==Key.Escape){e.Handled=true;dialog.Close(0);}};
        // Escape and the initial focus on Cancel make cancelling the default; closing the dialog
        // without a button returns default(int), which is also 0.
        dialog.Opened+=(_,_)=>cancel.Focus();return dialog.ShowDialog<int>(this);
    }
}
