/*
 * Keeps undo and redo history as snapshots of the project and the segment clipboard. Record pushes
 * an entry only when the state changed, and clears redo. Complete moves the top entry to the other
 * stack once the caller has applied it. Same compares by reference first, then by rules for each
 * type, and falls back to JSON serialization.
 */
using System.Text.Json;
using TelleZo.Core;

namespace TelleZo.App;

public sealed record ProjectHistoryState(PremierProject Project, SongSegmentClipboard Clipboard);

public sealed record GridHistoryChange(string SourcePath, string Fingerprint, BeatGrid Before, double BeforeBpm, BeatGrid After, double AfterBpm);

public sealed record ProjectHistoryEntry
    (string Name, ProjectHistoryState Before, ProjectHistoryState After, GridHistoryChange? Grid = null);

public sealed class ProjectHistory
{
    private readonly Stack<ProjectHistoryEntry> undo = new();
    private readonly Stack<ProjectHistoryEntry> redo = new();
    public ProjectHistoryEntry? Undo => undo.TryPeek(out var item) ? item : null;
    public ProjectHistoryEntry? Redo => redo.TryPeek(out var item) ? item : null;
    public int UndoCount => undo.Count;
    public int RedoCount => redo.Count;
    public static bool SameNonLabelState(PremierProject a, PremierProject b)
    {
        // Copying b's labels onto a makes record equality ignore labels; Same compares them
        // separately.
        return a with { Labels = b.Labels } == b;
    }
    public static bool Same<T>(T a, T b)
    {
        if (ReferenceEquals(a, b)) return true;
        // Clipboard labels are reduced to Label and QnOffset, so their other fields do not affect
        // equality.
        if (a is SongSegmentClipboard ac && b is SongSegmentClipboard bc)
            return ac.SongInstanceId == bc.SongInstanceId && Same(ac.Parts, bc.Parts)
            && Same(ac.Labels.Select(l => new { l.Label, l.QnOffset }).ToArray(), bc.Labels.Select(l => new { l.Label, l.QnOffset }).ToArray());
        // If the non-label state differs, this test fails and the values fall through to the JSON
        // comparison.
        if (a is PremierProject pa && b is PremierProject pb && SameNonLabelState(pa, pb)) return Same(pa.Labels, pb.Labels);
        if (a is ProjectHistoryState sa && b is ProjectHistoryState sb) return Same(sa.Project, sb.Project) && Same(sa.Clipboard, sb.Clipboard);
        return JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
    }
    public void Record(string name, ProjectHistoryState before, ProjectHistoryState after, GridHistoryChange? grid = null)
    {
        // A no-op edit leaves both stacks untouched, so redo history survives it.
        if (Same(before, after)) return;
        undo.Push(new(name, before, after, grid)); redo.Clear();
    }
    /// <summary>
    /// forward true moves the redo top onto undo; false moves the undo top onto redo. It throws if
    /// expected is no longer on top.
    /// </summary>
    public void Complete(bool forward, ProjectHistoryEntry expected)
    {
        var source = forward ? redo : undo;
        if (!source.TryPeek(out var item) || !ReferenceEquals(item, expected)) throw new InvalidOperationException(TelleZo.Localization.Loc.T("Ui.HistoryChangedWhileBeingApplied"));
        source.Pop(); (forward ? undo : redo).Push(item);
    }
}
