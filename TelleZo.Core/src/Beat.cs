/*
 * Immutable records tying beat indexes to a TimeSpan source position.
 */
namespace TelleZo.Core;


public sealed record Beat(int Index, TimeSpan SourceTime);
public sealed record MasterBeat(int Index, int BeatIndex, TimeSpan SourceTime);
