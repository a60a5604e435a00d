/*
 * Nested helper types for the timeline: immutable records hold the state of volume-line drags and
 * song-edge trims, and a child control paints the playhead and labels over the lanes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TelleZo.Analyzer;
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed partial class TimelineControl : Control
{
    private sealed partial record MaskedVolumeDrag;
    private sealed record VolumeLine(TimelineSong Song, VolumePointTarget Left, VolumePointTarget Right, double Start, double End, double Amplitude);
    private sealed record VolumeLineDrag(VolumeLine Line, Point Press, PremierProject Before, PremierProject Prepared, VolumeEditCommit Commit, double Gain, double LeftFactor = 1, double RightFactor = 1, bool Combined = false);
    private sealed record EdgeHit(TimelineSong Song, bool Start, double Seconds);
    private sealed record EdgeGesture(EdgeHit Hit, SongEdgeTrim Edit, TimelineLayout Layout, double PressX, double Scale, TimelineSong[] Material, double KeepStart, double KeepEnd);
    private sealed class LabelLayer(TimelineControl timeline) : Control {
        public override void Render(DrawingContext context) {
            long start = Stopwatch.GetTimestamp(); base.Render(context);
            // The clip starts at the lane header width and its width is clamped at zero, so a
            // layer narrower than the header gets an empty rectangle instead of a negative one.
            using var clip = context.PushClip(new Rect(TimelineLayout.LaneHeaderWidth, 0, Math.Max(0, Bounds.Width - TimelineLayout.LaneHeaderWidth), Bounds.Height));
            // The playhead is drawn first so labels paint over it, and the recorded time covers
            // the base render plus both draws.
            timeline.DrawPlayhead(context); timeline.DrawLabels(context); timeline.LastLabelPaintMs = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        }
    }
}
