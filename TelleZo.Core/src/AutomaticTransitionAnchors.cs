/*
 * Picks default transition anchors from a song's beat grid, treating 480/bpm and 2400/bpm as 8 and
 * 40 beats in seconds. Each method falls back to the first grid entries, or to a synthetic beat,
 * when the grid is sparse. The project overload reuses the source Out anchor and re-places
 * MasterBeats in project quarter-notes through the song's segments.
 */
namespace TelleZo.Core;

/// <summary>Computes the two default transition anchors for an added song and its destination.</summary>
public static class AutomaticTransitionAnchors
{
    /// <summary>Returns the source OUT anchor, approximately 40 source beats before the end.</summary>
    public static MasterBeat Out(SongInstance song)
    {
        // The window runs from 8 beats in to 40 beats before the last beat, or before the last
        // MasterBeat when there are no beats. At 120 BPM with a final beat at 200 s that is 4 s to
        // 180 s, and the latest MasterBeat inside it is taken.
        if (song.BeatGrid.MasterBeats.Count > 0)
        {
            var latest = (song.BeatGrid.Beats.Count > 0 ? song.BeatGrid.Beats[^1].SourceTime.TotalSeconds : song.BeatGrid.MasterBeats[^1].SourceTime.TotalSeconds) - 2400.0 / song.OriginalBpm;
            return song.BeatGrid.MasterBeats.LastOrDefault(m => m.SourceTime.TotalSeconds >= 480.0 / song.OriginalBpm && m.SourceTime.TotalSeconds <= latest)
                ?? song.BeatGrid.MasterBeats[0];
        }
        if (song.BeatGrid.Beats.Count > 0)
        {
            var latest = song.BeatGrid.Beats[^1].SourceTime.TotalSeconds - 2400.0 / song.OriginalBpm;
            var beat = song.BeatGrid.Beats.LastOrDefault(b => b.SourceTime.TotalSeconds <= latest) ?? song.BeatGrid.Beats[0];
            // Without MasterBeats, a plain beat is wrapped, taking the beat index divided by 32,
            // clamped at zero, as its Index.
            return new MasterBeat(Math.Max(0, beat.Index / 32), beat.Index, beat.SourceTime);
        }
        return new MasterBeat(0, 8, TimeSpan.FromSeconds(480.0 / song.OriginalBpm));
    }

    /// <summary>Returns the destination IN anchor, the first MasterBeat at least 8 beats in and 40 beats before the end.</summary>
    public static MasterBeat In(SongInstance song)
    {
        var minimum = 480.0 / song.OriginalBpm;
        var beatSeconds = song.BeatGrid.Beats.Count > 1 ? (song.BeatGrid.Beats[^1].SourceTime - song.BeatGrid.Beats[^2].SourceTime).TotalSeconds : 60.0 / song.OriginalBpm;
        // The end here is one beat past the last beat, using the final beat spacing, or 60/bpm
        // when there are fewer than two beats.
        var maximum = (song.BeatGrid.Beats.LastOrDefault()?.SourceTime.TotalSeconds ?? 0.0) + beatSeconds - 2400.0 / song.OriginalBpm;
        return song.BeatGrid.MasterBeats.FirstOrDefault(m => m.SourceTime.TotalSeconds >= minimum && m.SourceTime.TotalSeconds <= maximum)
            ?? song.BeatGrid.MasterBeats.FirstOrDefault() ?? new MasterBeat(0, 0, TimeSpan.Zero);
    }

    /// <summary>Returns the source OUT anchor projected into the song's current project segments.</summary>
    public static MusicalTuple Out(PremierProject project, SongInstance song)
    {
        var anchor = Out(song);
        var fallback = new MusicalTuple(anchor.SourceTime.TotalSeconds, anchor.BeatIndex, anchor.Index);
        if (project.Segments is null) return fallback;
        var parts = SongSegmentEditing.State(project).Segments
            .Where(s => s.Reference.Source.InstanceId == song.InstanceId).ToArray();
        if (parts.Length == 0) return fallback;
        // Usable positions lie at least 8 QN after the song's earliest segment start and at most
        // 40 QN before its latest segment end.
        var start = parts.Min(s => s.StartProjectQn);
        var latest = parts.Max(s => s.EndProjectQn()) - 40.0;
        // A MasterBeat inside a part's source range is placed at the part's project start plus its
        // source-beat offset from the part start, so a beat 16 source beats into a part starting
        // at 64 QN lands at 80.
        var projected = parts.SelectMany(part => song.BeatGrid.MasterBeats
            .Where(m => m.SourceTime.TotalSeconds >= part.Reference.Start.SourceTimeSeconds && m.SourceTime.TotalSeconds < part.Reference.End.SourceTimeSeconds)
            .Select(m => (Tuple: new MusicalTuple(m.SourceTime.TotalSeconds, m.BeatIndex, m.Index),
                Project: part.StartProjectQn + part.Reference.SourceMapping().SourceBeat(m.SourceTime.TotalSeconds)
                    - part.Reference.SourceMapping().SourceBeat(part.Reference.Start.SourceTimeSeconds))))
            .OrderBy(c => c.Project).ToArray();
        if (projected.Length == 0) return fallback;
        var usable = projected.Where(c => c.Project >= start + 8.0 && c.Project <= latest).ToArray();
        // This takes the latest usable projection, or the earliest projection when none fits.
        return (usable.Length == 0 ? projected[0] : usable[^1]).Tuple;
    }
}
