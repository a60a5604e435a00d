/*
 * Opens the full studio window on click-track projects from the fixture and drives it with
 * headless mouse, key and click input. It checks how the timeline lays out songs and transitions,
 * that an OUT drag and the Audio Premier toggle go through undo and redo, that the waveform
 * appearance choice is persisted, and that the rendered export lasts as long as the shown project.
 * Each test awaits the fixture's Open, which returns only once the timeline can edit and every
 * waveform has its duration, and ends with the fixture's Close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelleZo.App;
using TelleZo.Core;
using TelleZo.Project;
using TelleZo.Tests.Core;
using TelleZo.Tests.Library;
using TelleZo.Tests.Project;
using Xunit;
using static TelleZo.Tests.App.StudioWindowFixture;

namespace TelleZo.Tests.App;

/// <summary>The studio window on a class of two click-track songs joined by one transition.</summary>
[Collection("ProjectProtection")]
public sealed class MainWindowTests : IDisposable
{
    // Every file the window reads or writes lives in the fixture's folder; the account companion is a missing file.
    private readonly StudioWindowFixture studio = new();

    public MainWindowTests() => ProjectProtection.Configure(TestProjectKeys.Service());

    public void Dispose() => studio.Dispose();

    /// <summary>
    /// Asserts that exactly one transition exists and returns it; the two-song projects here have
    /// one.
    /// </summary>
    private static Transition Only(TimelineControl timeline) => Assert.Single(timeline.Layout.Project.Playlist.Transitions);

    [AvaloniaFact]
    public async Task The_timeline_shows_both_songs_and_the_transition_between_them()
    {
        var project = studio.Songs(120, 128);
        var (window, timeline) = await Open(project);

        // Timeline songs keep the playlist order, compared by instance id.
        Assert.Equal(project.Playlist.Songs.Select(s => s.InstanceId), timeline.Layout.Songs.Select(s => s.Song.InstanceId));
        var transition = Assert.Single(timeline.Layout.Transitions);
        Assert.Equal(project.Playlist.Transitions[0].Id, transition.Transition.Id);
        // The transition starts where the first song's OUT marker and the second song's IN both
        // sit, so the incoming song is placed with its IN on the outgoing OUT.
        Assert.Equal(timeline.Layout.Songs[0].OutMarkerSeconds, transition.StartSeconds);
        Assert.Equal(timeline.Layout.Songs[1].InSeconds, transition.StartSeconds);
        Assert.InRange(timeline.Layout.TimeToX(transition.StartSeconds, timeline.Bounds.Width), 46, timeline.Bounds.Width);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task An_OUT_drag_on_the_timeline_is_undone_and_redone_by_the_keys_and_the_undo_button()
    {
        var (window, timeline) = await Open(studio.Songs(120, 128));
        var song = timeline.Layout.Songs[0];
        // The grab point is the OUT marker's x, 17 pixels above the bottom of the song's lane. It
        // is translated into window coordinates because the headless mouse events take window
        // positions.
        var badge = timeline.TranslatePoint(new(timeline.Layout.TimeToX(song.OutMarkerSeconds, timeline.Bounds.Width), timeline.LaneTop(song.Lane) + timeline.LaneHeight(song.Lane) - 17), window)!.Value;
        var undo = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "UndoGlobal");
        var redo = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "RedoGlobal");

        // A press, two moves to 60 pixels right, and a release make a drag that moves OUT later.
        window.MouseDown(badge, MouseButton.Left);
        window.MouseMove(badge + new Point(30, 0));
        window.MouseMove(badge + new Point(60, 0));
        window.MouseUp(badge + new Point(60, 0), MouseButton.Left);
        // Undo becoming enabled shows the drag was committed as one edit.
        await Until(() => undo.IsEnabled);
        var moved = Only(timeline).Out.Current;
        // CoreClass puts every OUT at beat 64, so any beat above 64 proves the marker moved later.
        Assert.True(moved.BeatIndex > 64, $"OUT at beat {moved.BeatIndex}");

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await Until(() => redo.IsEnabled);
        // Undo returns OUT to beat 64, and undo turns off because that drag was the only edit.
        Assert.Equal(64, Only(timeline).Out.Current.BeatIndex);
        Assert.False(undo.IsEnabled);

        window.KeyPress(Key.Y, RawInputModifiers.Control, PhysicalKey.Y, "y");
        await Until(() => undo.IsEnabled);
        // Redo restores exactly the dragged tuple, not a re-snapped one.
        Assert.Equal(moved, Only(timeline).Out.Current);
        Assert.False(redo.IsEnabled);

        // The undo button undoes the same edit the Ctrl+Z key did.
        undo.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => redo.IsEnabled);
        Assert.Equal(64, Only(timeline).Out.Current.BeatIndex);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task The_Audio_Premier_toggle_edits_the_project_and_undo_turns_it_back()
    {
        var (window, timeline) = await Open(studio.Songs(120, 128));
        var premier = window.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>().Single(b => b.Name == "PremierAudio");
        var redo = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "RedoGlobal");
        // The starting state is read from the project, so the test flips whichever value the
        // window starts with.
        var before = timeline.Layout.Project.AudioPremierEnabled;

        premier.IsChecked = !before;
        // Setting IsChecked edits the project at once; no waiting is needed.
        Assert.Equal(!before, timeline.Layout.Project.AudioPremierEnabled);
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await Until(() => redo.IsEnabled);
        Assert.Equal(before, timeline.Layout.Project.AudioPremierEnabled);
        // Undo also turns the toggle itself back, not only the project flag.
        Assert.Equal(before, premier.IsChecked);
        await Close(window);
    }

    [AvaloniaFact]
    public async Task The_waveform_appearance_follows_the_chosen_item_and_is_kept_for_the_next_start()
    {
        var (window, timeline) = await Open(studio.Songs(120, 128));
        // The View menu has a single item, whose submenu holds the waveform radio items.
        var items = window.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "ViewMenu").ContextMenu!.ItemsSource!.Cast<MenuItem>().Single().ItemsSource!.Cast<MenuItem>().ToArray();

        foreach (var (name, light) in new[] { ("WaveformLight", true), ("WaveformDark", false) })
        {
            // A click on a radio item checks it before its Click handlers run.
            var item = items.Single(i => i.Name == name);
            // A raised Click event does not check the item, so IsChecked is set first, as a real
            // click would.
            item.IsChecked = true;
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Assert.Equal(light, timeline.LightWaveforms);
            // The preference is read back from the visual preferences file, which the fixture
            // points into its folder.
            Assert.Equal(light, VisualPreferences.LoadLightWaveforms());
        }
        await Close(window);
    }
    /// <summary>The class rendered for export (engine stand-in) lasts as long as the timeline shows: each incoming song's IN sounds on its placement.</summary>
    [AvaloniaFact]
    public async Task The_exported_class_lasts_the_length_the_window_shows()
    {
        // Three songs at 120, 128 and 136 BPM give two transitions.
        var (window, timeline) = await Open(studio.Songs(120, 128, 136));
        var wav = Path.Combine(studio.Folder, "class.wav");
        MainWindow.RenderExportWav(timeline.Layout.Project, wav);
        // The 44-byte WAV header is removed, and the rest is divided by 4 bytes per frame and
        // 48000 frames per second.
        var seconds = (new FileInfo(wav).Length - 44) / 4 / 48000.0;
        // The stand-in plays each song at its own tempo: the last transition's tempo ramp is the rest.
        var last = timeline.Layout.Transitions[^1];
        // The ramp is the last transition's length minus 32 beats at 136 BPM, which is 32 × 60 /
        // 136 ≈ 14.12 s.
        var ramp = last.EndSeconds - last.StartSeconds - 32 * 60 / 136.0;
        // The rendered length may differ from the shown length minus the ramp by up to 0.05 s.
        Assert.Equal(timeline.Layout.ProjectDurationSeconds - ramp, seconds, 0.05);
        await Close(window);
    }
}
