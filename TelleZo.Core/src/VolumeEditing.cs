/*
 * Edits a project's volume automation without mutating it: manual gain points on songs and
 * envelope points on the transitions between songs, plus an undo/redo history. Each edit builds a
 * new project with `with`, raises the version to at least 8 and returns a commit pairing the
 * before and after projects. Transition moves clamp the requested beat twice: first to the span of
 * the song's segments, then between the neighbouring points on the same side. Before that, they
 * can pin neighbouring automation into the envelope. VolumeEditHistory applies commits and swaps
 * Before/After on undo and redo.
 */
namespace TelleZo.Core;

public static class VolumeEditing
{
    /// <summary>
    /// Sorts by time, finds the first selected point and clamps between its neighbours' times,
    /// unbounded where there is no neighbour. Example: times 1, 4, 9 with 4 selected and 10
    /// requested gives 9. Throws if nothing is selected.
    /// </summary>
    public static double ClampPointTime<T>(IEnumerable<T> points, Func<T, bool> selected, Func<T, double> time, double requested)
    {
        var ordered=points.OrderBy(time).ToArray();
        var index=Array.FindIndex(ordered,p=>selected(p));
        if(index<0)throw new KeyNotFoundException("Volume point was not found.");
        var lower=index>0?time(ordered[index-1]):double.NegativeInfinity;
        var upper=index+1<ordered.Length?time(ordered[index+1]):double.PositiveInfinity;
        return Math.Clamp(requested,lower,upper);
    }

    public static VolumeEditCommit MoveManualPoint(PremierProject project,Guid songInstanceId,Guid pointId,double sourceTimeSeconds,double gain)
    {
        var found=false;
        var songs=project.Playlist.Songs.Select(song =>
        {
            if(song.InstanceId!=songInstanceId)return song;
            // With continuous volume the limit comes from ContinuousVolume.EndSource at this
            // song's playlist index; otherwise it is the estimate from SongDuration.
            var duration=project.ContinuousVolume?ContinuousVolume.EndSource(project,project.Playlist.Songs.ToList().FindIndex(s=>s.InstanceId==songInstanceId)):SongDuration(song);
            var updated=song.VolumeAutomation.Select(point=>
            {
                if(point.Id!=pointId)return point;
                found=true;
                // The time is clamped to [0, duration] first, then between the point's neighbours
                // in the unmodified list, so the point cannot pass another one. Gain is kept in
                // [0, 2].
                var clamped=ClampPointTime(song.VolumeAutomation,p=>p.Id==pointId,p=>p.SourceTimeSeconds,Math.Clamp(sourceTimeSeconds,0,duration));
                return point with{SourceTimeSeconds=clamped,Gain=Math.Clamp(gain,0,2)};
            });
            return song with{VolumeAutomation=updated.OrderBy(p=>p.SourceTimeSeconds).ToArray()};
        }).ToArray();
        // found is only set while the lazy Select lambdas run, which happens in the ToArray calls
        // above; this check must stay after them.
        if(!found)throw new KeyNotFoundException($"Volume point {pointId} was not found.");
        // Math.Max raises older versions to 8 and never lowers a newer one.
        var after=project with
        {
            Version=new ProjectVersion(Math.Max(8,project.Version.Value)),
            Playlist=project.Playlist with{Songs=songs}
        };
        return new VolumeEditCommit(project,after);
    }

    public static VolumeEditCommit MoveTransitionPoint(PremierProject project,TransitionId transitionId,VolumePointId pointId,
        double relativeBeat,double gain,bool pinOtherHandles=true)
    {
        // Non-finite beat or gain is rejected before any lookup.
        if(!double.IsFinite(relativeBeat)||!double.IsFinite(gain))throw new ArgumentOutOfRangeException(nameof(relativeBeat));
        var found=false;
        var transitions=project.Playlist.Transitions.Select(transition=>{
            if(transition.Id!=transitionId)return transition;
            // Single throws if the transition lacks this point id, before the found check can
            // report it.
            var selected=transition.VolumeEnvelope.Points.Single(p=>p.Id==pointId);
            // A move within 1e-8 of the current beat and gain leaves the envelope untouched, but
            // still counts as found and still yields a commit.
            if(Math.Abs(selected.RelativeBeat-relativeBeat)<1.0E-08&&Math.Abs(selected.Gain-gain)<1.0E-08)
            {
                found=true;
                return transition;
            }
            // Pinning inserts points at neighbouring automation times that hold the envelope's
            // current gain there. Moving the selected point then reshapes the curve only between
            // those fixed points.
            var isolatedEnvelope=pinOtherHandles?PinOtherHandles(project,transitionId,pointId):transition.VolumeEnvelope;
            var isolated=isolatedEnvelope.Points.Select(point=>
            {
                if(point.Id!=pointId)return point;
                found=true;
                // Only points on the same side bound the move, so Outgoing and Incoming points
                // never block each other. The segment-span clamp is applied before the neighbour
                // clamp.
                var clamped=ClampPointTime(isolatedEnvelope.Points.Where(p=>p.Side==point.Side),p=>p.Id==pointId,p=>p.RelativeBeat,ClampTransitionPointBeat(project,transition.Id,point,relativeBeat));
                return point with{RelativeBeat=clamped,Gain=Math.Clamp(gain,0,2),Mode=VolumePointMode.Manual};
            });
            // Envelopes are stored sorted by side, then by beat.
            var ordered=isolated.OrderBy(p=>p.Side).ThenBy(p=>p.RelativeBeat).ToArray();
            return transition with{VolumeEnvelope=new TransitionVolumeEnvelope(ordered)};
        }).ToArray();
        if(!found)throw new KeyNotFoundException($"Transition volume point {pointId.Value} was not found.");
        var after=project with
        {
            Version=new ProjectVersion(Math.Max(8,project.Version.Value)),
            Playlist=project.Playlist with{Transitions=transitions}
        };
        return new VolumeEditCommit(project,after);
    }

    /// <summary>
    /// Gathers project times from the adjacent song's manual points and from that song's side of
    /// any other transition touching it. Converts them to beats on this transition's gain clock and
    /// adds a manual point wherever the target side has none.
    /// </summary>
    private static TransitionVolumeEnvelope PinOtherHandles(PremierProject project,TransitionId id,VolumePointId selected)
    {
        var transitionIndex=project.Playlist.Transitions.ToList().FindIndex(t=>t.Id==id);
        var transition=project.Playlist.Transitions[transitionIndex];
        var target=transition.VolumeEnvelope.Points.Single(p=>p.Id==selected);
        // An Incoming point belongs to the song after the transition (index transitionIndex+1), and an Outgoing
        // point to the song before it (index transitionIndex).
        var adjacent=transitionIndex+(target.Side==TransitionVolumeSide.Incoming?1:0);
        var song=project.Playlist.Songs[adjacent];
        var gainClock=GainEnvelope(project,transitionIndex);
        var mapping=ProjectMusicalTiming.Mapping(project,adjacent,new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)));
        var projectTimes=song.VolumeAutomation.Select(p=>mapping.ProjectTime(p.SourceTimeSeconds)).ToList();
        // Transitions adjacent-1 and adjacent border the song on either side; this keeps those
        // that exist and are not the one being edited.
        foreach(var i in new[]{adjacent-1,adjacent}.Where(i=>i>=0&&i<project.Playlist.Transitions.Count&&i!=transitionIndex))
        {
            // The transition at index adjacent follows the song, so the song is its Outgoing side;
            // the one before ends into it, so the song is its Incoming side.
            var side=i==adjacent?TransitionVolumeSide.Outgoing:TransitionVolumeSide.Incoming;
            var otherClock=GainEnvelope(project,i);
            projectTimes.AddRange(project.Playlist.Transitions[i].VolumeEnvelope.Points.Where(p=>p.Side==side)
                .Select(p=>otherClock.TimeAtBeat(p.RelativeBeat)));
        }
        var points=transition.VolumeEnvelope.Points.ToList();
        foreach(var time in projectTimes)
        {
            var beat=gainClock.BeatAtTime(time);
            // The 1e-06 tolerance keeps an existing point from being duplicated. The new point
            // copies the envelope's current gain at that beat.
            if(!points.Any(p=>p.Side==target.Side&&Math.Abs(p.RelativeBeat-beat)<1.0E-06))
                points.Add(new TransitionVolumePoint(VolumePointId.New(),target.Side,beat,transition.VolumeEnvelope.GainAt(target.Side,beat),VolumePointMode.Manual));
        }
        return new TransitionVolumeEnvelope(points.OrderBy(p=>p.Side).ThenBy(p=>p.RelativeBeat).ToArray());
    }

    /// <summary>
    /// Builds a two-point tempo map for transition i. It runs from the placement at the outgoing
    /// song's BPM (OutBpm, else OriginalBpm) to placement plus the default duration at the incoming
    /// BPM. Needs songs i and i+1 to exist.
    /// </summary>
    private static TransitionGainEnvelope GainEnvelope(PremierProject project,int i)
    {
        var outgoing=project.Playlist.Songs[i];var incoming=project.Playlist.Songs[i+1];var transition=project.Playlist.Transitions[i];
        return new TransitionGainEnvelope(transition.PlacementSeconds,new[]{
            new TempoMapPoint(transition.PlacementSeconds,outgoing.OutBpm??outgoing.OriginalBpm),
            new TempoMapPoint(transition.PlacementSeconds+TransitionGainEnvelope.DefaultDurationSeconds(outgoing.OutBpm??outgoing.OriginalBpm,incoming.InBpm??incoming.OriginalBpm),incoming.InBpm??incoming.OriginalBpm)},
            TransitionGainEnvelope.DefaultTransitionBeats);
    }

    /// <summary>
    /// Limits a beat, relative to the transition's placement, to the span of the side's song
    /// segments on the project tempo clock. The bounds widen to include the point's current beat,
    /// so a point already outside is not snapped. Example: segments 10..42 qn, placement beat 30,
    /// current 15, request 20 gives 15. Min/Max throw if the song has no segments.
    /// </summary>
    public static double ClampTransitionPointBeat(PremierProject project,TransitionId transitionId,TransitionVolumePoint point,double requested)
    {
        var index=project.Playlist.Transitions.ToList().FindIndex(t=>t.Id==transitionId);
        if(index<0)throw new KeyNotFoundException("Transition was not found.");
        var song=project.Playlist.Songs[index+(point.Side==TransitionVolumeSide.Incoming?1:0)];
        var segments=SongSegmentEditing.State(project).Segments.Where(s=>s.Reference.Source.InstanceId==song.InstanceId).ToArray();
        var clock=new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        var placementBeat=clock.BeatsAt(project.Playlist.Transitions[index].PlacementSeconds);
        var firstBeat=segments.Min(s=>s.StartProjectQn)-placementBeat;
        var lastBeat=segments.Max(s=>s.EndProjectQn())-placementBeat;
        return Math.Clamp(requested,Math.Min(firstBeat,point.RelativeBeat),Math.Max(lastBeat,point.RelativeBeat));
    }

    /// <summary>
    /// There is no existence check; an unknown song or point still yields a commit with only the
    /// version changed.
    /// </summary>
    public static VolumeEditCommit DeleteManualPoint(PremierProject project,Guid songInstanceId,Guid pointId)
    {
        var songs=project.Playlist.Songs.Select(song=>song.InstanceId!=songInstanceId
            ?song
            :song with{VolumeAutomation=song.VolumeAutomation.Where(point=>point.Id!=pointId).ToArray()}).ToArray();
        var after=project with
        {
            Version=new ProjectVersion(Math.Max(8,project.Version.Value)),
            Playlist=project.Playlist with{Songs=songs}
        };
        return new VolumeEditCommit(project,after);
    }

    public static VolumeEditCommit DeleteTransitionPoint(PremierProject project,TransitionId transitionId,VolumePointId pointId)
    {
        // First throws if the transition or point is missing.
        var transition=project.Playlist.Transitions.First(item=>item.Id==transitionId);
        var target=transition.VolumeEnvelope.Points.First(point=>point.Id==pointId);
        var sideCount=transition.VolumeEnvelope.Points.Count(point=>point.Side==target.Side);
        // Each side must keep at least two points, so a side that has exactly two refuses
        // deletion.
        if(sideCount<=2)throw new InvalidOperationException("Cada lado da transição precisa manter pelo menos dois pontos de volume.");
        var transitions=project.Playlist.Transitions.Select(item=>item.Id!=transitionId
            ?item
            :item with{VolumeEnvelope=new TransitionVolumeEnvelope(
                item.VolumeEnvelope.Points.Where(point=>point.Id!=pointId).ToArray())}).ToArray();
        var after=project with
        {
            Version=new ProjectVersion(Math.Max(8,project.Version.Value)),
            Playlist=project.Playlist with{Transitions=transitions}
        };
        return new VolumeEditCommit(project,after);
    }

    public static VolumeEditCommit ResetTransitionAutomatic(PremierProject project,TransitionId transitionId)
    {
        if(!project.Playlist.Transitions.Any(transition=>transition.Id==transitionId))
            throw new KeyNotFoundException($"Transition {transitionId.Value} was not found.");

        var transitions=project.Playlist.Transitions.Select(transition=>transition.Id!=transitionId
            ?transition
            :transition with{VolumeEnvelope=TransitionVolumeEnvelope.Automatic()}).ToArray();
        var after=project with
        {
            Version=new ProjectVersion(Math.Max(8,project.Version.Value)),
            Playlist=project.Playlist with{Transitions=transitions}
        };
        return new VolumeEditCommit(project,after);
    }

    /// <summary>
    /// Estimates length as the last beat time plus one beat interval. The interval is the last grid
    /// gap, or 60/BPM with fewer than two beats. The result is never below 32 beats at the original
    /// BPM. Example: 120 BPM, last beat at 100 s, gap 0.5 gives 100.5; with no beats the result is
    /// 16.
    /// </summary>
    private static double SongDuration(SongInstance song)
    {
        var beatDuration=song.BeatGrid.Beats.Count>1
            ?song.BeatGrid.Beats[^1].SourceTime.TotalSeconds-song.BeatGrid.Beats[^2].SourceTime.TotalSeconds
            :60.0/song.OriginalBpm;
        var fromBeats=(song.BeatGrid.Beats.LastOrDefault()?.SourceTime.TotalSeconds??0)+beatDuration;
        return Math.Max(60.0*32/song.OriginalBpm,fromBeats);
    }
}

/// <summary>
/// Holds the current project with undo and redo stacks of commits; undo and redo swap in the stored
/// Before or After project.
/// </summary>
public sealed class VolumeEditHistory
{
    private readonly Stack<VolumeEditCommit> undo=new();
    private readonly Stack<VolumeEditCommit> redo=new();

    public VolumeEditHistory(PremierProject project){Project=project;}
    public PremierProject Project{get;private set;}
    public int UndoCount=>undo.Count;
    public int RedoCount=>redo.Count;

    /// <summary>
    /// Toggling audio changes only the current project and records nothing in either stack.
    /// </summary>
    public void SetAudioPremier(bool enabled){Project=Project with{AudioPremierEnabled=enabled};}
    /// <summary>
    /// Replacing the project from outside discards all history, since old commits would no longer
    /// match it.
    /// </summary>
    public void Synchronize(PremierProject value){Project=value;undo.Clear();redo.Clear();}
    public void Apply(VolumeEditCommit commit)
    {
        Project=commit.After;
        undo.Push(commit);
        // A new edit invalidates the redo chain.
        redo.Clear();
    }
    public bool Undo()
    {
        if(!undo.TryPop(out var commit))return false;
        // The current AudioPremierEnabled flag is carried over, so undo and redo never revert that
        // toggle.
        Project=commit.Before with{AudioPremierEnabled=Project.AudioPremierEnabled};
        redo.Push(commit);
        return true;
    }
    public bool Redo()
    {
        if(!redo.TryPop(out var commit))return false;
        Project=commit.After with{AudioPremierEnabled=Project.AudioPremierEnabled};
        undo.Push(commit);
        return true;
    }
}
