/*
 * Keeps per-song volume automation and outgoing transition envelopes aligned with the musical
 * timeline when segments are deleted or pasted. Each carry method converts every automation point
 * from source seconds to a project beat through the before project's tempo clock and song mapping,
 * shifts or clamps that beat, then converts it back through the after project's clock and mapping.
 * Songs are matched by position, so both projects must list the same songs in the same order.
 */
namespace TelleZo.Core;

using System.Linq;

public static class ContinuousVolume
{
    /// <summary>
    /// Sets the flag once and, for each song instance spread over several segments, runs a
    /// zero-length local CarryPaste one beat past its last segment end, which remaps its points and
    /// can extend its outgoing envelope to that end.
    /// </summary>
    public static PremierProject Upgrade(PremierProject project)
    {
        if (project.ContinuousVolume || project.Segments is null) return project;
        var upgraded = project with { ContinuousVolume = true };
        foreach (var group in SongSegmentEditing.State(project).Segments.GroupBy(s => s.Reference.Source.InstanceId).Where(g => g.Count() > 1))
        {
            upgraded = CarryPaste(upgraded, upgraded, group.Key, group.Max(s => s.EndProjectQn()) + 1d, 0, true);
        }
        return upgraded;
    }

    public static PremierProject CarryDelete(PremierProject before, PremierProject after, Guid owner, double start, double end, bool local)
    {
        if (!before.ContinuousVolume) return after;
        var oldClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(before));
        var newClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(after));
        var songs = after.Playlist.Songs.Select((song, i) =>
        {
            if (local && song.InstanceId != owner) return song;
            var oldMap = ProjectMusicalTiming.Mapping(before, i, oldClock);
            var newMap = ProjectMusicalTiming.Mapping(after, i, newClock);
            var points = before.Playlist.Songs[i].VolumeAutomation.Select(p =>
            {
                var oldBeat = oldClock.BeatsAt(oldMap.ProjectTime(p.SourceTimeSeconds));
                // Points after the cut move back by its length, points inside it collapse onto its
                // start, and earlier ones stay: with start 8 and end 12, beats 14, 10 and 5 become
                // 10, 8 and 5.
                var beat = oldBeat >= end ? oldBeat - (end - start) : oldBeat > start ? start : oldBeat;
                return p with { SourceTimeSeconds = newMap.SourceTime(newClock.TimeAtBeat(beat)) };
            }).ToArray();
            return song with { VolumeAutomation = points };
        }).ToArray();
        return after with { Playlist = after.Playlist with { Songs = songs } };
    }

    public static PremierProject CarryPaste(PremierProject before, PremierProject after, Guid owner, double at, double length, bool local)
    {
        var oldClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(before));
        var newClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(after));
        var songs = after.Playlist.Songs.Select((song, i) =>
        {
            var original = before.Playlist.Songs[i];
            var oldMap = ProjectMusicalTiming.Mapping(before, i, oldClock);
            var newMap = ProjectMusicalTiming.Mapping(after, i, newClock);
            var points = original.VolumeAutomation.Select(p =>
            {
                var beat = oldClock.BeatsAt(oldMap.ProjectTime(p.SourceTimeSeconds));
                // The 1e-8 tolerance lets a point on the paste position move with it: with at 16
                // and length 4, a point at beat 20 lands on 24 and one at 15 stays.
                if ((!local || song.InstanceId == owner) && beat >= at - 1e-8) beat += length;
                return p with { SourceTimeSeconds = newMap.SourceTime(newClock.TimeAtBeat(beat)) };
            }).ToArray();
            return song with { VolumeAutomation = points };
        }).ToArray();
        after = after with { ContinuousVolume = true, Playlist = after.Playlist with { Songs = songs } };
        var index = Array.FindIndex(songs, s => s.InstanceId == owner);
        // No transition at the owner's index means only the automation is carried.
        if (index >= after.Playlist.Transitions.Count) return after;
        var oldEndQn = SongSegmentEditing.State(before).Segments.Where(s => s.Reference.Source.InstanceId == owner).Max(s => s.EndProjectQn());
        var newEndQn = SongSegmentEditing.State(after).Segments.Where(s => s.Reference.Source.InstanceId == owner).Max(s => s.EndProjectQn());
        var transition = after.Playlist.Transitions[index];
        // Two tempo points span the default transition duration, from the outgoing song's out
        // tempo to the incoming song's in tempo, each falling back to the original bpm, so the
        // song's end can be read as a beat relative to the transition.
        var envelope = new TransitionGainEnvelope(transition.PlacementSeconds, [new TempoMapPoint(transition.PlacementSeconds, songs[index].OutBpm ?? songs[index].OriginalBpm), new TempoMapPoint(transition.PlacementSeconds + TransitionGainEnvelope.DefaultDurationSeconds(songs[index].OutBpm ?? songs[index].OriginalBpm, songs[index + 1].InBpm ?? songs[index + 1].OriginalBpm), songs[index + 1].InBpm ?? songs[index + 1].OriginalBpm)], TransitionGainEnvelope.DefaultTransitionBeats);
        var beat = envelope.BeatAtTime(newClock.TimeAtBeat(newEndQn));
        var existing = transition.VolumeEnvelope.Points.Where(p => p.Side == TransitionVolumeSide.Outgoing).OrderBy(p => p.RelativeBeat).ToArray();
        // Stops when a paste did not push the owner's end later, when there is no outgoing point,
        // or when the new end is not past the last outgoing point.
        if ((length > 0 && newEndQn <= oldEndQn + 1e-8) || existing.Length == 0 || beat <= existing[^1].RelativeBeat + 1e-8) return after;
        var oldEndBeat = envelope.BeatAtTime(oldClock.TimeAtBeat(oldEndQn));
        var last = existing[^1];
        // A last point beyond relative beat 32 sitting on the old end is moved to the new end;
        // otherwise a manual point with the last gain is appended there.
        var moved = last.RelativeBeat > 32d && Math.Abs(last.RelativeBeat - oldEndBeat) < .00001;
        var pointsAfter = moved ? transition.VolumeEnvelope.Points.Select(p => p.Id == last.Id ? p with { RelativeBeat = beat } : p).ToArray() : transition.VolumeEnvelope.Points.Append(new TransitionVolumePoint(VolumePointId.New(), TransitionVolumeSide.Outgoing, beat, last.Gain, VolumePointMode.Manual)).ToArray();
        return after with { Playlist = after.Playlist with { Transitions = after.Playlist.Transitions.Select((t, i) => i == index ? t with { VolumeEnvelope = new TransitionVolumeEnvelope(pointsAfter) } : t).ToArray() } };
    }

    public static double EndSource(PremierProject project, int index)
    {
        // A song with no segments ends at 0; otherwise its end is the source time of its latest
        // segment end.
        if (!project.ContinuousVolume || project.Segments is null) return ProjectMusicalTiming.SourceDuration(project.Playlist.Songs[index]);
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        var segments = SongSegmentEditing.State(project).Segments.Where(s => s.Reference.Source.InstanceId == project.Playlist.Songs[index].InstanceId).ToArray();
        return segments.Length == 0 ? 0 : ProjectMusicalTiming.Mapping(project, index, clock).SourceTime(clock.TimeAtBeat(segments.Max(s => s.EndProjectQn())));
    }
}
