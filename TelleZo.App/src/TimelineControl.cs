/*
 * Draws an Avalonia timeline of songs in lanes: lane backgrounds and time grid, transition bands,
 * song waveforms with beat grids and volume curves, in/out lines, loop and edge previews, labels,
 * the playhead and lane headers. Edits are reported through events, or for labels through a new
 * project passed to LabelsChanged, rather than by changing the layout directly. The many private
 * fields hold the state of pointer gestures that the press, move and release handlers share.
 * Losing pointer capture cancels every gesture kind. Assigning a different layout cancels the
 * gestures whose state refers to the old one.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using TelleZo.Core;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using Loc = TelleZo.Localization.Loc;
namespace TelleZo.App;
public sealed partial class TimelineControl:Control
{
 /// <summary>
 /// The cancel calls run only when a different instance is assigned, because the check is by
 /// reference, so an equal but distinct layout still cancels them. They also run once from the
 /// constructor, when currentLayout is still null, so each must tolerate having no active gesture.
 /// </summary>
 TimelineLayout currentLayout;public TimelineLayout Layout{get=>currentLayout;set{ if(!ReferenceEquals(currentLayout,value)){CancelEdgeTrim();CancelMaskedVolume();CancelLoopExtension();CancelVolumeSegment();CancelPlannedOut();hoverVolumeLine=null;} currentLayout=value;}}public InOutLinePreview PreviewLine{get;set;}public double PlayheadSeconds{get;set;}
 public bool VolumeSnapEnabled{get;set;}=true;
 bool rhythmicAccentEnabled=true;
 public bool RhythmicAccentEnabled
 {
  get=>rhythmicAccentEnabled;
  set
  {
   // Returning early on an unchanged value avoids a redraw when the same setting is applied again.
   if(rhythmicAccentEnabled==value)return;
   rhythmicAccentEnabled=value;
   InvalidateVisual();
  }
 }
 double measurementY=30;
 readonly HashSet<int> monitoringMutedLanes=[];
 public int SnapBeatStep{get;set;}=1;public bool MusicalSnapEnabled{get;set;}=true;
 bool lightWaveforms;
 public bool LightWaveforms
 {
  get=>lightWaveforms;
  set
  {
   if(lightWaveforms==value)return;
   lightWaveforms=value;
   InvalidateVisual();
  }
 }
 /// <summary>
 /// Planned-out and in/out line drag state: the press point, press time and the line's time when
 /// the drag began, plus the transition under the press.
 /// </summary>
 TimelineSong plannedOutDrag;MusicalTuple? plannedOutCandidate;double? plannedOutCandidateSeconds;bool draggingOut,outDragActive;Point outPress;double outPressTime,outOriginalTime;TransitionId outPressedTransition;bool draggingIn;double inPressTime,inOriginalTime;
 ManualVolumeDragProjection? manualVolumeProjection;TimelineSong? manualVolumeSong;TransitionVolumeDragProjection? transitionVolumeProjection;
 Guid? selectedManualPointId;VolumePointId? selectedTransitionPointId;Guid? hoverManualPointId;VolumePointId? hoverTransitionPointId;IPointer? capturedPointer;
 FinalVolumeDrag? finalVolumeDrag;VolumePointId? selectedFinalVolumePoint;VolumePointId? hoverFinalVolumePoint;
 MaskedVolumeDrag? maskedVolumeDrag;VolumeLineDrag? volumeSegmentDrag;TimelineLayout? volumeSegmentPreview;VolumeLine? hoverVolumeLine;
 EdgeGesture edgeGesture;double edgeCandidate;bool edgeMoved;
 bool showLabelCards;LabelEvent? draggedLabel;LabelEvent? labelDraftBeforeDrag;PremierProject? labelDragBefore;IPointer? labelPointer;Guid? labelDragSong;double labelPressX,labelGrabOffset;bool labelHasMoved;
 Control? labelLayer;TimelineTimeRuler? timeRuler;
 public event Action<double>? SeekRequested;
 public event Action<double>? PlayFromRequested;
 public event Action<Guid,double,double>? VolumePointAddRequested;
 public event Action<Guid,Guid>? VolumePointDeleteRequested;
 public event Action<Guid,Guid,double,double>? VolumePointDragStarted;public event Action<Guid,Guid,double,double>? VolumePointDragMoved,VolumePointDragCompleted;public event Action? VolumePointDragCanceled;
 public event Action<TransitionId,VolumePointId>? TransitionVolumePointDeleteRequested;
 public event Action<TransitionId,VolumePointId,double,double>? TransitionVolumePointDragStarted,TransitionVolumePointDragMoved,TransitionVolumePointDragCompleted;public event Action? TransitionVolumePointDragCanceled;
 public event Action<Guid>? SongSelected;
 /// <summary>
 /// The calibrate item is always present. The restore item is added only when the song has a manual
 /// calibration or an automatic master phase. Both handlers capture the song's InstanceId at the
 /// time the menu is built.
 /// </summary>
 public ContextMenu CreateCalibrationMenu(SongInstance song)
 {
  var item=new MenuItem{Header=Loc.T("Ui.CalibrateMasterBeat"),Name="CalibrateMasterBeat"};
  item.Click+=(_,_)=>GridCalibrationRequested?.Invoke(song.InstanceId);
  var items=new List<MenuItem>{item};
  if(song.BeatGrid.Calibration is not null||song.BeatGrid.AutomaticMasterPhase is not null)
  {
   var original=new MenuItem{Header=Loc.T("Ui.RestoreOriginalMasterBeats"),Name="RestoreOriginalMasterBeats"};
   original.Click+=(_,_)=>MasterBeatResetRequested?.Invoke(song.InstanceId);
   items.Add(original);
  }
  return new ContextMenu{ItemsSource=items};
 }
 public event Action<Guid>? GridCalibrationRequested;
 public event Action<Guid>? MasterBeatResetRequested;
 public event Action<TransitionId>? TransitionSelected;
 public event Action<Guid,MusicalTuple,double?>? PlannedOutChangeRequested;public Func<bool>? CanEditPlannedOut{get;set;}public bool IsPlanningOut=>plannedOutDrag is not null;
 public event Action<TransitionId,double>? OutDragStarted;public event Action<double>? OutDragMoved;public event Action? OutDragCompleted,OutDragCanceled;public event Action<TransitionId,double>? InDragStarted;public event Action<double>? InDragMoved;public event Action? InDragCompleted,InDragCanceled;
 public event Action<double,double>? WheelZoomRequested;
 public string SegmentActionName{get;private set;}=Loc.T("Ui.EditSegment");
 public TimelineControl(TimelineLayout layout)
 {
  Layout=layout;ClipToBounds=true;Focusable=true;
  PointerPressed+=OnPointer;PointerMoved+=OnMoved;
  // The cursor is reset only when nothing holds capture, so a drag cursor persists while a gesture
  // is still captured.
  PointerExited+=(_,e)=>{if(e.Pointer.Captured is null)Cursor=new Cursor(StandardCursorType.Arrow);};
  // Capture loss is the common cancel path, so every gesture kind is rolled back here, including
  // ones the Layout setter leaves alone, such as label, range and individual-volume drags.
  PointerCaptureLost+=(_,_)=>{CancelLabelDrag();CancelRangePreview();CancelEdgeTrim();CancelMaskedVolume();CancelLoopExtension();CancelVolumeSegment();CancelIndividualVolume();CancelPlannedOut();};
  PointerReleased+=OnReleased;PointerWheelChanged+=OnWheel;KeyDown+=OnKey;
 }
 public override void Render(DrawingContext context)
 {
  ScenePaintCount++;
  // Layout is read once, so the whole frame is drawn from a single instance.
  var layout=Layout;
  base.Render(context);
  double width=Bounds.Width,height=Bounds.Height;
  context.FillRectangle(new SolidColorBrush(Color.Parse("#0f171e")),new Rect(Bounds.Size));
  // Reserves 28 pixels and splits the rest evenly. For example, a 428-pixel-high control with four
  // lanes gives 100 per lane. DrawLanes and DrawSong recompute per-lane heights with LaneHeight,
  // so this value mainly sizes the transition bands.
  double laneHeight=(height-28)/TimelineLayout.LaneCount;
  DrawLanes(context,width,laneHeight);
  // The clip excludes the header column so that timeline content cannot paint over it. The headers
  // are drawn after the clip is popped.
  using(context.PushClip(new Rect(TimelineLayout.LaneHeaderWidth,0,Math.Max(0,width-TimelineLayout.LaneHeaderWidth),height)))
  {
   foreach(var transition in layout.Transitions)
   {
    double start=layout.TimeToX(transition.StartSeconds,width),end=layout.TimeToX(transition.EndSeconds,width);
    // Each band starts at y 14 and spans all lanes, with a minimum width of 2 pixels so that very
    // short transitions stay visible.
    context.FillRectangle(new SolidColorBrush(Color.FromArgb(32,67,180,190)),new Rect(start,14,Math.Max(2,end-start),laneHeight*TimelineLayout.LaneCount-4));
   }
   foreach(var visible in EdgePreviewSongs())
   {
    int index=layout.Songs.ToList().FindIndex(s=>s.Song.InstanceId==visible.Song.InstanceId);
    var (from,to)=EdgePreviewBounds(visible);
    // Songs whose preview bounds are empty or inverted are skipped.
    if(to<=from)continue;
    double left=layout.TimeToX(from,width),right=layout.TimeToX(to,width);
    var rect=new Rect(left,LaneTop(visible.Lane),Math.Max(0,right-left),LaneHeight(visible.Lane)-4);
    using(context.PushClip(new RoundedRect(rect,3)))DrawSong(context,layout,index,width,laneHeight,visible);
    context.DrawRectangle(new Pen(Brush.Parse(LightWaveforms?"#87949c":"#46535d"),0.65),rect,3);
   }
   // When the preview line carries its own volume layout, volume is drawn in this separate pass,
   // and DrawSong skips its own volume drawing so curves are not painted twice.
   if(PreviewLine?.VolumeLayout is not null)
   {
    foreach(var song in layout.VisibleSongs)
    {
     int index=layout.Songs.ToList().FindIndex(s=>s.Song.InstanceId==song.Song.InstanceId);
     double left=layout.TimeToX(song.ProjectStartSeconds,width),right=layout.TimeToX(song.ProjectEndSeconds,width);
     if(right<=left)continue;
     using(context.PushClip(new Rect(left,LaneTop(song.Lane),right-left,LaneHeight(song.Lane)-4)))DrawVolume(context,layout,layout,index,width,song);
    }
   }
   // The selection range is hidden while an edge trim is in progress.
   if(!IsTrimmingEdge)DrawRange(context,laneHeight);
   DrawInternalSegments(context,width);
   for(int i=0;i<layout.Songs.Count;i++)
   {
    var song=layout.Songs[i];
    double top=LaneTop(song.Lane);
    // The vertical extent uses the same 22-pixel insets as the waveform area in DrawSong.
    DrawInOut(context,layout,song,top+22,top+LaneHeight(song.Lane)-22,width,i>0,i<layout.Transitions.Count||song.Song.BeatGrid.Beats.Count>=2);
   }
   DrawLoopPreview(context,laneHeight);
   DrawEdgePreview(context);
   // When a separate label layer exists, the playhead and labels are left out of this pass.
   if(labelLayer is null){DrawPlayhead(context);DrawLabels(context);}
   DrawTimeMeasurement(context);
  }
  DrawLaneHeaders(context);
 }
 void DrawPlayhead(DrawingContext context)
 {
  double x=Layout.TimeToX(PlayheadSeconds,Bounds.Width);
  // A wider black line under the white one keeps the playhead visible against light waveform
  // backgrounds.
  if(LightWaveforms)context.DrawLine(new Pen(Brushes.Black,3.5),new Point(x,0),new Point(x,Bounds.Height));
  context.DrawLine(new Pen(Brushes.White,1.5),new Point(x,0),new Point(x,Bounds.Height));
 }
 void DrawLanes(DrawingContext context,double width,double laneHeight)
 {
  double start=Layout.XToTime(0,width);
  double span=Layout.XToTime(width,width)-start;
  // Picks the power of ten at or below a sixteenth of the visible span, then doubles it until
  // there are at most 24 lines. For example, a 100-second span gives 6.25, which floors to 1, then
  // doubles to 2, 4 and 8, where 12.5 lines is at most 24. The 0.001 floor keeps Log10 defined for
  // a zero or negative span.
  double step=Math.Pow(10,Math.Floor(Math.Log10(Math.Max(0.001,span/16))));
  while(span/step>24)step*=2;
  var gridPen=new Pen(new SolidColorBrush(Color.FromArgb(13,180,205,216)),0.5);
  for(int lane=0;lane<TimelineLayout.LaneCount;lane++)
  {
   laneHeight=LaneHeight(lane);
   double top=LaneTop(lane);
   context.FillRectangle(new SolidColorBrush(Color.Parse(lane%2==0?"#17232c":"#142029")),new Rect(0,top,width,laneHeight-4));
   // The first line is placed at the first multiple of step at or after the left edge, so grid
   // lines stay fixed to time while scrolling.
   for(double t=Math.Ceiling(start/step)*step;t<start+span;t+=step)
   {
    double x=Layout.TimeToX(t,width);
    context.DrawLine(gridPen,new Point(x,top+20),new Point(x,top+laneHeight-4));
   }
   context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(34,180,205,216)),0.5),new Point(0,top+laneHeight-4),new Point(width,top+laneHeight-4));
   var text=new FormattedText($"{lane+1}",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typeface.Default,10,new SolidColorBrush(Color.FromArgb(105,190,207,216)));
   context.DrawText(text,new Point(7,top+7));
  }
 }
 void DrawSong(DrawingContext context,TimelineLayout layout,int songIndex,double width,double laneHeight,TimelineSong? visible=null)
 {
  var song=visible??layout.Songs[songIndex];
  laneHeight=LaneHeight(song.Lane);
  double top=LaneTop(song.Lane);
  double waveTop=top+22,waveBottom=top+laneHeight-22;
  // Waveform height is clamped to between 12 and 42 pixels, whatever the lane height.
  double waveHeight=Math.Max(12,Math.Min(42,waveBottom-waveTop));
  double left=layout.TimeToX(song.ProjectStartSeconds,width),right=layout.TimeToX(song.ProjectEndSeconds,width);
  if(LightWaveforms)
  {
   // In light mode the selected song gets a slightly different fill from the others, and
   // transition overlaps are tinted within the song's own bounds.
   context.FillRectangle(Brush.Parse(layout.SelectedSongInstanceId==song.Song.InstanceId?"#e5edf2":"#f5f5f2"),new Rect(left,top,Math.Max(0,right-left),laneHeight-4));
   foreach(var transition in layout.Transitions)
   {
    double from=Math.Max(left,layout.TimeToX(transition.StartSeconds,width));
    double to=Math.Min(right,layout.TimeToX(transition.EndSeconds,width));
    if(to>from)context.FillRectangle(new SolidColorBrush(Color.FromArgb(35,20,110,120)),new Rect(from,top,to-from,laneHeight-4));
   }
  }
  DrawWaveform(context,layout,song,left,right,top,waveTop,waveBottom,waveHeight,width);
  DrawBeatGrid(context,layout,song,top,waveBottom,width);
  // Volume is skipped here when Render's preview pass draws it instead.
  if(PreviewLine?.VolumeLayout is null)DrawVolume(context,layout,layout,songIndex,width,song);
 }
 const string LabelSongKey="premier.label.songInstance.v1";
 Guid? labelInsertionSong;
 Action? labelPopupCleanup;
 Popup? labelPopup;
 NumericUpDown? labelZone;
 ComboBox? labelLoad;
 TextBox? labelMethod;
 string? labelMethodPreset;
 bool choosingMethod;
 TextBlock? labelError;
 TextBlock? labelTime;
 TextBlock? labelTempo;
 PremierProject? labelBefore;
 /// <summary>
 /// Returns false without change when CanEditLabels reports false, when the project has been
 /// replaced since the edit began (compared by reference), or when no label has the id. A null
 /// CanEditLabels allows the edit. SingleOrDefault throws if two labels share the id.
 /// </summary>
 public bool SavePreviewLabelEdit(PremierProject expected,Guid id,decimal zone,string load,string method)
 {
  if(CanEditLabels?.Invoke()==false||!ReferenceEquals(expected,Layout.Project))return false;
  var label=Layout.Project.Labels.SingleOrDefault(l=>l.LabelId==id);if(label is null)return false;
  var edited=LabelEditing.Edit(label,zone,load,method);
  // When the technique text is unchanged, the label's existing preset id is carried over, so the
  // preset link survives an edit that did not touch the method.
  if(label.Technique==method)edited=edited with{MethodPresetId=label.MethodPresetId};
  // A new project is built with only the matching label replaced. Layout.Project itself is not
  // modified, and LabelsChanged receives the new project.
  var next=Layout.Project with{Labels=Layout.Project.Labels.Select(l=>l.LabelId==id?edited:l).ToArray()};
  CancelLabelEdit();LabelsChanged?.Invoke(next);InvalidateLabels();return true;
 }
 public const int MaximumDragLoopCopies=128;
 /// <summary>
 /// Loop-extension gesture state: the range being extended, a segment clipboard reference, a layout
 /// snapshot, the pointer offset and the scroll position saved at press.
 /// </summary>
 SongRange loopRange;SongSegmentClipboard loopReference;TimelineLayout loopLayout;bool loopPointerDown;double loopPointerOffset,loopSavedScroll;
 /// <summary>
 /// Range-selection gesture state: the song, its range before the gesture, the press point and the
 /// time anchor the range grows from.
 /// </summary>
 TimelineSong rangeSong;SongRange rangeBefore;Point rangePointerStart;double rangeAnchor;bool rangePointerDown;
 (double? Beat,Guid? Song,int Lane)insertionBefore;
}
