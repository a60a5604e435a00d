/*
 * Works out the gain of a song's volume automation at a source time. It interpolates linearly
 * between sorted points, starting from unity gain at time 0 and ramping back to unity at the
 * song's duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleZo.Core;

namespace TelleZo.App;

public static class TimelineVolumeCurve
{
    /// <summary>
    /// With a single point (10 s, 0.5), 5 s gives 0.75. With a duration of 20, 15 s also gives
    /// 0.75. An empty list gives 1.
    /// </summary>
    public static double GainAt(IReadOnlyList<VolumeAutomationPoint> source, double sourceSeconds, double durationSeconds)
    {
        var points = source.OrderBy(point => point.SourceTimeSeconds).ToArray();
        if (points.Length == 0) return 1;
        var previousTime = 0.0;
        var previousGain = 1.0;
        foreach (var point in points)
        {
            if (sourceSeconds <= point.SourceTimeSeconds)
            {
                var span = point.SourceTimeSeconds - previousTime;
                if (span <= 0) return point.Gain;
                return previousGain + (point.Gain - previousGain) * Math.Clamp((sourceSeconds - previousTime) / span, 0, 1);
            }

            previousTime = point.SourceTimeSeconds;
            previousGain = point.Gain;
        }

        var tail = Math.Max(0, durationSeconds - previousTime);
        if (tail <= 0) return 1;
        return previousGain + (1 - previousGain) * Math.Clamp((sourceSeconds - previousTime) / tail, 0, 1);
    }
}
