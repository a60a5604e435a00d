/*
 * Immutable gain value at a source time.
 */
namespace TelleZo.Core;

public sealed record VolumeAutomationPoint(double SourceTimeSeconds, double Gain)
{
    /// <summary>
    /// Each construction draws a new Guid unless one is set, while a with-expression copy keeps the
    /// existing Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
}
