/*
 * Immutable gain point placed at a relative beat on one transition side, with a mode.
 */
namespace TelleZo.Core;

public sealed record TransitionVolumePoint(
    VolumePointId Id,
    TransitionVolumeSide Side,
    double RelativeBeat,
    double Gain,
    VolumePointMode Mode);
