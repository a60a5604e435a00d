using TelleZo.Core;
using Xunit;

namespace TelleZo.Tests.Core;

public sealed class AutomaticTransitionTests
{
    [Fact]
    public void ANewPairOfSongsGetsAutomaticAnchorsAndPlacement()
    {
        var project = PlaylistEditing.Reorder(CoreClass.Project(120, 128), 0, 1);
        var transition = Assert.Single(project.Playlist.Transitions);
        Assert.Equal(128, project.Playlist.Songs[0].OriginalBpm);
        // OUT: the last master beat at least 8 beats in and 40 beats before the end (beat 96 at
        // 128 BPM is 45 s); IN: the first master beat 8 beats in (beat 32 at 120 BPM is 16 s).
        Assert.Equal(new MusicalTuple(45, 96, 3), transition.Out.Current);
        Assert.Equal(new MusicalTuple(16, 32, 1), transition.In.Current);
        Assert.Equal((45d, 32), (transition.PlacementSeconds, transition.BeatmixBeats));
    }

    [Theory]
    [InlineData(0, 32, 96)]   // no activity envelope: master beats 8 beats in and 40 beats before the end
    [InlineData(80, 64, 96)]  // 20 s of leading silence push IN to the first master beat after it
    public void PlanChoosesInAndOutFromActiveAudio(int silentFrames, int inBeat, int outBeat)
    {
        double[] activity = silentFrames == 0 ? [] : Enumerable.Range(0, 288).Select(i => i < silentFrames ? 0d : 1d).ToArray();
        var plan = AutomaticTransitionSelection.Plan(CoreClass.Song(120, activity).BeatGrid, 120);
        Assert.Equal((inBeat, outBeat, 32, 72d), (plan.In.BeatIndex, plan.Out.BeatIndex, plan.WindowBeats, plan.SourceEndSeconds));
    }
}
