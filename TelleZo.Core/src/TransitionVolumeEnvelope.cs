/*
 * Stores per-side transition gain as points on a beat axis and evaluates them piecewise-linearly.
 * Points sharing a beat form a vertical step, where list order decides the values before and after
 * the jump. A side with no points falls back to TransitionGainEnvelope.
 */
namespace TelleZo.Core;

/// <summary>
/// Source-song gain envelope used by an automatic transition.
/// </summary>
public sealed record TransitionVolumeEnvelope(IReadOnlyList<TransitionVolumePoint> Points)
{
    /// <summary>
    /// Each call mints fresh point ids. The outgoing curve ramps 1 to 0.5 over 32 beats, then drops
    /// to 0. The incoming curve jumps from 0 to 0.5 at beat 0, then ramps to 1 at beat 32.
    /// </summary>
    public static TransitionVolumeEnvelope Automatic()
    {
        return new TransitionVolumeEnvelope(
        [
            new TransitionVolumePoint(
                VolumePointId.New(),
                TransitionVolumeSide.Outgoing,
                RelativeBeat: 0,
                Gain: 1,
                Mode: VolumePointMode.Auto),
            new TransitionVolumePoint(
                VolumePointId.New(),
                TransitionVolumeSide.Outgoing,
                RelativeBeat: 32,
                Gain: 0.5,
                Mode: VolumePointMode.Auto),
            new TransitionVolumePoint(
                VolumePointId.New(),
                TransitionVolumeSide.Outgoing,
                RelativeBeat: 32,
                Gain: 0,
                Mode: VolumePointMode.Auto),
            new TransitionVolumePoint(
                VolumePointId.New(),
                TransitionVolumeSide.Incoming,
                RelativeBeat: 0,
                Gain: 0,
                Mode: VolumePointMode.Auto),
            new TransitionVolumePoint(
                VolumePointId.New(),
                TransitionVolumeSide.Incoming,
                RelativeBeat: 0,
                Gain: 0.5,
                Mode: VolumePointMode.Auto),
            new TransitionVolumePoint(
                VolumePointId.New(),
                TransitionVolumeSide.Incoming,
                RelativeBeat: 32,
                Gain: 1,
                Mode: VolumePointMode.Auto)
        ]);
    }

    /// <summary>
    /// Interpolates the envelope at a beat relative to either the transition start
    /// or the incoming downbeat.
    /// </summary>
    public double GainAt(TransitionVolumeSide side, double relativeBeat)
    {
        // OrderBy is stable, so points on the same beat keep their list order, which the step
        // handling below depends on.
        var ordered = Points.Where(point => point.Side == side)
            .OrderBy(point => point.RelativeBeat)
            .ToArray();
        if (ordered.Length == 0)
        {
            var legacy = TransitionGainEnvelope.AtBeat(relativeBeat, TransitionGainEnvelope.DefaultTransitionBeats);
            return side == TransitionVolumeSide.Outgoing
                ? legacy.Outgoing
                : legacy.Incoming;
        }

        // Before the first point the gain is clamped to that point's value.
        if (relativeBeat < ordered[0].RelativeBeat)
        {
            return ordered[0].Gain;
        }

        var coincidentGroups = ordered.GroupBy(point => point.RelativeBeat)
            .OrderBy(group => group.Key)
            .ToArray();
        for (var index = 0; index < coincidentGroups.Length; index++)
        {
            var group = coincidentGroups[index];
            // A beat landing on a group returns its last point, the value after the step: outgoing
            // beat 32 gives 0, incoming beat 0 gives 0.5.
            if (Math.Abs(relativeBeat - group.Key) <= 0.000001)
            {
                return group.Last().Gain;
            }

            // Groups at or left of the beat are skipped. Index 0 cannot bracket here because the
            // beat is already at or past the first key.
            if (relativeBeat > group.Key || index == 0)
            {
                continue;
            }

            // Interpolates from the left group's last gain to this group's first gain. Outgoing
            // beat 16 gives 1 + (0.5 - 1) * 16 / 32 = 0.75.
            var leftGroup = coincidentGroups[index - 1];
            var distance = group.Key - leftGroup.Key;
            var left = leftGroup.Last().Gain;
            var right = group.First().Gain;
            return distance <= 0
                ? right
                : left + (right - left) *
                    (relativeBeat - leftGroup.Key) / distance;
        }

        // Past the last point the gain holds at the final group's last value.
        return coincidentGroups[^1].Last().Gain;
    }
}
