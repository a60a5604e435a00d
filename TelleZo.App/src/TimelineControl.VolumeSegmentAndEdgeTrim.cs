/*
 * Handles three pointer interactions of the timeline: dragging a volume segment up or down,
 * trimming a song's start or end edge, and placing label cards. PrepareCombinedSegment rewrites a
 * segment's end targets and the prepared project, so that a segment crossing a transition edits
 * the transition envelope and reports the extra gain drawn at each end. MoveVolumeSegment turns
 * each pointer position into a commit stored in volumeSegmentDrag, along with previews and
 * projections. CompleteVolumeSegment or CancelVolumeSegment ends the drag. Edge trims run Begin,
 * Move and Complete or Cancel over edgeGesture, edgeCandidate and edgeMoved, which the preview and
 * draw methods then read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using TelleZo.Audio;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed partial class TimelineControl : Control
{
    /// <summary>
    /// Returns (1,1,false) and leaves line and prepared unchanged when the segment should not be
    /// combined. Otherwise it may swap the line's end targets and replace one transition in
    /// prepared.
    /// </summary>
    private (double LeftFactor, double RightFactor, bool Changed) PrepareCombinedSegment(
        ref VolumeLine line,
        ref PremierProject prepared)
    {
        var segment=line;
        // The index is the position of the line's song instance. It is -1 when no song matches.
        var index=Layout!.Songs.ToList().FindIndex(song=>
            song.Song.InstanceId==segment.Song.Song.InstanceId);
        // The factor at an end is the gain drawn there besides the edited fade: the manual volume
        // at that time times the song's other fade.
        double Around(double x,TransitionVolumeSide edited)=>
            TimelineVolumeCurve.GainAt(segment.Song.Song.VolumeAutomation,TimelineVisualMetrics.SourceTimeAtProjectTime(segment.Song,x),segment.Song.DurationSeconds)
            *TimelineTransitionGain.CompanionGain(Layout,index,edited,x);
        // A segment that starts at or after the planned out-fade's end and ends at the song's
        // project end drops its manual right end. That leaves it a final-point-only segment for
        // the next check.
        if(line.Left?.FinalPointId is not null&&line.Right?.ManualPointId is not null
            &&Layout.PlannedOutVolume is {} tail&&tail.SongIndex==index
            &&line.Start>=tail.EndSeconds-1e-6
            &&Math.Abs(line.End-line.Song.ProjectEndSeconds)<1e-6)
            line=segment=segment with{Right=null};
        // Segments tied only to final out-volume points use the outgoing side and need no envelope
        // points. A zero factor at either end cancels combining, because the drag would divide by
        // it.
        if(line.Left?.FinalPointId is not null&&(line.Right is null||line.Right.FinalPointId is not null)
            ||line.Right?.FinalPointId is not null&&line.Left is null)
        {
            var left=Around(line.Start,TransitionVolumeSide.Outgoing);
            var right=Around(line.End,TransitionVolumeSide.Outgoing);
            return left>0&&right>0?(left,right,true):(1,1,false);
        }
        // Without a transition point at either end the segment scales its own manual points.
        if(Layout.Transitions.Count==0||line.Left?.TransitionId is null&&line.Right?.TransitionId is null)return(1,1,false);
        // The transition at the song's own index is the one after the song, so it is preferred
        // when the right end points at it.
        TransitionId? ideal=index>=0&&index<Layout.Transitions.Count?Layout.Transitions[index].Transition.Id:null;
        var selected=line.Right is not null&&line.Right.TransitionId==ideal&&ideal is not null
            ?ideal
            :line.Left?.TransitionId??line.Right?.TransitionId;
        var transitionIndex=selected is {} chosen
            ?Layout.Transitions.ToList().FindIndex(transition=>transition.Transition.Id==chosen)
            :Math.Min(index,Layout.Transitions.Count-1);
        // Any transition other than the song's own index is taken as the one leading into the
        // song, so its incoming side is edited.
        var side=transitionIndex==index?TransitionVolumeSide.Outgoing:TransitionVolumeSide.Incoming;
        var transition=prepared.Playlist.Transitions[transitionIndex];
        var clock=TimelineTransitionGain.Envelope(Layout,transitionIndex);
        var leftFactor=Around(line.Start,side);
        var rightFactor=Around(line.End,side);
        // A zero factor would make the drag's division by LeftFactor or RightFactor undefined.
        if(leftFactor<=0||rightFactor<=0)return(1,1,false);
        var points=transition.VolumeEnvelope.Points.ToList();
        var aligned=TransitionEnvelopeAlignment.EnsureBoundaryPointIds(points,transition,side);
        var adjusted=transition with{VolumeEnvelope=transition.VolumeEnvelope with{Points=aligned}};
        var adjustedPoints=adjusted.VolumeEnvelope.Points;
        // Gathers every time in project seconds where the drawn curve has a point: manual
        // automation, transition points for this song, and final-volume handles when the planned
        // out-fade belongs to this song.
        var pointTimes=line.Song.Song.VolumeAutomation.Select(p=>TimelineVisualMetrics.ProjectTimeAtSourceTime(segment.Song,p.SourceTimeSeconds)).Concat(
            TimelineTransitionVolumeCurve.PointsForSong(Layout,index)
                .Select(p=>p.ProjectSeconds))
            .Concat(Layout.PlannedOutVolume?.SongIndex==index
                ?FinalVolumeHandles(Layout,Layout,Bounds.Width).Select(h=>h.Time)
                :[]);
        // Mirrors each manual point inside the segment into the envelope, so scaling the envelope
        // keeps the curve's shape between the ends.
        foreach(var at in pointTimes.Where(x=>x>=Math.Min(segment.Start,segment.End)&&x<=Math.Max(segment.Start,segment.End)).Distinct())
            Ensure(at,true,null);
        // This returns the existing manual point when its beat is the boundary beat. Otherwise it
        // appends a new envelope point at the manual point's beat, at the envelope's gain there so
        // the drawn curve is unchanged, or reuses the side's point already on that beat. With no
        // manual point at this time, it reuses the fallback or the boundary point.
        VolumePointTarget Ensure(double x,bool left,VolumePointTarget? fallback)
        {
            // Relative beats count from the transition start, so beat 0 is the boundary of either side.
            var boundary=0d;
            var source=TimelineVisualMetrics.SourceTimeAtProjectTime(segment.Song,x);
            var manual=segment.Song.Song.VolumeAutomation
                .FirstOrDefault(p=>Math.Abs(p.SourceTimeSeconds-source)<1e-9);
            // The boundary point must exist in adjustedPoints. EnsureBoundaryPointIds above is what adds
            // it for this side.
            if(manual is null)return fallback??new(segment.Song.Song.InstanceId,null,transition.Id,adjustedPoints.First(p=>p.Side==side&&p.RelativeBeat==boundary).Id);
            // Example: a manual point 4 beats into the transition clock gives beat 4. No side
            // point exists there, so a new point is appended at GainAt(side,4).
            var beat=clock.BeatAtTime(x)-boundary;
            if(Math.Abs(beat)<1e-6)
                return new(segment.Song.Song.InstanceId,manual.Id);
            if(adjustedPoints.FirstOrDefault(p=>p.Side==side&&Math.Abs(p.RelativeBeat-beat)<1e-9) is {} existing)
                return new(segment.Song.Song.InstanceId,null,transition.Id,existing.Id);
            var id=VolumePointId.New();
            adjustedPoints=adjustedPoints.Append(new(id,side,beat,adjusted.VolumeEnvelope.GainAt(side,beat),VolumePointMode.Manual)).ToList();
            adjusted=adjusted with{VolumeEnvelope=adjusted.VolumeEnvelope with{Points=adjustedPoints.ToArray()}};
            return new(segment.Song.Song.InstanceId,null,transition.Id,id);
        }
        // When an end has no manual point, the line's own target is reused as the fallback.
        var leftTarget=Ensure(line.Start,true,line.Left);
        var rightTarget=Ensure(line.End,false,line.Right);
        // Only the transition at transitionIndex is replaced, so the other transitions stay the same instances.
        prepared=prepared with{Playlist=prepared.Playlist with{Transitions=prepared.Playlist.Transitions.Select(
            (item,i)=>i==transitionIndex?adjusted:item).ToArray()}};
        line=line with{Left=leftTarget,Right=rightTarget};
        return(leftFactor,rightFactor,true);
    }
    /// <summary>
    /// Returns false only when no segment drag is active. The delta is in gain units, so dragging
    /// up by one Amplitude in pixels adds 1.0.
    /// </summary>
    private bool MoveVolumeSegment(Point pointer)
    {
        if(volumeSegmentDrag is not {} drag)return false;
        var delta=(drag.Press.Y-pointer.Y)/drag.Line.Amplitude;
        var left=VolumeSegmentEditing.Gain(drag.Prepared,drag.Line.Left);
        var right=VolumeSegmentEditing.Gain(drag.Prepared,drag.Line.Right);
        // With both gains positive the segment scales proportionally. For example, left 0.5 and
        // delta 0.1 give a factor of 1.2, and a zero left drops to a shift instead.
        var commit=left>0&&right>0
            ?VolumeSegmentEditing.Scale(drag.Prepared,drag.Line.Left,drag.Line.Right,
                Math.Max(0,left+delta)/left)
            :drag.Line.Left==drag.Line.Right
                ?VolumeSegmentEditing.MoveContinuation(drag.Prepared,
                    drag.Line.Left,delta)
                :VolumeSegmentEditing.Move(drag.Prepared,
                    drag.Line.Left,drag.Line.Right,delta);
        // In a combined drag the displayed gain is the stored gain times the end's factor. The new
        // displayed gains are converted back to stored gains before they are written.
        if(drag.Combined)
        {
            var gainLeft=left*drag.LeftFactor;
            var gainRight=right*drag.RightFactor;
            double nextLeft,nextRight;
            if(gainLeft>0&&gainRight>0)
            {
                // The upper bound keeps the larger stored gain at most 2. Example: left 0.5, right
                // 1.0, factors 0.8, delta 0.2 gives r=0.6/0.4=1.5. The stored gains become 0.75
                // and 1.5.
                var r=Math.Clamp((gainLeft+delta)/gainLeft,0,2/Math.Max(left,right));
                nextLeft=gainLeft*r;
                nextRight=gainRight*r;
            }
            else
            {
                // The shift is limited so neither displayed gain goes below zero. 2*factor-gain
                // equals factor*(2-stored), which keeps each stored gain at most 2.
                var d=Math.Clamp(delta,-Math.Min(gainLeft,gainRight),
                    Math.Min(2*drag.LeftFactor-gainLeft,2*drag.RightFactor-gainRight));
                nextLeft=gainLeft+d;
                nextRight=gainRight+d;
            }
            var next=VolumeSegmentEditing.MoveContinuation(drag.Prepared,
                drag.Line.Left,nextLeft/drag.LeftFactor-left).After;
            if(drag.Line.Right!=drag.Line.Left)
                next=VolumeSegmentEditing.MoveContinuation(next,
                    drag.Line.Right,nextRight/drag.RightFactor-right).After;
            commit=new(drag.Prepared,next);
        }
        var newGain=VolumeSegmentEditing.Gain(commit.After,drag.Line.Left);
        // An unchanged gain skips the preview and redraw work on repeated pointer moves.
        if(newGain==drag.Gain)return true;
        // An After equal by reference to Prepared means no edit, so After is set to Before.
        // CompleteVolumeSegment then emits nothing.
        var visibleCommit=new VolumeEditCommit(drag.Before,
            ReferenceEquals(commit.After,drag.Prepared)?drag.Before:commit.After);
        volumeSegmentDrag=drag with{Commit=visibleCommit,Gain=newGain};
        if(drag.Combined)volumeSegmentPreview=new TimelineLayout(visibleCommit.After,1);
        // Final-point targets only refresh the preview layout and skip the manual and transition
        // projections below.
        if(drag.Line.Left.FinalPointId is not null||drag.Line.Right.FinalPointId is not null)
        {
            volumeSegmentPreview=new TimelineLayout(visibleCommit.After,1);
            VolumeSegmentDragPreview?.Invoke(visibleCommit.After);
            InvalidateVisual();
            return true;
        }
        // Gains are split by target kind: manual point ids in one map, transition envelope point
        // ids in the other.
        Dictionary<Guid,double> manual=[];
        Dictionary<VolumePointId,double> automation=[];
        foreach(var target in new[]{drag.Line.Left,drag.Line.Right})
        {
            var value=VolumeSegmentEditing.Gain(commit.After,target);
            if(target.ManualPointId is {} id)manual[id]=value;
            else automation[target.TransitionPointId!.Value]=value;
        }
        if(manual.Count>0)
        {
            // The projection anchors on the first prepared manual point of this song that is one
            // of the dragged ends.
            var point=drag.Prepared.Playlist.Songs.Single(song=>song.InstanceId==drag.Line.Song.Song.InstanceId)
                .VolumeAutomation.First(p=>manual.ContainsKey(p.Id));
            manualVolumeProjection=new(drag.Line.Song.Song.InstanceId,point.Id,point.SourceTimeSeconds,
                manual[point.Id])
            {
                SegmentGains=manual,
                SegmentPoints=commit.After.Playlist.Songs.Single(song=>song.InstanceId==drag.Line.Song.Song.InstanceId).VolumeAutomation
            };
        }
        if(automation.Count>0)
        {
            var target=new[]{drag.Line.Left,drag.Line.Right}.First(target=>target.TransitionPointId is not null);
            var transition=drag.Prepared.Playlist.Transitions.Single(item=>item.Id==target.TransitionId);
            var point=transition.VolumeEnvelope.Points.Single(point=>point.Id==target.TransitionPointId);
            transitionVolumeProjection=new(target.TransitionId!.Value,point.Id,point.RelativeBeat,automation[point.Id])
            {
                SegmentGains=automation
            };
        }
        VolumeSegmentDragPreview?.Invoke(visibleCommit.After);
        InvalidateVisual();
        return true;
    }
    /// <summary>
    /// Applies the release position as a last move before reading the commit. The completed event
    /// fires only when the project actually changed.
    /// </summary>
    private bool CompleteVolumeSegment(Point pointer)
    {
        if(volumeSegmentDrag is null)return false;
        MoveVolumeSegment(pointer);
        var commit=volumeSegmentDrag.Commit;
        ClearVolumeSegment();
        if(!ReferenceEquals(commit.Before,commit.After))VolumeSegmentDragCompleted?.Invoke(commit);
        return true;
    }
    /// <summary>
    /// Resets all segment drag state and the hover and projections, and releases the pointer
    /// capture.
    /// </summary>
    private void ClearVolumeSegment()
    {
        volumeSegmentDrag=null;volumeSegmentPreview=null;hoverVolumeLine=null;
        manualVolumeProjection=null;transitionVolumeProjection=null;ReleasePointer();Cursor=new(StandardCursorType.Arrow);
        InvalidateVisual();
    }
    private void CancelVolumeSegment()
    {
        if(volumeSegmentDrag is null)return;
        ClearVolumeSegment();VolumeSegmentDragCanceled?.Invoke();
    }
    public bool IsTrimmingEdge => edgeGesture is not null;
    public double? EdgePreviewSeconds => edgeGesture is null ? null : edgeCandidate;
    /// <summary>
    /// Returns null when label editing is refused, a loop is being extended, or a volume point or
    /// segment takes the pointer. Out badges in the lane also take priority.
    /// </summary>
    private EdgeHit? HitSongEdge(Point pointer)
    {
        if(CanEditLabels?.Invoke()==false || IsExtendingLoop || HitVolumePoint(pointer) is not null||HitVolumeSegment(pointer) is not null)return null;
        var lane=LaneAt(pointer.Y);var top=LaneTop(lane);var bottom=top+LaneHeight(lane);
        if(Layout!.Songs.Select((song,index)=>(song,index)).Any(p=>p.index<Layout.Transitions.Count&&p.song.Lane==lane&&HitOutBadge(p.song,pointer)))return null;
        // Edges grab only in the lane band from 22 px below its top to 5 px above its bottom.
        if(pointer.Y<top+22||pointer.Y>bottom-5)return null;
        // In the upper part of that band, an in marker (not on the first song) or an out marker
        // (on songs with a following transition) within 11 px wins over the edge.
        if(pointer.Y<=bottom-22&&Layout.Songs.Select((s,i)=>(s,i)).Any(p=>
            p.s.Lane==lane&&
            (p.i>0&&p.s.InMarkerVisible&&Math.Abs(Layout.TimeToX(p.s.InSeconds,Bounds.Width)-pointer.X)<=11||
            p.i<Layout.Transitions.Count&&p.s.OutMarkerVisible&&Math.Abs(Layout.TimeToX(p.s.OutMarkerSeconds,Bounds.Width)-pointer.X)<=11)))
            return null;
        // Each song instance may show as several visible pieces. Its start edge is the earliest
        // piece start and its end edge the latest piece end, and the nearest edge within 8 px is
        // chosen.
        return Layout!.VisibleSongs.Where(s=>s.Lane==lane&&s.Waveform.SourceDurationSeconds is >0)
            .GroupBy(s=>s.Song.InstanceId)
            .SelectMany(g=>{
                var first=g.MinBy(s=>s.ProjectStartSeconds)!;var last=g.MaxBy(s=>s.ProjectEndSeconds)!;
                return new EdgeHit[]{new(first,true,first.ProjectStartSeconds),new(last,false,last.ProjectEndSeconds)};
            })
            .Where(h=>Math.Abs(Layout.TimeToX(h.Seconds,Bounds.Width)-pointer.X)<=8)
            .MinBy(h=>Math.Abs(Layout.TimeToX(h.Seconds,Bounds.Width)-pointer.X));
    }
    private bool BeginEdgeTrim(Point pointer,IPointer device)
    {
        if(HitSongEdge(pointer) is not {} hit)return false;
        var project=EditProject!;
        // The source duration is required here. HitSongEdge only returns songs whose duration is
        // positive.
        var edit=new SongEdgeTrim(project,hit.Song.Song.InstanceId,hit.Start,hit.Song.Waveform.SourceDurationSeconds!.Value);
        var raw=SongSegmentEditing.StoredState(project).Segments.Where(s=>s.Reference.Source.InstanceId==hit.Song.Song.InstanceId).OrderBy(s=>s.StartProjectQn).ToArray();
        var basis=Layout!.Songs.Single(s=>s.Song.InstanceId==hit.Song.Song.InstanceId);
        // Builds the preview material from the stored segments in start order. The first segment's
        // source start and the last segment's source end are stretched to snapped positions at the
        // song's start and duration, so a drag outward can reveal hidden audio.
        var material=raw.Select((part,i)=>{
            var mapping=part.Mapping(Layout.Clock);
            var source=part.Reference;
            if(i==0)source=source with{Start=MusicalSnapService.Resolve(basis.Song.BeatGrid,0,false,.65)};
            if(i==raw.Length-1)source=source with{End=MusicalSnapService.Resolve(basis.Song.BeatGrid,basis.DurationSeconds,false,.65)};
            return basis with{Segment=part with{Reference=source},Mapping=mapping};
        }).ToArray();
        var visible=Layout.VisibleSongs.Where(s=>s.Song.InstanceId==hit.Song.Song.InstanceId).ToArray();
        // KeepStart and KeepEnd are the current visible extent. The preview clips the material to
        // these on the edge that is not dragged.
        edgeGesture=new(hit,edit,Layout,pointer.X,Layout.PixelsPerSecond(Bounds.Width),material,visible.Min(s=>s.ProjectStartSeconds),visible.Max(s=>s.ProjectEndSeconds));
        edgeCandidate=edit.OriginalSeconds;edgeMoved=false;
        capturedPointer=device;
        device.Capture(this);Cursor=new(StandardCursorType.SizeWestEast);
        return true;
    }
    /// <summary>
    /// A layout change during the gesture cancels it, because the stored scale and material no
    /// longer match.
    /// </summary>
    private bool MoveEdgeTrim(Point pointer)
    {
        if(edgeGesture is not {} gesture)return false;
        if(Layout!=gesture.Layout){CancelEdgeTrim();return true;}
        // Movement under 3 px before the first real move is ignored, so a click does not trim.
        if(!edgeMoved&&Math.Abs(pointer.X-gesture.PressX)<3)return true;
        edgeMoved=true;
        // Pixels become seconds through the scale fixed at press time. Example: 50 px/s and a 100
        // px move propose OriginalSeconds+2, which Resolve may snap.
        edgeCandidate=gesture.Edit.Resolve(gesture.Edit.OriginalSeconds+(pointer.X-gesture.PressX)/gesture.Scale,
            MusicalSnapEnabled,SnapBeatStep);
        InvalidateVisual();return true;
    }
    private bool CompleteEdgeTrim(Point pointer)
    {
        if(edgeGesture is not {} gesture)return false;
        // Moved and the candidate are read before CancelEdgeTrim, which clears edgeMoved.
        MoveEdgeTrim(pointer);var moved=edgeMoved;var seconds=edgeCandidate;CancelEdgeTrim();
        if(moved)
        {
            var edit=gesture.Edit.Apply(seconds,false);
            if(!ReferenceEquals(edit.Before,edit.After))
            {
                SegmentActionName=Loc.T(gesture.Hit.Start?"Ui.TrimSongStart":"Ui.TrimSongEnd");
                // Before is the project of the layout at press time, so the change is reported
                // against the state the gesture began on.
                SegmentEditRequested?.Invoke(edit with{Before=gesture.Layout.Project});
            }
        }
        return true;
    }
    private void CancelEdgeTrim()
    {
        if(edgeGesture is null)return;
        edgeGesture=null;edgeMoved=false;ReleasePointer();Cursor=new(StandardCursorType.Arrow);InvalidateVisual();
    }
    /// <summary>
    /// While a moved trim is shown, the trimmed song's visible pieces are replaced by the full
    /// material.
    /// </summary>
    private IEnumerable<TimelineSong> EdgePreviewSongs()
    {
        if(edgeGesture is not {} gesture||!edgeMoved)return Layout!.VisibleSongs;
        return Layout!.VisibleSongs.Where(s=>s.Song.InstanceId!=gesture.Hit.Song.Song.InstanceId).Concat(gesture.Material);
    }
    private (double Start,double End) EdgePreviewBounds(TimelineSong song)
    {
        var start=song.ProjectStartSeconds;var end=song.ProjectEndSeconds;
        // A start trim clips the material to the range from the candidate to KeepEnd, and an end
        // trim to the range from KeepStart to the candidate.
        if(edgeGesture is {} gesture&&edgeMoved&&song.Song.InstanceId==gesture.Hit.Song.Song.InstanceId)
        {
            start=Math.Max(start,gesture.Hit.Start?edgeCandidate:gesture.KeepStart);
            end=Math.Min(end,gesture.Hit.Start?gesture.KeepEnd:edgeCandidate);
        }
        return(start,end);
    }
    private void DrawEdgePreview(DrawingContext context)
    {
        if(edgeGesture is not {} gesture||!edgeMoved)return;
        // The marker spans the same lane band that HitSongEdge accepts.
        var x=Layout!.TimeToX(edgeCandidate,Bounds.Width);var top=LaneTop(gesture.Hit.Song.Lane);
        context.DrawLine(new Pen(Brush.Parse("#c7ef55"),1.5),new(x,top+22),
            new(x,top+LaneHeight(gesture.Hit.Song.Lane)-5));
    }
    public bool ShowLabelCards { get=>showLabelCards; set{showLabelCards=value;InvalidateLabels();} }
    /// <summary>
    /// Returns no cards when they are hidden or the control is under 130 px wide. Labels are placed
    /// left to right so earlier cards claim their spots first.
    /// </summary>
    public IReadOnlyList<(LabelEvent Label,Rect Bounds)> LabelCards()
    {
        List<(LabelEvent Label,Rect Bounds)> cards=[];
        if(!ShowLabelCards||Bounds.Width<130)return cards;
        foreach(var label in TimelineLabels.OrderBy(LabelX))
        {
            var x=LabelX(label);if(x<0||x>Bounds.Width)continue;
            // A 124 by 48 card is centered on the label, kept 2 px inside the edges, and set 52 px
            // above the label's top.
            var cardX=Math.Clamp(x-62,2,Bounds.Width-126);
            var cardY=Math.Max(2,LabelTop(label)-52);
            var candidate=new Rect(cardX,cardY,124,48);
            var attempts=0;
            // On overlap with a placed card (plus a 2 px margin), the search walks a grid of 128
            // px columns and 52 px rows below cardY. Example: width 400 gives 3 columns, so
            // attempt 3 starts row 1. After 1000 attempts the last candidate is kept even if it
            // overlaps.
            while(cards.Any(p=>p.Bounds.Inflate(2).Intersects(candidate))&&attempts<1000)
            {
                var column=attempts%Math.Max(1,(int)(Bounds.Width/128));
                var row=attempts/Math.Max(1,(int)(Bounds.Width/128));
                candidate=new(2+column*128,Math.Max(2,cardY)+row*52,124,48);
                attempts++;
            }
            cards.Add((label,candidate));
        }
        return cards;
    }
}
