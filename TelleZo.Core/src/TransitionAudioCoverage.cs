/*
 * Keeps a song's OUT transition on audio that the song's own pasted segments actually supply.
 * OutOccurrence finds which segment occurrence carries the current OUT. FollowIn uses that
 * occurrence after an IN edit to put OUT back on it, and RepairWithUndo moves any OUT that lies
 * past the end of its song's last segment. Both re-place OUT, rebuild the tempo clock from the
 * changed project and repeat until the placement stops moving, giving up after 256 rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TelleZo.Core;
public static class TransitionAudioCoverage
{
 internal static PasteSegment? OutOccurrence(PremierProject project, int songIndex)
 {
  // A song index at or past the transition count has no OUT transition, so there is no occurrence
  // to find.
  if(songIndex>=project.Playlist.Transitions.Count)return null;
  Transition t=project.Playlist.Transitions[songIndex];
  double source=t.Out.Current.SourceTimeSeconds;
  MusicalTempoClock clock=new(ProjectMusicalTiming.TempoPoints(project));
  // Among this song's segments whose source range holds the OUT source time (with 1e-7 slack at
  // both ends), this picks the one whose mapped project time lies nearest the transition's
  // placement. A repeated source passage therefore resolves to the copy that OUT currently sits
  // on.
  return SongSegmentEditing.State(project).Segments.Where(s=>s.Reference.Source.InstanceId==project.Playlist.Songs[songIndex].InstanceId && source>=s.Reference.Start.SourceTimeSeconds-1e-7 && source<=s.Reference.End.SourceTimeSeconds+1e-7).MinBy(s=>Math.Abs(s.Mapping(clock).ProjectTime(source)-t.PlacementSeconds));
 }
 internal static (PremierProject Project,IReadOnlyList<UndoRecord> Undo) FollowIn(PremierProject before,PremierProject after,int songIndex,double requestedInTime)
 {
  PasteSegment? occurrence=OutOccurrence(before,songIndex);
  // Without a carrying occurrence, the IN edit is returned unchanged with no coverage undo.
  if(occurrence is null)return (after,Array.Empty<UndoRecord>());
  Transition oldOut=before.Playlist.Transitions[songIndex];PremierProject current=after;
  // Each round edits from after, not from current, and only target is refined. Moving OUT shifts
  // later placements and the tempo map, which moves the occurrence's project time again.
  for(int i=0;i<256;i++)
  {
   MusicalTempoClock clock=new(ProjectMusicalTiming.TempoPoints(current));
   // The old OUT source time is mapped through the same segment, looked up by Id, under the
   // current round's tempo map.
   double target=SongSegmentEditing.State(current).Segments.Single(s=>s.Id==occurrence.Id).Mapping(clock).ProjectTime(oldOut.Out.Current.SourceTimeSeconds);
   var edit=TransitionEditing.EditOut(after.Playlist.Transitions,oldOut.Id,oldOut.Out.Current,target);
   PremierProject candidate=after with{Playlist=after.Playlist with{Transitions=edit.Transitions}};
   PremierProject inFixed=SongSegmentEditing.CarryTransitionEdit(before,candidate,songIndex-1,TransitionSide.In,requestedInTime);
   PremierProject outFixed=SongSegmentEditing.CarryTransitionEdit(before,candidate,songIndex,TransitionSide.Out);
   // The song's own segments come from the IN carry and all other segments from the OUT carry, so
   // the segment changes from both sides survive in one project.
   if(before.Segments is not null)
   {
    Guid owner=before.Playlist.Songs[songIndex].InstanceId;
    var incomingParts=inFixed.Segments.ToDictionary(s=>s.Id);
    candidate=candidate with{Segments=outFixed.Segments.Select(s=>s.Reference.Source.InstanceId==owner?incomingParts[s.Id]:s).ToArray()};
   }
   // The loop has converged once target matches the placement it was computed from, within 1e-8.
   // The single undo record stores after's segments, so undoing it returns to the post-IN state.
   if(Math.Abs(target-current.Playlist.Transitions[songIndex].PlacementSeconds)<1e-8)return(candidate,new[]{edit.Undo with{SegmentsBefore=after.Segments}});
   current=candidate;
  }
  throw new InvalidOperationException("OUT musical placement did not converge; project unchanged.");
 }
 public static PremierProject Repair(PremierProject project,Guid? songInstanceId=null)=>RepairWithUndo(project,songInstanceId).Project;
 internal static (PremierProject Project,IReadOnlyList<UndoRecord> Undo) RepairWithUndo(PremierProject project,Guid? songInstanceId=null)
 {
  var undo=new List<UndoRecord>();
  for(int i=0;i<project.Playlist.Transitions.Count;i++)
  {
   var clock=new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
   // When songInstanceId is given, only the song with that instance is checked.
   var song=project.Playlist.Songs[i];if(songInstanceId is {} owner&&song.InstanceId!=owner)continue;
   var owned=SongSegmentEditing.State(project).Segments.Where(s=>s.Reference.Source.InstanceId==song.InstanceId).ToArray();
   if(owned.Length==0)continue;
   var final=owned.MaxBy(s=>s.EndProjectQn())!;
   // If the last segment's end, converted from project beats to seconds, reaches the OUT placement
   // within 1e-7, the OUT is covered and left alone.
   if(clock.TimeAtBeat(final.EndProjectQn())>=project.Playlist.Transitions[i].PlacementSeconds-1e-7)continue;
   double lowerBound=i==0?0.0:project.Playlist.Transitions[i-1].PlacementSeconds;var old=project.Playlist.Transitions[i];
   double source=old.Out.Current.SourceTimeSeconds;
   // The carrier is the latest occurrence of the OUT source time that does not start before the
   // previous transition, or before 0 for the first song.
   var carrier=owned.Where(s=>source>=s.Reference.Start.SourceTimeSeconds-1e-7&&source<=s.Reference.End.SourceTimeSeconds+1e-7).Where(s=>s.Mapping(clock).ProjectTime(source)>=lowerBound-1e-7).MaxBy(s=>s.Mapping(clock).ProjectTime(source));
   var target=carrier is null?final.Reference.End:old.Out.Current;
   // With a carrier, OUT keeps its tuple at that occurrence's project beat. Without one, OUT moves
   // to the final segment's end tuple and end beat.
   double projectQn=carrier?.Mapping(clock).ProjectTime(source)is {} projectSecond?clock.BeatsAt(projectSecond):final.EndProjectQn();
   for(int attempt=0;attempt<256;attempt++)
   {
    // The clock is rebuilt on every attempt because each MoveOutToExactTarget step changes
    // placements and therefore the tempo map. Every step's undo is appended in the order applied.
    clock=new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
    double desired=project.Segments is null?ProjectMusicalTiming.Mapping(project,i,clock).ProjectTime(target.SourceTimeSeconds):clock.TimeAtBeat(projectQn);
    if(Math.Abs(desired-project.Playlist.Transitions[i].PlacementSeconds)<1e-8)break;
    var step=TransitionEditing.MoveOutToExactTarget(project,old.Id,target,desired);
    project=step.Project;undo.Add(step.Undo);if(attempt==255)throw new InvalidOperationException("OUT audio coverage did not converge; project unchanged.");
   }
  }
  return(project,undo);
 }
}
