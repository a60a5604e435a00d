/*
 * Rebuilds a song's beat hierarchy around a chosen master beat. RephaseMasterBeat finds the song
 * and hands its rephased grid to MasterBeatPhase, and CalibrateHierarchy derives bars, phrases and
 * MasterBeats from beat-index spacing.
 */
namespace TelleZo.Core;

public static class BeatGridEditing
{
    public static PremierProject RephaseMasterBeat(PremierProject project, Guid songInstanceId, int masterBeatIndex)
    {
        // Single throws unless exactly one song has this instance id.
        var song = project.Playlist.Songs.Single(s => s.InstanceId == songInstanceId);
        var rephased = MasterBeatPhase.Define(song.BeatGrid, masterBeatIndex);
        return MasterBeatPhase.Apply(project, song.SourceReference, rephased);
    }

    internal static BeatGrid CalibrateHierarchy(BeatGrid grid, int masterBeatIndex)
    {
        if (grid.Beats.Count == 0 || grid.Beats.All(beat => beat.Index != masterBeatIndex))
            throw new ArgumentOutOfRangeException(nameof(masterBeatIndex));
        var phase = PositiveModulo(masterBeatIndex, 32);
        var bars = grid.Beats.Where(beat => PositiveModulo(beat.Index - masterBeatIndex, 4) == 0)
            .Select(beat => beat.Index).ToArray();
        var phrases = grid.Beats.Where(beat => PositiveModulo(beat.Index - masterBeatIndex, 8) == 0)
            .Select(beat => beat.Index).ToArray();
        // Every 32nd beat from the master becomes a MasterBeat, numbered from 0 in grid order
        // starting at the earliest aligned beat, not at the master.
        var masters = grid.Beats.Where(beat => PositiveModulo(beat.Index - masterBeatIndex, 32) == 0)
            .Select((beat, offset) => new MasterBeat(offset, beat.Index, beat.SourceTime)).ToArray();
        // The result is marked fully confident, and the manual, automatic and reset phase data are
        // cleared.
        return grid with { DownbeatIndices = bars, PhraseStartIndices = phrases, MasterBeats = masters, PhaseResets = Array.Empty<MusicalPhaseReset>(), BlockPhase = phase, StructureConfidence = 1.0, ManualMasterBeatIndex = null, AutomaticMasterPhase = null };
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so -3 % 32 is -3; adding 32 and reducing again gives 29.
    /// </summary>
    private static int PositiveModulo(int value, int divisor) => (value % divisor + divisor) % divisor;
}
