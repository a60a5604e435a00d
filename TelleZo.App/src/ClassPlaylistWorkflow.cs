/*
 * Adds an analysed library track to a class playlist and builds the transition that joins it to
 * the song before it. Insert turns the track's beat data into a song instance, then finds an OUT
 * point on the previous song's beat grid and an IN point on the new song. It sizes the beat-mix
 * window so it fits before the song's source end and after the previous transition's beat mix, or,
 * when the project has segments, inside that song's visible segment run. The new song is always
 * added at the end first, then moved to the requested index, and following transitions and labels
 * are realigned.
 */
using TelleZo.Contracts;
using System.Security.Cryptography;
using System.Text;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public static class ClassPlaylistWorkflow
{
    public static PremierProject Append(PremierProject project, MusicLibraryTrack track) =>
        Insert(project, track, project.Playlist.Songs.Count);

    /// <summary>
    /// An index equal to the current song count appends. The first song in a playlist returns early
    /// with no transition.
    /// </summary>
    public static PremierProject Insert(PremierProject project, MusicLibraryTrack track, int insertionIndex)
    {
        // Beat mixing needs a tempo and at least two beat times, so tracks that are not fully
        // analysed are rejected.
        if (track.State != LibraryAnalysisState.Ready || track.Bpm is null || track.BeatTimesSeconds.Count < 2)
            throw new InvalidOperationException(Loc.T("Ui.TheSongMustFinishAnalysisBeforeItCanBeAddedToTheClass"));
        if (insertionIndex < 0 || insertionIndex > project.Playlist.Songs.Count) throw new ArgumentOutOfRangeException(nameof(insertionIndex));
        var beats = track.BeatTimesSeconds.Select((time, index) => new Beat(index, TimeSpan.FromSeconds(time))).ToArray();
        // Master beats are deduplicated, kept only if they point at an existing beat, sorted, and
        // renumbered from 0.
        var masters = track.MasterBeatIndices.Distinct().Where(index => index >= 0 && index < beats.Length).Order().Select((beatIndex, index) => new MasterBeat(index, beatIndex, beats[beatIndex].SourceTime)).ToArray();
        // With no usable master beats, every 32nd beat (0, 32, 64…) becomes a master.
        if (masters.Length == 0) masters = beats.Where((_, index) => index % 32 == 0).Select((beat, index) => new MasterBeat(index, beat.Index, beat.SourceTime)).ToArray();
        var song = new SongInstance(StableSongId(track), Guid.NewGuid(), Path.GetFullPath(track.SourcePath), track.Bpm.Value,
            new BeatGrid(beats, masters)
            {
                DownbeatIndices = track.DownbeatIndices,
                PhraseStartIndices = track.PhraseStartIndices,
                PhaseResets = track.PhaseResets.Select(reset => new MusicalPhaseReset(reset.BeatIndex, reset.Confidence)).ToArray(),
                BlockPhase = track.BlockPhase,
                Calibration = track.Calibration,
                ManualMasterBeatIndex = track.ManualMasterBeatIndex,
                AutomaticMasterPhase = track.AutomaticMasterPhase,
                SourceGridRevision = track.SourceGridRevision,
                ContentFingerprint = track.ContentFingerprint,
                SourceActivity = track.SourceActivity,
                StructureConfidence = track.StructureConfidence
            });
        song = song with
        {
            PlannedOut = SongOutPlanning.State(song)
        };
        // The new song is appended at the end for now. Any other insertion index is applied by the
        // reorder at the end of the method.
        var songs = project.Playlist.Songs.Append(song).ToArray();
        if (project.Playlist.Songs.Count == 0)
            return LabelAnchoring.InitializeBoundaries(project with
            { Version = ProjectVersion.V8, Playlist = new(songs, Array.Empty<Transition>()) });
        var previous = project.Playlist.Songs[^1];
        var previousStart = SongStart(project, project.Playlist.Songs.Count - 1);
        // Without at least two beats there is no automatic plan, and the OUT falls back to
        // AutomaticTransitionAnchors.Out.
        var previousPlan = previous.BeatGrid.Beats.Count >= 2 ? AutomaticTransitionSelection.Plan(previous.BeatGrid, previous.OriginalBpm) : null;
        var nextPlan = AutomaticTransitionSelection.Plan(song.BeatGrid, song.OriginalBpm);
        var outMaster = previousPlan?.Out ?? AutomaticTransitionAnchors.Out(previous);
        // A dormant manual OUT is revived as a planned-out state when no planned OUT is stored.
        var plannedOut = previous.PlannedOut ?? (previous.DormantManualOut is { } dormant ? SongOutPlanning.State(previous) : null);
        // The OUT counts as manual when it is pinned to a segment or differs musically from the
        // automatic choice.
        var manualOut = plannedOut is not null && (previous.PlannedOutSegmentId.HasValue || !plannedOut.Current.MusicallyEquals(plannedOut.Auto));
        if (manualOut)
        {
            var current = plannedOut!.Current;
            outMaster = new(current.MasterBeatIndex, current.BeatIndex, TimeSpan.FromSeconds(current.SourceTimeSeconds));
        }
        else if (plannedOut is not null)
        {
            var current = plannedOut.Auto;
            outMaster = new(current.MasterBeatIndex, current.BeatIndex, TimeSpan.FromSeconds(current.SourceTimeSeconds));
        }
        // A manual OUT may run to one beat past the last beat. An automatic OUT is capped by the
        // plan's source end, or unbounded without a plan.
        var maxSourceEnd = manualOut ? previous.BeatGrid.Beats[^1].SourceTime.TotalSeconds + 60d / previous.OriginalBpm : previousPlan?.SourceEndSeconds ?? double.PositiveInfinity;
        var inMaster = nextPlan.In;
        var windowBeats = Math.Min(previousPlan?.WindowBeats ?? 32, nextPlan.WindowBeats);
        // Without segments, the OUT must not fall inside the previous transition's beat mix.
        if (previousPlan is not null && project.Playlist.Transitions.Count > 0 && project.Segments is null)
        {
            var previousTransition = project.Playlist.Transitions[^1];
            // For example, an IN at 30 s with a 16-beat mix at 120 BPM gives a minimum of 30 + 16
            // × 0.5 = 38 s.
            var minimum = previousTransition.In.Current.SourceTimeSeconds + previousTransition.BeatmixBeats * 60 / previous.OriginalBpm;
            if (outMaster.SourceTime.TotalSeconds < minimum - 1e-6)
            {
                if (manualOut) throw new InvalidOperationException("O OUT manual está dentro da transição de entrada. Ajuste o OUT antes de adicionar a música.");
                // An automatic OUT moves forward to the first beat at or after the minimum.
                var recalculated = previous.BeatGrid.Beats.FirstOrDefault(b => b.SourceTime.TotalSeconds >= minimum - 1e-6)
                    ?? throw new InvalidOperationException("The existing IN leaves no room for another automatic transition.");
                var tuple = MusicalSnapService.Resolve(previous.BeatGrid, recalculated.SourceTime.TotalSeconds, false, 0.65, 1);
                outMaster = new(tuple.MasterBeatIndex, tuple.BeatIndex, recalculated.SourceTime);
                // The window shrinks to the beats left before the source end. For example, 100 s −
                // 90 s at 120 BPM gives floor(20) = 20 beats.
                windowBeats = Math.Min(windowBeats, (int)Math.Floor((previousPlan.SourceEndSeconds - recalculated.SourceTime.TotalSeconds) * previous.OriginalBpm / 60d + 1e-6));
                if (windowBeats < 1) throw new InvalidOperationException("The existing IN leaves no room for another automatic transition.");
            }
        }
        if (manualOut && previousPlan is not null && project.Segments is null)
        {
            // Same cap for a manual OUT, measured against one beat past the last beat.
            windowBeats = Math.Min(windowBeats, (int)Math.Floor((maxSourceEnd - outMaster.SourceTime.TotalSeconds) * previous.OriginalBpm / 60d + 1e-6));
            if (windowBeats < 1) throw new InvalidOperationException("O OUT manual não deixa espaço para a transição.");
        }
        var outTuple = new MusicalTuple(outMaster.SourceTime.TotalSeconds, outMaster.BeatIndex, outMaster.Index);
        // Timeline position of the OUT: the previous song's start plus its source time, clamped at
        // zero.
        var placement = Math.Max(0, previousStart + outTuple.SourceTimeSeconds);
        double? pasteAlignedQn = null;
        if (project.Segments is not null)
        {
            var tempoClock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
            // Only the previous song's segments are searched for an OUT position in project
            // quarter notes.
            var parts = SongSegmentEditing.State(project).Segments.Where(s => s.Reference.Source.InstanceId == previous.InstanceId).ToArray();
            if (parts.Length > 0)
            {
                var start = parts.Min(s => s.StartProjectQn);
                // The window may not begin before the previous transition's beat mix ends,
                // measured in beats on the tempo clock.
                var priorEnd = project.Playlist.Transitions.Count == 0 ? start : tempoClock.BeatsAt(project.Playlist.Transitions[^1].PlacementSeconds) + project.Playlist.Transitions[^1].BeatmixBeats;
                var masterIndices = previous.BeatGrid.MasterBeats.GroupBy(m => m.BeatIndex).ToDictionary(g => g.Key, g => g.First().Index);
                // When the OUT is pinned to a segment, only that occurrence is considered.
                var selectedOccurrence = previous.PlannedOutSegmentId is null ? null : SongOutPlanning.Occurrence(project, previous, outMaster.SourceTime.TotalSeconds);
                var candidates = parts.Where(part => selectedOccurrence is null || part.Id == selectedOccurrence.Id).SelectMany(part =>
                {
                    var mapping = part.Reference.SourceMapping();
                    var origin = mapping.SourceBeat(part.Reference.Start.SourceTimeSeconds);
                    var finish = part.EndProjectQn();
                    // A part's usable end extends across later segments that start within 1e-6 of
                    // the running end, so back-to-back segments form one run.
                    foreach (var segment in parts.Where(s => s.StartProjectQn >= part.EndProjectQn() - 1e-6).OrderBy(s => s.StartProjectQn))
                    {
                        if (segment.StartProjectQn > finish + 1e-6) break;
                        finish = Math.Max(finish, segment.EndProjectQn());
                    }
                    // A manual OUT offers only its own tuple. Otherwise every beat is a candidate,
                    // with master index −1 when it is not a master.
                    var source = manualOut ? new[] { outTuple } : previous.BeatGrid.Beats.Select(beat => new MusicalTuple(beat.SourceTime.TotalSeconds, beat.Index, masterIndices.GetValueOrDefault(beat.Index, -1)));
                    // Candidates must lie inside the part's source range and are mapped to project
                    // beats: part start plus source-beat offset from the part's start.
                    return source.Where(tuple => tuple.SourceTimeSeconds >= part.Reference.Start.SourceTimeSeconds - 1e-6 && tuple.SourceTimeSeconds < part.Reference.End.SourceTimeSeconds - 1e-6)
                        .Select(tuple => (Tuple: tuple, QN: part.StartProjectQn + mapping.SourceBeat(tuple.SourceTimeSeconds) - origin, Finish: finish));
                }).Where(c => !manualOut || c.Tuple.MusicallyEquals(outTuple)).OrderBy(c => c.QN).ToArray();
                // An automatic OUT also needs a full window after the run start. Every fit must
                // finish within the run.
                var fits = candidates.Where(c => c.QN >= Math.Max(manualOut ? start : start + windowBeats, priorEnd) - 1e-6 && c.QN + windowBeats <= c.Finish + 1e-6).ToArray();
                // The window shrinks one beat at a time until something fits or it reaches one
                // beat.
                while (fits.Length == 0 && windowBeats > 1)
                {
                    windowBeats--;
                    fits = candidates.Where(c => c.QN >= Math.Max(manualOut ? start : start + windowBeats, priorEnd) - 1e-6 && c.QN + windowBeats <= c.Finish + 1e-6).ToArray();
                }
                if (fits.Length == 0) throw new InvalidOperationException("No automatic transition window fits the source occurrence.");
                // The latest fit that matches the OUT anchor is preferred. Otherwise the fit
                // nearest in source time is used, which a manual OUT does not allow.
                var chosen = fits.LastOrDefault(c => c.Tuple.MusicallyEquals(new MusicalTuple(outMaster.SourceTime.TotalSeconds, outMaster.BeatIndex, outMaster.Index)));
                if (chosen == default((MusicalTuple, double, double)) && manualOut) throw new InvalidOperationException("O OUT manual não cabe no trecho visível. Ajuste o trecho ou o OUT.");
                if (chosen == default((MusicalTuple, double, double))) chosen = fits.MinBy(c => Math.Abs(c.Tuple.SourceTimeSeconds - outMaster.SourceTime.TotalSeconds));
                outTuple = chosen.Tuple;
                pasteAlignedQn = chosen.QN;
                placement = tempoClock.TimeAtBeat(chosen.QN);
            }
        }
        var inTuple = new MusicalTuple(inMaster.SourceTime.TotalSeconds, inMaster.BeatIndex, inMaster.Index);
        // The previous song, now second to last, loses its dormant manual OUT because the
        // transition now carries it.
        if (previous.DormantManualOut is not null) songs[^2] = previous with { DormantManualOut = null };
        // The OUT side keeps the automatic choice as its reference and the resolved tuple as
        // current. The IN side uses the new song's plan for both.
        var transition = new Transition(TransitionId.New(), new TransitionSideState(plannedOut?.Auto ?? outTuple, outTuple), new TransitionSideState(inTuple, inTuple), windowBeats, placement, Array.Empty<TempoNodeId>())
        {
            VolumeEnvelope = new(TransitionVolumeEnvelope.Automatic().Points.Select(point => point with { RelativeBeat = point.RelativeBeat * windowBeats / 32d }).ToArray())
        };
        // The layout is built from the project before this transition. A planned final fade
        // replaces the outgoing envelope points, scaled by the fade's own window.
        var finalFade = new TimelineLayout(project, 1600, null).PlannedOutVolume;
        if (finalFade is not null) transition = transition with { VolumeEnvelope = new(transition.VolumeEnvelope.Points.Where(p => p.Side == TransitionVolumeSide.Incoming)
            .Concat(finalFade.Envelope.Points.Select(p => p with { RelativeBeat = p.RelativeBeat * finalFade.WindowBeats / 32d })).ToArray()) };
        var result = project with { Version = ProjectVersion.V8, Playlist = new(songs, project.Playlist.Transitions.Append(transition).ToArray()) };
        // In segment mode the transition is pinned to the chosen project beat.
        if (pasteAlignedQn is not null) result = ProjectMusicalTiming.PlaceLastTransitionAtBeat(result, pasteAlignedQn.Value);
        // The new song's segment is taken from a paste layout of the result and appended to the
        // existing segments.
        if (result.Segments is not null) result = result with { Segments = result.Segments.Append(MusicalPaste.FromProject(result).Segments.Single(s => s.Reference.Source.InstanceId == song.InstanceId)).ToArray() };
        var ordered = insertionIndex == project.Playlist.Songs.Count ? result : PlaylistEditing.Reorder(result, result.Playlist.Songs.Count - 1, insertionIndex);
        // Later transitions are realigned after the move, and labels are reconciled against the
        // project as it was before the insert.
        return LabelAnchoring.Reconcile(project, ProjectMusicalTiming.AlignFollowingTransitions(ordered));
    }

    public static double TotalDurationSeconds(PremierProject project) => new TimelineLayout(project, 1600, null).ProjectDurationSeconds;

    /// <summary>
    /// The ID comes from the first 16 bytes of a SHA-256 hash of the content fingerprint, or of the
    /// full path when the fingerprint is blank. The same file therefore gets the same ID each time
    /// it is added, while InstanceId is new on every add.
    /// </summary>
    private static SongId StableSongId(MusicLibraryTrack track)
    {
        var key = string.IsNullOrWhiteSpace(track.ContentFingerprint) ? Path.GetFullPath(track.SourcePath) : track.ContentFingerprint;
        return new(new(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16)));
    }

    /// <summary>
    /// Each loop pass overwrites start, so the result is the placement of the transition into
    /// songIndex minus that transition's IN source time, or 0 for the first song. For example, a
    /// placement of 120 s with an IN at 10 s gives 110 s.
    /// </summary>
    private static double SongStart(PremierProject project, int songIndex)
    {
        var start = 0d;
        for (var next = 1; next <= songIndex; next++)
            start = project.Playlist.Transitions[next - 1].PlacementSeconds - project.Playlist.Transitions[next - 1].In.Current.SourceTimeSeconds;
        return start;
    }

    private static MasterBeat AutoOut(SongInstance song)
    {
        if (song.BeatGrid.Beats.Count == 1) { var last = song.BeatGrid.Beats[0]; return new(-1, last.Index, last.SourceTime); }
        return new(0, 8, TimeSpan.FromSeconds(8 * 60d / song.OriginalBpm));
    }
}
