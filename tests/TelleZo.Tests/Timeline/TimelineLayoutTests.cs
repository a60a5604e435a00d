using TelleZo.App;
using TelleZo.Core;
using Xunit;

namespace TelleZo.Tests.Timeline;

public class TimelineLayoutTests
{
    [Fact]
    public void TwoSongsAndTheirTransitionArePlacedOnTheProjectTimeline()
    {
        var synthetic = SyntheticProject.Create();
        var project = synthetic with { Playlist = new(synthetic.Playlist.Songs.Take(2).ToArray(), synthetic.Playlist.Transitions.Take(1).ToArray()) };
        var transition = project.Playlist.Transitions[0];

        var layout = new TimelineLayout(project, 1600, null);

        Assert.Equal(2, layout.Songs.Count);
        Assert.Equal(layout.Songs, layout.VisibleSongs);
        var (first, second) = (layout.Songs[0], layout.Songs[1]);
        Assert.Equal((0, 1), (first.Lane, second.Lane));
        // The first song starts the class; the second starts so that its IN lands on the placement.
        Assert.Equal(0, first.StartSeconds, 9);
        Assert.Equal(transition.PlacementSeconds - transition.In.Current.SourceTimeSeconds, second.StartSeconds, 9);
        Assert.Equal(transition.PlacementSeconds, first.OutSeconds, 9);
        Assert.Equal(transition.PlacementSeconds, second.InSeconds, 9);
        // Both anchors of the transition fall on its placement through the tempo clock.
        Assert.Equal(transition.PlacementSeconds, first.Mapping!.ProjectTime(transition.Out.Current.SourceTimeSeconds), 6);
        Assert.Equal(transition.PlacementSeconds, second.Mapping!.ProjectTime(transition.In.Current.SourceTimeSeconds), 6);
        // The transition spans 32 beats from its placement, ramping from 118 to 126 BPM.
        var placed = Assert.Single(layout.Transitions);
        Assert.Equal(transition.Id, placed.Transition.Id);
        Assert.Equal(transition.PlacementSeconds, placed.StartSeconds, 9);
        Assert.Equal(transition.PlacementSeconds + 1920 / ((118 + 126) / 2.0), placed.EndSeconds, 9);
        // Without a planned fade-out the class lasts until the second song ends.
        Assert.Equal(second.ProjectEndSeconds, layout.ProjectDurationSeconds, 9);
        Assert.True(second.ProjectEndSeconds > placed.EndSeconds);
    }
}
