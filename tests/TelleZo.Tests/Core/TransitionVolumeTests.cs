/*
 * Tests the gains that TransitionVolumeEnvelope.Automatic gives each side at chosen beats, and the
 * linear fallback used when a side has no points, both by beat and by time through
 * TransitionGainEnvelope.
 */
using TelleZo.Core;
using Xunit;

namespace TelleZo.Tests.Core;

public sealed class TransitionVolumeTests
{
    [Theory]
    [InlineData(TransitionVolumeSide.Outgoing, -4, 1)]
    [InlineData(TransitionVolumeSide.Outgoing, 16, 0.75)]
    [InlineData(TransitionVolumeSide.Outgoing, 32, 0)]   // the step's last point wins on its beat
    [InlineData(TransitionVolumeSide.Incoming, -4, 0)]
    [InlineData(TransitionVolumeSide.Incoming, 0, 0.5)]
    [InlineData(TransitionVolumeSide.Incoming, 16, 0.75)]
    [InlineData(TransitionVolumeSide.Incoming, 40, 1)]
    public void AutomaticEnvelopeGain(TransitionVolumeSide side, double beat, double gain) =>
        Assert.Equal(gain, TransitionVolumeEnvelope.Automatic().GainAt(side, beat), 9);

    [Fact]
    public void SideWithoutPointsFallsBackToTheLinearWindowThatFollowsTempo()
    {
        // Only the outgoing points are kept, so the incoming side has none and must use the
        // fallback.
        var outgoingOnly = new TransitionVolumeEnvelope(TransitionVolumeEnvelope.Automatic().Points.Where(p => p.Side == TransitionVolumeSide.Outgoing).ToArray());
        // The fallback gives the incoming side 0.75 at beat 16, the same value the automatic
        // points give there.
        Assert.Equal(0.75, outgoingOnly.GainAt(TransitionVolumeSide.Incoming, 16), 9);
        // From 10 s at 120 BPM, beat 16 of the window is 8 s later.
        var window = new TransitionGainEnvelope(10, [new(0, 120)]);
        Assert.Equal(new TransitionGain(0.75, 0.75), window.AtTime(18));
        // At 9 s, before the window, outgoing is full and incoming silent. At 26 s, which is beat
        // 32 at 0.5 s per beat, the two gains are swapped.
        Assert.Equal((new TransitionGain(1, 0), new TransitionGain(0, 1)), (window.AtTime(9), window.AtTime(26)));
    }
}
