/*
 * Keeps a project's music as per-song segments placed in project quarter notes (qn), and edits
 * them by copying, pasting, repeating and deleting ranges. It also shifts those segments when the
 * playlist or a single transition changes. StoredState is the base read, carrying every stored
 * segment to its song's current beat grid. State further trims each segment to its used part, and
 * edits test ranges against State but write into StoredState. Paste and Delete treat a point past
 * the song's outgoing transition as a local edit that leaves later material in place; earlier
 * points shift everything after them. Each edit then runs the changed project through label
 * reconciliation and volume carrying, plus splice planning when not local.
 */
namespace TelleZo.Core;

/// <summary>The model has one musical surface: micro segments of songs. Editing materializes the playlist once so a
/// transiently empty song never exposes an empty editable surface, then operates only on those segments.</summary>
public static class SongSegmentEditing
{
    /// <summary>
    /// Thrown by Paste when the clipboard, or any of its parts, belongs to a song other than the
    /// target.
    /// </summary>
    public const string CrossSongMessage = "Este trecho só pode ser colado na mesma música.";

    /// <summary>The stored segments, each reduced to its used part; segments with nothing used are dropped.</summary>
    public static PasteCoreState State(PremierProject project)
    {
        PasteCoreState state = StoredState(project);
        // The array is rebuilt only when some segment is trimmed or has nothing used (Used() is then
        // another segment or null); otherwise the stored state is returned unchanged.
        return state.Segments.Any(segment => !ReferenceEquals(segment.Used(), segment))
            ? state with { Segments = state.Segments.Select(segment => segment.Used()).OfType<PasteSegment>().ToArray() }
            : state;
    }

    /// <summary>
    /// When no segments are stored, the state is derived afresh from the playlist. Otherwise,
    /// segments whose song instance is no longer in the playlist are dropped and the rest are
    /// re-referenced to their owner's grid. Duplicate instance ids in the playlist make
    /// ToDictionary throw.
    /// </summary>
    public static PasteCoreState StoredState(PremierProject project)
    {
        if (project.Segments is null) return MusicalPaste.FromProject(project);
        var owners = project.Playlist.Songs.ToDictionary(s => s.InstanceId);
        return new PasteCoreState(project, project.Segments
            .Where(segment => owners.ContainsKey(segment.Reference.Source.InstanceId))
            .Select(segment =>
            {
                SongInstance owner = owners[segment.Reference.Source.InstanceId];
                // An untrimmed segment needs only its reference carried.
                if (segment.TrimStart is null && segment.TrimEnd is null)
                    return segment with { Reference = CurrentReference(segment.Reference, owner) };
                // A remembered trim is carried to the current grid the same way as the body it belongs to.
                PasteSourceReference body = CurrentReference(segment.Reference with
                {
                    Start = segment.TrimStart ?? segment.Reference.Start,
                    End = segment.TrimEnd ?? segment.Reference.End
                }, owner);
                // Null trims stay null, and set trims take the carried body's bounds, so a trim
                // keeps its place within the body after a grid change.
                return segment with
                {
                    Reference = CurrentReference(segment.Reference, owner),
                    TrimStart = segment.TrimStart is null ? null : body.Start,
                    TrimEnd = segment.TrimEnd is null ? null : body.End
                };
            })
            .ToArray());
    }

    // A reference recorded against an older beat grid of its song is carried to the owner's current grid: directly
    // when the beat times are unchanged, otherwise through its beat position on the old map.
    private static PasteSourceReference CurrentReference(PasteSourceReference reference, SongInstance owner)
    {
        // The reference check is on the grid object, so an equal but distinct grid still goes
        // through the comparison below.
        if (ReferenceEquals(owner.BeatGrid, reference.Source.BeatGrid)) return reference;
        var oldMap = reference.SourceMapping();
        // Only this map's beat-to-seconds conversion is used, so the tempo clock is empty and the
        // offsets are zero.
        var newMap = new SongMusicalMapping(owner.BeatGrid, owner.OriginalBpm, new MusicalTempoClock([]), 0, 0);
        // The beat times are compared in order; when they match, a point keeps its source seconds
        // and is only resolved against the new grid.
        bool sameTimes = owner.BeatGrid.Beats.Select(b => b.SourceTime).SequenceEqual(reference.Source.BeatGrid.Beats.Select(b => b.SourceTime));
        // Otherwise the point travels by beat number: seconds on the old map become a beat, and
        // that beat becomes seconds on the new map. For example, a point at beat 8 of the old grid
        // lands where beat 8 now sits.
        MusicalTuple Remap(MusicalTuple t) =>
            MusicalSnapService.Resolve(owner.BeatGrid, sameTimes ? t.SourceTimeSeconds : newMap.SourceSeconds(oldMap.SourceBeat(t.SourceTimeSeconds)));
        return new PasteSourceReference(owner, Remap(reference.Start), Remap(reference.End));
    }

    // After a playlist operation the segments of each song move as a block, so that the point at its incoming
    // boundary lands on that boundary's new position. A song that was not in the playlist before is materialized
    // afresh.
    internal static PremierProject CarryPlaylistChange(PremierProject before, PremierProject after)
    {
        // With nothing stored there is nothing to carry, and the new project is returned as given.
        if (before.Segments is null) return after;
        var oldClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(before));
        var newClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(after));
        var stored = StoredState(before).Segments;
        var carried = new List<PasteSegment>();
        // Songs are visited in their new order, and each song's whole block of stored segments is
        // shifted by one delta.
        for (int i = 0; i < after.Playlist.Songs.Count; i++)
        {
            SongInstance owner = after.Playlist.Songs[i];
            PasteSegment[] holdings = stored.Where(s => s.Reference.Source.InstanceId == owner.InstanceId).ToArray();
            // A song that was in the old playlist but had no stored segments gets none here or
            // below.
            if (holdings.Length == 0) continue;
            int oldIndex = before.Playlist.Songs.ToList().FindIndex(s => s.InstanceId == owner.InstanceId);
            // The incoming boundary of the first song is transition 0, which is really its
            // outgoing one; for every later song it is the transition before it.
            Transition? inBoundary = after.Playlist.Transitions.Count == 0 ? null
                : after.Playlist.Transitions[i == 0 ? 0 : i - 1];
            // This is the song-source time of the boundary point, or 0 when the playlist has no
            // transitions.
            double source = (i == 0 ? inBoundary?.Out : inBoundary?.In)?.Current.SourceTimeSeconds ?? 0;
            // This is where that boundary sat in the old project, in seconds; it picks which
            // occurrence of the source time is meant.
            double oldPosition = oldIndex == 0 && before.Playlist.Transitions.Count > 0
                    ? before.Playlist.Transitions[0].PlacementSeconds
                    : oldIndex > 0 ? before.Playlist.Transitions[oldIndex - 1].PlacementSeconds : 0;
            // Used parts are preferred, and all holdings serve only when nothing is used.
            PasteSegment[] used = holdings.Select(s => s.Used()).OfType<PasteSegment>().ToArray();
            // Segments whose reference contains the source time sort first (false before true).
            // Ties go to the one whose projected time of that point was closest to the old
            // boundary.
            PasteSegment segment = (used.Length == 0 ? holdings : used)
                .OrderBy(s => source < s.Reference.Start.SourceTimeSeconds || source > s.Reference.End.SourceTimeSeconds)
                .ThenBy(s => Math.Abs(s.Mapping(oldClock).ProjectTime(source) - oldPosition)).First();
            // For example, if the boundary now sits at beat 64 and the chosen occurrence was at
            // old beat 60, every segment of the song moves by +4 qn.
            double delta = newClock.BeatsAt(inBoundary?.PlacementSeconds ?? 0)
                - oldClock.BeatsAt(segment.Mapping(oldClock).ProjectTime(source));
            // All holdings, unused ones included, shift by the same delta, so their spacing is
            // kept.
            carried.AddRange(holdings.Select(s => s with { StartProjectQn = s.StartProjectQn + delta }));
        }
        var known = carried.Select(s => s.Reference.Source.InstanceId).ToHashSet();
        // Only songs that are new to the playlist are materialized afresh.
        carried.AddRange(MusicalPaste.FromProject(after).Segments.Where(s =>
            !known.Contains(s.Reference.Source.InstanceId) && before.Playlist.Songs.All(old => old.InstanceId != s.Reference.Source.InstanceId)));
        return after with { Segments = carried.OrderBy(s => s.StartProjectQn).ToArray() };
    }

    // A drag changes one transition. On the Out side every later song moves by the musical distance its incoming
    // boundary moved. On the In side the recipient song moves so that the point at its boundary (or the time named
    // by `occurrenceProjectSeconds`) sits at the boundary's new placement.
    internal static PremierProject CarryTransitionEdit(PremierProject before, PremierProject after, int index,
        TransitionSide side, double? occurrenceProjectSeconds = null)
    {
        // Without stored segments, a transition edit needs no carrying.
        if (before.Segments is null) return after;
        var oldClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(before));
        var newClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(after));
        var shifts = new Dictionary<Guid, double>();
        if (side == TransitionSide.Out)
        {
            // Each later song shifts by how far, in beats, its own incoming transition moved;
            // songs up to `index` get no entry and so a shift of 0.
            for (int i = index + 1; i < before.Playlist.Songs.Count; i++)
                shifts[before.Playlist.Songs[i].InstanceId] =
                    newClock.BeatsAt(after.Playlist.Transitions[i - 1].PlacementSeconds) - oldClock.BeatsAt(before.Playlist.Transitions[i - 1].PlacementSeconds);
        }
        else
        {
            // Despite its name, this value is read from `after`, so it is the boundary's new
            // placement.
            double oldPlace = after.Playlist.Transitions[index].PlacementSeconds;
            double source = after.Playlist.Transitions[index].In.Current.SourceTimeSeconds;
            // The old position is the caller's occurrence if given. Otherwise it is where the
            // recipient's segment mapping, found at that placement in `before`, plays the
            // boundary's source time.
            double oldPosition = occurrenceProjectSeconds ?? MappingAt(before, index + 1, oldPlace).ProjectTime(source);
            // For example, if the new placement is at beat 32 and the old occurrence was at beat
            // 30, only the recipient song moves by +2 qn.
            shifts[before.Playlist.Songs[index + 1].InstanceId] = newClock.BeatsAt(oldPlace) - oldClock.BeatsAt(oldPosition);
        }
        // Songs with no entry in `shifts` keep their starts, because GetValueOrDefault yields 0.
        return after with { Segments = before.Segments.Select(s => s with { StartProjectQn = s.StartProjectQn + shifts.GetValueOrDefault(s.Reference.Source.InstanceId) }).ToArray() };
    }

    /// <summary>Mapping of `songIndex` at a project time: the song's segment covering that time, else its nearest
    /// segment, else the song's plain mapping.</summary>
    public static SongMusicalMapping MappingAt(PremierProject project, int songIndex, double projectSeconds)
    {
        // Without stored segments the song's plain mapping is used.
        if (project.Segments is null) return ProjectMusicalTiming.Mapping(project, songIndex);
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        double qn = clock.BeatsAt(projectSeconds);
        Guid owner = project.Playlist.Songs[songIndex].InstanceId;
        // A segment covers the point on a half-open span with a 1e-7 tolerance. Among non-covering
        // segments, the smallest qn gap wins, and OrderBy keeps State order on ties. A song with
        // no used segments falls back to its plain mapping.
        return State(project).Segments.Where(s => s.Reference.Source.InstanceId == owner)
            .OrderBy(s => qn >= s.StartProjectQn - 1e-7 && qn < s.EndProjectQn() - 1e-7 ? 0 : 1)
            .ThenBy(s => qn < s.StartProjectQn ? s.StartProjectQn - qn : qn > s.EndProjectQn() ? qn - s.EndProjectQn() : 0)
            .FirstOrDefault()?.Mapping(clock) ?? ProjectMusicalTiming.Mapping(project, songIndex, clock);
    }

    /// <summary>
    /// Each overlapping used segment is sliced to the overlap in segment-local qn. For example, a
    /// segment starting at 10 with 8 qn, copied over a range of 12..20, becomes Slice(2, 8).
    /// </summary>
    public static SongSegmentClipboard Copy(PremierProject project, SongRange range)
    {
        ValidateRange(range);
        PasteSourceReference[] parts = State(project).Segments
            .Where(s => s.Reference.Source.InstanceId == range.SongInstanceId && s.StartProjectQn < range.EndQn && s.EndProjectQn() > range.StartQn)
            .OrderBy(s => s.StartProjectQn)
            .Select(s => s.Reference.Slice(Math.Max(0, range.StartQn - s.StartProjectQn), Math.Min(s.Reference.DurationQn(), range.EndQn - s.StartProjectQn)))
            .ToArray();
        if (parts.Length == 0) throw new ArgumentException("Selecione um trecho da música.");
        return new SongSegmentClipboard(range.SongInstanceId, parts);
    }

    /// <summary>
    /// The point must fall inside a used segment of the target song, with edges included within
    /// 1e-8. A null clipboard yields false.
    /// </summary>
    public static bool CanPaste(PremierProject project, SongSegmentClipboard clipboard, Guid targetSong, double pointQn) =>
        clipboard is not null && clipboard.SongInstanceId == targetSong &&
        clipboard.Parts.Count > 0 && clipboard.Parts.All(p => p.Source.InstanceId == targetSong) &&
        double.IsFinite(pointQn) && State(project).Segments.Any(s =>
            s.Reference.Source.InstanceId == targetSong &&
            pointQn >= s.StartProjectQn - 1e-8 && pointQn <= s.EndProjectQn() + 1e-8);

    public static SongSegmentEdit Paste(PremierProject project, SongSegmentClipboard clipboard, Guid targetSong, double pointQn)
    {
        // This runs before CanPaste, so a cross-song paste gets its own message instead of the
        // generic one.
        if (clipboard.SongInstanceId != targetSong || clipboard.Parts.Any(p => p.Source.InstanceId != targetSong))
            throw new InvalidOperationException(CrossSongMessage);
        if (!CanPaste(project, clipboard, targetSong, pointQn)) throw new ArgumentException("Escolha um destino na música.");
        // The insertion goes into the stored state, so unused segment material is kept.
        PasteCoreState state = StoredState(project);
        double at = pointQn;
        // Past the song's Out the parts are inserted locally, without moving what follows.
        bool local = IsAfterOut(project, targetSong, pointQn);
        SongInstance owner = project.Playlist.Songs.Single(s => s.InstanceId == targetSong);
        // Parts are laid end to end. For example, parts of 4 and 2 qn pasted at 16 go in at 16 and
        // 20, leaving `at` at 22.
        foreach (PasteSourceReference part in clipboard.Parts.Select(p => CurrentReference(p, owner)))
        {
            state = local ? MusicalPaste.InsertLocal(state, part, at) : MusicalPaste.Insert(state, part, at, preserveOtherSongs: true);
            at += part.DurationQn();
        }
        // Labels are reconciled against the project as it was before the paste.
        PremierProject next = LabelAnchoring.Reconcile(project, state.Project with { Version = new ProjectVersion(11), Segments = state.Segments });
        next = ContinuousVolume.CarryPaste(project, next, targetSong, pointQn, at - pointQn, local);
        // Outside local edits, every point at or after the paste point moves later by the inserted
        // length.
        if (!local) next = SongOutPlanning.CarrySplice(project, next, qn => qn >= pointQn ? qn + at - pointQn : qn);
        return new(project, TransitionAudioCoverage.Repair(next, targetSong));
    }

    public static SongSegmentEdit Repeat(PremierProject project, SongRange range, int additionalCopies)
    {
        // A repeat needs at least one extra copy.
        if (additionalCopies < 1) throw new ArgumentOutOfRangeException(nameof(additionalCopies));
        SongSegmentClipboard clipboard = Copy(project, range);
        // Gaps inside the range make the copied parts shorter than the range. For example, a range
        // of 8..16 with material only over 8..14 sums to 6 qn, not 8, and throws.
        if (Math.Abs(clipboard.Parts.Sum(p => p.DurationQn()) - (range.EndQn - range.StartQn)) > 1e-6)
            throw new ArgumentException("Selecione um trecho contínuo da mesma música.");
        PasteSourceReference[] repeated = Enumerable.Range(0, additionalCopies).SelectMany(_ => clipboard.Parts).ToArray();
        // Each label is repeated once per copy, offset by whole range lengths. With a range of 8
        // qn and a label at offset 1, two copies put it at 1 and 9.
        var repeatedClipboard = new SongSegmentClipboard(range.SongInstanceId, repeated)
        {
            Labels = Enumerable.Range(0, additionalCopies).SelectMany(i =>
                clipboard.Labels.Select(l => (l.Label, l.QnOffset + i * (range.EndQn - range.StartQn)))).ToArray()
        };
        // Pasting at the range end places the copies straight after the original.
        return Paste(project, repeatedClipboard, range.SongInstanceId, range.EndQn);
    }

    public static SongSegmentEdit Delete(PremierProject project, SongRange range)
    {
        ValidateRange(range);
        PasteCoreState state = StoredState(project);
        PasteSegment[] overlapping = State(project).Segments.Where(s =>
            s.Reference.Source.InstanceId == range.SongInstanceId && s.StartProjectQn < range.EndQn && s.EndProjectQn() > range.StartQn).ToArray();
        if (overlapping.Length == 0) throw new ArgumentException("Selecione um trecho da música.");
        // The range is clamped to the used material it touches. For example, a range of 4..20 over
        // used material spanning 6..18 gives a=6, b=18 and delta=12.
        double a = Math.Max(range.StartQn, overlapping.Min(s => s.StartProjectQn));
        double b = Math.Min(range.EndQn, overlapping.Max(s => s.EndProjectQn()));
        double delta = b - a;
        bool local = IsAfterOut(project, range.SongInstanceId, a);
        // Before the song's Out the removal shortens every later position, so the playlist is rematerialized first
        // and the later material, tempo nodes and labels move up by the removed length.
        MusicalTempoClock clock = new(ProjectMusicalTiming.TempoPoints(project));
        // Points before `a` stay put, points after `b` move back by `delta`, and points inside
        // collapse onto `a`.
        Func<double,double> Remap = qn => qn <= a ? qn : qn >= b ? qn - delta : a;
        // Transition placements are captured in beats before rematerializing and remapped like
        // the material, so the playlist is rebuilt on the shifted musical anchors.
        double[] anchors = project.Playlist.Transitions.Select(t => Remap(clock.BeatsAt(t.PlacementSeconds))).ToArray();
        PremierProject owned = local ? project : MusicalPaste.Rematerialize(project, anchors);
        MusicalTempoClock finalClock = new(ProjectMusicalTiming.TempoPoints(owned));
        List<PasteSegment> updated = [];
        // In local mode other songs are untouched, though the target's later segments still move
        // back. A target segment cut by the span keeps its head before `a`, and its tail after `b`
        // gets a new Id and starts at `a`.
        foreach (PasteSegment segment in state.Segments)
        {
            if (local && segment.Reference.Source.InstanceId != range.SongInstanceId) updated.Add(segment);
            else if (segment.Reference.Source.InstanceId == range.SongInstanceId && segment.StartProjectQn < b && segment.EndProjectQn() > a)
            {
                if (segment.StartProjectQn < a) updated.Add(segment.Slice(0, a - segment.StartProjectQn));
                if (segment.EndProjectQn() > b)
                    updated.Add(segment.Slice(b - segment.StartProjectQn, segment.Reference.DurationQn()) with { Id = Guid.NewGuid(), StartProjectQn = a });
            }
            else updated.Add(segment.StartProjectQn >= b ? segment with { StartProjectQn = segment.StartProjectQn - delta } : segment);
        }
        // A label is kept if it is an automatic boundary, is not tied to this song by anchor or
        // metadata, or lies outside [a, b); this song's labels inside the removed span are
        // dropped.
        LabelEvent[] protectedLabels = project.Labels.Where(l => l.AutomaticBoundary is not null ||
            l.BeatAnchor?.SongInstanceId != range.SongInstanceId && l.Metadata?.GetValueOrDefault("premier.label.songInstance.v1") != range.SongInstanceId.ToString("D") ||
            LabelEditing.Beat(project, l) < a || LabelEditing.Beat(project, l) >= b).ToArray();
        if (local)
        {
            var localProject = project with
            {
                Version = new ProjectVersion(11),
                Segments = updated.OrderBy(s => s.StartProjectQn).ToArray(),
                Labels = protectedLabels.Select(l => l.BeatAnchor?.SongInstanceId == range.SongInstanceId ? LabelEditing.AtBeat(l, clock, Remap(LabelEditing.Beat(project, l))) : l).ToArray()
            };
            return new(project, LabelAnchoring.Reconcile(project, ContinuousVolume.CarryDelete(project, localProject, range.SongInstanceId, a, b, true)));
        }
        owned = owned with
        {
            Version = new ProjectVersion(11),
            Segments = updated.OrderBy(s => s.StartProjectQn).ToArray(),
            TempoNodes = project.TempoNodes.Select(n => n with { TimelineSeconds = finalClock.TimeAtBeat(Remap(clock.BeatsAt(n.TimelineSeconds))) }).ToArray(),
            Labels = protectedLabels.Select(l => LabelEditing.AtBeat(l, finalClock, Remap(LabelEditing.Beat(project, l)))).ToArray()
        };
        owned = ContinuousVolume.CarryDelete(project, owned, range.SongInstanceId, a, b, false);
        owned = LabelAnchoring.Reconcile(project, TransitionAudioCoverage.Repair(owned, range.SongInstanceId));
        // Deleting from the first song's earliest used material moves the project start back to
        // zero.
        if (project.Playlist.Songs[0].InstanceId == range.SongInstanceId &&
            a <= overlapping.Min(s => s.StartProjectQn) + 1e-8)
            owned = FirstSongStart.AtZero(owned);
        owned = SongOutPlanning.CarrySplice(project, owned, qn => qn <= a ? qn : qn >= b ? qn - delta : a);
        return new(project, owned);
    }

    // Whether a song-space point lies past the song's own Out.
    private static bool IsAfterOut(PremierProject project, Guid owner, double pointQn)
    {
        // Songs missing from the playlist, and the last song, which has no outgoing transition,
        // are never past their Out.
        int songIndex = project.Playlist.Songs.ToList().FindIndex(s => s.InstanceId == owner);
        if (songIndex < 0 || songIndex >= project.Playlist.Transitions.Count) return false;
        MusicalTempoClock clock = new(ProjectMusicalTiming.TempoPoints(project));
        // A point exactly at the Out, within 1e-8, counts as before it.
        return pointQn > clock.BeatsAt(project.Playlist.Transitions[songIndex].PlacementSeconds) + 1e-8;
    }

    private static void ValidateRange(SongRange range)
    {
        // Non-finite bounds and ranges shorter than 1e-7 qn, reversed ones included, are rejected.
        if (!double.IsFinite(range.StartQn) || !double.IsFinite(range.EndQn) || range.EndQn - range.StartQn < 1e-7)
            throw new ArgumentException("Selecione um trecho de duração positiva.");
    }
}
