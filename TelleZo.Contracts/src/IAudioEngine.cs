/*
 * Contracts for analyzing structure from a known beat list and tempo, and for rendering an
 * AudioRenderPlan to an output path.
 */
namespace TelleZo.Contracts;

public interface IGridStructureAnalyzer
{
    Task<AnalysisResult> AnalyzeStructureAsync(
        string sourcePath,
        IReadOnlyList<double> beats,
        double bpm,
        CancellationToken cancellationToken = default);
}

public interface IAudioEngine
{
    Task RenderWaveAsync(
        AudioRenderPlan plan,
        string outputPath,
        CancellationToken cancellationToken = default);
}
