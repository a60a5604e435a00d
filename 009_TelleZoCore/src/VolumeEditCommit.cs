namespace TelleZo.Core;

/// <summary>
/// Record equality compares both project snapshots.
/// </summary>
public sealed record VolumeEditCommit(PremierProject Before, PremierProject After);
