/*
 * Immutable pair of a beat index and a confidence score; BeatGrid holds these as PhaseResets.
 */
namespace TelleZo.Core;

public sealed record MusicalPhaseReset(int BeatIndex, double Confidence);
