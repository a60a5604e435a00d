/*
 * Shifts a project's timeline so the first song's earliest pasted segment starts at zero, and ties
 * labels to beats of song sources so they can be placed again after edits. FirstSongStart.AtZero
 * moves song offsets, transitions, tempo nodes, labels and, when volume is continuous, volume
 * automation by one shared number of seconds. LabelAnchoring builds candidate beats from each
 * segment's beat grid mapped into project time. It then anchors a label to the nearest beat, turns
 * an anchor back into a time, and carries labels from a before-project to an after-project in
 * Reconcile.
 */
namespace TelleZo.Core;
public static class FirstSongStart
{
    public static PremierProject AtZero(PremierProject project)
    {
        // With no songs there is no first song to measure, so the project comes back unchanged.
        if (project.Playlist.Songs.Count == 0) return project;
        var first = project.Playlist.Songs[0];
        var state = SongSegmentEditing.StoredState(project);
        // Only segments whose source is the first song's instance count, and only those that
        // resolve to a PasteSegment after Used().
        var segments = state.Segments.Where(s => s.Reference.Source.InstanceId == first.InstanceId).Select(s => s.Used()).OfType<PasteSegment>().ToArray();
        if (segments.Length == 0) return project;
        var minQn = segments.Min(s => s.StartProjectQn);
        var oldClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        // The earliest start, in quarter notes, becomes seconds under the unshifted tempo points;
        // that amount is later subtracted everywhere.
        var seconds = oldClock.TimeAtBeat(minQn);
        if (Math.Abs(seconds) < 1e-9) return project;
        var songs = project.Playlist.Songs.ToArray();
        // For example, with seconds = 4 and a null InBpmOffsetSeconds, the new in offset is -4.
        // The out offset moves only when the playlist has no transitions.
        songs[0] = first with { InBpmOffsetSeconds = (first.InBpmOffsetSeconds ?? 0) - seconds, OutBpmOffsetSeconds = project.Playlist.Transitions.Count == 0 ? (first.OutBpmOffsetSeconds ?? 0) - seconds : first.OutBpmOffsetSeconds, TempoAutomation = first.TempoAutomation.Select(p => p with { SourceTimeSeconds = p.SourceTimeSeconds - seconds }).ToArray() };
        var shifted = project with { Version = new(11), Playlist = new(songs, project.Playlist.Transitions.Select(t => t with { PlacementSeconds = t.PlacementSeconds - seconds }).ToArray()), Segments = state.Segments.ToArray(), TempoNodes = project.TempoNodes.Select(n => n with { TimelineSeconds = n.TimelineSeconds - seconds }).ToArray() };
        var newClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(shifted));
        // Each label's beat is read against the old project and placed again at that beat on the
        // shifted clock, so labels keep their musical position.
        shifted = shifted with { Labels = project.Labels.Select(l => LabelEditing.AtBeat(l, newClock, LabelEditing.Beat(project, l))).ToArray() };
        if (project.ContinuousVolume) songs = shifted.Playlist.Songs.Select((s, i) =>
        {
            var oldMap = ProjectMusicalTiming.Mapping(project, i, oldClock);
            var newMap = ProjectMusicalTiming.Mapping(shifted, i, newClock);
            // Each volume point goes from source time to project time under the old mapping, moves
            // back by seconds, and returns to source time under the new mapping of the same song
            // index.
            return s with { VolumeAutomation = s.VolumeAutomation.Select(p => p with { SourceTimeSeconds = newMap.SourceTime(oldMap.ProjectTime(p.SourceTimeSeconds) - seconds) }).ToArray() };
        }).ToArray();
        // When volume is not continuous, songs still holds the array built before the shift, with
        // the same contents as shifted's songs.
        shifted = shifted with { Playlist = shifted.Playlist with { Songs = songs } };
        return shifted;
    }
}
public static class LabelAnchoring
{
    /// <summary>
    /// Metadata key holding the owning song instance id as a "D"-formatted Guid. Reconcile parses
    /// it back to limit reattachment to that song.
    /// </summary>
    private const string OwnerKey = "premier.label.songInstance.v1";
    /// <summary>
    /// Lazily yields every source beat inside a segment's half-open [Start, End) source range,
    /// mapped to project time. An optional owner restricts the segments to one song instance.
    /// </summary>
    private static IEnumerable<(PasteSegment Segment, Beat Beat, double Time)> Candidates(PremierProject project, Guid? owner = null)
    {
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        foreach (var segment in SongSegmentEditing.State(project).Segments)
        {
            if (owner.HasValue && segment.Reference.Source.InstanceId != owner.Value) continue;
            var map = segment.Mapping(clock);
            foreach (var beat in segment.Reference.Source.BeatGrid.Beats)
            {
                var source = beat.SourceTime.TotalSeconds;
                // A beat exactly at End is skipped, so a beat is not also taken from the segment
                // that ends there. The 1e-8 tolerance absorbs rounding.
                if (source < segment.Reference.Start.SourceTimeSeconds - 1e-8 || source >= segment.Reference.End.SourceTimeSeconds - 1e-8) continue;
                var time = map.ProjectTime(source);
                // A time of -5e-9 is yielded as 0, while -0.01 is dropped.
                if (time >= -1e-8) yield return (segment, beat, Math.Max(0, time));
            }
        }
    }
    /// <summary>
    /// Returns the label unchanged when no candidates exist. If no beat passes the beatStep check,
    /// every candidate is considered, and MinBy keeps the first on ties.
    /// </summary>
    public static LabelEvent Attach(PremierProject project, LabelEvent label, double seconds, Guid? owner = null, int beatStep = 1)
    {
        var candidates = Candidates(project, owner).ToArray();
        if (candidates.Length == 0) return label;
        var eligible = candidates.Where(c => MusicalSnapService.IsEligible(c.Segment.Reference.Source.BeatGrid, c.Beat.Index, beatStep)).ToArray();
        var choice = (eligible.Length == 0 ? candidates : eligible).MinBy(c => Math.Abs(c.Time - seconds));
        return At(project, label, choice.Segment, choice.Beat, choice.Time);
    }
    private static LabelEvent At(PremierProject project, LabelEvent label, PasteSegment segment, Beat beat, double time)
    {
        var source = segment.Reference.Source;
        // masterIndex is -1 when the beat is not a master beat.
        var masterIndex = source.BeatGrid.MasterBeats.FirstOrDefault(m => m.BeatIndex == beat.Index)?.Index ?? -1;
        var anchor = new MusicalTuple(beat.SourceTime.TotalSeconds, beat.Index, masterIndex);
        // The copy keeps the caller's dictionary untouched; a null Metadata starts empty.
        var metadata = label.Metadata?.ToDictionary(p => p.Key, p => p.Value) ?? [];
        metadata[OwnerKey] = source.InstanceId.ToString("D");
        return LabelEditing.AtBeat(label, new(ProjectMusicalTiming.TempoPoints(project)), new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)).BeatsAt(time)) with
        {
            BeatAnchor = new(source.InstanceId, segment.Id, anchor),
            Metadata = metadata
        };
    }
    public static double? Time(PremierProject project, LabelEvent label)
    {
        if (label.AutomaticBoundary is { } boundary)
        {
            var items = Candidates(project).ToArray();
            if (items.Length == 0) return null;
            // Only "start" takes the earliest time; any other boundary value takes the latest.
            return boundary == "start" ? items.Min(c => c.Time) : items.Max(c => c.Time);
        }
        if (label.BeatAnchor is not { } anchor) return null;
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        // Searches every segment of the anchored instance that contains the anchored beat index.
        // It prefers the stored segment id, then the time closest to the label's timestamp, and
        // returns null when none contains it.
        var candidates = SongSegmentEditing.State(project).Segments.Where(s => s.Reference.Source.InstanceId == anchor.SongInstanceId)
            .Select(s => new { s, b = s.Reference.Source.BeatGrid.Beats.FirstOrDefault(b => b.Index == anchor.Beat.BeatIndex) })
            .Where(c => c.b is not null && c.b.SourceTime.TotalSeconds >= c.s.Reference.Start.SourceTimeSeconds - 1e-8 && c.b.SourceTime.TotalSeconds < c.s.Reference.End.SourceTimeSeconds - 1e-8)
            .Select(c => (Segment: c.s, Time: c.s.Mapping(clock).ProjectTime(c.b!.SourceTime.TotalSeconds)))
            .OrderBy(c => c.Segment.Id == anchor.SegmentId ? 0 : 1)
            .ThenBy(c => Math.Abs(c.Time - label.Timestamp.TotalSeconds))
            .ToArray();
        return candidates.Length == 0 ? null : candidates[0].Time;
    }
    public static PremierProject Reconcile(PremierProject before, PremierProject after)
    {
        var labels = new List<LabelEvent>();
        foreach (var label in after.Labels)
        {
            var item = label;
            if (item.BeatAnchor is null)
            {
                // owner is null when the key is missing or does not parse as a Guid.
                Guid? owner = item.Metadata?.TryGetValue(OwnerKey, out var value) == true && Guid.TryParse(value, out var id) ? id : null;
                var prior = before.Labels.FirstOrDefault(l => l.LabelId == item.LabelId) ?? item;
                // An unanchored label is first anchored against the before-project at its prior
                // time, found by LabelId or else from the label itself.
                item = Attach(before, item, LabelEditing.Time(before, prior), owner);
            }
            if (item.AutomaticBoundary is { } boundary)
            {
                var candidates = Candidates(after).ToArray();
                if (candidates.Length > 0)
                {
                    var chosen = boundary == "start" ? candidates.MinBy(c => c.Time) : candidates.MaxBy(c => c.Time);
                    labels.Add(At(after, item, chosen.Segment, chosen.Beat, chosen.Time));
                }
                // Boundary labels are dropped when the after-project has no candidates.
                continue;
            }
            var time = Time(after, item);
            // An anchored label whose beat no longer lies in any segment is dropped. A label still
            // unanchored is kept as is.
            if (item.BeatAnchor is null || time is not null)
            {
                if (time is { } seconds) item = Attach(after, item, seconds, item.BeatAnchor?.SongInstanceId);
                labels.Add(item);
            }
        }
        return after with { Labels = labels };
    }
    public static PremierProject InitializeBoundaries(PremierProject project)
    {
        // BoundaryLabelsInitialized makes this a one-time step.
        if (project.BoundaryLabelsInitialized || project.Playlist.Songs.Count == 0) return project;
        var candidates = Candidates(project).ToArray();
        if (candidates.Length == 0) return project;
        var first = candidates.MinBy(c => c.Time);
        var last = candidates.MaxBy(c => c.Time);
        var start = At(project, new(TimeSpan.Zero, "1", "Baixa", "Aquecimento", null, null) { MethodPresetId = "warmup", AutomaticBoundary = "start" }, first.Segment, first.Beat, first.Time);
        var end = At(project, new(TimeSpan.Zero, "1", "Baixa", "Final", null, null) { MethodPresetId = "finish", AutomaticBoundary = "end" }, last.Segment, last.Beat, last.Time);
        // The start and end labels are appended after the existing labels.
        return project with { BoundaryLabelsInitialized = true, Labels = project.Labels.Concat([start, end]).ToArray() };
    }
}
public sealed record LabelMetadata(int Version, Guid LabelId, double ProjectQn, double ProjectSeconds, double Bpm, double? Rpm, string? Zone, string? Load, string? Method);
