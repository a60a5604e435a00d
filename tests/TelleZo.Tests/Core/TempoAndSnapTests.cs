using TelleZo.Core;
using Xunit;

namespace TelleZo.Tests.Core;

public sealed class TempoAndSnapTests
{
    // A linear ramp from 120 BPM at 0 s to 180 BPM at 10 s, constant on both sides.
    private static readonly MusicalTempoClock Ramp = new([new(0, 120), new(10, 180)]);

    [Theory]
    [InlineData(-1, 120, -2)]
    [InlineData(5, 150, 11.25)]
    [InlineData(10, 180, 25)]
    [InlineData(12, 180, 31)]
    public void ClockGivesBpmAndBeatAtTimeAndInvertsIt(double seconds, double bpm, double beats)
    {
        Assert.Equal(bpm, Ramp.BpmAt(seconds), 9);
        Assert.Equal(beats, Ramp.BeatsAt(seconds), 9);
        Assert.Equal(seconds, Ramp.TimeAtBeat(beats), 9);
    }

    [Fact]
    public void ClockWithoutUsablePointsRunsAt120()
    {
        var clock = new MusicalTempoClock([new(0, double.NaN), new(3, -5)]);
        Assert.Equal((120d, 4d), (clock.BpmAt(7), clock.TimeAtBeat(8)));
    }

    [Theory]
    [InlineData(16.1, false, 1, 16.1, -1, -1)] // snapping off passes the time through
    [InlineData(16.0, false, 1, 16.0, 32, 1)]  // an exact hit still names its beat and master
    [InlineData(1.2, true, 1, 1.0, 2, -1)]     // nearest beat
    [InlineData(16.2, true, 1, 16.0, 32, 1)]   // master beat
    [InlineData(15.7, true, 1, 16.0, 32, 1)]   // master magnet wins over the nearer beat 15.5
    [InlineData(5.2, true, 4, 6.0, 12, -1)]    // every fourth beat from the first master
    public void SnapResolvesToTheGrid(double seconds, bool enabled, int step, double time, int beat, int master)
    {
        var grid = CoreClass.Song(120).BeatGrid;
        Assert.Equal(new MusicalTuple(time, beat, master), MusicalSnapService.Resolve(grid, seconds, enabled, 0.65, step));
    }

    [Fact]
    public void SongTimeSnapHasNoMagnetAndTransitionBeatsRoundAwayFromZero()
    {
        var grid = CoreClass.Song(120).BeatGrid;
        Assert.Equal((15.5, 6d, 5.2), (MusicalSnapService.SnapSongSourceTime(grid, 15.7, true), MusicalSnapService.SnapSongSourceTime(grid, 5.2, true, 4), MusicalSnapService.SnapSongSourceTime(grid, 5.2, false)));
        Assert.Throws<ArgumentOutOfRangeException>(() => MusicalSnapService.Resolve(grid, double.NaN, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => MusicalSnapService.Resolve(grid, 3, true, 0.65, 3));
        Assert.Equal((8d, -8d, 6d), (MusicalSnapService.SnapTransitionBeat(6, true, 4), MusicalSnapService.SnapTransitionBeat(-6, true, 4), MusicalSnapService.SnapTransitionBeat(6, false, 4)));
    }
}
