namespace TelleZo.Core;

/// <summary>
/// A reconstructible musical coordinate. Source seconds is the realized cue, while
/// beat and master-beat indices identify the musical phrase it represents.
/// </summary>
public readonly record struct MusicalTuple(
    double SourceTimeSeconds,
    int BeatIndex,
    int MasterBeatIndex)
{
    /// <summary>
    /// One microsecond, matching the coincident-beat tolerance used by envelope queries.
    /// </summary>
    public const double DefaultToleranceSeconds = 0.000001;

    /// <summary>
    /// Times may differ within the tolerance, but both beat indices must match exactly.
    /// </summary>
    public bool MusicallyEquals(
        MusicalTuple other,
        double toleranceSeconds = DefaultToleranceSeconds)
    {
        return Math.Abs(SourceTimeSeconds - other.SourceTimeSeconds) <= toleranceSeconds
            && BeatIndex == other.BeatIndex
            && MasterBeatIndex == other.MasterBeatIndex;
    }
}

/// <summary>
/// A dormant automatic selection and its active musical value.
/// </summary>
public sealed record TransitionSideState(
    MusicalTuple Auto,
    MusicalTuple Current)
{
    /// <summary>
    /// Auto is never changed, so ReturnAuto can always restore the automatic selection.
    /// </summary>
    public TransitionSideState Select(MusicalTuple target)
    {
        return this with { Current = target };
    }

    public TransitionSideState ReturnAuto()
    {
        return this with { Current = Auto };
    }
}
