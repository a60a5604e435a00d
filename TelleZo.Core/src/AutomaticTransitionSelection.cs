/*
 * Selects IN and OUT source anchors for an automatic transition. Activity turns the activity
 * envelope into a gap-filled boolean mask. Choose scans time-ordered candidates for the first
 * whose whole transition span is mostly active. Plan tries phrase starts, then MasterBeats, then
 * raw beats, and returns the first pair whose windows do not overlap.
 */
namespace TelleZo.Core;

/// <summary>A deterministic AUTO pair of ordered source MasterBeat candidates.</summary>
public sealed record AutomaticBoundaryPlan(MasterBeat In, MasterBeat Out, int WindowBeats, double SourceEndSeconds);

/// <summary>Chooses transition-only candidates from source activity and confidence while accepting existing grids.</summary>
public static class AutomaticTransitionSelection
{
    /// <summary>The deterministic offline transcoder activity-envelope cadence in seconds.</summary>
    public const double ActivityFrameSeconds = 0.25;

    /// <summary>
    /// This returns null when the envelope is missing or empty, or when any value is non-finite or
    /// outside 0..1, so callers use unfiltered choices.
    /// </summary>
    private static bool[]? Activity(BeatGrid grid, double bpm)
    {
        var values = grid.SourceActivity;
        if (values is null || values.Count == 0 || values.Any(x => !double.IsFinite(x) || x < 0.0 || x > 1.0)) return null;
        // A deterministic 10% audibility threshold with a bounded internal-gap tolerance.
        var active = values.Select(x => x >= 0.1).ToArray();
        // Inactive gaps of up to two beats between active frames are filled, counted in 0.25 s
        // frames and clamped to 1..8; at 120 BPM that is 4 frames. Leading and trailing silence
        // stays inactive.
        var tolerance = Math.Clamp((int)Math.Ceiling(120.0 / bpm / ActivityFrameSeconds), 1, 8);
        var previous = -1;
        for (var i = 0; i < active.Length; i++)
        {
            if (!active[i]) continue;
            if (previous >= 0 && i - previous - 1 <= tolerance)
                for (var gap = previous + 1; gap < i; gap++) active[gap] = true;
            previous = i;
        }
        return active;
    }

    /// <summary>Returns an earliest/latest candidate whose complete span lies in sustained source activity.</summary>
    public static MasterBeat? Choose(BeatGrid grid, IReadOnlyList<MasterBeat> candidates, bool incoming, double bpm, int transitionBeats, bool requireUsable = false)
    {
        if (candidates.Count == 0) return null;
        // Incoming takes the earliest qualifying candidate; outgoing scans from the latest, so
        // candidates must be in time order.
        var fallback = incoming ? candidates[0] : candidates[^1];
        if (!double.IsFinite(bpm) || bpm <= 0.0 || transitionBeats <= 0) return fallback;
        var active = Activity(grid, bpm);
        if (active is null || !active.Any(x => x)) return fallback;
        var first = Array.FindIndex(active, x => x) * ActivityFrameSeconds;
        var end = (Array.FindLastIndex(active, x => x) + 1) * ActivityFrameSeconds;
        // Prefix sums give the active-frame count of any frame range by one subtraction.
        var prefix = new int[active.Length + 1];
        for (var i = 0; i < active.Length; i++) prefix[i + 1] = prefix[i] + (active[i] ? 1 : 0);
        var selected = (incoming ? candidates : candidates.Reverse()).FirstOrDefault(candidate =>
        {
            var start = candidate.SourceTime.TotalSeconds;
            var finish = start + transitionBeats * 60.0 / bpm;
            // The span must start at or after the first active frame and end by the end of the
            // last active frame.
            if (start < first || finish > end + 0.000001) return false;
            // Only frames wholly inside the span are counted, and at least 80% of them must be
            // active. At 120 BPM a 32-beat span starting at 10 s covers frames 40 to 104, so it
            // needs 52 of 64 active.
            var startFrame = (int)Math.Ceiling(start / ActivityFrameSeconds);
            var endFrame = Math.Min(active.Length, (int)Math.Floor(finish / ActivityFrameSeconds));
            return endFrame > startFrame && (double)(prefix[endFrame] - prefix[startFrame]) / (endFrame - startFrame) >= 0.8;
        });
        // With requireUsable, finding no candidate gives null instead of the fallback, which lets
        // Plan reject the phrase path.
        return selected is null && requireUsable ? null : selected ?? fallback;
    }

    /// <summary>Returns a deterministic source window, preferring existing phrase anchors when confidence permits.</summary>
    public static AutomaticBoundaryPlan Plan(BeatGrid grid, double bpm)
    {
        if (!double.IsFinite(bpm) || bpm <= 0.0) throw new ArgumentOutOfRangeException(nameof(bpm));
        if (grid.Beats.Count < 2) throw new InvalidOperationException("AUTO requires at least two source beats.");
        var interval = 60.0 / bpm;
        var start = grid.Beats[0].SourceTime.TotalSeconds;
        // The source window ends one beat after the last beat, then shrinks to the active region
        // when a mask exists.
        var end = grid.Beats[^1].SourceTime.TotalSeconds + interval;
        var active = Activity(grid, bpm);
        if (active is not null && active.Any(x => x))
        {
            start = Math.Max(start, Array.FindIndex(active, x => x) * ActivityFrameSeconds);
            end = Math.Min(end, (Array.FindLastIndex(active, x => x) + 1) * ActivityFrameSeconds);
        }
        var window = 32;
        // The phrase path needs a confidence of at least 0.5 (null never matches) and no manual
        // master beat. Phrase starts without a matching MasterBeat get a placeholder with Index
        // -1.
        if (grid.StructureConfidence is >= 0.5 && grid.ManualMasterBeatIndex is null)
        {
            var indices = grid.PhraseStartIndices.ToHashSet();
            // Both OUT and IN phrase anchors must already exist and fit the complete one-phrase window.
            var phrases = grid.Beats
                .Where(b => indices.Contains(b.Index) && b.SourceTime.TotalSeconds >= start - 0.000001 && b.SourceTime.TotalSeconds + window * interval <= end + 0.000001)
                .Select(b => grid.MasterBeats.FirstOrDefault(m => m.BeatIndex == b.Index && m.SourceTime == b.SourceTime) ?? new MasterBeat(-1, b.Index, b.SourceTime))
                .OrderBy(b => b.SourceTime)
                .ToArray();
            var phraseIn = Choose(grid, phrases, true, bpm, window, requireUsable: true);
            var phraseOut = Choose(grid, phrases, false, bpm, window, requireUsable: true);
            // OUT must start at least one full window after IN so the two 32-beat spans do not
            // overlap; the epsilon absorbs floating error.
            if (phraseIn is not null && phraseOut is not null &&
                phraseOut.SourceTime.TotalSeconds - phraseIn.SourceTime.TotalSeconds >= window * interval - 0.000001)
                return new AutomaticBoundaryPlan(phraseIn, phraseOut, window, end);
        }

        // Choose MasterBeat candidates by source activity, then fall back to raw
        // beat candidates with a shortened transition length.
        var candidates = grid.MasterBeats
            .Where(m => m.SourceTime.TotalSeconds >= Math.Max(start, 8.0 * interval) && m.SourceTime.TotalSeconds <= end - 40.0 * interval)
            .ToArray();
        // Candidates lie between 8 beats in and 40 beats before the end. With two or more, Choose
        // without requireUsable cannot return null, so the null-forgiving operators hold.
        if (candidates.Length >= 2)
        {
            var masterIn = Choose(grid, candidates, true, bpm, window, false)!;
            var masterOut = Choose(grid, candidates, false, bpm, window, false)!;
            if (masterOut.SourceTime.TotalSeconds - masterIn.SourceTime.TotalSeconds >= window * interval - 0.000001)
                return new AutomaticBoundaryPlan(masterIn, masterOut, window, end);
        }

        var beats = grid.Beats.Where(b => b.SourceTime.TotalSeconds >= start - 0.000001 && b.SourceTime.TotalSeconds < end).ToArray();
        if (beats.Length < 2) throw new InvalidOperationException("Insufficient active audio for distinct automatic IN and OUT.");
        start = beats[0].SourceTime.TotalSeconds;
        // As a last resort the active span is halved so that two windows fit. A 20-beat span gives
        // a 10-beat window, and the window is capped at 32.
        window = Math.Min(window, (int)Math.Floor((end - start) / interval / 2.0 + 0.000001));
        if (window < 1) throw new InvalidOperationException("Insufficient active audio for a one-beat transition.");
        var incoming = beats[0];
        // OUT is the last beat that is at least one window after IN and whose own window still
        // ends by the source end.
        var outgoing = beats.LastOrDefault(b => b.SourceTime.TotalSeconds >= start + window * interval - 0.000001 && b.SourceTime.TotalSeconds + window * interval <= end + 0.000001);
        if (outgoing is null)
            throw new InvalidOperationException("No non-overlapping automatic transition window fits the source.");
        // This maps a raw beat to the MasterBeat that shares its index and time, or else to a
        // placeholder with Index -1.
        MasterBeat Master(Beat b) => grid.MasterBeats.FirstOrDefault(m => m.BeatIndex == b.Index && m.SourceTime == b.SourceTime) ?? new MasterBeat(-1, b.Index, b.SourceTime);
        return new AutomaticBoundaryPlan(Master(incoming), Master(outgoing), window, end);
    }
}
