/*
 * Turns a Premier project into a render plan at one sample rate: copies of its songs and tempo
 * nodes, and its transitions placed in frames, each with a gain envelope built from a tempo map.
 * The three records only hold what PremierRenderPlanBuilder.Build produces.
 */
using TelleZo.Core;
namespace TelleZo.Audio;
public sealed record RenderSong(SongId SongId, Guid InstanceId, string SourceReference, double OriginalBpm, BeatGrid BeatGrid);
public sealed record RenderTransition(TransitionId Id,MusicalTuple Out,MusicalTuple In,int BeatmixBeats,long PlacementFrame,IReadOnlyList<TempoNodeId>TempoNodeIds,TransitionGainEnvelope GainEnvelope,TransitionVolumeEnvelope VolumeEnvelope);
/// <summary>
/// OutputFrames ends 8 seconds of frames after the latest transition placement, or is 0 when there
/// are no transitions.
/// </summary>
public sealed record PremierRenderPlan(int SampleRate,IReadOnlyList<RenderSong>Songs,IReadOnlyList<RenderTransition>Transitions,IReadOnlyList<TempoNode>TempoNodes,long OutputFrames);
/// <summary>
/// Throws unless there is exactly one more song than transitions. Without tempo nodes, the tempo
/// map gets one point per song at its original BPM: the first song at 0 s, each later song at the
/// placement of the transition before it. Frames are the placement seconds times the rate, rounded,
/// and overflow throws: 12.5 s at 48000 gives 600000, so the output is 600000 + 384000 = 984000
/// frames.
/// </summary>
public static class PremierRenderPlanBuilder{public static PremierRenderPlan Build(PremierProject project,int sampleRate=48000){ArgumentNullException.ThrowIfNull(project);if(project.Playlist.Songs.Count!=project.Playlist.Transitions.Count+1)throw new InvalidOperationException("A Premier playlist needs one fewer transition than songs.");var songs=project.Playlist.Songs.Select(s=>new RenderSong(s.SongId,s.InstanceId,s.SourceReference,s.OriginalBpm,s.BeatGrid)).ToArray();var nodes=project.TempoNodes.Select(n=>n with{}).ToArray();var tempoMap=nodes.Select(node=>new TempoMapPoint(node.TimelineSeconds,node.Bpm)).ToArray();if(tempoMap.Length==0)tempoMap=project.Playlist.Songs.Select((song,index)=>new TempoMapPoint(index==0?0:project.Playlist.Transitions[index-1].PlacementSeconds,song.OriginalBpm)).ToArray();var transitions=project.Playlist.Transitions.Select(t=>new RenderTransition(t.Id,t.Out.Current,t.In.Current,t.BeatmixBeats,checked((long)Math.Round(t.PlacementSeconds*sampleRate)),t.TempoNodeIds.ToArray(),new TransitionGainEnvelope(t.PlacementSeconds,tempoMap,TransitionGainEnvelope.DefaultTransitionBeats),t.VolumeEnvelope)).ToArray();long frames=transitions.Length==0?0:transitions.Max(t=>t.PlacementFrame)+sampleRate*8L;return new PremierRenderPlan(sampleRate,songs,transitions,nodes,frames);}}
