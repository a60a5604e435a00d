/*
 * Edits transition placements and their OUT and IN musical anchors, and undoes those edits.
 * EditOut and EditIn change one transition in a copied list and build an UndoRecord. The MoveOut
 * and MoveIn methods clamp the request, settle the placement against a tempo map that the
 * placement itself shifts, then carry the change into the project's segments. Restore replays undo
 * records, first reversing any coverage repairs made after an IN move.
 */
using System;using System.Collections.Generic;using System.Linq;namespace TelleZo.Core;public static class TransitionEditing
{
 /// <summary>Moves the outgoing musical anchor to the displayed screen edge; this solves IN/OUT overlap.</summary>
 public static (MusicalTuple Target,double ProjectSeconds) ClampOutTarget(PremierProject project,TransitionId id,MusicalTuple target,double projectSeconds)
 {
  // The song at the same index as the transition is the one whose OUT this transition is.
  int index=IndexOf(project.Playlist.Transitions,id);var song=project.Playlist.Songs[index];
  // This is the song's IN anchor: for the first song, a tuple resolved from its beat grid; for
  // later songs, the previous transition's IN.
  var inAnchor=index==0?MusicalSnapService.Resolve(song.BeatGrid,0,false,0.65,1):project.Playlist.Transitions[index-1].In.Current;
  double inTime=index==0?ProjectMusicalTiming.Mapping(project,index).ProjectTime(0):project.Playlist.Transitions[index-1].PlacementSeconds;
  // An OUT at or before the song's IN time (1e-6 slack) is replaced by the IN anchor and IN time,
  // so OUT never lands before IN. Without segments, the same happens for an OUT at or before the
  // IN anchor in source time.
  if(projectSeconds<=inTime+1e-6 || (project.Segments is null&&target.SourceTimeSeconds<=inAnchor.SourceTimeSeconds+1e-6))return(inAnchor,inTime);
  return(target,projectSeconds);
 }

 public static (PremierProject Project,UndoRecord Undo) MoveOutToExactTarget(PremierProject project,TransitionId id,MusicalTuple target,double? occurrenceProjectSeconds=null)
 {
  var oldOut=project.Playlist.Transitions.FirstOrDefault(t=>t.Id==id)??throw new KeyNotFoundException($"Transition {id} was not found.");
  int songIndex=project.Playlist.Transitions.ToList().FindIndex(t=>t.Id==id);
  // Without segments, the song maps linearly. With segments, a caller-given occurrence time is
  // used if present; otherwise the mapping of the segment found at the current OUT placement is
  // used.
  double desired=project.Segments is null?ProjectMusicalTiming.Mapping(project,songIndex).ProjectTime(target.SourceTimeSeconds):occurrenceProjectSeconds??SongSegmentEditing.MappingAt(project,songIndex,oldOut.PlacementSeconds).ProjectTime(target.SourceTimeSeconds);
  var clamped=ClampOutTarget(project,id,target,desired);target=clamped.Target;desired=clamped.ProjectSeconds;
  // With segments, the target is held as a project beat because the tempo map changes as the
  // placement moves.
  double targetBeat=new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)).BeatsAt(desired),occurrenceBeforeSeconds=desired;
  double lowerBound=songIndex==0?ProjectMusicalTiming.Mapping(project,0).ProjectTime(0):project.Playlist.Transitions[songIndex-1].PlacementSeconds;
  // This is a fixed-point iteration: apply a trial placement, rebuild the tempo map from it,
  // recompute where the target lands, and repeat until the change is under 1e-8. A desired time at
  // or below the previous transition's placement skips the loop entirely. After the 256th
  // unsettled round the method throws without returning a changed project.
  for(int attempt=0;desired>lowerBound+1e-6&&attempt<256;attempt++)
  {
   var trial=EditOut(project.Playlist.Transitions,id,target,desired);
   PremierProject trialProject=project with{Playlist=project.Playlist with{Transitions=trial.Transitions}};
   MusicalTempoClock trialMusicalClock=new(ProjectMusicalTiming.TempoPoints(trialProject));
   double actual=project.Segments is null
    ? ProjectMusicalTiming.Mapping(trialProject,songIndex,trialMusicalClock).ProjectTime(target.SourceTimeSeconds)
    : trialMusicalClock.TimeAtBeat(targetBeat);
   if(Math.Abs(actual-desired)<1e-8)break;
   desired=actual;if(attempt==255)throw new InvalidOperationException("OUT musical placement did not converge; project unchanged.");
  }
  // The final edit starts from the original transitions. Segments are then carried for the OUT
  // side, and the undo keeps the prior segments and the clamped requested time.
  var edit=EditOut(project.Playlist.Transitions,id,target,desired);
  var updated=project with{Playlist=project.Playlist with{Transitions=edit.Transitions}};
  return(SongSegmentEditing.CarryTransitionEdit(project,updated,songIndex,TransitionSide.Out),edit.Undo with{SegmentsBefore=project.Segments,OccurrenceBeforeSeconds=occurrenceBeforeSeconds});
 }
 public static PremierProject UndoOut(PremierProject project,UndoRecord undo)=>Restore(project,undo);
 /// <summary>Moves IN by editing the outgoing transition on the same project timeline segments.</summary>
 public static (PremierProject Project,UndoRecord Undo) MoveInToExactTarget(PremierProject project,TransitionId id,MusicalTuple target)=>MoveInToExactTarget(project,id,target,null);

 public static (PremierProject Project,UndoRecord Undo) MoveInToExactTarget(PremierProject project,TransitionId id,MusicalTuple target,double? occurrenceProjectSeconds)
 {int songIndex=IndexOf(project.Playlist.Transitions,id)+1;double desired=occurrenceProjectSeconds??SongSegmentEditing.MappingAt(project,songIndex,project.Playlist.Transitions[songIndex-1].PlacementSeconds).ProjectTime(target.SourceTimeSeconds);var clamped=ClampInTarget(project,id,target,desired);target=clamped.Target;desired=clamped.ProjectSeconds;
  var edit=EditIn(project.Playlist.Transitions,id,target);var updated=project with{Playlist=project.Playlist with{Transitions=edit.Transitions}};
  // After the IN segments are carried, FollowIn re-places the incoming song's OUT on the
  // occurrence it had. Those moves are stored as coverage repairs so that undo reverses them
  // first.
  updated=SongSegmentEditing.CarryTransitionEdit(project,updated,songIndex-1,TransitionSide.In,desired);
  var fixedAudio=TransitionAudioCoverage.FollowIn(project,updated,songIndex,desired);
  return (fixedAudio.Project,edit.Undo with{SegmentsBefore=project.Segments,CoverageRepairs=fixedAudio.Undo});}

 /// <summary>Clamps IN so it cannot overtake the incoming song's own OUT.</summary>
 public static (MusicalTuple Target,double ProjectSeconds) ClampInTarget(PremierProject project,TransitionId id,MusicalTuple target,double projectSeconds)
 {
  int songIndex=IndexOf(project.Playlist.Transitions,id)+1;
  var outOccurrence=TransitionAudioCoverage.OutOccurrence(project,songIndex);
  // With no OUT occurrence, for example when the incoming song is the last one, there is nothing
  // to clamp against.
  if(outOccurrence is null)return(target,projectSeconds);
  var outgoing=project.Playlist.Transitions[songIndex];
  double oldOut=outOccurrence.Mapping(new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project))).ProjectTime(outgoing.Out.Current.SourceTimeSeconds);
  // If the requested time is past the song's current OUT time, IN is pinned to OUT's own tuple and
  // time.
  return projectSeconds<=oldOut?(target,projectSeconds):(outgoing.Out.Current,oldOut);
 }

 public static PremierProject UndoIn(PremierProject project,UndoRecord undo)=>Restore(project,undo);
 static PremierProject Restore(PremierProject project,UndoRecord undo)
 {
  // Coverage repairs are undone newest first, before the edit that caused them, so each one runs
  // on the state it produced.
  foreach(var repair in undo.CoverageRepairs.Reverse())project=Restore(project,repair);
  var restored=project with{Playlist=project.Playlist with{Transitions=Undo(project.Playlist.Transitions,undo)}};
  // Stored segments are restored as a whole. Without them, segments are re-derived by carrying the
  // reverted transition.
  if(undo.SegmentsBefore is not null)return restored with{Segments=undo.SegmentsBefore};
  return SongSegmentEditing.CarryTransitionEdit(project,restored,IndexOf(project.Playlist.Transitions,undo.EditedTransitionId),undo.Side);
 }

 public static (IReadOnlyList<Transition> Transitions,UndoRecord Undo) EditOut(IReadOnlyList<Transition> transitions,TransitionId id,MusicalTuple target,double newPlacementSeconds)
 {
  int index=IndexOf(transitions,id);Transition before=transitions[index];double delta=newPlacementSeconds-before.PlacementSeconds;
  var updated=transitions.ToArray();updated[index]=before with{Out=before.Out.Select(target),PlacementSeconds=newPlacementSeconds};
  var suffix=new List<SuffixPlacement>();
  // Every later transition moves by the same delta, and its old and new placements are logged.
  // Example: placements 10, 20 and 30 with the first moved to 12 become 12, 22 and 32, with suffix
  // entries 20 to 22 and 30 to 32.
  for(int i=index+1;i<updated.Length;i++){double old=updated[i].PlacementSeconds;updated[i]=updated[i] with{PlacementSeconds=old+delta};suffix.Add(new(updated[i].Id,old,old+delta));}
  return(updated,new(id,TransitionSide.Out,before.Out.Current,target,before.PlacementSeconds,newPlacementSeconds,new(suffix)));
 }

 public static (IReadOnlyList<Transition> Transitions,UndoRecord Undo) EditIn(IReadOnlyList<Transition> transitions,TransitionId id,MusicalTuple target)
 {
  int index=IndexOf(transitions,id);Transition before=transitions[index];var updated=transitions.ToArray();updated[index]=before.EditIn(target);
  // An IN edit keeps the placement, so the before and after seconds are equal and no suffix is
  // recorded.
  return(updated,new(id,TransitionSide.In,before.In.Current,target,before.PlacementSeconds,before.PlacementSeconds,new(Array.Empty<SuffixPlacement>())));
 }

 public static IReadOnlyList<Transition> Undo(IReadOnlyList<Transition> transitions,UndoRecord undo)
 {
  var copy=transitions.ToArray();int index=IndexOf(copy,undo.EditedTransitionId);Transition restored=copy[index];
  // Only the edited side's selection is reverted, and placement is reset only for OUT edits. Each
  // logged suffix transition then gets its before placement back.
  copy[index]=undo.Side==TransitionSide.Out?restored with{Out=restored.Out.Select(undo.Before),PlacementSeconds=undo.PlacementBefore}:restored with{In=restored.In.Select(undo.Before)};
  foreach(var suffix in undo.Suffix.Placements){int i=IndexOf(copy,suffix.TransitionId);copy[i]=copy[i] with{PlacementSeconds=suffix.BeforeSeconds};}
  return copy;
 }

 /// <summary>A real node is shared when time, position, and tempo agree. A conflicting node at the same time is not silently moved.</summary>
 public static TempoNode ResolveSharedTempoNode(IReadOnlyList<TempoNode> nodes,double timelineSeconds,double bpm,bool linear)
 {var sameTime=nodes.Where(n=>Math.Abs(n.TimelineSeconds-timelineSeconds)<=1e-6).ToArray();var exact=sameTime.SingleOrDefault(n=>n.IsCompatibleAt(timelineSeconds,bpm,linear));return exact??(sameTime.Length==0?new TempoNode(TempoNodeId.New(),timelineSeconds,bpm,linear):throw new InvalidOperationException("Conflicting tempo node at this timeline position."));}
 /// <summary>
 /// This is a linear search by Id; a missing id throws KeyNotFoundException rather than returning
 /// -1.
 /// </summary>
 static int IndexOf(IReadOnlyList<Transition> transitions,TransitionId id){for(int i=0;i<transitions.Count;i++)if(transitions[i].Id==id)return i;throw new KeyNotFoundException($"Transition {id} was not found.");}
}
