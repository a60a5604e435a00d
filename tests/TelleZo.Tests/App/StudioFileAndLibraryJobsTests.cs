/*
 * Covers two studio-window flows over the fixture's folder. In the first, Ctrl+Shift+S with no
 * file from the picker must write nothing and show no error. Ctrl+S with ProjectFilePath set must
 * then write a file that loads back with the same songs. In the second, a track with no title tag
 * is found by its file-name title while background analysis is paused, and it previews once
 * analysis resumes and finishes. Both tests poll with the fixture's Until.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelleZo.Analyzer;
using TelleZo.App;
using TelleZo.Core;
using TelleZo.Localization;
using TelleZo.Project;
using TelleZo.Tests.Core;
using TelleZo.Tests.Library;
using TelleZo.Tests.Project;
using Xunit;
using static TelleZo.Tests.App.StudioWindowFixture;

namespace TelleZo.Tests.App;

/// <summary>Saving the class from the studio window, and listening to a library track whose analysis ends while it is selected.</summary>
[Collection("ProjectProtection")]
public sealed class StudioFileAndLibraryJobsTests : IDisposable
{
    private readonly StudioWindowFixture studio = new();

    public StudioFileAndLibraryJobsTests() => ProjectProtection.Configure(TestProjectKeys.Service());

    public void Dispose() => studio.Dispose();

    [AvaloniaFact]
    public async Task Save_as_without_a_chosen_file_writes_nothing_quietly_and_ctrl_s_saves_the_named_file()
    {
        var project = studio.Songs(120, 128);
        var (window, _) = await Open(project);
        var footer = Named<TextBlock>(window, "UserStatus");

        // No picker gives a file here (as when the user cancels): nothing is written and no error shows.
        window.KeyPress(Key.S, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.S, "S");
        // There is no state to wait for here, so the dispatcher is pumped ten times with 20 ms
        // pauses to give the save command time to act before checking that it did nothing.
        for (var i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        Assert.DoesNotContain(Loc.T("Ui.CouldNotSave"), footer.Text);
        Assert.Empty(Directory.GetFiles(studio.Folder, "*.p360s"));

        var file = Path.Combine(studio.Folder, "class.p360s");
        // With a file path set, Ctrl+S saves straight to that path without asking for a file.
        window.ProjectFilePath = file;
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        await Until(() => File.Exists(file));
        await Until(() => footer.Text == "Saved project: class.p360s");
        // The title names the saved file before the studio name.
        Assert.Equal("class.p360s — Premier 360 Studio", window.Title);
        // Loading the written file through the codec confirms it round-trips the songs' instance
        // ids in order.
        Assert.Equal(project.Playlist.Songs.Select(s => s.InstanceId), PremierProjectCodec.Load(file).Playlist.Songs.Select(s => s.InstanceId));
        window.Close();
        await Until(() => !window.IsVisible);
    }

    [AvaloniaFact]
    public async Task An_untagged_track_is_found_by_its_shown_title_and_previews_once_its_analysis_ends()
    {
        var folder = Directory.CreateDirectory(Path.Combine(studio.Folder, "Music")).FullName;
        // No title tag is given, so the shown title comes from the file name, "Cooldown Groove".
        ClickTrack.Write(Path.Combine(folder, "Cooldown Groove.wav"), 96);
        ClickTrack.Write(Path.Combine(folder, "sprint.wav"), 128, title: "Sprint");
        // The folder is added through a separate service to the library state path the fixture
        // set, so the window's library starts with both tracks listed.
        await new MusicLibraryService(Environment.GetEnvironmentVariable("TELLEZO_LIBRARY_STATE")!, new PrivateAnalyzerRuntime(Path.Combine(studio.Folder, "Runtime", "Analyzer"))).AddFolderAsync(folder);
        // Background analysis is on for this test only. The finally block puts back the fixture's
        // "0", so later tests in the process start with it off.
        Environment.SetEnvironmentVariable("TELLEZO_BACKGROUND_ANALYSIS", "1");
        try
        {
            var window = new MainWindow(new PremierProject(Guid.NewGuid(), ProjectVersion.V8, new Playlist([], []), [], []));
            window.Show();
            var pane = window.GetVisualDescendants().OfType<LibraryPane>().Single();
            var list = pane.GetLogicalDescendants().OfType<ListBox>().Single();
            // Expects exactly one realized row, so it is called only after the search has narrowed
            // the list.
            string[] Cells() { window.UpdateLayout(); return list.GetRealizedContainers().Single().GetVisualDescendants().OfType<TextBlock>().Select(cell => cell.Text!).ToArray(); }

            // Analysis is held while the untagged track is searched by the title the list shows (its file name) and selected.
            var analysis = Named<Button>(window, "BackgroundAnalysisPause");
            // The first click pauses analysis, so the row still reads as analyzing when it is
            // found and selected.
            analysis.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var search = pane.GetLogicalDescendants().OfType<TextBox>().Single();
            search.Focus();
            window.KeyTextInput("groove");
            // The lower-case query matches the file-name title, and the third cell, the BPM
            // column, still shows the analyzing text.
            Assert.Equal(("Cooldown Groove", Loc.T("Ui.Analyzing")), (Cells()[0], Cells()[2]));
            var row = list.GetRealizedContainers().Single();
            // A point 30 pixels into the row at mid-height, in window coordinates for the mouse
            // events.
            var at = row.TranslatePoint(new Point(30, row.Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            // The second click resumes analysis while the row stays selected.
            analysis.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            await Until(() => Cells()[2] != Loc.T("Ui.Analyzing"), 1500);
            var play = Named<Button>(window, "LibraryPreviewPlayPause");
            play.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The pause glyph on the button shows that playback started.
            await Until(() => Equals(play.Content, "Ⅱ"));
            window.Close();
            await Until(() => !window.IsVisible);
        }
        finally { Environment.SetEnvironmentVariable("TELLEZO_BACKGROUND_ANALYSIS", "0"); }
    }
}
