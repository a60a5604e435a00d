using TelleZo.Core;

namespace TelleZo.App;

public static class TransitionEnvelopeAlignment
{
    /// <summary>
    /// Gives the side a point on its boundary beat 0 when it has none, at the gain the envelope
    /// already has there, so a segment can always fall back to a boundary point id without
    /// changing the curve.
    /// </summary>
    public static IReadOnlyList<TransitionVolumePoint> EnsureBoundaryPointIds(List<TransitionVolumePoint> points, Transition transition, TransitionVolumeSide side)
    {
        if (!points.Any(p => p.Side == side && p.RelativeBeat == 0))
            points.Add(new(VolumePointId.New(), side, 0, transition.VolumeEnvelope.GainAt(side, 0), VolumePointMode.Auto));
        return points;
    }
}
