/*
 * Applies one undo or redo step from a global history to the whole editor, replacing the project,
 * clipboard and, when the entry carries one, a library track's saved grid with the entry's
 * snapshot. The entry is marked complete only after every step succeeds. On any exception the
 * editors, clipboard, layout and realtime audio return to the pre-step project and the exception
 * is rethrown.
 */
using Avalonia.Controls;

namespace TelleZo.App;

public sealed partial class MainWindow : Window
{
    private async Task GlobalHistoryAsync(bool redo)
    {
        if (!CanUseHistory())
        {
            return;
        }
        // Redo takes the Redo entry and its After snapshot; undo takes the Undo entry and its
        // Before snapshot.
        var entry = redo ? globalHistory.Redo : globalHistory.Undo;
        if (entry is null)
        {
            return;
        }
        var target = redo ? entry.After : entry.Before;
        var current = edits.Project;
        var clipboard = timeline.SegmentClipboard;
        // True when only the label collection differs, by reference; such steps keep the timeline
        // selection range.
        var labelsOnly = ProjectHistory.SameNonLabelState(current, target.Project) && !ReferenceEquals(current.Labels, target.Project.Labels);
        historyApplying = true;
        loadingPreview = true;
        try
        {
            try
            {
                // Copying labels and the audio-premier flag from the target before comparing means
                // a change in only those fields skips a full publish.
                if (!ProjectHistory.Same(current with { Labels = target.Project.Labels, AudioPremierEnabled = target.Project.AudioPremierEnabled }, target.Project))
                {
                    await PublishRealtimeAsync(target.Project, CancellationToken.None);
                }
                else if (current.AudioPremierEnabled != target.Project.AudioPremierEnabled)
                {
                    audio?.SetAudioPremier(target.Project.AudioPremierEnabled);
                }
                if (entry.Grid is { } grid)
                {
                    var track = library.FindByPath(grid.SourcePath) ?? throw new InvalidOperationException(Localization.Loc.T("Ui.TheCalibrationSourceIsNotAvailableInTheLibrary"));
                    var libraryGrid = LibraryGrid(track);
                    // The stored grid must still match the state this step leaves: After when
                    // undoing, Before when redoing, ignoring revision.
                    var expected = redo ? grid.Before : grid.After;
                    if (track.ContentFingerprint != grid.Fingerprint || !ProjectHistory.Same(libraryGrid with { SourceGridRevision = expected.SourceGridRevision }, expected))
                    {
                        throw new InvalidOperationException(Localization.Loc.T("Ui.TheSourceGridChangedOutsideThisHistoryUpdateTheProjectBeforeRestoringIt"));
                    }
                    library.SaveGrid(track, redo ? grid.After : grid.Before, redo ? grid.AfterBpm : grid.BeforeBpm);
                }
                edits.ResetForGridChange(target.Project);
                inEdits.ResetForGridChange(target.Project);
                timeline.RestoreClipboard(target.Clipboard);
                historyClipboard = target.Clipboard;
                if (!labelsOnly)
                {
                    timeline.ClearRange();
                }
                RefreshLayout(target.Project);
                SaveQaProject(target.Project);
                // Reached only on success, so a failed step leaves the entry in place.
                globalHistory.Complete(redo, entry);
                status.Text = (redo ? "Refeito" : "Desfeito") + ": " + entry.Name;
            }
            catch (Exception)
            {
                edits.ResetForGridChange(current);
                inEdits.ResetForGridChange(current);
                timeline.RestoreClipboard(clipboard);
                historyClipboard = clipboard;
                RefreshLayout(current);
                try
                {
                    await PublishRealtimeAsync(current, CancellationToken.None);
                }
                catch
                {
                    // Pausing is the fallback when republishing the old project fails; the
                    // original exception still propagates.
                    audio?.Pause();
                }
                throw;
            }
        }
        finally
        {
            loadingPreview = false;
            historyApplying = false;
            refreshEditingTools?.Invoke();
        }
    }
}
