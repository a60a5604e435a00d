/*
 * Holds the project being edited, a history of IN-edit commits and the latest rendered preview.
 * Each successful apply, undo, redo or return-to-auto changes Project and then calls RebuildAsync,
 * which starts a render of the new project and cancels any older one. A generation counter, shared
 * by RebuildAsync and ResetForGridChange, decides which render may still publish its path and
 * state.
 */
namespace TelleZo.App;

using System.Diagnostics;
using TelleZo.Audio;
using TelleZo.Core;

public sealed class InEditSession
{
    private readonly Func<PremierProject, CancellationToken, Task<string>> render;
    private readonly bool trackHistory;
    /// <summary>
    /// Commits enter undo only through ApplyAsync, so with trackHistory false both stacks stay
    /// empty and UndoAsync and RedoAsync return false.
    /// </summary>
    private readonly Stack<InEditCommit> undo = new(), redo = new();
    private CancellationTokenSource? pending;
    private long generation;
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public PremierProject Project { get; private set; }
    public PreviewState PreviewState { get; private set; }
    public string? PreviewPath { get; private set; }
    public long AppliedGeneration { get; private set; }
    public double LastPlanBuildMs { get; private set; }
    public InEditSession(PremierProject project, Func<PremierProject, CancellationToken, Task<string>> render, bool trackHistory = true) { Project = project; this.render = render; this.trackHistory = trackHistory; }
    /// <summary>
    /// Bumping the generation makes any in-flight render finish as stale, so it cannot publish over
    /// the new project.
    /// </summary>
    public void ResetForGridChange(PremierProject project) { Interlocked.Increment(ref generation); pending?.Cancel(); undo.Clear(); redo.Clear(); Project = project; PreviewState = PreviewState.Ready; }
    public void Synchronize(PremierProject project) => Project = project;
    public void AcceptPreview(PremierProject project, string path) { Project = project; PreviewPath = path; PreviewState = PreviewState.Ready; }
    public async Task ApplyAsync(InEditCommit commit)
    {
        Project = commit.After;
        if (trackHistory) { undo.Push(commit); redo.Clear(); }
        await RebuildAsync();
    }
    /// <summary>
    /// Undo replays the stored undo record against the current project instead of restoring Before,
    /// and redo replays the IN move the same way, so later synchronized changes are kept.
    /// </summary>
    public async Task<bool> UndoAsync(){ if(!undo.TryPop(out var c))return false; Project=TransitionEditing.UndoIn(Project,c.Undo); redo.Push(c); await RebuildAsync(); return true; }
    public async Task<bool> RedoAsync(){ if(!redo.TryPop(out var c))return false; Project=TransitionEditing.MoveInToExactTarget(Project,c.Undo.EditedTransitionId,c.Undo.After).Project; undo.Push(c); await RebuildAsync(); return true; }
    public async Task ReturnAutoAsync(TransitionId id)
    {
        // First throws if no transition has this id; the commit's Before is the current project
        // and its target is the transition's Auto IN.
        var t=Project.Playlist.Transitions.First(x=>x.Id==id);
        var (next,record)=TransitionEditing.MoveInToExactTarget(Project,id,t.In.Auto);
        await ApplyAsync(new(Project,next,record));
    }

    private async Task RebuildAsync()
    {
        var buildTimer = Stopwatch.StartNew();
        // The plan is built only to measure its build time; the result is discarded.
        _ = PremierRenderPlanBuilder.Build(Project, 48000); buildTimer.Stop(); LastPlanBuildMs = buildTimer.Elapsed.TotalMilliseconds;
        var mine=Interlocked.Increment(ref generation); pending?.Cancel(); pending=new();
        PreviewState=PreviewState.Rebuilding;
        // If another rebuild or a grid reset incremented the generation during the await, this
        // result is dropped. Cancellation is ignored, and other failures set Error only while this
        // render is still the latest.
        try { var path=await render(Project,pending.Token); if(mine!=generation)return; PreviewPath=path; AppliedGeneration=mine; PreviewState=PreviewState.Ready; }
        catch(OperationCanceledException){} catch { if(mine==generation)PreviewState=PreviewState.Error; }
    }
}
