/*
 * Builds a demo project of six songs at fixed tempos, each with a 144-beat grid. Five 32-beat
 * transitions chain song i at beat 64 into song i+1 at beat 32.
 */
using TelleZo.Core;

namespace TelleZo.App;

public static class SyntheticProject
{
    public static PremierProject Create()
    {
        double[] bpms = [118, 126, 140, 152, 128, 136];
        var songs = bpms.Select((b, i) =>
        {
            // Beat n falls at n*60/bpm seconds; at 118 bpm, beat 64 is at about 32.54 s.
            var beats = Enumerable.Range(0, 144).Select(n => new Beat(n, TimeSpan.FromSeconds(n * 60 / b))).ToArray();
            var masterBeats = Enumerable.Range(0, 5).Select(n => new MasterBeat(n, n * 32, TimeSpan.FromSeconds(n * 32 * 60 / b))).ToArray();
            return new SongInstance(
                SongId.New(),
                Guid.NewGuid(),
                Path.GetFullPath($"tests/fixtures/audio-poc-003/S{i + 1}.wav"),
                b,
                new BeatGrid(beats, masterBeats) { DownbeatIndices = Enumerable.Range(0, 36).Select(n => n * 4).ToArray(), PhraseStartIndices = Enumerable.Range(0, 18).Select(n => n * 8).ToArray(), BlockPhase = 0, StructureConfidence = 1 });
        }).ToArray();
        // The master index uses integer division, so beats 32 through 63 give 1.
        MusicalTuple Tuple(int songIndex, int beat) => new(beat * 60 / bpms[songIndex], beat, beat / 32);
        var transitions = new List<Transition>();
        // Holds the project time at which the current song's source time zero sits.
        var transitionStart = 0.0;
        for (var index = 0; index < 5; index++)
        {
            var outgoing = Tuple(index, 64);
            var incoming = Tuple(index + 1, 32);
            // For example, song 0 at beat 64 gives 32.54 s. Song 1 at 126 bpm reaches beat 32 at
            // 15.24 s, so the next offset is 17.30 s. Max keeps starts from going negative.
            var start = Math.Max(0, transitionStart + outgoing.SourceTimeSeconds);
            transitions.Add(new(TransitionId.New(), new(outgoing, outgoing), new(incoming, incoming), 32, start, []));
            transitionStart = start - incoming.SourceTimeSeconds;
        }
        return new(Guid.NewGuid(), ProjectVersion.V8, new(songs, transitions), [], []);
    }
}
