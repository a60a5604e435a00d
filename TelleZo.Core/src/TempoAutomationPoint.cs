/*
 * Immutable tempo point giving a BPM value at a source time, identified by a Guid.
 */
namespace TelleZo.Core;

public sealed record TempoAutomationPoint(Guid Id, double SourceTimeSeconds, double Bpm);
