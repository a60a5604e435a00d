/*
 * Drives the library pane inside a bare headless window. Two tagged click-track WAVs are added to
 * a MusicLibraryService whose state file and analyzer runtime live in the fixture's folder.
 * Background analysis runs until both rows show a numeric BPM, and then the search box is
 * exercised. The local Rows helper reads the realized row containers' text cells keyed by title,
 * so every assertion checks what the list actually displays after a layout pass.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelleZo.Analyzer;
using TelleZo.App;
using TelleZo.Tests.Library;
using Xunit;
using static TelleZo.Tests.App.StudioWindowFixture;

namespace TelleZo.Tests.App;

/// <summary>The library pane over a MusicLibraryService with the analyzer stand-in, as MainWindow builds it.</summary>
public sealed class LibraryPaneTests : IDisposable
{
    private readonly StudioWindowFixture studio = new();

    public void Dispose() => studio.Dispose();

    [AvaloniaFact]
    public async Task The_pane_lists_the_analysed_tracks_with_their_bpm_and_its_search_filters_them()
    {
        var folder = Directory.CreateDirectory(Path.Combine(studio.Folder, "Music")).FullName;
        // The click tracks run at 100 and 128 BPM, and the BPM assertions below allow one beat per
        // minute either way around these tempi.
        ClickTrack.Write(Path.Combine(folder, "warmup.wav"), 100, title: "Warm Up", artist: "Zed");
        ClickTrack.Write(Path.Combine(folder, "sprint.wav"), 128, title: "Sprint", artist: "Ann");
        var library = new MusicLibraryService(Path.Combine(studio.Folder, "music-library-v1.json"), new PrivateAnalyzerRuntime(Path.Combine(studio.Folder, "Runtime", "Analyzer")));
        var pane = new LibraryPane(library);
        var window = new Window { Width = 1100, Height = 700, Content = pane };
        window.Show();
        var list = pane.GetLogicalDescendants().OfType<ListBox>().Single();
        // Each shown row's cells as the user reads them: title, artist, BPM, key, bitrate, duration.
        Dictionary<string, string[]> Rows()
        {
            // A layout pass first, so the realized containers reflect the latest filter or
            // analysis result before their cells are read.
            window.UpdateLayout();
            // Keyed by the first cell (the title); ToDictionary would throw on two rows with the
            // same title, which the distinct tags here rule out.
            return list.GetRealizedContainers().Select(row => row.GetVisualDescendants().OfType<TextBlock>().Select(cell => cell.Text!).ToArray()).ToDictionary(cells => cells[0]);
        }

        await library.AddFolderAsync(folder);
        library.StartBackgroundAnalysis();
        // Until analysis ends, the BPM cell holds non-numeric text. 1500 tries of at least 20 ms
        // each give analysis about 30 seconds.
        await Until(() => Rows() is { Count: 2 } rows && rows.Values.All(cells => double.TryParse(cells[2], CultureInfo.InvariantCulture, out _)), 1500);
        // Stopped once both BPMs are in, so nothing else changes the rows while they are checked.
        library.StopBackgroundAnalysis();

        var rows = Rows();
        Assert.Equal(("Zed", "Ann"), (rows["Warm Up"][1], rows["Sprint"][1]));
        Assert.InRange(double.Parse(rows["Warm Up"][2], CultureInfo.InvariantCulture), 99, 101);
        Assert.InRange(double.Parse(rows["Sprint"][2], CultureInfo.InvariantCulture), 127, 129);

        // Typed into the search box: title or artist, any case; no match empties the list; clearing shows both.
        var search = pane.GetLogicalDescendants().OfType<TextBox>().Single();
        search.Focus();
        // Each pair is the typed query and the titles expected in sorted order: "ANN" hits the
        // artist Ann, and "warm" hits the title Warm Up.
        foreach (var (typed, shown) in new[] { ("ANN", new[] { "Sprint" }), ("warm", new[] { "Warm Up" }), ("jazz", []), ("", new[] { "Sprint", "Warm Up" }) })
        {
            // Selecting all first makes the typed text replace the previous query instead of
            // appending to it.
            search.SelectAll();
            // An empty query cannot be typed, so the box is cleared instead.
            if (typed.Length > 0) window.KeyTextInput(typed); else search.Clear();
            Dispatcher.UIThread.RunJobs();
            // Order() sorts the shown titles, which is why the expected arrays list "Sprint"
            // before "Warm Up".
            Assert.Equal(shown, Rows().Keys.Order());
        }
        window.Close();
    }
}
