/*
 * Maps between project and source time for a song and compresses waveform peaks for compact
 * drawing.
 */
namespace TelleZo.App;

public static class TimelineVisualMetrics
{
    public const double SilentPeakThreshold = 0.055;

    /// <summary>
    /// NaN and infinity map to 0. Peaks up to 0.055 scale by 0.18 (0.05 gives 0.009), and louder
    /// ones curve from 0.0099 up to 1. Since 0.055 × 0.18 = 0.0099, the two ranges meet.
    /// </summary>
    public static double CompactPeak(float peak)
    {
        var value = float.IsFinite(peak) ? Math.Clamp(peak, 0f, 1f) : 0f;
        if (value <= SilentPeakThreshold)
        {
            return value * 0.18;
        }
        const double minimumVisiblePeak = 0.0099;
        return minimumVisiblePeak
            + (1 - minimumVisiblePeak)
            * Math.Pow((value - SilentPeakThreshold) / (1 - SilentPeakThreshold), 1.3);
    }

    /// <summary>
    /// Without a mapping, source time is the offset from the song's start.
    /// </summary>
    public static double SourceTimeAtProjectTime(TimelineSong song, double projectSeconds) =>
        song.Mapping?.SourceTime(projectSeconds) ?? projectSeconds - song.StartSeconds;

    public static double ProjectTimeAtSourceTime(TimelineSong song, double sourceSeconds) =>
        song.Mapping?.ProjectTime(sourceSeconds) ?? song.StartSeconds + sourceSeconds;
}
