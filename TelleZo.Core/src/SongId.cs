/*
 * Strongly typed identifier wrappers around Guid, each with New drawing a fresh random Guid, plus
 * an integer project version; record structs give value equality, so ids of different kinds cannot
 * be mixed.
 */
namespace TelleZo.Core;

public readonly record struct SongId(Guid Value)
{
    public static SongId New() => new(Guid.NewGuid());
}

public readonly record struct TransitionId(Guid Value)
{
    public static TransitionId New() => new(Guid.NewGuid());
}

public readonly record struct TempoNodeId(Guid Value)
{
    public static TempoNodeId New() => new(Guid.NewGuid());
}

public readonly record struct VolumePointId(Guid Value)
{
    public static VolumePointId New() => new(Guid.NewGuid());
}

/// <summary>
/// Named instances cover versions 1 through 10, and each compares equal to any version built from
/// the same integer.
/// </summary>
public readonly record struct ProjectVersion(int Value)
{
    public static ProjectVersion V1 { get; } = new(1);
    public static ProjectVersion V2 { get; } = new(2);
    public static ProjectVersion V3 { get; } = new(3);
    public static ProjectVersion V4 { get; } = new(4);
    public static ProjectVersion V5 { get; } = new(5);
    public static ProjectVersion V6 { get; } = new(6);
    public static ProjectVersion V7 { get; } = new(7);
    public static ProjectVersion V8 { get; } = new(8);
    public static ProjectVersion V9 { get; } = new(9);
    public static ProjectVersion V10 { get; } = new(10);
}
