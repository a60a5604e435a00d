using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelleZo.App;
using TelleZo.Core;
using TelleZo.Project;
using TelleZo.Tests.App;
using TelleZo.Tests.Core;
using TelleZo.Tests.Library;
using TelleZo.Tests.Project;
using Xunit;
using static TelleZo.Tests.App.StudioWindowFixture;

namespace TelleZo.Tests.Editing;

/// <summary>Editing gestures on the studio window's timeline and tempo lane.</summary>
[Collection("ProjectProtection")]
public sealed class TimelineEditingTests : IDisposable
{
    private readonly StudioWindowFixture studio = new();

    public TimelineEditingTests() => ProjectProtection.Configure(TestProjectKeys.Service());

    public void Dispose() => studio.Dispose();

    /// <summary>A song without volume points: its line is one segment with two open ends, which the drag pins with new points.</summary>
    [AvaloniaFact]
    public async Task Dragging_the_volume_line_of_a_song_without_points_raises_the_whole_line()
    {
        var (window, timeline) = await Open(studio.Songs(120));
        var song = timeline.Layout.Songs[0];
        var height = timeline.LaneHeight(song.Lane);
        var line = new Point(timeline.Layout.TimeToX(song.ProjectEndSeconds / 2, timeline.Bounds.Width), timeline.LaneTop(song.Lane) + height - 22 - Math.Clamp(height - 44, 12, 42));
        var press = timeline.TranslatePoint(line, window)!.Value;

        window.MouseDown(press, MouseButton.Left);
        window.MouseMove(press - new Point(0, 8));
        window.MouseUp(press - new Point(0, 8), MouseButton.Left);
        await Until(() => timeline.Layout.Project.Playlist.Songs[0].VolumeAutomation.Count == 2);

        var points = timeline.Layout.Project.Playlist.Songs[0].VolumeAutomation;
        Assert.All(points, p => Assert.InRange(p.Gain, 1.1, 1.3));
        Assert.Equal(points[0].Gain, points[1].Gain, 9);
        // Undone as one step, the song is left as it was (and the window closes without asking).
        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await Until(() => timeline.Layout.Project.Playlist.Songs[0].VolumeAutomation.Count == 0);
        await Close(window);
    }

    /// <summary>The BPM editor opened by a double click on a BPM point: Save applies the value, Delete removes the point, and either closes it.</summary>
    [AvaloniaFact]
    public async Task The_BPM_editor_saves_or_deletes_the_point_and_closes()
    {
        var project = studio.Songs(120);
        var song = project.Playlist.Songs[0] with { TempoAutomation = [new TempoAutomationPoint(Guid.NewGuid(), 20, 124)] };
        var (window, _) = await Open(project with { Playlist = project.Playlist with { Songs = [song] } });
        var lane = window.GetVisualDescendants().OfType<TempoLaneControl>().Single();
        TimelineTempoPoint? Custom() => TimelineTempoCurve.Points(lane.Layout).SingleOrDefault(p => p.Kind == TempoPointKind.Custom);
        BpmEditorPanel? Editor() => window.GetVisualDescendants().OfType<BpmEditorPanel>().SingleOrDefault();
        async Task<BpmEditorPanel> DoubleClick()
        {
            var at = lane.TranslatePoint(new(lane.Layout.TimeToX(Custom()!.ProjectSeconds, lane.Bounds.Width), lane.Bounds.Height / 2), window)!.Value;
            for (var i = 0; i < 2; i++) { window.MouseDown(at, MouseButton.Left); window.MouseUp(at, MouseButton.Left); }
            await Until(() => Editor() is not null);
            return Editor()!;
        }
        void Press(BpmEditorPanel editor, string button) => editor.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, button)).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        var editor = await DoubleClick();
        editor.Input.Text = "130";
        Press(editor, "Save");
        await Until(() => Custom()?.Bpm == 130 && Editor() is null);

        Press(await DoubleClick(), "Delete");
        await Until(() => Custom() is null && Editor() is null);

        // Undone step by step: the delete brings the point back at 130, then the edit at 124.
        foreach (var bpm in new[] { 130, 124 })
        {
            window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
            await Until(() => Custom()?.Bpm == bpm);
        }
        await Close(window);
    }

    /// <summary>The last song's OUT BPM point follows the pointer through a drag of several moves.</summary>
    [AvaloniaFact]
    public async Task Dragging_the_final_BPM_point_keeps_it_under_the_pointer()
    {
        var (window, _) = await Open(studio.Songs(120));
        var lane = window.GetVisualDescendants().OfType<TempoLaneControl>().Single();
        TimelineTempoPoint Out() => TimelineTempoCurve.Points(lane.Layout).Single(p => p.Kind == TempoPointKind.Out);
        var before = Out().ProjectSeconds;
        var x = lane.Layout.TimeToX(before, lane.Bounds.Width);
        var press = lane.TranslatePoint(new(x, lane.Bounds.Height / 2), window)!.Value;

        window.MouseDown(press, MouseButton.Left);
        foreach (var dx in new[] { -40, -80, -120 }) window.MouseMove(press + new Point(dx, 0));
        window.MouseUp(press + new Point(-120, 0), MouseButton.Left);
        Assert.Equal(lane.Layout.XToTime(x - 120, lane.Bounds.Width), Out().ProjectSeconds, 2);

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await Until(() => Math.Abs(Out().ProjectSeconds - before) < 1e-6);
        await Close(window);
    }

    /// <summary>Dragging the end edge of the class's last song trims it there (to the nearest beat), and undo gives the end back.</summary>
    [AvaloniaFact]
    public async Task Trimming_the_last_song_ends_the_class_at_the_dragged_edge()
    {
        var (window, timeline) = await Open(studio.Songs(120, 128));
        var song = timeline.Layout.Songs[1];
        var before = timeline.Layout.ProjectDurationSeconds;
        var edge = timeline.Layout.TimeToX(song.ProjectEndSeconds, timeline.Bounds.Width);
        // Low in the lane, clear of the volume line and the IN/OUT markers.
        Point At(double x) => timeline.TranslatePoint(new(x, timeline.LaneTop(song.Lane) + timeline.LaneHeight(song.Lane) - 30), window)!.Value;

        window.MouseDown(At(edge - 1), MouseButton.Left);
        window.MouseMove(At(edge - 20));
        window.MouseMove(At(edge - 60));
        window.MouseUp(At(edge - 60), MouseButton.Left);
        await Until(() => timeline.Layout.ProjectDurationSeconds < before);
        Assert.Equal(timeline.Layout.XToTime(edge - 60, timeline.Bounds.Width), timeline.Layout.ProjectDurationSeconds, 60 / 128.0);
        Assert.Equal(timeline.Layout.ProjectDurationSeconds, timeline.Layout.VisibleSongs.Max(s => s.ProjectEndSeconds), 9);

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await Until(() => Math.Abs(timeline.Layout.ProjectDurationSeconds - before) < 1e-6);
        await Close(window);
    }
    /// <summary>A range, a click on the tools row's ⟳, then Esc: the loop handle goes and the class stays as it was.</summary>
    [AvaloniaFact]
    public async Task Esc_cancels_the_loop_extension_begun_from_the_tools_row()
    {
        var (window, timeline) = await Open(studio.Songs(120));
        var song = timeline.Layout.Songs[0];
        var before = timeline.Layout.Project;
        Point At(double seconds) => timeline.TranslatePoint(new(timeline.Layout.TimeToX(seconds, timeline.Bounds.Width), timeline.LaneTop(song.Lane) + timeline.LaneHeight(song.Lane) - 30), window)!.Value;
        window.MouseDown(At(10), MouseButton.Left);
        window.MouseMove(At(15));
        window.MouseUp(At(20), MouseButton.Left);
        Assert.NotNull(timeline.SelectedRange);

        var loop = Named<Button>(window, "ExtendLoop");
        var click = loop.TranslatePoint(new(loop.Bounds.Width / 2, loop.Bounds.Height / 2), window)!.Value;
        window.MouseDown(click, MouseButton.Left);
        window.MouseUp(click, MouseButton.Left);
        Assert.True(timeline.IsExtendingLoop);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await Until(() => !timeline.IsExtendingLoop);
        Assert.Same(before, timeline.Layout.Project);
        await Close(window);
    }

    /// <summary>A selection made on a song that is then removed from the class: Ctrl+X is refused with a message and nothing changes.</summary>
    [AvaloniaFact]
    public async Task Cutting_a_selection_whose_song_left_the_class_is_refused()
    {
        var (window, timeline) = await Open(studio.Songs(120, 128));
        var song = timeline.Layout.Songs[0];
        Point At(double seconds) => timeline.TranslatePoint(new(timeline.Layout.TimeToX(seconds, timeline.Bounds.Width), timeline.LaneTop(song.Lane) + timeline.LaneHeight(song.Lane) - 30), window)!.Value;
        window.MouseDown(At(10), MouseButton.Left);
        window.MouseMove(At(15));
        window.MouseUp(At(20), MouseButton.Left);
        Assert.NotNull(timeline.SelectedRange);
        window.GetVisualDescendants().OfType<PlaylistControl>().Single().SelectedIndex = 0;
        window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, TelleZo.Localization.Loc.T("Ui.Remove"))).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Until(() => timeline.Layout.Project.Playlist.Songs.Count == 1);

        var before = timeline.Layout.Project;
        timeline.Focus();
        window.KeyPress(Key.X, RawInputModifiers.Control, PhysicalKey.X, "x");
        Assert.Same(before, timeline.Layout.Project);
        Assert.Null(timeline.SegmentClipboard);

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await Until(() => timeline.Layout.Project.Playlist.Songs.Count == 2);
        await Close(window);
    }

    /// <summary>An incoming point of the first transition that lies past the second one's window is dragged there: the
    /// second transition's points for the next song keep their gains.</summary>
    [AvaloniaFact]
    public async Task Dragging_a_masked_incoming_point_leaves_the_next_songs_fade_in_alone()
    {
        var project = studio.Songs(120, 120, 120);
        var first = project.Playlist.Transitions[0];
        // Beat 70 of the first window is 67 s, beat 38 of the second (48 s to 64 s).
        var masked = new TransitionVolumePoint(VolumePointId.New(), TransitionVolumeSide.Incoming, 70, 0.5, VolumePointMode.Manual);
        first = first with { VolumeEnvelope = new([.. first.VolumeEnvelope.Points, masked]) };
        var (window, timeline) = await Open(project with { Playlist = project.Playlist with { Transitions = [first, project.Playlist.Transitions[1]] } });
        double[] FadeIn() => timeline.Layout.Project.Playlist.Transitions[1].VolumeEnvelope.Points.Where(p => p.Side == TransitionVolumeSide.Incoming).Select(p => p.Gain).ToArray();
        var fadeIn = FadeIn();
        var song = timeline.Layout.Songs[1];
        var shown = 0.5 * TimelineTransitionGain.CompanionGain(timeline.Layout, 1, TransitionVolumeSide.Incoming, 67);
        var press = timeline.TranslatePoint(new(timeline.Layout.TimeToX(67, timeline.Bounds.Width), timeline.LaneTop(song.Lane) + timeline.LaneHeight(song.Lane) - 22 - shown * Math.Clamp(timeline.LaneHeight(song.Lane) - 44, 12, 42)), window)!.Value;

        window.MouseDown(press, MouseButton.Left);
        window.MouseMove(press - new Point(0, 10));
        window.MouseUp(press - new Point(0, 10), MouseButton.Left);
        await Until(() => timeline.Layout.Project.Playlist.Transitions[1].VolumeEnvelope.Points.Any(p => p.Id == masked.Id));
        Assert.Equal(fadeIn, FadeIn());

        window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
        await Until(() => timeline.Layout.Project.Playlist.Transitions[0].VolumeEnvelope.Points.Any(p => p.Id == masked.Id));
        await Close(window);
    }
}
