/*
 * Draws label markers and summary cards on the timeline, and handles clicking, dragging, editing
 * and deleting them. Every drag keeps the project it started from, and the drag is cancelled once
 * Layout.Project is replaced. Each move snaps the label through LabelAnchoring and shows a preview
 * time, but only the drop raises LabelsChanged with a new project. An open editor draft follows
 * the drag and is then updated from the committed label. Painting goes to a separate label layer
 * when one exists, so a drag does not repaint the whole control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using TelleZo.Core;
using TelleZo.Localization;
using TelleZo.Project;

namespace TelleZo.App;

public sealed partial class TimelineControl : Control
{
    /// <summary>
    /// Each card shows three text rows at offsets 3, 17 and 31: zone with RPM (a dash when there is
    /// no RPM), then load, then method.
    /// </summary>
    private void DrawLabelCards(DrawingContext context){foreach(var (label,rect) in LabelCards()){var metadata=LabelEditing.Derive(Layout.Project,label);context.FillRectangle(Brush.Parse("#202837"),rect,4);context.DrawRectangle(new Pen(Brush.Parse("#75618e"),.7),rect,4);DrawLabelLine($"Z{label.Zone} · {metadata.Rpm?.ToString("0.#",Loc.Culture)??"—"} RPM",3,Brush.Parse("#dcc2ff"),context,rect);DrawLabelLine(LocalizedLabels.Load(label),17,Brush.Parse("#bdc8d6"),context,rect);DrawLabelLine(LocalizedLabels.Method(label),31,Brush.Parse("#bdc8d6"),context,rect);}}

    /// <summary>
    /// Holds the snapped preview time while a drag is under way. It stays null until the pointer
    /// passes the move threshold, and it is cleared by StopLabelPointer.
    /// </summary>
    public double? LabelDragSeconds { get; private set; }

    /// <summary>
    /// The label being dragged is placed at its preview time, so it moves before any project change
    /// is committed.
    /// </summary>
    private double LabelX(LabelEvent label)=>Layout.TimeToX(draggedLabel?.LabelId==label.LabelId&&LabelDragSeconds is{} seconds?seconds:LabelEditing.Time(Layout.Project,label),Bounds.Width);
    /// <summary>
    /// A null CanEditLabels allows editing, because only an explicit false blocks it. The grab
    /// offset keeps the marker from jumping so its centre sits under the pointer. The project and
    /// the matching draft are kept so the drop or a cancel can compare or restore them.
    /// </summary>
    private void BeginLabelDrag(LabelEvent label,Point point,IPointer pointer){if(CanEditLabels?.Invoke()==false)return;label=AttachLabelSong(label,LabelSong(label)?.Song.InstanceId);if(LabelEditorOpen&&LabelDraft?.LabelId!=label.LabelId)CancelLabelEdit();draggedLabel=label;labelDragBefore=Layout.Project;labelDraftBeforeDrag=LabelDraft?.LabelId==label.LabelId?LabelDraft:null;labelPressX=point.X;labelGrabOffset=point.X-LabelX(label);labelHasMoved=false;labelDragSong=LabelSong(label)?.Song.InstanceId;labelPointer=pointer;pointer.Capture(this);Focus();}
    /// <summary>
    /// The drag is cancelled if the project was swapped while it ran. Moves under 3 px from the
    /// press count as a click. The time is clamped to the project length, snapped, and read back,
    /// so the preview shows the snapped value and not the raw pointer time.
    /// </summary>
    private bool MoveLabelDrag(Point point){if(draggedLabel is null)return false;if(!ReferenceEquals(labelDragBefore,Layout.Project)||CanEditLabels?.Invoke()==false) {CancelLabelDrag();return true;}if(!labelHasMoved&&Math.Abs(point.X-labelPressX)<3)return true;labelHasMoved=true;var seconds=Math.Clamp(Layout.XToTime(point.X-labelGrabOffset,Bounds.Width),0,Layout.ProjectDurationSeconds);var updated=LabelAnchoring.Attach(Layout.Project,draggedLabel with{AutomaticBoundary=null},seconds,labelDragSong,SnapBeatStep);seconds=LabelEditing.Time(Layout.Project,updated);LabelDragSeconds=seconds;Cursor=new Cursor(StandardCursorType.SizeWestEast);if(LabelDraft?.LabelId==draggedLabel.LabelId){LabelDraft=LabelAnchoring.Attach(Layout.Project,LabelDraft with{AutomaticBoundary=null},seconds,labelDragSong,SnapBeatStep);UpdateLabelReadouts();PositionLabelPopup();}InvalidateLabels();return true;}
    /// <summary>
    /// The last move can cancel the drag, so draggedLabel is checked again. The fields are copied
    /// before StopLabelPointer clears them. With no movement the drop acts as a click and opens the
    /// editor. LabelsChanged fires only for a label that already existed and whose time changed by
    /// more than 1e-9, so an uncommitted draft is never written. The draft keeps its other edits
    /// but takes the new anchor fields.
    /// </summary>
    private bool EndLabelDrag(Point point){if(draggedLabel is null)return false;MoveLabelDrag(point);if(draggedLabel is null)return true;var original=draggedLabel;var before=labelDragBefore!;var draftBefore=labelDraftBeforeDrag;var moved=labelHasMoved;var target=LabelDragSeconds;StopLabelPointer();if(!moved||target is null){if(!LabelEditorOpen)OpenLabel(original);return true;}var updated=LabelAnchoring.Attach(Layout.Project,original with{AutomaticBoundary=null},target.Value,labelDragSong,1);if(before.Labels.Any(l=>l.LabelId==original.LabelId)&&Math.Abs(LabelEditing.Time(before,original)-target.Value)>1e-9)LabelsChanged?.Invoke(before with{Labels=before.Labels.Select(l=>l.LabelId==original.LabelId?updated:l).ToArray()});if(LabelEditorOpen&&LabelDraft?.LabelId==original.LabelId){var committed=Layout.Project.Labels.FirstOrDefault(l=>l.LabelId==original.LabelId)??updated;LabelDraft=(draftBefore??original) with{Timestamp=committed.Timestamp,ProjectQn=committed.ProjectQn,BeatAnchor=committed.BeatAnchor,AutomaticBoundary=committed.AutomaticBoundary};labelBefore=Layout.Project;UpdateLabelReadouts();PositionLabelPopup();labelZone?.Focus();}InvalidateLabels();return true;}
    /// <summary>
    /// The pointer is copied before its field is cleared, and capture is released after all drag
    /// state is reset.
    /// </summary>
    private void StopLabelPointer(){draggedLabel=null;labelDragBefore=null;labelDraftBeforeDrag=null;LabelDragSeconds=null;labelHasMoved=false;var pointer=labelPointer;labelPointer=null;pointer?.Capture(null);Cursor=null;}
    /// <summary>
    /// A draft being edited gets back its Timestamp and ProjectQn, from the committed label or else
    /// from its own state before the drag.
    /// </summary>
    private void CancelLabelDrag(){if(draggedLabel is null) return;if(labelDraftBeforeDrag is{}draft&&LabelDraft?.LabelId==draft.LabelId){var committed=Layout.Project.Labels.FirstOrDefault(l=>l.LabelId==draft.LabelId)??draft;LabelDraft=draft with{Timestamp=committed.Timestamp,ProjectQn=committed.ProjectQn};labelBefore=Layout.Project;}StopLabelPointer();UpdateLabelReadouts();PositionLabelPopup();if(LabelEditorOpen)labelZone?.Focus();InvalidateLabels();}
    /// <summary>
    /// The readout uses the invariant culture. For example, 75.5 s is shown as 01:15.500. The box
    /// is clamped to stay inside the control, and Math.Max keeps the upper bound at or above 0 when
    /// the control is narrower than the text.
    /// </summary>
    private void DrawLabelDragFeedback(DrawingContext context){if(LabelDragSeconds is not{}seconds)return;var x=Layout.TimeToX(seconds,Bounds.Width);var song=LabelSong(draggedLabel!);var top=LaneTop(song?.Lane??0);context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(145,184,137,255),1),1),new Point(x,top+28),new Point(x,top+(LaneHeight(song?.Lane??0))-4));var bpm=Layout.Clock.BpmAt(seconds);var rpm=LabelEditing.Rpm(bpm);var text=$"{(int)(seconds/60):00}:{seconds%60:00.000}  ·  BPM {bpm:0.0}  ·  RPM {rpm?.ToString("0.#")??"—"}";var formatted=new FormattedText(text,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typeface.Default,11,Brushes.WhiteSmoke);var left=Math.Clamp(x+12,0,Math.Max(0,Bounds.Width-formatted.Width-16));context.DrawRectangle(Brush.Parse("#30213f"),new Pen(LabelBrush),new Rect(left,top+31,formatted.Width+14,formatted.Height+8),4,4);context.DrawText(formatted,new Point(left+7,top+35));}

    public TimelineTimeRuler CreateTimeRuler()=>timeRuler??=new(this);

    internal double LastLabelPaintMs{get;private set;}
    internal long ScenePaintCount{get;private set;}
    /// <summary>
    /// Because this member hides the base with new, only calls made through a TimelineControl
    /// reference also repaint the label layer and update the ruler.
    /// </summary>
    public new void InvalidateVisual(){base.InvalidateVisual();labelLayer?.InvalidateVisual();timeRuler?.UpdateViewport();}

    /// <summary>
    /// The layer takes no hit tests, so pointer input reaches this control underneath it.
    /// </summary>
    public Control CreateLabelLayer()=>labelLayer??=new LabelLayer(this){IsHitTestVisible=false,ClipToBounds=true};
    public void InvalidateLabels(){if(labelLayer is null)InvalidateVisual();else labelLayer.InvalidateVisual();timeRuler?.UpdatePlayhead();}

    /// <summary>
    /// A song stored in the metadata wins. Otherwise, among visible songs covering the label's
    /// time, those whose InSeconds has already passed sort last, and the latest such one is taken.
    /// If no song covers the time, the song with the nearest InSeconds is used.
    /// </summary>
    private TimelineSong? LabelSong(LabelEvent label){if((label.Metadata?.TryGetValue(LabelSongKey,out var value)??false)&&Guid.TryParse(value,out var owner)&&Layout.Songs.FirstOrDefault(s=>s.Song.InstanceId==owner)is{}owned)return owned;var seconds=LabelEditing.Time(Layout.Project,label);return Layout.VisibleSongs.Where(s=>seconds>=s.ProjectStartSeconds&&seconds<=s.ProjectEndSeconds).OrderBy(s=>s.InSeconds<=seconds).ThenBy(s=>s.InSeconds).LastOrDefault()??Layout.Songs.MinBy(s=>Math.Abs(s.InSeconds-seconds));}
    /// <summary>
    /// The metadata is copied into a new dictionary before the owner is set, so the label passed in
    /// is not changed.
    /// </summary>
    private LabelEvent AttachLabelSong(LabelEvent label,Guid? owner){if(owner is null)return label;var metadata=label.Metadata?.ToDictionary(p=>p.Key,p=>p.Value)??new();metadata[LabelSongKey]=owner.Value.ToString("D");return label with{Metadata=metadata};}
    private LabelEvent NewTimelineLabel()=>LabelAnchoring.Attach(Layout.Project,LabelEditing.Create(Layout.Project,LabelInsertionSeconds),LabelInsertionSeconds,labelInsertionSong,SnapBeatStep);
    /// <summary>
    /// When cards are shown, markers are pushed 52 px down, below them.
    /// </summary>
    private double LabelTop(LabelEvent label)=>LaneTop(LabelSong(label)?.Lane??0)+2+(ShowLabelCards?52:0);
    public Rect LabelMarkerBounds(LabelEvent label)=>new(LabelX(label)-8,LabelTop(label),16,26);
    /// <summary>
    /// Cards take priority, and the last one is drawn on top. A miss gives a default tuple whose
    /// Label is null, which falls through to the markers. Among overlapping markers, the one whose
    /// x is closest to the pointer wins.
    /// </summary>
    private LabelEvent? HitLabel(Point point)=>LabelCards().LastOrDefault(c=>c.Bounds.Contains(point)).Label??TimelineLabels.Where(l=>LabelMarkerBounds(l).Contains(point)).MinBy(l=>Math.Abs(LabelX(l)-point.X));

    public event Action<PremierProject>? LabelsChanged;
    public Func<bool>? CanEditLabels { get; set; }
    public double LabelInsertionSeconds { get; private set; }
    public LabelEvent? LabelDraft { get; private set; }
    public bool LabelEditorOpen => labelPopup?.IsOpen==true;
    /// <summary>
    /// A draft shows as its own marker only while its id is not yet in the project, so a new label
    /// appears once.
    /// </summary>
    private IEnumerable<LabelEvent> TimelineLabels{get{var committed=Layout.Project.Labels;var draft=LabelDraft;return committed.Concat(draft is not null&&Layout.Project.Labels.All(l=>l.LabelId!=draft.LabelId)?[draft]:[]);}}
    /// <summary>
    /// The marker is a pin: a 10 px wide top edge, sides down to 8 px, a point at 13 px, and a stem
    /// to 26 px. Markers outside the width are skipped.
    /// </summary>
    private void DrawLabels(DrawingContext context){if(labelDragBefore is not null&&!ReferenceEquals(labelDragBefore,Layout.Project))CancelLabelDrag();DrawLabelCards(context);foreach(var label in TimelineLabels){var x=LabelX(label);var top=LabelTop(label);if(x<0||x>Bounds.Width)continue;context.DrawLine(new Pen(LabelBrush),new Point(x,top+13),new Point(x,top+26));var geometry=new StreamGeometry();using(var path=geometry.Open()){path.BeginFigure(new Point(x-5,top+1),true);path.LineTo(new Point(x+5,top+1));path.LineTo(new Point(x+5,top+8));path.LineTo(new Point(x,top+13));path.LineTo(new Point(x-5,top+8));path.EndFigure(true);}context.DrawGeometry(LabelBrush,new Pen(Brush.Parse("#dcc2ff"),.6),geometry);}DrawLabelDragFeedback(context);if(LabelEditorOpen)PositionLabelPopup();}

    private bool TryLabelPointer(Point point,PointerUpdateKind kind,IPointer pointer){
        // A left press records where a new label would go, and which song in the lane under the
        // pointer covers that time.
        if(kind==PointerUpdateKind.LeftButtonPressed){LabelInsertionSeconds=Math.Max(0,Layout.XToTime(point.X,Bounds.Width));labelInsertionSong=Layout.Songs.LastOrDefault(s=>s.Lane==LaneAt(point.Y)&&LabelInsertionSeconds>=s.ProjectStartSeconds&&LabelInsertionSeconds<=s.ProjectEndSeconds)?.Song.InstanceId;}
        var label=HitLabel(point);
        // Clicking empty space closes an open editor, and the event is passed on unhandled.
        if(label is null){if(LabelEditorOpen)CancelLabelEdit();return false;}
        if(kind==PointerUpdateKind.LeftButtonPressed){if(LabelCards().Any(c=>c.Label.LabelId==label.LabelId&&c.Bounds.Contains(point)))OpenLabel(label);else BeginLabelDrag(label,point,pointer);return true;}
        if(kind!=PointerUpdateKind.RightButtonPressed)return false;
        var edit=new MenuItem{Header=Loc.T("Ui.Edit")};edit.Click+=(_,_)=>OpenLabel(label);
        // Deleting closes the editor first, then raises a project with the label removed.
        var delete=new MenuItem{Header=Loc.T("Ui.Delete")};delete.Click+=(_,_)=>{CancelLabelEdit();LabelsChanged?.Invoke(Layout.Project with{Labels=Layout.Project.Labels.Where(l=>l.LabelId!=label.LabelId).ToArray()});InvalidateLabels();};
        ContextMenu=new ContextMenu{ItemsSource=new[]{edit,delete}};ContextMenu.Open(this);return true;}

    /// <summary>
    /// Nothing happens when the timeline has no songs.
    /// </summary>
    public void AddLabelAtCurrentPosition(){if(Layout.Songs.Count>0)OpenLabel(NewTimelineLabel());}
}
