/*
 * Checks SongSegmentEditing on CoreClass projects at 120 BPM, where a quarter note is 0.5 s, so
 * shifts in placements can be read directly. Copy, paste, delete and repeat must move later
 * transitions by the length added or removed, and pastes into another song or ranges past a song's
 * end must throw.
 */
using TelleZo.Core;
using Xunit;

namespace TelleZo.Tests.Core;

public sealed class SongSegmentTests
{
    [Fact]
    public void CopyPasteThenDeleteMovesLaterMaterialAndTransitionsAndBack()
    {
        var project = CoreClass.Project(120, 120, 120);
        var song = project.Playlist.Songs[0].InstanceId;
        var clipboard = SongSegmentEditing.Copy(project, new SongRange(song, 8, 16));
        var part = Assert.Single(clipboard.Parts);
        // Range 8–16 in quarter notes is 4–8 s of source at 120 BPM, 8 QN long.
        Assert.Equal((4d, 8d, 8d), (part.Start.SourceTimeSeconds, part.End.SourceTimeSeconds, part.DurationQn()));

        var pasted = SongSegmentEditing.Paste(project, clipboard, song, 16);
        Assert.Same(project, pasted.Before);
        // 8 QN at 120 BPM push every later transition by 4 s; the song is split around the copy.
        Assert.Equal("36,52", CoreClass.Placements(pasted.After));
        var state = SongSegmentEditing.State(pasted.After).Segments;
        // After a paste at QN 16, the song's segments start at 0, 16 (the copy) and 24 (the rest).
        Assert.Equal([0d, 16, 24], state.Where(s => s.Reference.Source.InstanceId == song).Select(s => s.StartProjectQn));
        // The later songs first started at 32 and 64 QN (origins 16 s and 32 s), so the 8 QN paste
        // moves them to 40 and 72.
        Assert.Equal([40d, 72], state.Where(s => s.Reference.Source.InstanceId != song).Select(s => s.StartProjectQn));

        var deleted = SongSegmentEditing.Delete(pasted.After, new SongRange(song, 16, 24));
        // Deleting the pasted 16–24 restores the original placements, 32 and 48.
        Assert.Equal("32,48", CoreClass.Placements(deleted.After));
        Assert.Equal([32d, 64], SongSegmentEditing.State(deleted.After).Segments.Where(s => s.Reference.Source.InstanceId != song).Select(s => s.StartProjectQn));
    }

    [Fact]
    public void RepeatAppendsCopiesAtTheRangeEnd()
    {
        var project = CoreClass.Project(120, 120);
        var edit = SongSegmentEditing.Repeat(project, new SongRange(project.Playlist.Songs[0].InstanceId, 8, 16), 2);
        // Two repeats of an 8 QN range add 16 QN, which is 8 s, moving the placement from 32 to
        // 40.
        Assert.Equal("40", CoreClass.Placements(edit.After));
    }

    [Fact]
    public void PasteAndDeleteRejectWrongTargets()
    {
        var project = CoreClass.Project(120, 120);
        var (first, second) = (project.Playlist.Songs[0].InstanceId, project.Playlist.Songs[1].InstanceId);
        var clipboard = SongSegmentEditing.Copy(project, new SongRange(first, 8, 16));
        // A copy from the first song cannot be pasted into the second song.
        Assert.Equal(SongSegmentEditing.CrossSongMessage, Assert.Throws<InvalidOperationException>(() => SongSegmentEditing.Paste(project, clipboard, second, 40)).Message);
        // QN 500 lies past the song's 144 beats, and so does the deleted range 300–310 below.
        Assert.Throws<ArgumentException>(() => SongSegmentEditing.Paste(project, clipboard, first, 500));
        Assert.Throws<ArgumentException>(() => SongSegmentEditing.Delete(project, new SongRange(first, 300, 310)));
    }
}
