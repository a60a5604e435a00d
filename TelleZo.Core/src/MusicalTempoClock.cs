/*
 * Converts between timeline seconds, tempo and beat counts on a tempo map where tempo ramps
 * linearly between points and holds constant outside them. The constructor cleans the points once;
 * BeatsAt integrates the tempo curve through BpmAt, and TimeAtBeat inverts that integral segment
 * by segment. Beat zero sits at the first point's time.
 */
namespace TelleZo.Core;

public sealed class MusicalTempoClock
{
    private readonly TempoMapPoint[] points;

    public MusicalTempoClock(IReadOnlyList<TempoMapPoint> source)
    {
        // Drops non-finite or non-positive tempos, sorts by time and keeps the last point among
        // equal times, so times end up strictly increasing.
        points = source
            .Where(point => double.IsFinite(point.TimelineSeconds) && double.IsFinite(point.Bpm) && point.Bpm > 0)
            .OrderBy(point => point.TimelineSeconds)
            .GroupBy(point => point.TimelineSeconds)
            .Select(group => group.Last())
            .ToArray();
        if (points.Length == 0)
        {
            // Empty or fully rejected input falls back to a constant 120 BPM from time zero.
            points = [new TempoMapPoint(0, 120)];
        }
    }

    public double BpmAt(double seconds)
    {
        if (seconds <= points[0].TimelineSeconds)
        {
            return points[0].Bpm;
        }
        for (var index = 1; index < points.Length; index++)
        {
            if (seconds <= points[index].TimelineSeconds)
            {
                var previous = points[index - 1];
                var current = points[index];
                var span = current.TimelineSeconds - previous.TimelineSeconds;
                if (span <= 0)
                {
                    return current.Bpm;
                }
                // Between (0 s, 100 BPM) and (10 s, 140 BPM), 5 s gives 120 BPM.
                return previous.Bpm + (current.Bpm - previous.Bpm) * (seconds - previous.TimelineSeconds) / span;
            }
        }
        return points[^1].Bpm;
    }

    public double BeatsAt(double seconds)
    {
        if (seconds <= points[0].TimelineSeconds)
        {
            return (seconds - points[0].TimelineSeconds) * points[0].Bpm / 60;
        }
        var beats = 0d;
        var cursor = points[0].TimelineSeconds;
        for (var index = 1; index < points.Length && cursor < seconds; index++)
        {
            var boundary = Math.Min(seconds, points[index].TimelineSeconds);
            if (boundary > cursor)
            {
                // The trapezoid rule is exact here because tempo is linear within each segment.
                beats += (BpmAt(cursor) + BpmAt(boundary)) * 0.5 * (boundary - cursor) / 60;
                cursor = boundary;
            }
        }
        if (cursor < seconds)
        {
            beats += (seconds - cursor) * points[^1].Bpm / 60;
        }
        return beats;
    }

    public double TimeAtBeat(double beat)
    {
        var cursor = points[0].TimelineSeconds;
        if (beat <= 0)
        {
            // Negative beats extrapolate backwards at the first point's tempo, matching BeatsAt.
            return cursor + beat * 60 / points[0].Bpm;
        }
        var remaining = beat;
        for (var index = 1; index < points.Length; index++)
        {
            var previous = points[index - 1];
            var current = points[index];
            var span = current.TimelineSeconds - previous.TimelineSeconds;
            var segmentBeats = (previous.Bpm + current.Bpm) * 0.5 * span / 60;
            if (remaining <= segmentBeats)
            {
                var slope = (current.Bpm - previous.Bpm) / span;
                // Solves remaining = (b0·t + slope·t²/2)/60 for t with the rationalized quadratic
                // root, which stays finite when slope is zero; b0 100, slope 4, remaining 10 gives
                // 1200/(100+√14800) ≈ 5.41 s.
                var deltaSeconds = 120 * remaining / (previous.Bpm + Math.Sqrt(Math.Max(0, previous.Bpm * previous.Bpm + 120 * slope * remaining)));
                return previous.TimelineSeconds + deltaSeconds;
            }
            remaining -= segmentBeats;
        }
        // Past the last point, tempo holds at the final BPM.
        return points[^1].TimelineSeconds + remaining * 60 / points[^1].Bpm;
    }
}
