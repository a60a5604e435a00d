/*
 * Holds small pieces used by the main window: a builder for spreadsheet label rows, an adapter
 * that passes export progress to a callback, a stereo master peak meter and a snap toggle button.
 * Rows sorts a project's labels by time and pairs each with a derived interval to find its song,
 * start, end and training values. The meter splits state from drawing. MasterPeakState decays
 * levels, holds peaks and latches clipping from timestamped samples. MasterPeakMeter forwards each
 * sample to that state and redraws from it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using TelleZo.Core;
using TelleZo.Export;
using TelleZo.Localization;
using System.Runtime.InteropServices;

namespace TelleZo.App;

public static class PlaylistLabelExcel
{
    public static IReadOnlyList<LabelExcelRow> Rows(PremierProject project)
    {
        var layout = new TimelineLayout(project, 1);
        // The i-th label in time order is paired with the i-th derived interval, so both sequences
        // must share that order and length.
        var labels = project.Labels.OrderBy(l => LabelEditing.Time(project, l)).ToArray();
        var intervals = LabelIntervals.Derive(project);
        return labels.Select((label, i) => {
            var interval = intervals[i];
            var owner = label.BeatAnchor?.SongInstanceId;
            // The song owner is taken from the beat anchor first, then from a GUID stored in label
            // metadata.
            if (owner is null && label.Metadata?.TryGetValue("premier.label.songInstance.v1", out var stored) == true && Guid.TryParse(stored, out var parsed)) owner = parsed;
            // The last fallback is the last visible song whose span contains the label time,
            // widened by one microsecond on each side so labels on a boundary still match.
            owner ??= layout.VisibleSongs.Where(s => interval.ProjectTime >= s.ProjectStartSeconds - .000001 && interval.ProjectTime <= s.ProjectEndSeconds + .000001).LastOrDefault()?.Song.InstanceId;
            var songIndex = project.Playlist.Songs.ToList().FindIndex(s => s.InstanceId == owner);
            // An unresolved owner gives index -1, so the row gets song number 0 and an empty
            // title.
            int songNumber = songIndex + 1;
            string songTitle = songIndex < 0 ? "" : Path.GetFileNameWithoutExtension(project.Playlist.Songs[songIndex].SourceReference);
            // The end is the next label's time, or the project duration for the last label, and is
            // never earlier than the start. For example, a label at 12 s with a next label at 10 s
            // ends at 12 s.
            return new LabelExcelRow(songNumber, songTitle, interval.ProjectTime, Math.Max(interval.ProjectTime, interval.NextLabelTime ?? layout.ProjectDurationSeconds), interval.Zone, interval.Load, interval.Method, interval.Bpm, interval.RpmStart, interval.RpmEnd, interval.RpmIsProgressive, label.Text ?? "");
        }).ToArray();
    }
}

internal sealed class ExportStageProgress(Action<Mp3ExportProgress> report) : IProgress<Mp3ExportProgress>
{
    public void Report(Mp3ExportProgress value) => report(value);
}

public sealed class MasterPeakState
{
    public double[] Levels { get; } = [-60, -60];
    public double[] Holds { get; } = [-60, -60];
    /// <summary>
    /// This stores the time in seconds until which each channel's peak hold stays frozen.
    /// </summary>
    private readonly double[] holdUntil = new double[2];
    private double clipUntil;
    private double previousTime;
    public bool Clipped { get; private set; }

    /// <summary>
    /// Zero, negative and NaN amplitudes all fail the test and give the -60 floor. For example, 0.5
    /// gives about -6.02 dB.
    /// </summary>
    public static double Dbfs(float amplitude) => !(amplitude > 0) ? -60 : 20 * Math.Log10(amplitude);

    public void Update(float left, float right, double now)
    {
        // Elapsed time is clamped at zero so a clock that steps back cannot raise levels.
        var delta = Math.Max(0, now - previousTime); previousTime = now;
        var samples = new[] { left, right };
        for (var channel = 0; channel < 2; channel++)
        {
            var db = Math.Max(-60, Dbfs(samples[channel]));
            // The level jumps up at once but falls at most 24 dB per second. For example, -6 dB
            // followed 0.1 s later by silence gives -8.4 dB.
            Levels[channel] = Math.Max(db, Levels[channel] - delta * 24);
            // A new peak freezes the hold for 1.5 s. After that it falls 18 dB per second but
            // never below the current level.
            if (db >= Holds[channel]) { Holds[channel] = db; holdUntil[channel] = now + 1.5; }
            else if (now > holdUntil[channel]) Holds[channel] = Math.Max(Levels[channel], Holds[channel] - delta * 18);
            // Any sample at or above full scale on either channel keeps the clip flag set for 3 s.
            if (samples[channel] >= 1) clipUntil = now + 3;
        }
        Clipped = now < clipUntil;
    }

    /// <summary>
    /// Levels and the last timestamp are left as they are. Only the holds and the clip flag are
    /// cleared.
    /// </summary>
    public void Reset()
    {
        clipUntil = 0; Clipped = false;
        for (var i = 0; i < 2; i++) { Holds[i] = -60; holdUntil[i] = 0; }
    }
}

public sealed class MasterPeakMeter : Control
{
    public MasterPeakState Meter { get; } = new();
    private static readonly IBrush BackgroundBrush = Brush.Parse("#0e171e"), Muted = Brush.Parse("#8fa2ad"), Green = Brush.Parse("#83c94b"), Yellow = Brush.Parse("#e4ba4f"), Red = Brush.Parse("#f05b59");

    public MasterPeakMeter() { Width = 60; ClipToBounds = true; }
    public void Update(float left, float right, double now) { Meter.Update(left, right, now); InvalidateVisual(); }

    public override void Render(DrawingContext c)
    {
        base.Render(c);
        c.FillRectangle(BackgroundBrush, new Rect(Bounds.Size));
        Text("MASTER", 8, 7, Muted, 8);
        if (Meter.Clipped) { c.FillRectangle(Red, new Rect(5, 22, 50, 15), 3); Text("CLIP", 18, 23, Brushes.White, 9); }
        else c.DrawLine(new Pen(Brush.Parse("#263641")), new Point(7, 29), new Point(52, 29));
        Text("L", 10, 42, Brush.Parse("#d4e2e9")); Text("R", 27, 42, Brush.Parse("#d4e2e9"));
        // Keeping bottom at least one unit below top keeps the bar height positive on a very short
        // control.
        var top = 59d; var bottom = Math.Max(top + 1, Bounds.Height - 22); var height = bottom - top;
        // This maps -48 to 0 dB linearly onto bottom to top, clamped, so -24 dB lands halfway.
        double Y(double db) => bottom - Math.Clamp((db + 48) / 48, 0, 1) * height;
        foreach (var tick in new[] { 0, -6, -12, -24, -36, -48 }) { Text(tick.ToString(System.Globalization.CultureInfo.InvariantCulture), 40, Y(tick) - 5, Muted, 8); c.DrawLine(new Pen(Brush.Parse("#334550"), .5), new Point(6, Y(tick)), new Point(37, Y(tick))); }
        for (var ch = 0; ch < 2; ch++)
        {
            var x = 7 + ch * 17; c.FillRectangle(Brush.Parse("#1d2a33"), new Rect(x, top, 12, height));
            // The bar is drawn as 24 segments of 2 dB, each lit when the level exceeds its floor.
            // The segment starting at -2 is red, -12 to -4 are yellow and the rest are green.
            for (int db = -48; db < 0; db += 2) if (Meter.Levels[ch] > db) c.FillRectangle(db >= -3 ? Red : db >= -12 ? Yellow : Green, new Rect(x, Y(db + 2), 12, Math.Max(1, height / 24 - 1)));
            if (Meter.Holds[ch] > -48) c.DrawLine(new Pen(Brushes.White), new Point(x - 1, Y(Meter.Holds[ch])), new Point(x + 12, Y(Meter.Holds[ch])));
        }
        Text("dBFS", 15, bottom + 7, Muted, 8);

        void Text(string value, double x, double y, IBrush brush, double size = 9) => c.DrawText(new FormattedText(value, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, size, brush), new Point(x, y));
    }
}

public sealed class MusicalSnapButton : ToggleButton
{
    private readonly Avalonia.Controls.Shapes.Path icon = new() { Data = Geometry.Parse("M 2,2 L 2,10 C 2,20 18,20 18,10 L 18,2 L 13,2 L 13,10 C 13,14 7,14 7,10 L 7,2 Z"), Width = 20, Height = 20, Stretch = Stretch.Uniform };
    /// <summary>
    /// Reusing the ToggleButton style key lets this subclass take the stock toggle button theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ToggleButton);
    public MusicalSnapButton()
    {
        Name = "MusicalSnapButton"; Width = 30; Height = 28; MinHeight = 0; MinWidth = 0; Padding = new Thickness(5, 3); VerticalAlignment = VerticalAlignment.Center; Content = icon; IsChecked = true; StudioPresentation.MagnetTemplate(this);
        // The button dims to 0.3 opacity whenever it is not effectively enabled, including when a
        // parent is disabled.
        Avalonia.Automation.AutomationProperties.SetName(this, Loc.T("Ui.MusicalSnap_DB6054")); PropertyChanged += (_, e) => { if (e.Property == IsCheckedProperty) UpdateAppearance(); if (e.Property.Name is "IsEnabled" or "IsEffectivelyEnabled") Opacity = IsEffectivelyEnabled ? 1 : .3; }; UpdateAppearance();
    }
    private void UpdateAppearance()
    {
        // The tooltip joins the on or off state text with the shared description of what snapping
        // does.
        var on = IsChecked == true; icon.Fill = Brush.Parse(on ? "#c7ef55" : "#8fa4b0"); Background = Brush.Parse(on ? "#344128" : "#1a252e"); BorderBrush = Brush.Parse(on ? "#93b743" : "#455661"); BorderThickness = new Thickness(1); ToolTip.SetTip(this, (on ? Loc.T("Ui.MusicalSnapOn") : Loc.T("Ui.MusicalSnapOff")) + Loc.T("Ui.SnapsEditsToBeatsAndPrioritizesNearbyMasterBeats_BBDC51"));
    }
}
