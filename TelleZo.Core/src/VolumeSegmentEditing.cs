/*
 * Edits the gains of volume points inside an immutable project and returns new project records
 * instead of changing the old ones. A VolumePointTarget names one point of one of three kinds: a
 * point in the song's planned-out envelope, a manual automation point on the song, or a point in a
 * transition envelope. Gain reads a point's value and Set writes it, and both check the kinds in
 * that same order. EnsureBoundary finds or inserts a manual point and returns its target.
 * MoveContinuation, Move and Scale read gains through Gain, keep the results within 0 to 2 and
 * write them through Set, returning a commit whose two projects are the same instance when nothing
 * changes.
 */
namespace TelleZo.Core;

/// <summary>
/// If several ids are set, FinalPointId wins, then ManualPointId. The transition ids are read only
/// when both are null. Record equality lets Move and Scale compare two targets.
/// </summary>
public sealed record VolumePointTarget(
    Guid SongInstanceId,
    Guid? ManualPointId = null,
    TransitionId? TransitionId = null,
    VolumePointId? TransitionPointId = null,
    VolumePointId? FinalPointId = null);

public static class VolumeSegmentEditing
{
    public static (PremierProject Project, VolumePointTarget Target) EnsureBoundary(
        PremierProject project,
        Guid songInstanceId,
        double sourceTime,
        double gain)
    {
        var songs = project.Playlist.Songs;
        // Single throws unless exactly one song has this instance id. A point within 1e-6 seconds
        // of sourceTime counts as already there, and LastOrDefault takes the last such point.
        var existing = songs.Single(s => s.InstanceId == songInstanceId).VolumeAutomation
                         .LastOrDefault(p => Math.Abs(p.SourceTimeSeconds - sourceTime) <= 0.000001);
        // Reusing a point leaves the project untouched and ignores the gain argument.
        if (existing is not null)
            return (project, new VolumePointTarget(songInstanceId, ManualPointId: existing.Id));
        var point = new VolumeAutomationPoint(sourceTime, gain);
        // Re-sorting after the append keeps the automation points in time order.
        var result = songs.Select(s => s.InstanceId != songInstanceId ? s : s with
        { VolumeAutomation = s.VolumeAutomation.Append(point).OrderBy(p => p.SourceTimeSeconds).ToArray() }).ToArray();
        return (project with { Playlist = project.Playlist with { Songs = result } },
                new VolumePointTarget(songInstanceId, ManualPointId: point.Id));
    }

    public static VolumeEditCommit MoveContinuation(PremierProject project, VolumePointTarget target, double delta)
    {
        if (!double.IsFinite(delta)) throw new ArgumentException("A finite gain delta is required.");
        var before = Gain(project, target);
        // For example, a gain of 1.8 with a delta of 0.5 is clamped to 2.0, and a gain of 0.3 with
        // a delta of -1 becomes 0.
        var after = Math.Clamp(before + delta, 0d, 2d);
        return before == after ? new(project, project) : new(project, Set(project, target, after));
    }

    public static double Gain(PremierProject project, VolumePointTarget target)
    {
        if (target.FinalPointId is { } finalId)
            return PlannedOutVolumeEditing.Envelope(project.Playlist.Songs.Single(s => s.InstanceId == target.SongInstanceId))
                .Points.Single(p => p.Id == finalId).Gain;
        if (target.ManualPointId is { } id)
            return project.Playlist.Songs.Single(s => s.InstanceId == target.SongInstanceId)
                .VolumeAutomation.Single(p => p.Id == id).Gain;
        // The transition at index i lies between song i (outgoing) and song i+1 (incoming), so the
        // side of the point picks which song must match the target.
        var transitionIndex = project.Playlist.Transitions.ToList().FindIndex(t => t.Id == target.TransitionId);
        if (transitionIndex < 0) throw new ArgumentException("Unknown transition volume target.");
        var p = project.Playlist.Transitions[transitionIndex].VolumeEnvelope.Points.Single(q => q.Id == target.TransitionPointId);
        if (project.Playlist.Songs[transitionIndex + (p.Side == TransitionVolumeSide.Incoming ? 1 : 0)].InstanceId != target.SongInstanceId)
            throw new ArgumentException("Volume target belongs to another song.");
        return p.Gain;
    }

    public static VolumeEditCommit Move(PremierProject project,
        VolumePointTarget left,
        VolumePointTarget right,
        double delta)
    {
        if (left == right || left.SongInstanceId != right.SongInstanceId || !double.IsFinite(delta))
            throw new ArgumentException("A volume segment needs two distinct points of the same song and a finite gain delta.");

        var leftGain = Gain(project, left);
        var rightGain = Gain(project, right);
        // The delta is limited so both points stay within 0 to 2 and keep their gap. For example,
        // with gains 0.5 and 1.8, a delta of 0.4 becomes 0.2, giving 0.7 and 2.0, and a delta of
        // -1 becomes -0.5, giving 0 and 1.3.
        delta = Math.Clamp(delta, -Math.Min(leftGain, rightGain), 2d - Math.Max(leftGain, rightGain));
        return delta == 0d
            ? new(project, project)
            : new(project,
                Set(Set(project, left, leftGain + delta), right, rightGain + delta));
    }

    public static VolumeEditCommit Scale(PremierProject project,
        VolumePointTarget left,
        VolumePointTarget right,
        double factor)
    {
        if (left.SongInstanceId != right.SongInstanceId || !double.IsFinite(factor) || factor < 0d)
            throw new ArgumentException("A finite nonnegative factor and one song are required.");
        var leftGain = Gain(project, left);
        var rightGain = Gain(project, right);
        // The factor is capped so the larger gain reaches at most 2. For example, with gains 0.5
        // and 1.6, a factor of 2 becomes 1.25, giving 0.625 and 2.0.
        if (Math.Max(leftGain, rightGain) > 0d) factor = Math.Min(factor, 2d / Math.Max(leftGain, rightGain));
        // When both gains are zero, scaling cannot change anything.
        if (factor == 1d || (leftGain == 0d && rightGain == 0d)) return new(project, project);
        var scaled = Set(project, left, leftGain * factor);
        // Scale accepts equal targets, and this check keeps that single point from being scaled
        // twice.
        if (left != right) scaled = Set(scaled, right, rightGain * factor);
        return new(project, scaled);
    }

    private static PremierProject Set(PremierProject project, VolumePointTarget target, double gain)
    {
        if (target.FinalPointId is { } finalId)
        {
            // The song's planned-out envelope is rebuilt from the points returned for that song,
            // and the edited point is marked Manual.
            var songs = project.Playlist.Songs.Select(s => s.InstanceId != target.SongInstanceId ? s : s with
            {
                PlannedOutVolumeEnvelope = new(PlannedOutVolumeEditing.Envelope(s).Points
                    .Select(p => p.Id != finalId ? p : p with { Gain = gain, Mode = VolumePointMode.Manual }).ToArray())
            }).ToArray();
            return project with { Playlist = project.Playlist with { Songs = songs } };
        }
        if (target.ManualPointId is { } id)
        {
            var songs = project.Playlist.Songs.Select(s => s.InstanceId != target.SongInstanceId ? s : s with
            {
                VolumeAutomation = s.VolumeAutomation.Select(p => p.Id != id ? p : p with { Gain = gain }).ToArray()
            }).ToArray();
            // The version value is raised to at least 8; a higher version is kept.
            return project with { Version = new(Math.Max(8, project.Version.Value)), Playlist = project.Playlist with { Songs = songs } };
        }
        // This branch handles transition targets, and the edited transition point is switched to
        // Manual mode.
        var transitions = project.Playlist.Transitions.Select(t => t.Id != target.TransitionId ? t : t with
        {
            VolumeEnvelope = new(t.VolumeEnvelope.Points.Select(p => p.Id != target.TransitionPointId ? p : p with { Gain = gain, Mode = VolumePointMode.Manual }).ToArray())
        }).ToArray();
        return project with { Version = new(Math.Max(8, project.Version.Value)), Playlist = project.Playlist with { Transitions = transitions } };
    }
}
