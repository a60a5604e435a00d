/*
 * Turns a project's playlist into paste segments placed at beat positions (the Qn values), inserts
 * pasted source intervals among them, and converts segments back to seconds. PasteCoreState
 * carries the project together with its segment list between calls. FromProject gives one segment
 * per playlist song. Insert moves every transition, tempo node and label at or after the paste
 * point by the pasted duration and re-solves transition placement. Materialize reads the current
 * project's tempo points to turn each segment's start and end beats into seconds.
 */
namespace TelleZo.Core;
 public sealed record PasteCoreState(PremierProject Project, IReadOnlyList<PasteSegment> Segments);
public sealed record PasteMaterializedSegment(Guid Id, double StartSeconds, double EndSeconds, SongMusicalMapping Mapping);
public static class MusicalPaste
{
    /// <summary>
    /// Largest gap in seconds allowed between a transition's stored placement and where the rebuilt
    /// clock puts its target beat before Rematerialize accepts a pass.
    /// </summary>
    public const double PlacementToleranceSeconds = 0.00000001;
    /// <summary>
    /// Segments whose Used() result is null are dropped by OfType, so the output can be shorter
    /// than state.Segments.
    /// </summary>
    public static IReadOnlyList<PasteMaterializedSegment> Materialize(PasteCoreState state) { var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(state.Project)); return state.Segments.Select(s => s.Used()).OfType<PasteSegment>().Select(s => new PasteMaterializedSegment(s.Id, clock.TimeAtBeat(s.StartProjectQn), clock.TimeAtBeat(s.EndProjectQn()), s.Mapping(clock))).ToArray(); }
    /// <summary>
    /// Resolve with snapping disabled returns the requested seconds unchanged, so each reference
    /// spans source time 0 to the song's full source duration; the segment starts at the beat where
    /// the song's mapping puts source time 0.
    /// </summary>
    public static PasteCoreState FromProject(PremierProject project) { var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)); var segments = project.Playlist.Songs.Select((song, i) => { var mapping = ProjectMusicalTiming.Mapping(project, i, clock); var reference = new PasteSourceReference(song, MusicalSnapService.Resolve(song.BeatGrid, 0,false), MusicalSnapService.Resolve(song.BeatGrid, ProjectMusicalTiming.SourceDuration(song),false)); return new PasteSegment(song.InstanceId, reference, clock.BeatsAt(mapping.ProjectTime(0)), false); }).ToArray(); return new PasteCoreState(project, segments); }
    public static PasteCoreState Insert(PasteCoreState before, PasteSourceReference reference, double pastePointProjectQn, bool preserveOtherSongs = false) {
        var delta = reference.DurationQn(); ValidateInsert(reference, pastePointProjectQn, delta); var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(before.Project));
         // Positions at or after the paste point move by delta; with point 16 and delta 8, beat 16
         // becomes 24 and beat 15.9 stays.
         double Shift(double qn) => qn >= pastePointProjectQn ? qn + delta : qn;
        // Transitions, tempo nodes and labels are read as beats through the old clock before the
        // project changes, because Rematerialize alters the tempo points.
        var targets = before.Project.Playlist.Transitions.Select(t => Shift(clock.BeatsAt(t.PlacementSeconds))).ToArray();
        var nodeQns = before.Project.TempoNodes.Select(n => Shift(clock.BeatsAt(n.TimelineSeconds))).ToArray();
        var labelQns = before.Project.Labels.Select(l => Shift(LabelEditing.Beat(before.Project, l))).ToArray();
        var project = Rematerialize(before.Project, targets);
        var finalClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        // Shifted beats go back to seconds through the clock rebuilt after placement; the index i
        // pairs each node and label with its value from the old project.
        project = project with { TempoNodes = project.TempoNodes.Select((n, i) => n with { TimelineSeconds = finalClock.TimeAtBeat(nodeQns[i]) }).ToArray(), Labels = project.Labels.Select((l, i) => LabelEditing.AtBeat(l, finalClock, labelQns[i])).ToArray() };
        // Songs after the pasted source in playlist order; if the source is not in the playlist,
        // SkipWhile consumes everything and the set is empty.
        var futureOwners = before.Project.Playlist.Songs.SkipWhile(s => s.InstanceId != reference.Source.InstanceId).Skip(1).Select(s => s.InstanceId).ToHashSet();
        return new PasteCoreState(project, InsertSegments(before.Segments, reference, pastePointProjectQn, futureOwners, preserveOtherSongs));
        }
    internal static PasteCoreState InsertLocal(PasteCoreState before, PasteSourceReference reference, double pointQn) {
        ValidateInsert(reference, pointQn, reference.DurationQn());
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(before.Project));
        // Only labels anchored to the pasted song at or after the point move; the unchanged clock
        // is used because transitions and tempo nodes stay put here.
        var labels = before.Project.Labels.Select(l => l.BeatAnchor?.SongInstanceId == reference.Source.InstanceId && LabelEditing.Beat(before.Project, l) >= pointQn ? LabelEditing.AtBeat(l, clock, LabelEditing.Beat(before.Project, l) + reference.DurationQn()) : l).ToArray();
        return new PasteCoreState(before.Project with { Labels = labels }, InsertSegments(before.Segments, reference, pointQn, null, true));
    }
    /// <summary>
    /// Rejects a non-finite point, a non-finite or non-positive duration, and a reference starting
    /// before source time zero.
    /// </summary>
    private static void ValidateInsert(PasteSourceReference reference, double pointQn, double delta) { if (!double.IsFinite(pointQn) || !double.IsFinite(delta) || delta <= 0 || reference.Start.SourceTimeSeconds < 0) throw new ArgumentException("Paste requires a finite position and a positive source musical interval."); }
    private static IReadOnlyList<PasteSegment> InsertSegments(IReadOnlyList<PasteSegment> before, PasteSourceReference reference, double pastePointProjectQn, IReadOnlySet<Guid>? futureOwners = null, bool preserveOtherSongs = false) {
        var delta = reference.DurationQn();
        double Shift(double qn) => qn >= pastePointProjectQn ? qn + delta : qn;
        var result = new List<PasteSegment>();
        // With preserveOtherSongs, segments from other songs stay put unless their song is in
        // futureOwners, which moves them by delta. Any other segment strictly spanning the point
        // is split: for a segment at 10 and paste point 14, the first slice covers offsets 0 to 4
        // and the second slice, from offset 4, gets a new Id and starts at 14 plus delta. Segments
        // that start exactly at the point are shifted, not split.
        foreach (var segment in before)
        {
            if (preserveOtherSongs && segment.Reference.Source.InstanceId != reference.Source.InstanceId) result.Add(futureOwners is not null && futureOwners.Contains(segment.Reference.Source.InstanceId) ? segment with { StartProjectQn = segment.StartProjectQn + delta } : segment);
            else if (segment.StartProjectQn < pastePointProjectQn && segment.EndProjectQn() > pastePointProjectQn) { var first = pastePointProjectQn - segment.StartProjectQn; result.Add(segment.Slice(0, first)); result.Add(segment.Slice(first, segment.Reference.DurationQn()) with { Id = Guid.NewGuid(), StartProjectQn = pastePointProjectQn + delta }); }
            else result.Add(segment with { StartProjectQn = Shift(segment.StartProjectQn) });
        }
        // The pasted segment sits at the unshifted point, inside the gap that shifting opened.
        result.Add(new PasteSegment(Guid.NewGuid(), reference, pastePointProjectQn, true));
        return result.OrderBy(s => s.StartProjectQn).ToArray();
    }
    /// <summary>
    /// Transition placement feeds the tempo points, so each pass places the transitions at their
    /// target beats, rebuilds the clock and checks that every target still maps within tolerance;
    /// with no transitions the max is 0 and the first pass returns. A non-finite or negative
    /// placement throws, as does failing to settle within 256 passes.
    /// </summary>
    internal static PremierProject Rematerialize(PremierProject before, IReadOnlyList<double> targets) { var project = before; for (var pass = 0; pass < 256; pass++) { var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)); var transitions = project.Playlist.Transitions.Select((t, i) => t with { PlacementSeconds = clock.TimeAtBeat(targets[i]) }).ToArray(); if (transitions.Any(t => !double.IsFinite(t.PlacementSeconds) || t.PlacementSeconds < 0)) throw new InvalidOperationException("Paste produced an invalid transition position."); project = project with { Playlist = project.Playlist with { Transitions = transitions } }; var rebuilt = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)); if (transitions.Select((t, i) => Math.Abs(rebuilt.TimeAtBeat(targets[i]) - t.PlacementSeconds)).DefaultIfEmpty(0).Max() <= PlacementToleranceSeconds) return project; } throw new InvalidOperationException("Paste musical placement did not converge; project unchanged."); }
}
