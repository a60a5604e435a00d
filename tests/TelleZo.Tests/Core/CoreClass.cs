/*
 * Builds test classes in memory. Song gives a constant-tempo beat grid, At names one of its beats
 * as a MusicalTuple, Project chains songs with transitions placed so that each incoming IN lands
 * on the outgoing OUT, and Placements prints the placements for comparison.
 */
using TelleZo.Core;

namespace TelleZo.Tests.Core;

/// <summary>Builds classes in code: songs of 144 beats with a master beat every 32; each transition
/// leaves a song at beat 64 and enters the next at beat 32 for 32 beats.</summary>
internal static class CoreClass
{
    public static SongInstance Song(double bpm, IReadOnlyList<double>? activity = null) => new(SongId.New(), Guid.NewGuid(), "song.wav", bpm,
        new BeatGrid(Enumerable.Range(0, 144).Select(i => new Beat(i, TimeSpan.FromSeconds(i * 60 / bpm))).ToArray(),
            Enumerable.Range(0, 5).Select(i => new MasterBeat(i, i * 32, TimeSpan.FromSeconds(i * 32 * 60 / bpm))).ToArray()) { SourceActivity = activity ?? [] });

    /// <summary>
    /// The master index is beat / 32 on multiples of 32 and −1 otherwise; for example, beat 64
    /// gives master 2.
    /// </summary>
    public static MusicalTuple At(SongInstance song, int beat) => new(beat * 60 / song.OriginalBpm, beat, beat % 32 == 0 ? beat / 32 : -1);

    public static PremierProject Project(params double[] bpms)
    {
        var songs = bpms.Select(b => Song(b)).ToArray();
        var transitions = new List<Transition>();
        double origin = 0;
        for (int i = 0; i + 1 < songs.Length; i++)
        {
            MusicalTuple outgoing = At(songs[i], 64), incoming = At(songs[i + 1], 32);
            // Worked example at 120, 120: OUT beat 64 is 32 s, so the placement is 32. The IN at
            // beat 32 is 16 s, so origin becomes 16, and the next placement is 16 + 32 = 48.
            double placement = origin + outgoing.SourceTimeSeconds;
            transitions.Add(new(TransitionId.New(), new(outgoing, outgoing), new(incoming, incoming), 32, placement, []));
            origin = placement - incoming.SourceTimeSeconds;
        }
        return new(Guid.NewGuid(), ProjectVersion.V8, new(songs, transitions), [], []);
    }

    /// <summary>
    /// Rounded to six decimals, so floating-point noise does not break exact string comparisons.
    /// </summary>
    public static string Placements(PremierProject project) => string.Join(",", project.Playlist.Transitions.Select(t => Math.Round(t.PlacementSeconds, 6)));
}
