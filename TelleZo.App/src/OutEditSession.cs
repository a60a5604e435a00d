/*
 * Lets a user drag a transition's OUT point and records the result as an undoable edit. The
 * controller turns a pointer drag into a beat-snapped, clamped source position; Begin must come
 * before Update and Commit. The session applies each commit, keeps the undo and redo stacks,
 * rebuilds the render plan and starts an asynchronous preview render. A generation counter makes
 * sure only the latest render updates the preview. A separate record computes the fade-out volume
 * window for the last song from its planned OUT, beat grid and segment layout.
 */
using System.Diagnostics;
using System.Threading.Channels;
using System.Text.Json;
using TelleZo.Audio;
using TelleZo.Audio.Interop;
using TelleZo.Core;

namespace TelleZo.App;

/// <summary>
/// Carries both project snapshots and the undo record; the session pushes this same object onto its
/// undo and redo stacks.
/// </summary>
public sealed record OutEditCommit(PremierProject Before,
    PremierProject After,
    UndoRecord Undo);

public sealed class OutSnapController
{
    private TransitionId activeId;
    private MusicalTuple original;
    private double originalPlacement;
    private int songIndex;
    private MusicalTuple? candidate;
    public OutControlState State { get; private set; } = OutControlState.Idle;
    public OutDragPreview? Preview { get; private set; }

    /// <summary>
    /// The pointer counts as on the handle within 11 units either side, so a handle at 100 accepts
    /// pointers from 89 to 111.
    /// </summary>
    public bool HitTest(double pointerX, double handleX) => Math.Abs(pointerX - handleX) <= 11;

    /// <summary>
    /// Saves the transition's current OUT target and placement as the drag origin. The candidate
    /// starts as the original, so Commit without any Update moves to the same target. Throws
    /// KeyNotFoundException when the id is not in the playlist.
    /// </summary>
    public void Begin(PremierProject project, TransitionId id)
    {
        var index = project.Playlist.Transitions.ToList().FindIndex(t => t.Id == id);
        if (index < 0) throw new KeyNotFoundException();
        var transition = project.Playlist.Transitions[index];
        activeId = id; original = transition.Out.Current;
        // The transition's list position is stored and later used to index Playlist.Songs in
        // Update.
        originalPlacement = transition.PlacementSeconds; songIndex = index;
        candidate = original; State = OutControlState.Active;
        Preview = new(id, original, originalPlacement, 0);
    }

    public OutDragPreview Update(
        PremierProject project,
        double desiredProjectSeconds,
        bool snapEnabled = true,
        int beatStep = 1)
    {
        if (State != OutControlState.Active)
            throw new InvalidOperationException("OUT drag is not active.");
        var song = project.Playlist.Songs[songIndex];
        // Maps the pointer's project time into source time through the segment mapping there and
        // snaps it to the beat grid by beatStep. The snapped source time is then mapped back to
        // project time so it can be clamped.
        var source = SongSegmentEditing.MappingAt(project, songIndex, desiredProjectSeconds);
        var desiredSource = source.SourceTime(desiredProjectSeconds);
        candidate = MusicalSnapService.Resolve(song.BeatGrid,
            desiredSource,
            snapEnabled,
            beatStep: beatStep);
        var resolved = TransitionEditing.ClampOutTarget(project,
            activeId,
            candidate.Value,
            source.ProjectTime(candidate.Value.SourceTimeSeconds));
        // The clamp may replace the snapped target, so the candidate becomes whatever
        // ClampOutTarget returned.
        candidate = resolved.Target;
        // Delta is measured from the drag origin: with an original placement of 120 s and a
        // resolved 123.5 s, delta is 3.5 and the preview placement is 123.5.
        var delta = resolved.ProjectSeconds - originalPlacement;
        return Preview = new(activeId,
            candidate.Value,
            originalPlacement + delta,
            delta);
    }

    public OutEditCommit Commit(PremierProject project)
    {
        if (State != OutControlState.Active ||
            candidate is null) throw new InvalidOperationException();
        var before = project;
        // Passes the last preview's project time, or null when there is no preview.
        var (updated, undo) = TransitionEditing.MoveOutToExactTarget(project,
            activeId,
            candidate.Value,
            Preview?.CandidateProjectSeconds);
        // The controller goes back to Idle here, so the returned commit must be handed to the
        // session to take effect.
        Reset(); return new(before, updated, undo);
    }

    public void Cancel() => Reset();
    private void Reset()
    { State = OutControlState.Idle; Preview = null; candidate = null; }
}

public sealed class OutEditSession
{
    /// <summary>
    /// Applied commits, newest on top; each recorded apply clears the redo stack.
    /// </summary>
    private readonly Stack<OutEditCommit> undo = new();
    private readonly Stack<OutEditCommit> redo = new();
    private readonly Func<PremierProject,
        CancellationToken,
        Task<string>> render;
    /// <summary>
    /// When false, ApplyAsync records nothing, but Undo and Redo still work on whatever the stacks
    /// already hold.
    /// </summary>
    private readonly bool trackHistory;

    private CancellationTokenSource? pending;
    /// <summary>
    /// Bumped by every rebuild and grid reset; a render that finishes under an older number is
    /// discarded.
    /// </summary>
    private long generation;
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public PremierProject Project { get; private set; }
    public PreviewState PreviewState { get; private set; } = PreviewState.Ready;
    public string? PreviewPath { get; private set; }
    public long AppliedGeneration { get; private set; }
    public double LastPlanBuildMs { get; private set; }

    public OutEditSession(PremierProject project,
        Func<PremierProject, CancellationToken, Task<string>> render,
        bool trackHistory = true)
    {
        Project = project; this.render = render;
        this.trackHistory = trackHistory;
    }

    /// <summary>
    /// Bumps the generation and cancels so any in-flight render is ignored, then drops all history.
    /// PreviewPath is left unchanged.
    /// </summary>
    public void ResetForGridChange(PremierProject project)
    {
        Interlocked.Increment(ref generation); pending?.Cancel();
        undo.Clear(); redo.Clear(); Project = project;
        PreviewState = PreviewState.Ready;
    }

    /// <summary>
    /// Replaces the project without touching history, preview state or generation.
    /// </summary>
    public void Synchronize(PremierProject project)
    {
        Project = project;
    }

    /// <summary>
    /// Takes an already rendered path and starts no rebuild.
    /// </summary>
    public void AcceptPreview(PremierProject project, string path)
    {
        Project = project; PreviewPath=path;
        PreviewState=PreviewState.Ready;
    }

    public async Task ApplyAsync(OutEditCommit commit)
    {
        Project = commit.After;
        if (trackHistory) { undo.Push(commit); redo.Clear(); }
        await RebuildAsync();
    }

    public async Task<bool> UndoAsync()
    {
        if(!undo.TryPop(out var c))return false;
        // Reverses the edit from the stored undo record against the current project rather than
        // restoring c.Before.
        Project=TransitionEditing.UndoOut(Project,c.Undo);
        redo.Push(c); await RebuildAsync(); return true;
    }
    public async Task<bool> RedoAsync()
    {
        if(!redo.TryPop(out var c))return false;
        // Replays the move from the undo record rather than restoring c.After. Placement uses
        // OccurrenceBeforeSeconds and falls back to PlacementAfter when that is null.
        var (p,_) = TransitionEditing.MoveOutToExactTarget(Project,
            c.Undo.EditedTransitionId,c.Undo.After,
            c.Undo.OccurrenceBeforeSeconds??c.Undo.PlacementAfter);
        Project=p; undo.Push(c); await RebuildAsync(); return true;
    }
    public async Task ReturnAutoAsync(TransitionId id)
    {
        // First throws when no transition has this id. Resetting to the automatic target goes
        // through ApplyAsync, so it is recorded like any drag.
        var transition=Project.Playlist.Transitions.First(x=>x.Id==id);
        var (p,u) = TransitionEditing.MoveOutToExactTarget(Project,
            id,transition.Out.Auto);
        var c = new OutEditCommit(Project,p,u);
        await ApplyAsync(c);
    }

    private async Task RebuildAsync()
    {
        var sw = Stopwatch.StartNew();
        // The plan built at 48000 Hz is not kept; only the elapsed time is stored.
        PremierRenderPlanBuilder.Build(Project, 48000);
        sw.Stop(); LastPlanBuildMs = sw.Elapsed.TotalMilliseconds;
        var mine = Interlocked.Increment(ref generation);
        // Cancels the previous render before starting a new one, so only one token is live at a
        // time.
        pending?.Cancel(); pending=new CancellationTokenSource();
        PreviewState = PreviewState.Rebuilding;
        try
        {
            var path = await render(Project, pending.Token);
            // A later rebuild or grid reset has moved the generation on, so this result is
            // dropped. Cancellation is swallowed; other failures set Error only if this render is
            // still current.
            if(mine!=generation)return;
            PreviewPath=path; AppliedGeneration=mine;
            PreviewState=PreviewState.Ready;
        }
        catch (OperationCanceledException) { }
        catch { if(mine==generation)PreviewState=PreviewState.Error; }
    }
}

/// <summary>
/// Describes the final song's fade-out as WindowBeats beats starting at StartBeat on the project
/// tempo clock.
/// </summary>
public sealed record PlannedOutVolume(
    int SongIndex,
    MusicalTempoClock Clock,
    double StartBeat,
    int WindowBeats)
{
    public TransitionVolumeEnvelope Envelope { get; init; }
        = TransitionVolumeEnvelope.Automatic();
    public double StartSeconds => Clock.TimeAtBeat(StartBeat);
    public double EndSeconds => Clock.TimeAtBeat(StartBeat + WindowBeats);
    public double GainAt(double seconds)
    {
        var local=Clock.BeatsAt(seconds)-StartBeat;
        // The beat offset is scaled to a 0 to 32 range whatever the window length. In a 16-beat
        // window, 4 beats in gives 8.
        return Envelope.GainAt(TransitionVolumeSide.Outgoing,local*32.0/WindowBeats);
    }
    public NativePlaylistRenderer.FinalOut Native =>
        new(SongIndex,StartBeat,WindowBeats);
    /// <summary>
    /// Returns null when there are no songs, no planned OUT, fewer than two beats, no matching
    /// visible occurrence, or less than one whole beat available.
    /// </summary>
    public static PlannedOutVolume? Create(TimelineLayout layout)
    {
        if (layout.Songs.Count == 0) return null;
        var index = layout.Songs.Count - 1;
        var song = layout.Songs[index].Song;
        if (song.PlannedOut is null || song.BeatGrid.Beats.Count < 2)
            return null;
        var source = song.PlannedOut.Current.SourceTimeSeconds;
        var automatic = AutomaticTransitionSelection.Plan(song.BeatGrid, song.OriginalBpm);
        var selected = SongOutPlanning.Occurrence(layout.Project, song, source);
        // Picks the visible occurrence of the last song whose segment matches the selected one, or
        // the unsegmented occurrence when none is selected.
        var occurrence = layout.VisibleSongs.FirstOrDefault(s =>
            s.Song.InstanceId == song.InstanceId &&
            (selected is null
                ? s.Segment is null
                : s.Segment?.Id == selected.Id));
        if (occurrence is null) return null;
        var mapping = occurrence.Mapping;
        // If the current OUT equals the automatic one within 1e-6, the automatic source end is
        // used. Otherwise the end is the last beat plus one beat at the original BPM; at 120 BPM
        // that adds 0.5 s.
        var plannedEnd = song.PlannedOut.Current
            .MusicallyEquals(song.PlannedOut.Auto, 0.000_001)
            ? automatic.SourceEndSeconds
            : song.BeatGrid.Beats[^1].SourceTime.TotalSeconds
                + 60.0 / song.OriginalBpm;
        // The end is clipped to the segment's source end, or to the occurrence duration when there
        // is no segment.
        var boundary = occurrence.Segment?.Reference.End.SourceTimeSeconds
            ?? occurrence.DurationSeconds;
        var end = Math.Min(plannedEnd, boundary);
        var available = mapping.SourceBeat(end)
            - mapping.SourceBeat(source);
        // For a segmented occurrence, availability is measured in project beats instead. Finish is
        // extended across later segments of the same instance that start within 1e-6 of it. For
        // example, a segment ending at 64 followed by one from 64 to 96 gives a finish of 96.
        if (occurrence.Segment is { } segment)
        {
            var finish = segment.EndProjectQn();
            var later = SongSegmentEditing.State(layout.Project).Segments
                .Where(s => s.Reference.Source.InstanceId == song.InstanceId &&
                    s.StartProjectQn >= finish - 0.000_001)
                .OrderBy(s => s.StartProjectQn);
            foreach (var next in later)
            {
                if (next.StartProjectQn > finish + 0.000_001) break;
                finish = Math.Max(finish, next.EndProjectQn());
            }
            available = finish
                - layout.Clock.BeatsAt(mapping.ProjectTime(source));
        }
        // The automatic window is capped at the whole beats available; the epsilon turns 7.9999995
        // into 8 rather than 7.
        var window = Math.Min(automatic.WindowBeats,
            (int)Math.Floor(available + 0.000_001));
        if (window < 1) return null;
        return new(index, layout.Clock, layout.Clock.BeatsAt(mapping.ProjectTime(source)),
            window)
        {
            Envelope = PlannedOutVolumeEditing.Envelope(song)
        };
    }
}
