namespace TelleZo.Core;

/// <summary>
/// Record equality compares both project snapshots.
/// </summary>
public sealed record VolumeEditCommit(PremierProject Before, PremierProject After);

/// <summary>
/// A song-segment edit (paste, repeat, delete, edge trim) commits the same pair of snapshots.
/// </summary>
public sealed record SongSegmentEdit(PremierProject Before, PremierProject After);
