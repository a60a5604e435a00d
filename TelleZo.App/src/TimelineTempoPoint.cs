/*
 * Immutable tempo point on a song instance, with project time, source time and tempo.
 */
namespace TelleZo.App;

public sealed record TimelineTempoPoint(
    Guid SongInstanceId,
    Guid PointId,
    TempoPointKind Kind,
    double ProjectSeconds,
    double SourceTimeSeconds,
    double Bpm);

public enum TempoPointKind { In, Out, Custom }
