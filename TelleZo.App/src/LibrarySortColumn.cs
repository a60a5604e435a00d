namespace TelleZo.App;

/// <summary>
/// Library table columns in header order; LibraryPane casts the header index to this enum.
/// </summary>
public enum LibrarySortColumn
{
    Title,
    Artist,
    Bpm,
    Key,
    Bitrate,
    Duration
}
