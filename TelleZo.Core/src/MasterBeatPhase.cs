/*
 * Lets a user override which downbeats start each 32-beat block of a beat grid, keeps a snapshot
 * of the automatic structure so the override can be undone, and writes a grid into every playlist
 * song with the same source. Define stores the snapshot only when none exists, so Reset after
 * several Defines still returns to the automatic state. Apply then relabels the master-beat index
 * carried by planned and transition points.
 */
namespace TelleZo.Core;

/// <summary>Frozen owner of the automatic playlist rhythmic structure.</summary>
public sealed record AutomaticMasterPhase(int BlockPhase,
    IReadOnlyList<int> MasterBeatIndices, IReadOnlyList<MusicalPhaseReset> PhaseResets,
    double? Confidence);
public static class MasterBeatPhase
{
    public static BeatGrid Define(BeatGrid grid, int downbeatIndex)
    {
        if (!grid.DownbeatIndices.Contains(downbeatIndex) || !grid.Beats.Any(b => b.Index == downbeatIndex))
            throw new ArgumentException("Escolha o primeiro tempo de um compasso (downbeat).");
        // The C# remainder is zero for multiples of 32 on either side, so blocks are selected
        // before and after the chosen downbeat; e.g. downbeat 40 selects beats 8, 40 and 72 where
        // they exist.
        var selected = grid.Beats.Where(b => (b.Index - downbeatIndex) % 32 == 0).Select(b => b.Index).ToArray();
        if (selected.Any(i => !grid.DownbeatIndices.Contains(i))) throw new ArgumentException(
            "A régua não contém downbeats consistentes a cada 32 beats.");
        // An existing snapshot is kept, so repeated manual definitions never replace the automatic
        // state.
        var automatic = grid.AutomaticMasterPhase ?? new AutomaticMasterPhase(
            grid.BlockPhase, grid.MasterBeats.Select(m => m.BeatIndex).ToArray(),
            grid.PhaseResets, grid.StructureConfidence);
        // The double modulo keeps BlockPhase in 0 to 31 even for negative indices: 70 gives 6, and
        // -26 also gives 6.
        return grid with { MasterBeats = Build(grid, selected), BlockPhase = (downbeatIndex % 32 + 32) % 32,
            ManualMasterBeatIndex = downbeatIndex, AutomaticMasterPhase = automatic,
            PhaseResets = Array.Empty<MusicalPhaseReset>(), StructureConfidence = 1.0 };
    }
    public static BeatGrid Reset(BeatGrid grid)
    {
        if (grid.AutomaticMasterPhase is not { } automatic) return grid;
        // Exact restoration fails closed when the automatic indices are not
        // members of this grid.
        if (automatic.MasterBeatIndices.Any(i => !grid.DownbeatIndices.Contains(i)))
            throw new InvalidOperationException("A régua mudou desde a definição manual. Atualize a análise estrutural.");
        return grid with { MasterBeats = Build(grid, automatic.MasterBeatIndices), BlockPhase = automatic.BlockPhase,
            PhaseResets = automatic.PhaseResets, StructureConfidence = automatic.Confidence,
            ManualMasterBeatIndex = null, AutomaticMasterPhase = null };
    }
    private static MasterBeat[] Build(BeatGrid grid, IReadOnlyList<int> indices)
        => indices.Select((i, n) => new MasterBeat(n, i, grid.Beats.Single(b => b.Index == i).SourceTime)).ToArray();
    public static PremierProject Apply(PremierProject project, string source, BeatGrid grid)
    {
        // A phase-only operation must not rewrite beats or transition boundaries.
        foreach (var song in project.Playlist.Songs.Where(s => string.Equals(s.SourceReference, source, StringComparison.OrdinalIgnoreCase)))
            if (!song.BeatGrid.Beats.SequenceEqual(grid.Beats) || !song.BeatGrid.DownbeatIndices.SequenceEqual(grid.DownbeatIndices))
                throw new InvalidOperationException("Atualize a régua da instância antes de definir sua fase estrutural.");
        bool Matches(SongInstance s) => string.Equals(s.SourceReference, source, StringComparison.OrdinalIgnoreCase);
        // Points keep their source time and beat index; the master index becomes -1 when the beat
        // is not a master beat of the new grid.
        MusicalTuple Relabel(MusicalTuple t) => new(t.SourceTimeSeconds, t.BeatIndex,
            grid.MasterBeats.FirstOrDefault(m => m.BeatIndex == t.BeatIndex)?.Index ?? -1);
        TransitionSideState RelabelSide(TransitionSideState s) => new(Relabel(s.Auto), Relabel(s.Current));
        return project with { Version = ProjectVersion.V10, Playlist = project.Playlist with {
            Songs = project.Playlist.Songs.Select(s => Matches(s) ? s with { BeatGrid = grid, PlannedOut = s.PlannedOut is { } p ? RelabelSide(p) : null } : s).ToArray(),
            Transitions = project.Playlist.Transitions.Select((t, i) => t with {
                Out = Matches(project.Playlist.Songs[i]) ? RelabelSide(t.Out) : t.Out,
                In = Matches(project.Playlist.Songs[i + 1]) ? RelabelSide(t.In) : t.In }).ToArray()}};
    }
}
