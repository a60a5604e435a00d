using System;
using System.Linq;
using Avalonia.Media;
using TelleZo.Core;

namespace TelleZo.App;

/// <summary>Converts bar-aligned musical position into visual weight; it never affects audio time.</summary>
public sealed class RhythmicWaveformAccent
{
    private readonly BeatGrid grid;
    private readonly int[] phraseAt;
    /// <summary>
    /// Precomputes, for each beat, the position of the latest phrase-start beat at or before it, or
    /// -1 before the first phrase.
    /// </summary>
    public RhythmicWaveformAccent(BeatGrid grid)
    {
        this.grid = grid;
        var phrases = grid.PhraseStartIndices.ToHashSet();
        phraseAt = new int[grid.Beats.Count];
        var current = -1;
        for (var i = 0; i < phraseAt.Length; i++)
        {
            if (phrases.Contains(grid.Beats[i].Index)) current = i;
            phraseAt[i] = current;
        }
    }

    /// <summary>
    /// Returns a brightness boost from 0 to 0.06, and 0 for invalid input or outside a phrase's
    /// first eight beats.
    /// </summary>
    public double BrightnessAt(double sourceSeconds, double secondsPerPixel)
    {
        if (!double.IsFinite(sourceSeconds) || !double.IsFinite(secondsPerPixel) || secondsPerPixel <= 0) return 0;
        var beats = grid.Beats;
        var nextIndex = UpperBound(beats, sourceSeconds);
        var index = nextIndex - 1;
        // The last beat has no following beat to give its length, so it gets no accent.
        if (index < 0 || index + 1 >= beats.Count || phraseAt[index] < 0) return 0;
        var relative = beats[index].Index - beats[phraseAt[index]].Index;
        if (relative < 0 || relative >= 8) return 0;
        // Beat 0 of the phrase is strongest, beat 4 next, beats 2 and 6 weaker, and odd beats get
        // none.
        var strength = relative switch { 0 => 0.06, 4 => 0.05, 2 or 6 => 0.04, _ => 0 };
        var beatSeconds = (beats[index + 1].SourceTime - beats[index].SourceTime).TotalSeconds;
        if (beatSeconds <= 0) return 0;
        var beatPixels = beatSeconds / secondsPerPixel;
        // Fades in as beats widen from 4 to 8 pixels; a 6-pixel beat gives 0.5.
        var visible = Math.Clamp((beatPixels - 4) / 4, 0, 1);
        var phase = (sourceSeconds - beats[index].SourceTime.TotalSeconds) / beatSeconds;
        // The tap decays over the first half of the beat; at phase 0.25, tap is 0.5 and the
        // smoothstep below also gives 0.5.
        var tap = Math.Clamp(1 - phase / 0.5, 0, 1);
        return strength * visible * tap * tap * (3 - 2 * tap);
    }

    /// <summary>Fixed-size tint levels.</summary>
    public static Pen[] Palette(string color, double thickness = 1)
    {
        var basis = Color.Parse(color);
        // Builds 61 pens, each scaling RGB by 1 + level/1000, so level 60 makes channels up to 6%
        // brighter; alpha stays unchanged.
        return Enumerable.Range(0, 61).Select(level =>
        {
            byte Channel(byte value) => (byte)Math.Clamp(Math.Round(value * (1 + level / 1000.0)), 0, 255);
            return new Pen(new SolidColorBrush(Color.FromArgb(basis.A, Channel(basis.R), Channel(basis.G), Channel(basis.B))), thickness);
        }).ToArray();
    }

    /// <summary>
    /// Finds the first beat that starts after sourceSeconds, so the beat before it contains the
    /// time.
    /// </summary>
    private static int UpperBound(IReadOnlyList<Beat> beats, double sourceSeconds)
    {
        var low = 0;
        var high = beats.Count;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (beats[middle].SourceTime.TotalSeconds <= sourceSeconds) low = middle + 1; else high = middle;
        }
        return low;
    }
}
