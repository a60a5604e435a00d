/*
 * Snaps seconds in a song's source to its beat grid. Resolve returns the time with its beat index
 * and master beat index, using -1 where there is no match. With snapping enabled, Spaced first
 * keeps only every beatStep-th beat.
 */
namespace TelleZo.Core;
public static class MusicalSnapService
{
 /// <summary>
 /// beatStep must be 1, 2 or 4. Counting starts at the first master beat's BeatIndex, else the
 /// first beat's Index, else 0; with origin 3 and step 4, beat 7 qualifies and beat 9 does not.
 /// </summary>
 public static bool IsEligible(BeatGrid grid, int beatIndex, int beatStep) { if (beatStep is not (1 or 2 or 4)) throw new ArgumentOutOfRangeException(nameof(beatStep)); var first = grid.MasterBeats.FirstOrDefault()?.BeatIndex ?? grid.Beats.FirstOrDefault()?.Index ?? 0; return (beatIndex - first) % beatStep == 0; }
 /// <summary>
 /// If no beat qualifies, the grid is returned whole rather than empty.
 /// </summary>
 static BeatGrid Spaced(BeatGrid grid, int step) { var beats = grid.Beats.Where(b => IsEligible(grid, b.Index, step)).ToArray(); return beats.Length==0 ? grid : grid with { Beats = beats }; }
 /// <summary>
 /// When disabled or when the grid has no beats, the requested time is returned, with indices only
 /// if a beat lies within 0.000001 s. When enabled, a master beat wins if its beat exists at the
 /// same time in the grid and the request lies within masterMagnetFraction of its gap to the
 /// nearest other beat. With beats 0.5 s apart and the default 0.65, that is 0.325 s. Otherwise the
 /// nearest beat is used.
 /// </summary>
 public static MusicalTuple Resolve(BeatGrid grid, double requestedSeconds, bool enabled = false, double masterMagnetFraction = .65, int beatStep = 1) { if (!double.IsFinite(requestedSeconds)) throw new ArgumentOutOfRangeException(nameof(requestedSeconds)); if (!double.IsFinite(masterMagnetFraction) || masterMagnetFraction<0) throw new ArgumentOutOfRangeException(nameof(masterMagnetFraction)); if (enabled) grid = Spaced(grid, beatStep); var nearest=grid.Beats.MinBy(b=>Math.Abs(b.SourceTime.TotalSeconds-requestedSeconds)); if(!enabled || nearest is null) { var exact=nearest is not null && Math.Abs(nearest.SourceTime.TotalSeconds-requestedSeconds)<=.000001; return new MusicalTuple(requestedSeconds,exact?nearest!.Index:-1,exact?grid.MasterBeats.FirstOrDefault(m=>m.BeatIndex==nearest!.Index)?.Index??-1:-1); } var master=grid.MasterBeats.Where(m=>grid.Beats.Any(b=>b.Index==m.BeatIndex && b.SourceTime==m.SourceTime)).Where(m=>grid.Beats.Where(b=>b.SourceTime!=m.SourceTime).Select(b=>Math.Abs(b.SourceTime.TotalSeconds-m.SourceTime.TotalSeconds)).DefaultIfEmpty(0).Min()*masterMagnetFraction >= Math.Abs(m.SourceTime.TotalSeconds-requestedSeconds)).MinBy(m=>Math.Abs(m.SourceTime.TotalSeconds-requestedSeconds)); return master is null ? new MusicalTuple(nearest.SourceTime.TotalSeconds,nearest.Index,grid.MasterBeats.FirstOrDefault(m=>m.BeatIndex==nearest.Index)?.Index??-1):new MusicalTuple(master.SourceTime.TotalSeconds,master.BeatIndex,master.Index); }
 public static double SnapSongSourceTime(BeatGrid grid, double requestedSeconds, bool enabled, int beatStep = 1) => enabled && grid.Beats.Count>0 ? Spaced(grid,beatStep).Beats.MinBy(b=>Math.Abs(b.SourceTime.TotalSeconds-requestedSeconds))!.SourceTime.TotalSeconds : requestedSeconds;
 /// <summary>
 /// Rounds to a multiple of beatStep, with halves going away from zero: 5 with step 2 becomes 2.5,
 /// rounds to 3, giving 6.
 /// </summary>
 public static double SnapTransitionBeat(double requestedBeat, bool enabled, int beatStep = 1) => !enabled?requestedBeat:Math.Round(requestedBeat/beatStep,MidpointRounding.AwayFromZero)*beatStep;
}
