/*
 * Replaces the structure of a calibrated beat grid with that of a new analysis while keeping its
 * beats. The analysis must report the same beat times. Its downbeat, master, phrase and reset
 * values are positions into grid.Beats, and each is translated to that beat's own Index through
 * the same range-checked lookup. The result is a with-expression copy with the manual master and
 * automatic phase cleared. They are redefined only if the old manual master is still a downbeat.
 */
using System;
using System.Linq;
using TelleZo.Contracts;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

/// <summary>Overlay detected structure onto a calibrated grid without changing its clock or beat objects.</summary>
public static class CalibratedGridStructure
{
    public static BeatGrid Merge(BeatGrid grid, AnalysisResult analysis)
    {
        // Exact, ordered comparison of doubles: any extra, missing or shifted beat rejects the
        // whole merge.
        if (!analysis.BeatTimesSeconds.SequenceEqual(grid.Beats.Select(b => b.SourceTime.TotalSeconds)))
            throw new InvalidOperationException(Loc.T("Ui.StructureDetectionChangedTheCalibrationClock"));
        int[] downbeats = analysis.DownbeatIndices.Select(position =>
        {
            if (position < 0 || position >= grid.Beats.Count) throw new InvalidOperationException(Loc.T("Ui.InvalidStructureIndex"));
            return grid.Beats[position].Index;
        }).ToArray();
        int[] masters = analysis.MasterBeatIndices.Select(position =>
        {
            if (position < 0 || position >= grid.Beats.Count) throw new InvalidOperationException(Loc.T("Ui.InvalidStructureIndex"));
            return grid.Beats[position].Index;
        }).ToArray();
        // At least two masters are required, and each must also appear among the translated
        // downbeats.
        if (masters.Length < 2 || masters.Any(i => !downbeats.Contains(i))) throw new InvalidOperationException(Loc.T("Ui.DetectionDidNotProduceValidMasterBeats"));
        var merged = grid with
        {
            DownbeatIndices = downbeats,
            PhraseStartIndices = analysis.PhraseStartIndices.Select(BeatIndexAt).ToArray(),
            MasterBeats = masters.Select((id, n) => new MasterBeat(n, id, grid.Beats.Single(b => b.Index == id).SourceTime)).ToArray(),
            PhaseResets = analysis.PhaseResets.Select(r => new MusicalPhaseReset(BeatIndexAt(r.BeatIndex), r.Confidence)).ToArray(),
            SourceActivity = analysis.SourceActivity,
            BlockPhase = analysis.BlockPhase,
            StructureConfidence = analysis.StructureConfidence,
            ManualMasterBeatIndex = null,
            AutomaticMasterPhase = null
        };
        // Example: a manual master of beat Index 104 survives only if some new downbeat position
        // maps to 104.
        if (grid.ManualMasterBeatIndex is int manual)
        {
            if (!merged.DownbeatIndices.Contains(manual)) throw new InvalidOperationException(Loc.T("Ui.TheNewGridChangesTheManualMasterDownbeatRestoreAutomaticMasterBeatsBeforeApplyingThisCalibration"));
            merged = MasterBeatPhase.Define(merged, manual);
        }
        return merged;

        int BeatIndexAt(int position)
        {
            if (position < 0 || position >= grid.Beats.Count) throw new InvalidOperationException(Loc.T("Ui.InvalidStructureIndex"));
            return grid.Beats[position].Index;
        }
    }
}
