namespace TelleZo.App;

/// <summary>Header-sort state. Toggling the current column flips its direction. Null keys and
/// failed analyses stay after the valid rows. String columns use the current culture, duration and bitrate sort
/// numerically, and ties fall back to the deliberately ordinal file path for stable output.</summary>
public sealed class LibrarySort
{
    public LibrarySortColumn? Column { get; private set; }
    public bool Descending { get; private set; }

    public void Restore(LibrarySortColumn column,bool descending)
    {
        Column=column;
        Descending=descending;
    }

    public void Toggle(LibrarySortColumn column)
    {
        // A different column always starts ascending; only re-toggling the current column flips
        // direction.
        Descending=Column==column&&!Descending;
        Column=column;
    }

    /// <summary>
    /// Failed rows are partitioned first, so they stay last regardless of Descending.
    /// </summary>
    public IReadOnlyList<MusicLibraryTrack> Apply(IEnumerable<MusicLibraryTrack> tracks)
        =>tracks.OrderBy(t=>t.State==LibraryAnalysisState.Failed).ThenBy(t=>t,Comparer<MusicLibraryTrack>.Create(Compare)).ToArray();

    private int Compare(MusicLibraryTrack a,MusicLibraryTrack b)
    {
        object? left=Key(a),right=Key(b);
        bool leftEmpty=Empty(left),rightEmpty=Empty(right);
        // Empty keys are tested before the direction is applied, keeping them after valid keys in
        // both directions.
        if(leftEmpty!=rightEmpty) return leftEmpty?1:-1;
        int result=leftEmpty?0:left is string text?StringComparer.CurrentCultureIgnoreCase.Compare(text,(string)right!):((IComparable)left!).CompareTo(right);
        // Sign is normalised before negation so any comparer result flips cleanly.
        if(result!=0) return Descending?-Math.Sign(result):Math.Sign(result);
        // The path tiebreak ignores Descending, so equal keys keep one fixed order in both
        // directions.
        return StringComparer.OrdinalIgnoreCase.Compare(a.SourcePath,b.SourcePath);
    }

    private object? Key(MusicLibraryTrack t)=>Column switch
    {
        LibrarySortColumn.Title=>t.DisplayTitle,
        LibrarySortColumn.Artist=>t.Artist,
        LibrarySortColumn.Bpm=>t.Bpm,
        LibrarySortColumn.Key=>CamelotKey.Order(t.KeyCode),
        LibrarySortColumn.Bitrate=>t.BitrateKbps,
        LibrarySortColumn.Duration=>t.DurationSeconds,
        _=>null
    };

    /// <summary>
    /// Whitespace-only strings count as empty, the same as null.
    /// </summary>
    internal static bool Empty(object? v)=>v is null||v is string text&&string.IsNullOrWhiteSpace(text);
}
