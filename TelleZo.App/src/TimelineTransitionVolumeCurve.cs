/*
 * Turns transition volume points into records placed on the timeline, for drawing and editing.
 * PointsForSong gathers the incoming side of the transition before a song and the outgoing side of
 * the one after it, sorted by time. Points returns one side. Add places each point through the
 * same envelope, drag projection and preview offset that TimelineTransitionGain uses.
 */
using TelleZo.Core;

namespace TelleZo.App;

/// <summary>
/// SongIndex names the song the side belongs to, and SourceTimeSeconds is the point's time in that
/// song's source.
/// </summary>
public sealed record TimelineTransitionVolumePoint(
    TransitionId TransitionId,
    VolumePointId PointId,
    TransitionVolumeSide Side,
    int TransitionIndex,
    int SongIndex,
    double RelativeBeat,
    double ProjectSeconds,
    double SourceTimeSeconds,
    double Gain,
    VolumePointMode Mode);

public static class TimelineTransitionVolumeCurve
{
    public static IReadOnlyList<TimelineTransitionVolumePoint> PointsForSong(
        TimelineLayout layout,
        int songIndex,
        TransitionVolumeDragProjection? projection = null,
        InOutLinePreview? inOutPreview = null)
    {
        var result = new List<TimelineTransitionVolumePoint>();
        if (songIndex > 0)
        {
            Add(layout, songIndex - 1, TransitionVolumeSide.Incoming, songIndex, projection, result, inOutPreview);
        }
        if (songIndex < layout.Transitions.Count)
        {
            Add(layout, songIndex, TransitionVolumeSide.Outgoing, songIndex, projection, result, inOutPreview);
        }
        return [.. result.OrderBy(point => point.ProjectSeconds)];
    }

    /// <summary>
    /// Lists the volume points of one side of one transition, on the song that side belongs to.
    /// </summary>
    public static IReadOnlyList<TimelineTransitionVolumePoint> Points(
        TimelineLayout layout,
        int transitionIndex,
        TransitionVolumeSide side,
        TransitionVolumeDragProjection? projection = null,
        InOutLinePreview? inOutPreview = null)
    {
        var result = new List<TimelineTransitionVolumePoint>();
        // An incoming side belongs to the song after the transition, and an outgoing side to the
        // song before it.
        Add(layout, transitionIndex, side, side == TransitionVolumeSide.Incoming ? transitionIndex + 1 : transitionIndex, projection, result, inOutPreview);
        return result;
    }

    private static void Add(
        TimelineLayout layout,
        int transitionIndex,
        TransitionVolumeSide side,
        int songIndex,
        TransitionVolumeDragProjection? projection,
        List<TimelineTransitionVolumePoint> destination,
        InOutLinePreview? inOutPreview)
    {
        var transition = layout.Transitions[transitionIndex].Transition;
        var envelope = TimelineTransitionGain.Envelope(layout, transitionIndex);
        foreach (var raw in transition.VolumeEnvelope.Points)
        {
            if (raw.Side != side)
            {
                continue;
            }
            // Uses the dragged position when a projection covers the point.
            var point = projection?.Project(transition.Id, raw) ?? raw;
            // The offset is added here and subtracted in GainAt, so a point drawn at t reads back
            // at its own beat and gain.
            var time = envelope.TimeAtBeat(point.RelativeBeat)
                + (inOutPreview?.VolumeOffset(transition.Id, side) ?? 0);
            destination.Add(new TimelineTransitionVolumePoint(
                transition.Id,
                point.Id,
                point.Side,
                transitionIndex,
                songIndex,
                point.RelativeBeat,
                time,
                TimelineVisualMetrics.SourceTimeAtProjectTime(layout.Songs[songIndex], time),
                point.Gain,
                point.Mode));
        }
    }
}
