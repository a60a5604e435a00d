/*
 * Computes the gain a transition's volume envelope gives a song at a timeline time. Envelope
 * builds a beat clock per transition from its start and the BPMs at both ends. GainAt converts
 * seconds to beats on that clock, after applying an optional drag projection and the IN/OUT
 * preview offset. AutomaticGain multiplies the incoming and outgoing sides of one song, while
 * CompanionGain gives the side not being edited.
 */
using TelleZo.Core;

namespace TelleZo.App;

public static class TimelineTransitionGain
{
    public static IReadOnlyList<TempoMapPoint> TempoMap(TimelineLayout layout) =>
        TimelineTempoCurve.Points(layout)
            .Select(point => new TempoMapPoint(point.ProjectSeconds, point.Bpm))
            .ToArray();

    /// <summary>
    /// Transition i sits between songs i and i+1, with the outgoing OUT BPM at its start and the
    /// incoming IN BPM at its end.
    /// </summary>
    public static TransitionGainEnvelope Envelope(TimelineLayout layout, int transitionIndex)
    {
        if (transitionIndex < 0 || transitionIndex >= layout.Transitions.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(transitionIndex));
        }
        var transition = layout.Transitions[transitionIndex];
        var outgoing = layout.Songs[transitionIndex].Song;
        var incoming = layout.Songs[transitionIndex + 1].Song;
        return new TransitionGainEnvelope(
            transition.StartSeconds,
            [
                new TempoMapPoint(transition.StartSeconds, outgoing.OutBpm ?? outgoing.OriginalBpm),
                new TempoMapPoint(transition.EndSeconds, incoming.InBpm ?? incoming.OriginalBpm)
            ],
            TransitionGainEnvelope.DefaultTransitionBeats);
    }

    public static double AutomaticGain(
        TimelineLayout layout,
        int songIndex,
        double timelineSeconds,
        TransitionVolumeDragProjection? projection = null,
        InOutLinePreview? inOutPreview = null)
    {
        // The first song has no incoming transition, so it starts at full gain.
        var incoming = songIndex == 0
            ? 1.0
            : GainAt(layout, songIndex - 1, TransitionVolumeSide.Incoming, timelineSeconds, projection, inOutPreview);
        // The last song has no outgoing transition and uses the planned fade-out instead. The
        // preview's layout supplies it only when the preview edits no transition. For example, 0.5
        // incoming times 0.8 outgoing gives 0.4.
        var outgoing = songIndex < layout.Transitions.Count
            ? GainAt(layout, songIndex, TransitionVolumeSide.Outgoing, timelineSeconds, projection, inOutPreview)
            : (inOutPreview?.EditedTransitionId is null && inOutPreview?.VolumeLayout is { } volumeLayout
                ? volumeLayout.PlannedOutVolume
                : layout.PlannedOutVolume)?.GainAt(timelineSeconds) ?? 1.0;
        return incoming * outgoing;
    }

    public static double GainAt(
        TimelineLayout layout,
        int transitionIndex,
        TransitionVolumeSide side,
        double timelineSeconds,
        TransitionVolumeDragProjection? projection = null,
        InOutLinePreview? inOutPreview = null)
    {
        var envelope = Envelope(layout, transitionIndex);
        var transition = layout.Transitions[transitionIndex].Transition;
        var volume = transition.VolumeEnvelope;
        // During a drag, the gain comes from a temporary envelope of the projected points.
        if (projection is not null)
        {
            volume = new TransitionVolumeEnvelope(
                [.. volume.Points.Select(point => projection.Project(transition.Id, point))]);
        }
        // Subtracting the preview offset moves the curve later by that offset, so a point shifted
        // by d seconds is read at t minus d.
        return volume.GainAt(
            side,
            envelope.BeatAtTime(timelineSeconds - (inOutPreview?.VolumeOffset(transition.Id, side) ?? 0)));
    }

    public static double CompanionGain(
        TimelineLayout layout,
        int songIndex,
        TransitionVolumeSide editedSide,
        double time,
        TransitionVolumeDragProjection? projection = null,
        InOutLinePreview? inOutPreview = null)
    {
        // Editing an incoming side shows this song's outgoing side, or the stored planned fade-out
        // for the last song. Editing an outgoing side shows the incoming side of the previous
        // transition, or 1 for the first song.
        if (editedSide == TransitionVolumeSide.Incoming)
        {
            if (songIndex >= layout.Transitions.Count)
            {
                return layout.PlannedOutVolume?.GainAt(time) ?? 1;
            }
            return GainAt(layout, songIndex, TransitionVolumeSide.Outgoing, time, projection, inOutPreview);
        }
        return songIndex <= 0
            ? 1
            : GainAt(layout, songIndex - 1, TransitionVolumeSide.Incoming, time, projection, inOutPreview);
    }
}
