/*
 * Computes ruler ticks and labels for the visible part of a TimelineLayout. Build chooses a major
 * interval wide enough to hold a label, then the first subdivision that divides it evenly and
 * spans at least 8 px. It then walks minor multiples across the visible span, labelling those that
 * fall on major multiples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleZo.App;

public sealed record TimelineTimeTick(double Seconds, double X, string? Label);
public sealed record TimelineTimeRulerPlan(double MajorSeconds, IReadOnlyList<TimelineTimeTick> Ticks);

public static class TimelineTimeRulerScale
{
    private static readonly double[] Intervals =
        [1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1_800, 3_600];
    private static readonly double[] Subdivisions =
        [0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1_800, 3_600];

    public static string Format(double seconds)
    {
        long whole = (long)Math.Round(Math.Max(0, seconds));
        // Minutes are not wrapped into hours, e.g. 3725 s formats as "62:05"; negative input
        // formats as "00:00".
        return $"{whole / 60:00}:{whole % 60:00}";
    }

    public static TimelineTimeRulerPlan Build(TimelineLayout layout, double width, double labelWidth)
    {
        double duration = layout.NavigationDurationSeconds;
        double scale = layout.PixelsPerSecond(width);
        if (!double.IsFinite(width) || width <= 0 || !double.IsFinite(duration) || duration <= 0 ||
            !double.IsFinite(scale) || scale <= 0)
            return new(1, []);
        double spacing = Math.Max(54, labelWidth + 12);
        // Smallest interval reaching the spacing, e.g. at 10 px/s with 54 px spacing, 5 s gives 50
        // px and 10 s gives 100 px, so major is 10; FirstOrDefault returns 0 when none fit, and
        // the hour is then doubled until it does.
        double major = Intervals.FirstOrDefault(s => s * scale >= spacing);
        if (major == 0)
        {
            major = Intervals[^1];
            while (major * scale < spacing) major *= 2;
        }
        // Continuing the example, 0.1, 0.2 and 0.5 give under 8 px, and 1 s gives 10 px and
        // divides 10 evenly, so minor is 1.
        double minor = Subdivisions.FirstOrDefault(s => s <= major && s * scale >= 8 &&
            Math.Abs(major / s - Math.Round(major / s)) < 0.00000001);
        if (minor == 0) minor = major;
        double left = Math.Max(0, layout.ScrollSeconds - TimelineLayout.LeftPadding / scale);
        double right = Math.Min(duration, layout.ScrollSeconds + (width - TimelineLayout.LeftPadding) / scale);
        double start = Math.Ceiling(left / minor);
        List<TimelineTimeTick> ticks = [];
        // The bound limits the loop to about one tick per 8 px of width.
        for (int i = 0; i <= Math.Ceiling(width / 8) + 1; i++)
        {
            double seconds = (start + i) * minor;
            if (seconds > right + 0.00000001) break;
            double x = layout.TimeToX(seconds, width);
            if (x < TimelineLayout.LaneHeaderWidth || x > width) continue;
            // The tolerance absorbs floating-point error in multiples such as 0.1 steps.
            bool majorTick = Math.Abs(seconds / major - Math.Round(seconds / major)) < 0.00000001;
            ticks.Add(new(seconds, x, majorTick ? Format(seconds) : null));
        }
        return new(major, ticks);
    }
}
