/*
 * Tests the transition editing functions on a three-song project built by CoreClass, and the
 * InEditSession that keeps their undo data. Each move returns the edited project together with an
 * undo value. The tests pass that value back to the matching Undo call and check that the
 * transitions or placements come back. The clamp test checks that an OUT target lying before the
 * song's IN collapses onto that IN. The session test checks that undo and redo keep a change that
 * reached the session through Synchronize after the commit.
 */
using TelleZo.App;
using TelleZo.Core;
using Xunit;

namespace TelleZo.Tests.Core;

public sealed class TransitionEditTests
{
    [Fact]
    public void MovingOutShiftsLaterTransitionsAndUndoRestoresThem()
    {
        var project = CoreClass.Project(120, 120, 120);
        var first = project.Playlist.Transitions[0];
        // The target is beat 72 of the first song, and the automatic OUT stays at beat 64. The OUT
        // therefore moves 8 beats, which is 4 s at 0.5 s per beat.
        var (moved, undo) = TransitionEditing.MoveOutToExactTarget(project, first.Id, CoreClass.At(project.Playlist.Songs[0], 72));
        // Eight beats later at 120 BPM is 4 s: the OUT and every later placement move by it.
        Assert.Equal("36,52", CoreClass.Placements(moved));
        // Current holds the edited beat, while Auto keeps the computed beat 64, so the two differ
        // after a manual move.
        Assert.Equal(72, moved.Playlist.Transitions[0].Out.Current.BeatIndex);
        Assert.Equal(64, moved.Playlist.Transitions[0].Out.Auto.BeatIndex);
        var back = TransitionEditing.UndoOut(moved, undo);
        Assert.Equal(project.Playlist.Transitions, back.Playlist.Transitions);
    }

    [Fact]
    public void MovingInKeepsPlacementMovesTheIncomingSongAndUndoRestores()
    {
        var project = CoreClass.Project(120, 120, 120);
        // The IN moves from beat 32 (see the undo checks below) to beat 40 of the second song: 8
        // beats, or 4 s later in the source.
        var (moved, undo) = TransitionEditing.MoveInToExactTarget(project, project.Playlist.Transitions[0].Id, CoreClass.At(project.Playlist.Songs[1], 40));
        // The incoming song now enters 4 s later in its source, so its own OUT comes 4 s sooner.
        Assert.Equal("32,44", CoreClass.Placements(moved));
        Assert.Equal(40, moved.Playlist.Transitions[0].In.Current.BeatIndex);
        var back = TransitionEditing.UndoIn(moved, undo);
        // Undo puts the second placement back from 44 to 48, the same "32,48" that the OUT move
        // shifted to "36,52".
        Assert.Equal("32,48", CoreClass.Placements(back));
        Assert.Equal(32, back.Playlist.Transitions[0].In.Current.BeatIndex);
    }

    [Fact]
    public void OutBeforeTheSongsInCollapsesOntoTheInAnchor()
    {
        var project = CoreClass.Project(120, 120, 120);
        // Beat 8 lies before the song's IN at beat 32, so the target becomes that IN anchor, and
        // the 10 s passed in comes back as 32.
        var (target, seconds) = TransitionEditing.ClampOutTarget(project, project.Playlist.Transitions[1].Id, CoreClass.At(project.Playlist.Songs[1], 8), 10);
        Assert.Equal(project.Playlist.Transitions[0].In.Current, target);
        Assert.Equal(32, seconds);
        // A freshly made id matches no transition in the playlist, so the lookup throws.
        Assert.Throws<KeyNotFoundException>(() => TransitionEditing.ClampOutTarget(project, TransitionId.New(), target, 40));
    }

    [Fact]
    public async Task InRedoReplaysTheEditOnTheProjectKeptSinceTheUndo()
    {
        var project = CoreClass.Project(120, 120, 120);
        // The preview delegate returns a fixed string, so applying an edit renders nothing.
        var session = new InEditSession(project, (_, _) => Task.FromResult("preview"));
        var (moved, undo) = TransitionEditing.MoveInToExactTarget(project, project.Playlist.Transitions[0].Id, CoreClass.At(project.Playlist.Songs[1], 40));
        await session.ApplyAsync(new InEditCommit(project, moved, undo));
        // A change made elsewhere reaches the session by synchronization; undo and redo keep it.
        session.Synchronize(session.Project with { AudioPremierEnabled = false });

        // AudioPremierEnabled stays false after undo. The undo is applied to the synchronized
        // project rather than restoring the project held in the commit.
        Assert.True(await session.UndoAsync());
        Assert.Equal((32, false), (session.Project.Playlist.Transitions[0].In.Current.BeatIndex, session.Project.AudioPremierEnabled));
        Assert.True(await session.RedoAsync());
        Assert.Equal((40, false), (session.Project.Playlist.Transitions[0].In.Current.BeatIndex, session.Project.AudioPremierEnabled));
        // Redo reapplies the shift as well, so the second placement is 44 again.
        Assert.Equal("32,44", CoreClass.Placements(session.Project));
    }
}
