namespace TelleZo.Core;

/// <summary>
/// Works out how far one edge of a song can be dragged, in project beats, then turns requested
/// times into allowed edge positions and builds the trimmed project. All bounds are in beats and
/// are converted to seconds only at the public edges.
/// </summary>
public sealed class SongEdgeTrim
{
    /// <summary>
    /// Kept as the "before" side of every edit that Apply returns.
    /// </summary>
    private readonly PremierProject before;
    private readonly Guid owner;
    private readonly PasteSegment[] all;
    /// <summary>
    /// Only this song's segments, sorted by start. The maps, starts and ends arrays are filled in
    /// the same order, so one index addresses all four.
    /// </summary>
    private readonly PasteSegment[] parts;
    private readonly SongMusicalMapping[] maps;
    private readonly double[] starts;
    private readonly double[] ends;
    private readonly MusicalTempoClock clock;
    /// <summary>
    /// oldStart and oldEnd span only the visible material, so hidden parts at either side do not
    /// count.
    /// </summary>
    private readonly double oldStart;
    private readonly double oldEnd;
    /// <summary>
    /// min and max bound the dragged edge in beats. The constructor narrows them and then makes
    /// sure min never ends up above max.
    /// </summary>
    private readonly double min;
    private readonly double max;
    private readonly double sourceDuration;

    public bool IsStart { get; }
    public double OriginalSeconds => clock.TimeAtBeat(IsStart ? oldStart : oldEnd);
    public double MinimumSeconds => clock.TimeAtBeat(min);
    public double MaximumSeconds => clock.TimeAtBeat(max);

    public SongEdgeTrim(PremierProject project, Guid songId, bool start, double physicalSourceSeconds)
    {
        // Rejects NaN, infinity, zero and negative durations, because later clamps use this value
        // as the upper end of the source.
        if (!double.IsFinite(physicalSourceSeconds) || physicalSourceSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(physicalSourceSeconds));
        before = project; owner = songId; IsStart = start; sourceDuration = physicalSourceSeconds;
        clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        all = SongSegmentEditing.StoredState(project).Segments.ToArray();
        parts = all.Where(s => s.Reference.Source.InstanceId == owner).OrderBy(s => s.StartProjectQn).ToArray();
        // Parts whose Used() gives nothing are dropped here, so a song made up only of hidden
        // parts has no visible material.
        var visible = parts.Select(s => s.Used()).OfType<PasteSegment>().ToArray();
        if (visible.Length == 0) throw new InvalidOperationException("The song has no visible material.");
        maps = parts.Select(s => s.Mapping(clock)).ToArray();
        starts = parts.Select(s => s.StartProjectQn).ToArray();
        ends = parts.Select(s => s.EndProjectQn()).ToArray();
        oldStart = visible.Min(s => s.StartProjectQn);
        oldEnd = visible.Max(s => s.EndProjectQn());
        // For a start edge, the lowest beat is where source time zero falls in the first part. For
        // an end edge, it is a small fixed time past the current start, so the end cannot reach
        // the start.
        min = start ? clock.BeatsAt(maps[0].ProjectTime(0)) : clock.BeatsAt(clock.TimeAtBeat(oldStart) + 0.00002083333333333333333);
        // Mirrors the line above: a start edge stays just before the current end, and an end edge
        // can reach the project position of the source's full duration in the last part.
        max = start ? clock.BeatsAt(clock.TimeAtBeat(oldEnd) - 0.00002083333333333333333) : clock.BeatsAt(maps[^1].ProjectTime(sourceDuration));
        // Transition i joins song i and song i+1. So index-1 is the incoming transition and index
        // the outgoing one. If the song is not found, index is -1 and both values are filtered
        // out.
        int index = project.Playlist.Songs.ToList().FindIndex(s => s.InstanceId == owner);
        foreach (var i in new[] { index - 1, index }.Where(i => i >= 0 && i < project.Playlist.Transitions.Count))
        {
            var t = project.Playlist.Transitions[i]; var left = project.Playlist.Songs[i]; var right = project.Playlist.Songs[i + 1];
            // The zone runs from the placement to the default fade length, which uses the out or
            // in BPM and falls back to the original BPM.
            double finish = t.PlacementSeconds + TransitionGainEnvelope.DefaultDurationSeconds(left.OutBpm ?? left.OriginalBpm, right.InBpm ?? right.OriginalBpm);
            double zoneStart = clock.BeatsAt(t.PlacementSeconds), zoneEnd = clock.BeatsAt(finish);
            foreach (var segment in visible)
            {
                double first = Math.Max(zoneStart, segment.StartProjectQn), last = Math.Min(zoneEnd, segment.EndProjectQn());
                if (first > last) continue;
                // A start edge may not go past the first beat where the zone overlaps visible
                // material. An end edge may not come before the last beat of that overlap.
                if (start) max = Math.Min(max, first); else min = Math.Max(min, last);
            }
        }
        // For a start edge, the range is widened to include the current start, so leaving the edge
        // where it is always stays valid. For an end edge, crossed limits collapse, e.g. min 40
        // and max 32 give min 32.
        if (start) { min = Math.Min(min, oldStart); max = Math.Max(max, oldStart); } else min = Math.Min(min, max);
    }

    public double Resolve(double requestedSeconds, bool snap, int beatStep = 1)
    {
        if (!double.IsFinite(requestedSeconds)) throw new ArgumentOutOfRangeException(nameof(requestedSeconds));
        // Requests outside the range return the limit directly and skip snapping.
        double qn = clock.BeatsAt(requestedSeconds);
        if (qn <= min) return clock.TimeAtBeat(min);
        if (qn >= max) return clock.TimeAtBeat(max);
        // Finds the nearest part. The distance is zero inside a part and the gap size outside it,
        // e.g. qn 10 is 2 from [12,20] and 2 from [0,8]. On a tie, MinBy keeps the first, which is
        // the earlier part.
        int index = Enumerable.Range(0, parts.Length).MinBy(i => qn < starts[i] ? starts[i] - qn : Math.Max(0, qn - ends[i]));
        if (snap)
        {
            // Snapping works in the nearest part's source time, clamped to the source's length,
            // and the result is mapped back to project beats and clamped again.
            var grid = MusicalSnapService.Resolve(parts[index].Reference.Source.BeatGrid, Math.Clamp(maps[index].SourceTime(clock.TimeAtBeat(qn)), 0, sourceDuration), true, 0.65, beatStep);
            qn = Math.Clamp(clock.BeatsAt(maps[index].ProjectTime(grid.SourceTimeSeconds)), min, max);
        }
        // A position that falls in a gap between parts moves to the next part's start for a start
        // edge, or the previous part's end for an end edge. With parts [0,8] and [12,20], qn 10
        // becomes 12 or 8.
        if (qn > starts[0] && qn < ends[^1] && !Enumerable.Range(0, parts.Length).Any(j => qn >= starts[j] && qn <= ends[j]))
            qn = IsStart ? starts.First(value => value > qn) : ends.Last(value => value < qn);
        return clock.TimeAtBeat(Math.Clamp(qn, min, max));
    }

    public SongSegmentEdit Apply(double requestedSeconds, bool snap)
    {
        double qn = clock.BeatsAt(Resolve(requestedSeconds, snap));
        // If the position is within 1e-8 beats of the current edge, the edit has the same project
        // on both sides.
        if (Math.Abs(qn - (IsStart ? oldStart : oldEnd)) < 0.00000001) return new(before, before);
        double start = IsStart ? qn : oldStart;
        double end = IsStart ? oldEnd : qn;
        var changed = new Dictionary<Guid, PasteSegment>();
        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i]; var map = maps[i];
            // Only the first part can be pulled earlier. Its project start and its reference start
            // both move, and the new source start is floored at 0 and snapped to the beat grid.
            if (i == 0 && start < part.StartProjectQn)
            {
                var hidden = MusicalSnapService.Resolve(part.Reference.Source.BeatGrid, Math.Max(0, map.SourceTime(clock.TimeAtBeat(start))));
                part = part with { StartProjectQn = start, Reference = part.Reference with { Start = hidden } };
            }
            // Only the last part can be extended later. Its reference end is moved, capped at the
            // source duration.
            if (i == parts.Length - 1 && end > part.EndProjectQn())
            {
                var hidden = MusicalSnapService.Resolve(part.Reference.Source.BeatGrid, Math.Min(sourceDuration, map.SourceTime(clock.TimeAtBeat(end))));
                part = part with { Reference = part.Reference with { End = hidden } };
            }
            // This is the overlap of the part with the new edges. An empty overlap hides the whole
            // part.
            double visibleStart = Math.Max(start, part.StartProjectQn), visibleEnd = Math.Min(end, part.EndProjectQn());
            // TrimStart and TrimEnd are set only when the visible range cuts into the part, and
            // they stay null otherwise. E.g. a part at [10,20] with new edges 14..30 gets
            // TrimStart at the source time of beat 14 and no TrimEnd.
            changed[part.Id] = part with
            {
                TrimHidden = visibleEnd - visibleStart < 0.00000001,
                TrimStart = visibleStart > part.StartProjectQn && visibleEnd > visibleStart ? MusicalSnapService.Resolve(part.Reference.Source.BeatGrid, map.SourceTime(clock.TimeAtBeat(visibleStart))) : null,
                TrimEnd = visibleEnd < part.EndProjectQn() && visibleEnd > visibleStart ? MusicalSnapService.Resolve(part.Reference.Source.BeatGrid, map.SourceTime(clock.TimeAtBeat(visibleEnd))) : null,
            };
        }
        // Rebuilds the full segment list in its stored order, replacing only the parts that
        // changed, matched by Id.
        var segmented = before with { Version = new(11), Segments = all.Select(s => changed.GetValueOrDefault(s.Id, s)).ToArray() };
        // Moving the start of the first song in the playlist goes through FirstSongStart.AtZero as
        // well.
        if (IsStart && before.Playlist.Songs[0].InstanceId == owner) segmented = FirstSongStart.AtZero(segmented);
        return new(before, segmented);
    }
}

public static class SongOutPlanning
{
    public static TransitionSideState State(SongInstance song)
    {
        // A planned OUT is returned as it is. Otherwise the automatic plan's OUT becomes the
        // current tuple, and any dormant manual OUT is kept as the second value.
        if (song.PlannedOut is { } state) return state;
        var automatic = AutomaticTransitionSelection.Plan(song.BeatGrid, song.OriginalBpm).Out;
        var tuple = new MusicalTuple(automatic.SourceTime.TotalSeconds, automatic.BeatIndex, automatic.Index);
        return new(tuple, song.DormantManualOut ?? tuple);
    }

    public static PremierProject Select(PremierProject project, Guid instanceId, MusicalTuple target, double? occurrenceProjectSeconds = null)
    {
        var index = project.Playlist.Songs.ToList().FindIndex(s => s.InstanceId == instanceId);
        // Only a song with no outgoing transition can be set here, since index < Transitions.Count
        // means one already exists.
        if (index < 0 || index < project.Playlist.Transitions.Count) throw new InvalidOperationException("Edit the existing transition OUT instead.");
        var song = project.Playlist.Songs[index];
        double songEnd = song.BeatGrid.Beats[^1].SourceTime.TotalSeconds;
        // For songs after the first, the OUT must come after the incoming mix: the IN source time
        // plus the beatmix beats converted at the original BPM. E.g. IN at 30 s, 16 beats at 120
        // BPM gives 38 s.
        double songStart = index == 0 ? Math.Max(0, song.BeatGrid.Beats[0].SourceTime.TotalSeconds) : project.Playlist.Transitions[index - 1].In.Current.SourceTimeSeconds + project.Playlist.Transitions[index - 1].BeatmixBeats * 60 / song.OriginalBpm;
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        if (occurrenceProjectSeconds is { } preferredTime && project.Segments is not null)
        {
            double snappedQn = clock.BeatsAt(preferredTime);
            // When a segment of this song starts exactly at the cursor beat, the target becomes
            // the snapped start of that segment's source.
            if (SongSegmentEditing.State(project).Segments.FirstOrDefault(s => s.Reference.Source.InstanceId == instanceId && Math.Abs(s.StartProjectQn - snappedQn) < 1e-6) is { } visibleAtCursor)
                target = MusicalSnapService.Resolve(song.BeatGrid, visibleAtCursor.Reference.Start.SourceTimeSeconds);
        }
        // Among the segments whose source range holds the target, picks the occurrence whose
        // project time for it is closest to the cursor.
        var at = occurrenceProjectSeconds is { } preferredOccurrence && project.Segments is not null
            ? SongSegmentEditing.State(project).Segments.Where(s => s.Reference.Source.InstanceId == instanceId && target.SourceTimeSeconds >= s.Reference.Start.SourceTimeSeconds - 1e-6 && target.SourceTimeSeconds < s.Reference.End.SourceTimeSeconds).MinBy(s => Math.Abs(s.Mapping(clock).ProjectTime(target.SourceTimeSeconds) - preferredOccurrence))
            : null;
        // The target counts as being inside the incoming mix when its project beat falls before
        // the placement plus the beatmix beats.
        bool insideTransitionOut = at is not null && index > 0 && clock.BeatsAt(at.Mapping(clock).ProjectTime(target.SourceTimeSeconds)) < clock.BeatsAt(project.Playlist.Transitions[index - 1].PlacementSeconds) + project.Playlist.Transitions[index - 1].BeatmixBeats - 1e-6;
        // With a known occurrence, the beat-based mix check replaces the source-time songStart
        // check. The song's last beat is always the upper limit.
        if (!double.IsFinite(target.SourceTimeSeconds) || (at is null ? target.SourceTimeSeconds < songStart - 1e-6 : insideTransitionOut) || target.SourceTimeSeconds > songEnd + 1e-6)
            throw new InvalidOperationException("O OUT precisa ficar depois do IN e até a última batida da música.");
        var snapped = MusicalSnapService.Resolve(song.BeatGrid, target.SourceTimeSeconds);
        // Snapping must give the same musical identity back, so the target has to lie on this
        // song's grid already.
        if (!snapped.MusicallyEquals(target)) throw new ArgumentException("OUT identity does not belong to this grid.");
        var songs = project.Playlist.Songs.ToArray();
        // The array is copied, so the input project is left unchanged. The chosen occurrence's Id
        // is stored, and any dormant manual OUT is cleared.
        songs[index] = song with { PlannedOut = State(song).Select(target), PlannedOutSegmentId = at?.Id, DormantManualOut = null };
        return project with { Playlist = project.Playlist with { Songs = songs } };
    }

    public static PasteSegment? Occurrence(PremierProject project, SongInstance song, double source)
    {
        if (project.Segments is null) return null;
        var candidates = SongSegmentEditing.State(project).Segments.Where(s => s.Reference.Source.InstanceId == song.InstanceId && source >= s.Reference.Start.SourceTimeSeconds - 1e-6 && source < s.Reference.End.SourceTimeSeconds).ToArray();
        // Tries, in order, the stored occurrence, then the latest segment holding the source time,
        // then the latest segment whose source ends at that time. The last choice covers an OUT on
        // an end, which the half-open ranges exclude.
        return candidates.FirstOrDefault(s => s.Id == song.PlannedOutSegmentId)
            ?? candidates.MaxBy(s => s.StartProjectQn)
            ?? SongSegmentEditing.State(project).Segments.Where(s => s.Reference.Source.InstanceId == song.InstanceId && Math.Abs(source - s.Reference.End.SourceTimeSeconds) < 1e-6).MaxBy(s => s.StartProjectQn);
    }

    public static PremierProject CarrySplice(PremierProject before, PremierProject after, Func<double, double> shift)
    {
        if (before.Playlist.Songs.Count == 0) return after;
        var song = before.Playlist.Songs[^1];
        if (song.PlannedOut is null) return after;
        double source = song.PlannedOut.Current.SourceTimeSeconds;
        var old = Occurrence(before, song, source);
        if (old is null) return after;
        var map = old.Reference.SourceMapping();
        // Project beat of the OUT before the edit: occurrence start plus the beats from the
        // reference start to the OUT. E.g. 64 + (24 - 8) = 80, which then passes through shift.
        double preferredQn = shift(old.StartProjectQn + map.SourceBeat(source) - map.SourceBeat(old.Reference.Start.SourceTimeSeconds));
        // A segment that holds the shifted beat comes first. Otherwise the nearest one wins,
        // measured as the distance from the beat to its clamped value.
        var next = SongSegmentEditing.State(after).Segments.Where(s => s.Reference.Source.InstanceId == song.InstanceId)
            .OrderBy(s => preferredQn >= s.StartProjectQn - 1e-7 && preferredQn < s.EndProjectQn() - 1e-7 ? 0 : 1)
            .ThenBy(s => Math.Abs(Math.Clamp(preferredQn, s.StartProjectQn, s.EndProjectQn()) - preferredQn))
            .FirstOrDefault();
        if (next is null) return after;
        var nextMap = next.Reference.SourceMapping();
        // The offset is clamped to the segment's length, so the source time stays within its
        // reference.
        double nextSource = nextMap.SourceSeconds(nextMap.SourceBeat(next.Reference.Start.SourceTimeSeconds) + Math.Clamp(preferredQn - next.StartProjectQn, 0, next.Reference.DurationQn()));
        nextSource = Math.Min(nextSource, next.Reference.Source.BeatGrid.Beats[^1].SourceTime.TotalSeconds);
        var target = MusicalSnapService.Resolve(next.Reference.Source.BeatGrid, nextSource);
        // If the segment and the musical position are both unchanged, the project is returned
        // without a new Songs array.
        if (next.Id == old.Id && target.MusicallyEquals(song.PlannedOut.Current)) return after;
        return after with { Playlist = after.Playlist with { Songs = after.Playlist.Songs.Select(s => s.InstanceId != song.InstanceId ? s : s with { PlannedOut = State(s).Select(target), PlannedOutSegmentId = next.Id }).ToArray() } };
    }
}

public sealed record SongRange(Guid SongInstanceId, double StartQn, double EndQn);
public sealed record SongSegmentClipboard(Guid SongInstanceId, IReadOnlyList<PasteSourceReference> Parts)
{
    /// <summary>
    /// Defaults to an empty list, so a clipboard built without labels does not hold null.
    /// </summary>
    public IReadOnlyList<(LabelEvent Label, double QnOffset)> Labels { get; init; } = [];
}
