/*
 * Contract that analyzes a source path into an AnalysisResult, cancellably.
 */
namespace TelleZo.Contracts;

public interface IAnalyzer
{
    Task<AnalysisResult> AnalyzeAsync(
        string sourcePath,
        CancellationToken cancellationToken = default);
}
