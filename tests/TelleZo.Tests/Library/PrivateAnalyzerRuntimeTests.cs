using TelleZo.Analyzer;
using TelleZo.Contracts;
using Xunit;

namespace TelleZo.Tests.Library;

public sealed class PrivateAnalyzerRuntimeTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("tellezo-analyzer-").FullName;
    private readonly PrivateAnalyzerRuntime analyzer = new(Path.Combine(AppContext.BaseDirectory, "Runtime", "Analyzer"));

    public void Dispose() => Directory.Delete(folder, true);

    [Theory]
    [InlineData(100)]
    [InlineData(128)]
    public async Task ClickTrackGivesItsTempoAndBeatStructure(double bpm)
    {
        var result = await analyzer.AnalyzeAsync(ClickTrack.Write(Path.Combine(folder, $"{bpm}.wav"), bpm));

        Assert.InRange(result.OriginalBpm, bpm - 1, bpm + 1);
        Assert.InRange(result.BeatTimesSeconds[0], 0.24, 0.27);
        Assert.InRange(result.BeatTimesSeconds[1] - result.BeatTimesSeconds[0], 60 / bpm - 0.002, 60 / bpm + 0.002);
        Assert.Equal("premier-precision-grid-v10", result.AnalysisRevision);
        // The louder click marks the bar: downbeats every 4 beats from it, phrases every 8, masters every 32.
        Assert.Equal(0, result.DownbeatIndices[0]);
        Assert.All(result.DownbeatIndices.Zip(result.DownbeatIndices.Skip(1)), pair => Assert.Equal(4, pair.Second - pair.First));
        Assert.Subset(result.DownbeatIndices.ToHashSet(), result.PhraseStartIndices.ToHashSet());
        Assert.Subset(result.PhraseStartIndices.ToHashSet(), result.MasterBeatIndices.ToHashSet());
        Assert.Equal(80, result.SourceActivity.Count);
        Assert.All(result.SourceActivity, value => Assert.InRange(value, 0, 1));
        Assert.InRange(result.Confidence!.Value, 0.5, 1);
    }

    [Fact]
    public async Task UnreadableFileThrowsSourceAnalysisException()
    {
        var path = Path.Combine(folder, "broken.wav");
        File.WriteAllText(path, "not audio at all");

        var error = await Assert.ThrowsAsync<SourceAnalysisException>(() => analyzer.AnalyzeAsync(path));
        Assert.Equal(SourceAnalysisFailure.Unsupported, error.Reason);
    }
}
