/*
 * Immutable record pairing a transition id with a candidate tuple and two second-valued offsets.
 */
using TelleZo.Core;

namespace TelleZo.App;

public sealed record OutDragPreview(TransitionId TransitionId, MusicalTuple Candidate,
    double CandidateProjectSeconds, double SuffixDeltaSeconds);
