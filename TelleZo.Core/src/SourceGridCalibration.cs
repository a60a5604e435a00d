/*
 * Refits a song's beat grid against its source audio and writes the result into a project. A grid
 * can be refit from many marked references, fitted between two anchor beats, or moved by a fixed
 * offset. Each path leaves a ManualGridCalibration on the grid that keeps the automatic grid and
 * BPM, so Reset can go back to the automatic state and later calibrations start from it.
 * EffectiveBpm reads the BPM back from that record. Apply then puts the new grid on every song
 * with the given source and moves the IN/OUT positions of the affected transitions onto the new
 * beat times.
 */
namespace TelleZo.Core;

public sealed record SourceGridAnchor(int BeatIndex, double SourceSeconds);

public sealed record ManualCalibrationPoint(
    double SourceSeconds,
    int BeatIndex,
    double ResidualSeconds,
    bool IsOutlier);

/// <summary>
/// AutomaticGrid is the grid before manual edits and is what Reset goes back to; when GridBpm is
/// null, the BPM comes from the spacing of First and Last.
/// </summary>
public sealed record ManualGridCalibration(
    SourceGridAnchor First,
    SourceGridAnchor Last,
    double AutomaticBpm,
    BeatGrid AutomaticGrid)
{
    public IReadOnlyList<ManualCalibrationPoint> Points { get; init; } = [];
    public double? GridBpm { get; init; }
    /// <summary>
    /// Total of all offsets applied by Shift; null until the first shift.
    /// </summary>
    public double? PhaseSeconds { get; init; }
}

public static class SourceGridCalibration
{
    /// <summary>
    /// Fits the grid to the marked references, drops the outlier points, then anchors the bar
    /// hierarchy on the earliest point that remains.
    /// </summary>
    public static BeatGrid CalibrateMasters(
        BeatGrid grid,
        double bpm,
        IReadOnlyList<double> references)
    {
        if (references.Count < 1)
        {
            throw new ArgumentException("Marque pelo menos um Master Beat.");
        }

        var candidate = Calibrate(grid, bpm, references);
        ManualCalibrationPoint[] points = [.. candidate.Calibration!.Points
            .Where(point => !point.IsOutlier)
            .OrderBy(point => point.SourceSeconds)];
        // Every kept point must be a whole number of 32-beat blocks from the earliest one: indices
        // 8, 40 and 104 pass (offsets 0, 32 and 96), while 8 and 24 throw.
        if (points.Length < 1
            || points.Any(point => (point.BeatIndex - points[0].BeatIndex) % 32 != 0))
        {
            throw new ArgumentException(
                "Marque Master Beats separados por blocos completos de 32 beats.");
        }
        return BeatGridEditing.CalibrateHierarchy(candidate, points[0].BeatIndex);
    }

    /// <summary>
    /// Moves every beat, master beat, anchor and calibration point by the same number of seconds,
    /// so the beat spacing and the anchor BPM stay unchanged.
    /// </summary>
    public static BeatGrid Shift(BeatGrid grid, double bpm, double seconds)
    {
        if (!double.IsFinite(seconds) || grid.Beats.Count < 2)
        {
            throw new ArgumentException("Invalid grid offset.");
        }
        Beat[] beats = [
            .. grid.Beats.Select(b => b with {
                SourceTime = b.SourceTime + TimeSpan.FromSeconds(seconds) })
        ];
        // For an uncalibrated grid, the unshifted grid becomes the automatic one, and its first
        // and last beats become the anchors at their old times; the shift is added to them below.
        var automatic = grid.Calibration?.AutomaticGrid ?? grid;
        var calibration = grid.Calibration ?? new ManualGridCalibration(
                new(beats[0].Index, grid.Beats[0].SourceTime.TotalSeconds),
                new(beats[^1].Index, grid.Beats[^1].SourceTime.TotalSeconds),
                bpm,
                automatic)
        { GridBpm = bpm };
        // PhaseSeconds adds up, so two shifts of 0.05 s store 0.1.
        return grid with {
            Beats = beats,
            MasterBeats = [.. grid.MasterBeats.Select(m => m with {
                SourceTime = m.SourceTime + TimeSpan.FromSeconds(seconds) })],
            Calibration = calibration with {
            First = calibration.First with {
                    SourceSeconds = calibration.First.SourceSeconds + seconds
                },
                Last = calibration.Last with {
                    SourceSeconds = calibration.Last.SourceSeconds + seconds
                },
            PhaseSeconds = (calibration.PhaseSeconds ?? 0) + seconds,
            Points = [.. calibration.Points.Select(p => p with {
                SourceSeconds = p.SourceSeconds + seconds })]
        }
        };
    }

    public static BeatGrid Calibrate(
        BeatGrid grid,
        double bpm,
        IReadOnlyList<double> references) =>
        MultipointGridCalibration.Fit(grid, bpm, references);

    /// <summary>
    /// Drops all manual edits by resetting the stored automatic grid, or the grid itself when it
    /// has no calibration.
    /// </summary>
    public static BeatGrid Reset(BeatGrid grid)
    {
        var calibration = grid.Calibration;
        return calibration is null
            ? MasterBeatPhase.Reset(grid)
            : MasterBeatPhase.Reset(calibration.AutomaticGrid);
    }

    public static double EffectiveBpm(BeatGrid grid)
    {
        var calibration = grid.Calibration
            ?? throw new ArgumentException("The grid has no calibration.");
        // Without GridBpm, anchors at beat 0 (10 s) and beat 64 (42 s) give 64 × 60 / 32 = 120
        // BPM.
        return calibration.GridBpm ?? (
            (calibration.Last.BeatIndex - calibration.First.BeatIndex) * 60.0
            / (calibration.Last.SourceSeconds - calibration.First.SourceSeconds));
    }

    /// <summary>
    /// Always starts from the reset grid, so earlier shifts and fitted points are discarded and the
    /// new calibration carries only the two anchors.
    /// </summary>
    public static BeatGrid Calibrate(
        BeatGrid grid,
        double bpm,
        SourceGridAnchor first,
        SourceGridAnchor last)
    {
        var reset = Reset(grid);
        // The anchors must be in order in both index and time, a whole number of 4-beat bars
        // apart, and present in the reset grid.
        if (!double.IsFinite(bpm) || bpm <= 0
            || !double.IsFinite(first.SourceSeconds)
            || !double.IsFinite(last.SourceSeconds)
            || first.SourceSeconds < 0 || last.SourceSeconds <= first.SourceSeconds
            || last.BeatIndex <= first.BeatIndex
            || (last.BeatIndex - first.BeatIndex) % 4 != 0
            || !reset.Beats.Any(b => b.Index == first.BeatIndex)
            || !reset.Beats.Any(b => b.Index == last.BeatIndex))
        {
            throw new ArgumentException(
                "Escolha dois Masters em ordem, preservando a quantidade de compassos entre eles.");
        }
        // Seconds per beat between the anchors: beat 0 at 1.0 s and beat 8 at 5.0 s give 0.5, so
        // beat 4 falls at 3.0 s.
        var period = (last.SourceSeconds - first.SourceSeconds)
            / (last.BeatIndex - first.BeatIndex);
        // The last anchor is placed at its exact time rather than recomputed, so rounding cannot
        // move it; beats outside the anchors are extrapolated with the same period.
        Beat[] beats = [.. reset.Beats.Select(
            b => new Beat(b.Index, TimeSpan.FromSeconds(
                b.Index == last.BeatIndex ? last.SourceSeconds
                    : first.SourceSeconds + (b.Index - first.BeatIndex) * period)))];
        // Rejects the result unless the beat times strictly increase.
        if (beats.Zip(beats.Skip(1)).Any(
            pair => pair.First.SourceTime >= pair.Second.SourceTime))
        {
            throw new ArgumentException("O intervalo entre anchors é pequeno demais.");
        }
        var calibrated = BeatGridEditing.CalibrateHierarchy(
            reset with { Beats = beats }, first.BeatIndex);
        // Puts a manually chosen master beat back, using the automatic phase taken from the grid
        // as it was passed in.
        if (grid.ManualMasterBeatIndex is int manual
            && grid.AutomaticMasterPhase is not null)
        {
            calibrated = MasterBeatPhase.Define(calibrated with {
                AutomaticMasterPhase = grid.AutomaticMasterPhase }, manual);
        }
        // Keeps the first AutomaticBpm ever recorded, so repeated calibrations do not replace it
        // with a manual BPM.
        return calibrated with {
            Calibration = new(first, last,
                grid.Calibration?.AutomaticBpm ?? bpm, reset)
        };
    }

    public static PremierProject Apply(
        PremierProject project,
        string source,
        BeatGrid grid,
        double bpm)
    {
        // Transition i joins song i to song i + 1; only the side that belongs to the recalibrated
        // source is moved.
        Transition[] transitions = [.. project.Playlist.Transitions.Select((t, i) =>
        {
            var songA = project.Playlist.Songs[i];
            var songB = project.Playlist.Songs[i + 1];
            return t with {
                Out = string.Equals(songA.SourceReference, source, StringComparison.OrdinalIgnoreCase)
                    ? AlignSide(t.Out) : t.Out,
                In = string.Equals(songB.SourceReference, source, StringComparison.OrdinalIgnoreCase)
                    ? AlignSide(t.In) : t.In
            };
        })];
        SongInstance[] songs = [.. project.Playlist.Songs.Select(song =>
        {
            if (!string.Equals(song.SourceReference, source,
                StringComparison.OrdinalIgnoreCase))
            {
                return song;
            }
            // OriginalBpm prefers the new grid's automatic BPM, then the old grid's, then the
            // stored value.
            return song with {
                BeatGrid = grid,
                PlannedOut = song.PlannedOut is { } side ? AlignSide(side) : null,
                OriginalBpm = grid.Calibration?.AutomaticBpm
                    ?? song.BeatGrid.Calibration?.AutomaticBpm ?? song.OriginalBpm
            };
        })];
        return project with {
            Version = ProjectVersion.V10,
            Playlist = project.Playlist with {
                Songs = songs, Transitions = transitions
            }
        };

        MusicalTuple AlignTuple(MusicalTuple tuple)
        {
            // A negative beat index is left untouched.
            if (tuple.BeatIndex < 0)
            {
                return tuple;
            }
            // The new grid must hold that beat index exactly once; otherwise this throws and the
            // whole Apply fails.
            var beat = grid.Beats.SingleOrDefault(b => b.Index == tuple.BeatIndex)
                ?? throw new InvalidOperationException(
                    "A nova régua não contém a identidade musical de IN/OUT.");
            // Keeps the index of a master beat that sits on this beat, or -1 when there is none.
            var master = grid.MasterBeats.FirstOrDefault(m => m.BeatIndex == beat.Index);
            return new(
                beat.SourceTime.TotalSeconds, beat.Index, master?.Index ?? -1);
        }

        TransitionSideState AlignSide(TransitionSideState side) =>
            new(AlignTuple(side.Auto), AlignTuple(side.Current));
    }
}
