/*
 * Builds the timeline geometry once from a project and then holds the viewport state that turns
 * seconds into pixels. The constructor fixes whole songs, the visible segment pieces, transitions,
 * the planned fade-out and the durations. Only Project can change later, through UpdateLabels.
 * Zoom, scroll and preview end all feed one scale derived from FitDurationSeconds. Every viewport
 * change ends in ViewportChanged, which SetScroll, SetPreviewEnd and Fit raise; selection changes
 * raise nothing.
 */
using TelleZo.Core;

namespace TelleZo.App;

public sealed class TimelineLayout
{
    public const int LaneCount = 4;
    public const double LaneHeaderWidth = 46;
    public const double LeftPadding = 54;
    private double previewEndSeconds;
    private readonly double restorableEndSeconds;

    public PremierProject Project { get; private set; }

    /// <summary>
    /// Places the project on one tempo clock: song i starts at its placement origin, its IN sits on
    /// transition i-1 and its OUT on transition i, lanes cycle through the four lanes, and each
    /// transition spans its 32-beat window from the placement. Songs without waveforms get a flat
    /// one-sample waveform and the beat grid's duration.
    /// </summary>
    public TimelineLayout(PremierProject project, double width = 1600, IReadOnlyDictionary<Guid, WaveformPeaks>? waveforms = null)
    {
        Project = project;
        Clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        var transitions = project.Playlist.Transitions;
        var songs = project.Playlist.Songs.Select((song, i) =>
        {
            var waveform = waveforms?.GetValueOrDefault(song.InstanceId) ?? new WaveformPeaks([0f], 0, sizeof(float));
            var start = ProjectMusicalTiming.PlacementOrigin(project, i);
            // A duration carried by the waveform wins over the beat grid's source duration.
            var duration = waveform.SourceDurationSeconds ?? ProjectMusicalTiming.SourceDuration(song);
            var mapping = ProjectMusicalTiming.Mapping(project, i, Clock);
            // Only the last song has a planned OUT; it is placed through its chosen occurrence, as the final tempo anchor is.
            double? plannedOut = i >= transitions.Count && song.PlannedOut is { } planned
                ? (SongOutPlanning.Occurrence(project, song, planned.Current.SourceTimeSeconds)?.Mapping(Clock) ?? mapping).ProjectTime(planned.Current.SourceTimeSeconds) : null;
            // Lanes wrap, so song 5 lands in lane 1; the last song's OUT falls back to its end,
            // for example start 120 plus duration 200 gives 320.
            return new TimelineSong(song, i % LaneCount, start, duration, i == 0 ? 0 : transitions[i - 1].PlacementSeconds,
                i < transitions.Count ? transitions[i].PlacementSeconds : start + duration, waveform) { Mapping = mapping, PlannedOutSeconds = plannedOut };
        }).ToArray();
        // With stored segments each used segment is one visible piece on its own mapping.
        var pieces = project.Segments is null ? null : SongSegmentEditing.State(project).Segments.OrderBy(s => s.StartProjectQn)
            .Select(s => songs.Single(song => song.Song.InstanceId == s.Reference.Source.InstanceId) with { Segment = s, Mapping = s.Mapping(Clock) }).ToArray();
        // A marker is shown only where a visible piece of its song covers it.
        bool Shown(TimelineSong song, double seconds) => pieces is null || pieces.Any(p => p.Song.InstanceId == song.Song.InstanceId
            && seconds >= p.ProjectStartSeconds - 0.000001 && seconds <= p.ProjectEndSeconds + 0.000001);
        Songs = songs.Select(s => s with { InMarkerVisible = Shown(s, s.InSeconds), OutMarkerVisible = Shown(s, s.OutMarkerSeconds) }).ToArray();
        VisibleSongs = pieces ?? Songs;
        // Transition i joins songs i and i+1, so each transition needs a following song; its end
        // adds the default window for the outgoing OUT BPM and the incoming IN BPM.
        Transitions = transitions.Select((t, i) => new TimelineTransition(t, t.PlacementSeconds, t.PlacementSeconds + TransitionGainEnvelope.DefaultDurationSeconds(
            songs[i].Song.OutBpm ?? songs[i].Song.OriginalBpm, songs[i + 1].Song.InBpm ?? songs[i + 1].Song.OriginalBpm))).ToArray();
        // Runs on the partly built layout: Songs, VisibleSongs and Transitions are set by now, the
        // durations below are not, and ProjectDurationSeconds reads its end.
        PlannedOutVolume = PlannedOutVolume.Create(this);
        // The class ends where the planned fade-out ends, else where the last visible piece ends; trimmed material
        // past that end stays reachable as the restorable end.
        ProjectDurationSeconds = PlannedOutVolume?.EndSeconds ?? VisibleSongs.Select(s => s.ProjectEndSeconds).DefaultIfEmpty(0).Max();
        // Where each piece's full source would end; with no mapping, a piece starting at 10 s with
        // 200 s of source gives 210 s.
        restorableEndSeconds = VisibleSongs.Select(s => TimelineVisualMetrics.ProjectTimeAtSourceTime(s, s.DurationSeconds)).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Swaps in a project that differs only in labels; the geometry computed in the constructor is
    /// kept, so any other change throws instead.
    /// </summary>
    public void UpdateLabels(PremierProject project)
    {
        if (!ProjectHistory.SameNonLabelState(Project, project))
        {
            throw new InvalidOperationException("Label update cannot change musical layout");
        }
        Project = project;
    }

    public MusicalTempoClock Clock { get; }
    public IReadOnlyList<TimelineSong> VisibleSongs { get; }
    public IReadOnlyList<TimelineSong> Songs { get; }
    /// <summary>
    /// With continuous volume over segments, the volume line spans one whole-song record from the
    /// earliest piece start to the latest piece end. DurationSeconds becomes the source time at
    /// that end. Otherwise, or when the song has no pieces, the song comes back without that range.
    /// </summary>
    public TimelineSong VolumeSong(TimelineSong song)
    {
        if (!Project.ContinuousVolume || Project.Segments is null)
        {
            return song;
        }
        var whole = Songs.Single(current => current.Song.InstanceId == song.Song.InstanceId);
        var pieces = VisibleSongs
            .Where(current => current.Song.InstanceId == song.Song.InstanceId)
            .ToArray();
        if (pieces.Length == 0)
        {
            return whole;
        }
        return whole with
        {
            DurationSeconds = TimelineVisualMetrics.SourceTimeAtProjectTime(
                whole,
                pieces.Max(current => current.ProjectEndSeconds)),
            VolumeStartSeconds = pieces.Min(current => current.ProjectStartSeconds)
        };
    }
    public IReadOnlyList<TimelineTransition> Transitions { get; }
    public double ProjectDurationSeconds { get; }
    /// <summary>
    /// Preview and restorable ends widen the navigable range past the project's own end.
    /// </summary>
    private double ContentEndSeconds =>
        Math.Max(Math.Max(ProjectDurationSeconds, restorableEndSeconds), previewEndSeconds);
    /// <summary>
    /// Eight percent of the content, but at least 15 s: 300 s gives 24 s and 100 s gives 15 s;
    /// empty content gets no padding.
    /// </summary>
    private double TailPaddingSeconds =>
        ContentEndSeconds is <= 0 ? 0 : Math.Max(15, ContentEndSeconds * 0.08);
    private double FitDurationSeconds => ContentEndSeconds + TailPaddingSeconds;
    /// <summary>
    /// Padding shrinks as zoom grows, for example 300 s of content at zoom 4 gives 306 s.
    /// </summary>
    public double NavigationDurationSeconds => ContentEndSeconds + TailPaddingSeconds / Zoom;
    public void SetPreviewEnd(double? seconds)
    {
        // Null, NaN and infinity clear the preview end to 0, and negatives clamp to 0.
        previewEndSeconds = seconds is { } value && double.IsFinite(value) ? Math.Max(0, value) : 0;
        ViewportChanged?.Invoke();
    }
    public double Zoom { get; private set; } = 1;
    public double ScrollSeconds { get; private set; }
    public Guid? SelectedSongInstanceId { get; private set; }
    public TransitionId? SelectedTransitionId { get; private set; }
    public event Action? ViewportChanged;
    public PlannedOutVolume PlannedOutVolume { get; }
    public const double MaximumZoom = 256;

    /// <summary>
    /// Finds the pieces whose source range holds the source time, within a small tolerance. A piece
    /// without a segment covers 0 to its duration. The piece chosen is the one whose project time
    /// lies nearest the reference, or null if none.
    /// </summary>
    private static double? SourceMarkerTime(
        IReadOnlyList<TimelineSong> pieces,
        double source,
        double reference) =>
        pieces
            .Where(s =>
                source >= (s.Segment?.Reference.Start.SourceTimeSeconds ?? 0) - 0.0000001
                && source <= (s.Segment?.Reference.End.SourceTimeSeconds ?? s.DurationSeconds)
                    + 0.0000001)
            .Select(s => TimelineVisualMetrics.ProjectTimeAtSourceTime(s, source))
            .OrderBy(at => Math.Abs(at - reference))
            .Select(at => (double?)at)
            .FirstOrDefault();

    public double TimeToX(double seconds, double viewportWidth) =>
        LeftPadding + (seconds - ScrollSeconds) * PixelsPerSecond(viewportWidth);

    /// <summary>
    /// Inverse of TimeToX, clamped to the navigable range.
    /// </summary>
    public double XToTime(double x, double viewportWidth) =>
        Math.Clamp(
            ScrollSeconds + (x - LeftPadding) / PixelsPerSecond(viewportWidth),
            0,
            NavigationDurationSeconds);

    /// <summary>
    /// At zoom 1 the fit duration fills the width right of the padding: a 1654 px viewport and a
    /// 400 s fit give 4 px/s, or 8 px/s at zoom 2.
    /// </summary>
    public double PixelsPerSecond(double viewportWidth) =>
        Math.Max(1, viewportWidth - LeftPadding)
        / Math.Max(1, FitDurationSeconds)
        * Zoom;

    public double VisibleDurationSeconds(double viewportWidth) =>
        Math.Min(
            NavigationDurationSeconds,
            Math.Max(1, viewportWidth - LeftPadding) / PixelsPerSecond(viewportWidth));

    /// <summary>
    /// The span is clamped to between 1/256 of the fit duration and all of it, so zoom stays within
    /// 1 to 256. A 100 s range of a 400 s fit gives zoom 4.
    /// </summary>
    public void SetVisibleRange(double startSeconds, double endSeconds, double viewportWidth)
    {
        if (NavigationDurationSeconds <= 0)
        {
            return;
        }
        var target = Math.Clamp(
            endSeconds - startSeconds,
            FitDurationSeconds / MaximumZoom,
            FitDurationSeconds);
        Zoom = FitDurationSeconds / target;
        SetScroll(startSeconds, viewportWidth);
    }

    public void SetZoom(double zoom, double viewportWidth)
    {
        Zoom = Math.Clamp(zoom, 1, MaximumZoom);
        // Rescroll because the visible span changed with the zoom.
        SetScroll(ScrollSeconds, viewportWidth);
    }

    /// <summary>
    /// Keeps the time under anchorX fixed unless the scroll clamp intervenes. At 30 s with the
    /// anchor 10 s in, doubling the zoom makes that 5 s, so the scroll becomes 25 s.
    /// </summary>
    public void SetZoomAround(double zoom, double anchorX, double viewportWidth)
    {
        var anchorTime = XToTime(anchorX, viewportWidth);
        Zoom = Math.Clamp(zoom, 1, MaximumZoom);
        var localX = (anchorX - LeftPadding) / PixelsPerSecond(viewportWidth);
        SetScroll(anchorTime - localX, viewportWidth);
    }

    public void Fit()
    {
        // Sets fields directly; at zoom 1 a zero scroll is always in range.
        Zoom = 1;
        ScrollSeconds = 0;
        ViewportChanged?.Invoke();
    }

    public void SetScroll(double seconds, double viewportWidth)
    {
        // The upper bound keeps the last visible frame inside the navigable range; when everything
        // fits, it is 0.
        ScrollSeconds = Math.Clamp(
            seconds,
            0,
            Math.Max(0, NavigationDurationSeconds - VisibleDurationSeconds(viewportWidth)));
        ViewportChanged?.Invoke();
    }

    /// <summary>
    /// Pages forward only. Once the playhead passes 80% of the view, it moves back to 20%: with 50
    /// s visible from 0 s, a playhead at 41 s scrolls to 31 s.
    /// </summary>
    public void Follow(double playheadSeconds, double viewportWidth)
    {
        var visible = (viewportWidth - LeftPadding) / PixelsPerSecond(viewportWidth);
        if (playheadSeconds > ScrollSeconds + visible * 0.8)
        {
            SetScroll(playheadSeconds - visible * 0.2, viewportWidth);
        }
    }

    public void SelectSong(Guid id) => SelectedSongInstanceId = id;
    public void SelectTransition(TransitionId id) => SelectedTransitionId = id;
}
