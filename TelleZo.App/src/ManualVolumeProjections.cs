/*
 * Records describing an in-progress volume drag, one for song source points and one for transition
 * points. Project applies segment gains first, then the single dragged point's override.
 */
using System.Collections.Generic;

using TelleZo.Core;

namespace TelleZo.App;

/// <summary>
/// Preview-local shape update for one source section.
/// </summary>
public sealed record ManualVolumeDragProjection(
    Guid SongInstanceId,
    Guid PointId,
    double SourceTimeSeconds,
    double Gain)
{
    /// <summary>
    /// Optional per-point gains for the whole dragged segment, keyed by point id.
    /// </summary>
    public IReadOnlyDictionary<Guid, double>? SegmentGains { get; init; }

    public IReadOnlyList<VolumeAutomationPoint>? SegmentPoints { get; init; }
}

/// <summary>
/// Preview-local shape update for one transition section.
/// </summary>
public sealed record TransitionVolumeDragProjection(
    TransitionId TransitionId,
    VolumePointId PointId,
    double RelativeBeat,
    double Gain)
{
    public IReadOnlyDictionary<VolumePointId, double>? SegmentGains { get; init; }

    public TransitionVolumePoint Project(
        TransitionId transition, TransitionVolumePoint point)
    {
        double gain;
        // A segment gain takes priority and is applied without checking that the transition
        // matches.
        if (SegmentGains?.TryGetValue(point.Id, out gain) == true)
        {
            return point with { Gain = gain };
        }

        // Only the dragged point in the matching transition takes the new beat and gain; all other
        // points are returned unchanged.
        return transition == TransitionId && point.Id == PointId
            ? point with { RelativeBeat = RelativeBeat, Gain = Gain }
            : point;
    }
}
