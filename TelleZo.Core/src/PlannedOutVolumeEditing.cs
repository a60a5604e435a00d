/*
 * Provides a song's planned outgoing volume envelope and moves one of its points in the last
 * playlist song. When no envelope is stored, a three-point default is built. Move returns the
 * project before and after the edit as a VolumeEditCommit.
 */
namespace TelleZo.Core;
 public static class PlannedOutVolumeEditing
 {
    /// <summary>
    /// Default point ids come from the song instance id, so repeated calls give the same ids and
    /// Move can find a default point by id.
    /// </summary>
    public static TransitionVolumeEnvelope Envelope(SongInstance song)
    {
        return song.PlannedOutVolumeEnvelope ?? new TransitionVolumeEnvelope(new[]{
            new TransitionVolumePoint(Id(song.InstanceId,1),TransitionVolumeSide.Outgoing,0,1,VolumePointMode.Auto),
            new TransitionVolumePoint(Id(song.InstanceId,2),TransitionVolumeSide.Outgoing,32,.5,VolumePointMode.Auto),
            new TransitionVolumePoint(Id(song.InstanceId,3),TransitionVolumeSide.Outgoing,32,0,VolumePointMode.Auto)});
    }
    /// <summary>
    /// Same song and index always give the same Guid; the first byte is XORed with a fixed constant
    /// and the last byte with the index.
    /// </summary>
    static VolumePointId Id(Guid song, byte index)
    {
        var bytes=song.ToByteArray();
        bytes[0]^=0xA7; bytes[15]^=index;
        return new VolumePointId(new Guid(bytes));
    }

    public static VolumeEditCommit Move(PremierProject project, VolumePointId id, double beat, double gain)
    {
        if(!double.IsFinite(beat)||!double.IsFinite(gain)) throw new ArgumentOutOfRangeException(nameof(beat));
        // Only the last playlist song is edited, whichever song the id came from.
        var song=project.Playlist.Songs[^1];
        var envelope=Envelope(song);
        beat=VolumeEditing.ClampPointTime(envelope.Points,p=>p.Id==id,p=>p.RelativeBeat,Math.Clamp(beat,0,1000000));
        // Gain is clamped to 0 through 2 and the point becomes Manual. An unmatched id changes no
        // point, yet the envelope, default or not, is still stored on the song.
        var points=envelope.Points.Select(p=>p.Id==id?p with{RelativeBeat=beat,Gain=Math.Clamp(gain,0,2),Mode=VolumePointMode.Manual}:p).ToArray();
        var songs=project.Playlist.Songs.ToArray();
        songs[^1]=song with{PlannedOutVolumeEnvelope=new TransitionVolumeEnvelope(points)};
        return new VolumeEditCommit(project,project with{Playlist=project.Playlist with{Songs=songs}});
    }
 }
