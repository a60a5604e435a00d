/*
 * Builds the calibration window around a GridCalibrationDraft and a waveform control that edits
 * it. Each change runs through Refresh, which pushes the draft's state to the apply button, the
 * text, the toggle styling, the metronome, and subscribers of GridPreviewChanged. Audio is created
 * only on first playback. A 40 ms timer polls its position into the waveform, and the seek slider
 * follows it in both directions under a guard flag. Apply closes with a GridCalibrationResult,
 * cancel or Escape closes with no result, and closing stops the timer and disposes the audio.
 */
using TelleZo.Core;
using TelleZo.Localization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
namespace TelleZo.App;
/// <summary>
/// Passed to Close when apply is pressed; Bpm is the draft's analyzer BPM, not the grid BPM.
/// </summary>
public sealed record GridCalibrationResult(BeatGrid Grid,double Bpm);
public sealed class GridCalibrationWindow:Window
{
    /// <summary>
    /// Raised by Refresh with the draft grid only while the draft has no error, so listeners keep
    /// the last good grid.
    /// </summary>
    public event Action<BeatGrid>? GridPreviewChanged;
    public GridCalibrationDraft Draft{get;}
    public SourceCalibrationWaveform Waveform{get;}
    public GridCalibrationWindow(string source,BeatGrid grid,double bpm,float[] peaks,double duration,ILibraryPreviewAudioFactory? audioFactory=null)
    {
        Title=Loc.T("Ui.CalibrateMasterBeat")+" — "+Path.GetFileNameWithoutExtension(source);Width=1100;Height=520;MinWidth=850;MinHeight=480;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.Parse("#101a22"));Foreground=Brushes.LightGray;
        Draft=new(grid,bpm);
        Waveform=new(Draft,peaks,duration){Name="SourceCalibrationWaveform",MinHeight=180};
        var hint=new TextBlock{Text=Loc.T("Ui.MasterCalibrationHint"),TextWrapping=TextWrapping.Wrap,Margin=new(12,8)};
        var details=new TextBlock{Margin=new(12,6)};
        var apply=new Button{Name="ApplyGridCalibration",Content=Loc.T("Ui.Apply"),IsEnabled=false};
        var cancel=new Button{Name="CancelGridCalibration",Content=Loc.T("Ui.Cancel")};
        var reset=new Button{Name="ResetGridCalibration",Content=Loc.T("Ui.RestoreOriginalMasterBeats")};
        var fit=new Button{Content=Loc.T("Ui.FIT")};
        var play=new Button{Name="CalibrationPlay",Content=Loc.T("Ui.PreviewSource")};
        var reposition=new ToggleButton{Name="RepositionGrid",Content=Loc.T("Ui.RepositionGrid")};
        var manual=new ToggleButton{Name="ManualGrid",Content=Loc.T("Ui.ManualGrid")};
        var progress=new TextBlock{VerticalAlignment=VerticalAlignment.Center,Margin=new(8,0)};
        var seek=new Slider{Name="CalibrationSeek",Minimum=0,Maximum=duration,Margin=new(12,0)};
        // Stays null until the first Toggle, so SyncMetronome and seeks do nothing before playback
        // starts.
        ILibraryPreviewAudio? audio=null;var click=new ToggleButton{Name="CalibrationClick",Content=Loc.T("Ui.CalibrationClick")+": ON",IsChecked=true};
        void SyncMetronome()
        {
            // Each beat becomes a (seconds, flag) pair whose flag is 1 for master beats and 0
            // otherwise; with click off the metronome gets an empty list.
            var masters=Draft.Grid.MasterBeats.Select(m=>m.BeatIndex).ToHashSet();
            audio?.SetMetronome(click.IsChecked==true?[.. Draft.Grid.Beats.Select(b=>(b.SourceTime.TotalSeconds,masters.Contains(b.Index)?1:0))]:[]);
        }
        click.IsCheckedChanged+=(_,_)=>{click.Content=Loc.T("Ui.CalibrationClick")+(click.IsChecked==true?": ON":": OFF");SyncMetronome();};
        reposition.IsCheckedChanged+=(_,_)=>
        {
            // Reposition and manual mode exclude each other: turning one on unchecks the other and
            // ends or begins manual mode to match.
            Waveform.CancelDrag();Waveform.RepositionGrid=reposition.IsChecked==true;if(reposition.IsChecked==true)
            {
                manual.IsChecked=false;Draft.EndManual();
            }
            Refresh();
        };
        manual.IsCheckedChanged+=(_,_)=>
        {
            Waveform.CancelDrag();if(manual.IsChecked==true)
            {
                reposition.IsChecked=false;
                Draft.BeginManual();
            }
            else Draft.EndManual();
            Refresh();
        };
        // The syncing flag stops the slider's own value change from feeding back into
        // SelectPosition.
        bool syncing=false;void Sync(){syncing=true;seek.Value=Waveform.Playhead;syncing=false;}
        Waveform.TransportChanged+=Sync;
        seek.PropertyChanged+=(_,e)=>{if(e.Property==RangeBase.ValueProperty&&!syncing)Waveform.SelectPosition(seek.Value);};
        void Refresh()
        {
            apply.IsEnabled=Draft.CanApply;
            // Counts the reference indices that the draft flags as outliers, for the details text.
            var outliers=Enumerable.Range(0,Draft.References.Count).Count(Draft.IsOutlier);
            details.Text=Draft.Error??Loc.T("Ui.MasterCalibrationDetails",Draft.References.Count,outliers,Draft.Bpm,Draft.GridBpm);
            hint.Text=Waveform.RepositionGrid?Loc.T("Ui.RepositionGridHint"):Draft.ManualMode?Loc.T("Ui.ManualGridHint"):Loc.T("Ui.MasterCalibrationHint");
            reposition.Background=new SolidColorBrush(Color.Parse(Waveform.RepositionGrid?"#146b82":"#253745"));
            Waveform.Cursor=new(Waveform.RepositionGrid?StandardCursorType.SizeWestEast:StandardCursorType.Arrow);
            SyncMetronome();Waveform.InvalidateVisual();if(Draft.Error is null)GridPreviewChanged?.Invoke(Draft.Grid);
        }
        // A waveform edit made in manual mode forces the manual toggle on and reposition off
        // before refreshing.
        Waveform.Changed+=()=>{if(Draft.ManualMode){reposition.IsChecked=false;manual.IsChecked=true;}Refresh();};
        reset.Click+=(_,_)=>{Waveform.CancelDrag();Draft.Reset();Refresh();};
        fit.Click+=(_,_)=>Waveform.Fit();
        apply.Click+=(_,_)=>{if(Draft.CanApply)Close(new GridCalibrationResult(Draft.Grid,Draft.Bpm));};
        cancel.Click+=(_,_)=>Close();
        // Seconds are turned into a sample position by multiplying by the preview sample rate and
        // rounding.
        Waveform.SeekRequested+=seconds=>audio?.Seek((ulong)Math.Round(seconds*LibraryPreviewSession.SampleRate));
        void Toggle()
        {
            // Any failure while creating or driving the audio is shown in the details line instead
            // of being thrown.
            try
            {
                // Uses the native factory unless one was passed in.
                audio??=(audioFactory??new NativeLibraryPreviewAudioFactory()).Create(source);
                SyncMetronome();
                if(audio.State==Audio.Interop.NativePlaybackState.Playing)
                {
                    // On pause the playhead is set from the audio's actual position, so it stays
                    // where sound stopped.
                    audio.Pause();Waveform.UpdateTransport(audio.Position/(double)LibraryPreviewSession.SampleRate);
                }
                else
                {
                    // Playback resumes from the waveform playhead, which may have moved while
                    // paused.
                    audio.Seek((ulong)Math.Round(Waveform.Playhead*LibraryPreviewSession.SampleRate));audio.Play();
                }
            }
            catch(Exception x){details.Text=Loc.Error(x);}
        }
        play.Click+=(_,_)=>Toggle();
        var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(40)};
        // Lets the tick after playback stops still read the position once, so the final frame is
        // shown.
        bool wasPlaying=false;
        timer.Tick+=(_,_)=>
        {if(audio is not null&&(audio.State==Audio.Interop.NativePlaybackState.Playing||wasPlaying))Waveform.UpdateTransport(audio.Position/(double)LibraryPreviewSession.SampleRate);wasPlaying=audio?.State==Audio.Interop.NativePlaybackState.Playing;progress.Text=$"{TimeSpan.FromSeconds(Waveform.Playhead):mm\\:ss\\.fff} / {TimeSpan.FromSeconds(duration):mm\\:ss}";play.Content=wasPlaying?Loc.T("Ui.PauseSource"):Loc.T("Ui.PreviewSource");};
        Opened+=(_,_)=>timer.Start();
        Closed+=(_,_)=>{timer.Stop();audio?.Dispose();};
        // Ignores key repeat so holding Space toggles only once; it is cleared on key up and when
        // the window loses focus.
        bool spaceHeld=false;
        // Tunnel routing lets the window see keys before the focused control; L is swallowed with
        // no action.
        AddHandler(KeyDownEvent,(_,e)=>
        {
            if(e.Key==Key.Escape)
            {
                // Escape first cancels an active drag and closes only if there was none.
                if(!Waveform.CancelDrag())Close();
                e.Handled=true;
            }
            else if(e.Key==Key.Space)
            {
                e.Handled=true;
                if(!spaceHeld){spaceHeld=true;Toggle();}
            }
            else if(e.Key==Key.L)e.Handled=true;
        },RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent,(_,e)=>{if(e.Key==Key.Space){spaceHeld=false;e.Handled=true;}},RoutingStrategies.Tunnel);
        Deactivated+=(_,_)=>spaceHeld=false;
        progress.Text=$"00:00.000 / {TimeSpan.FromSeconds(duration):mm\\:ss}";
        var top=new StackPanel{Margin=new(8,4)};
        // Top row holds the transport controls, second row the editing and closing buttons.
        foreach(var row in new Control[][]{[play,click,progress,fit],[reposition,manual,reset,cancel,apply]})
        {
            var panel=new WrapPanel{Orientation=Orientation.Horizontal};
            foreach(var child in row)
            {
                child.Margin=new(4);
                if(child is Button b){b.Foreground=Brushes.LightGray;b.Background=new SolidColorBrush(Color.Parse("#253745"));}
                panel.Children.Add(child);
            }
            top.Children.Add(panel);
        }
        // Rows hold, in order, the hint, the waveform taking the remaining height, the seek
        // slider, the details, and the button rows.
        var layout=new Grid{RowDefinitions=new("Auto,*,Auto,Auto,Auto")};
        layout.Children.Add(hint);Grid.SetRow(Waveform,1);layout.Children.Add(Waveform);Grid.SetRow(seek,2);layout.Children.Add(seek);Grid.SetRow(details,3);layout.Children.Add(details);Grid.SetRow(top,4);layout.Children.Add(top);Content=layout;
        // Aligns the slider and the UI with the draft's initial state before the window is shown.
        Sync();
        Refresh();
    }
}
