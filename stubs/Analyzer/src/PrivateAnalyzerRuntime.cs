// STAND-IN: replaces the private analysis runtime (Runtime/Analyzer) that is not in the tree.
// It analyses the audio itself: the file is decoded through Debian's libsndfile (libsndfile.so.1),
// the BPM and a constant-tempo beat grid come from a band-energy onset envelope (autocorrelation,
// comb search, then a regression on the onset peaks), downbeats every 4 beats, phrase starts every
// 8 and master beats every 32 take the phase whose beats carry the most onset energy, and source
// activity is the RMS of each 0.25 s frame relative to the loudest one.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TelleZo.Contracts;

namespace TelleZo.Analyzer;

public sealed class PrivateAnalyzerRuntime(string runtimeDirectory) : IAnalyzer
{
    /// <summary>The grid revision the library accepts as current (MainWindow.PlaybackAndLayout.cs RestoreSavedCalibrations).</summary>
    public const string Revision = "premier-precision-grid-v10";
    private const double MinBpm = 60, MaxBpm = 200, ActivitySeconds = 0.25;

    public string RuntimeDirectory { get; } = runtimeDirectory;

    public Task<AnalysisResult> AnalyzeAsync(string sourcePath, CancellationToken cancellationToken = default)
        => Task.Run(() => Analyze(sourcePath, cancellationToken), cancellationToken);

    private static AnalysisResult Analyze(string path, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        var (mono, rate) = Decode(path, token);
        double duration = mono.Length / (double)rate;
        int hop = Math.Max(1, (int)Math.Round(rate / 200.0));
        double frameRate = rate / (double)hop;
        var onset = Onsets(mono, rate, hop);
        token.ThrowIfCancellationRequested();
        if (onset.Length < 4 || onset.Max() <= 1e-9)
            throw new SourceAnalysisException(SourceAnalysisFailure.NoMusicalGrid, "No rhythmic onsets were found in the audio.");

        double period = TempoLag(onset, frameRate) ?? throw new SourceAnalysisException(SourceAnalysisFailure.NoMusicalGrid, "No steady beat was found in the audio.");
        (period, double phase) = CombSearch(onset, period, 0.02, 41, 1.0);
        (period, phase) = CombSearch(onset, period, 0.0012, 25, 0.25, phase);
        (period, phase) = Regress(onset, period, phase);
        // Octave check: a slow tempo whose off-beats carry at least half the beats' onset energy is
        // really twice as fast (kick and snare alternating read as one slow beat).
        if (frameRate * 60 / period * 2 <= 180 && Comb(onset, period, phase + period / 2) >= 0.5 * Comb(onset, period, phase))
        {
            (period, phase) = CombSearch(onset, period / 2, 0.0012, 25, 0.25, phase);
            (period, phase) = Regress(onset, period, phase);
        }
        token.ThrowIfCancellationRequested();

        double beatSeconds = period / frameRate, first = (phase + 0.5) / frameRate;
        first -= Math.Floor(first / beatSeconds) * beatSeconds;
        var beats = new List<double>();
        for (double t = first; t <= duration; t = first + beats.Count * beatSeconds) beats.Add(Math.Round(t, 6));
        if (beats.Count < 2) throw new SourceAnalysisException(SourceAnalysisFailure.NoMusicalGrid, "The audio is too short for a beat grid.");

        var strength = beats.Select(t => PeakNear(onset, t * frameRate - 0.5, period * 0.05)).ToArray();
        // Downbeats, phrase starts and master beats each take the phase with the strongest beats.
        int bar = BestPhase(strength, 4, Enumerable.Range(0, 4));
        int phrase = BestPhase(strength, 8, [bar, bar + 4]);
        int master = BestPhase(strength, 32, Enumerable.Range(0, 4).Select(n => phrase + 8 * n));
        int[] Every(int step, int start) => Enumerable.Range(0, beats.Count).Where(i => i >= start % step && (i - start) % step == 0).ToArray();

        double mean = onset.Average(), atBeats = strength.Average();
        double ratio = mean > 0 ? atBeats / mean : 0;
        var bars = Enumerable.Range(0, 4).Select(q => Enumerable.Range(0, strength.Length).Where(i => i % 4 == q).Select(i => strength[i]).DefaultIfEmpty(0).Average()).ToArray();
        double structure = bars.Max() > 0 ? Math.Clamp((bars.Max() - bars.Average()) / bars.Max() * 4 / 3, 0, 1) : 0;

        return new AnalysisResult(60.0 / beatSeconds, beats, Every(32, master), Revision + ":" + Fingerprint(path), duration,
            Math.Clamp((ratio - 1) / (ratio + 1), 0, 1))
        {
            DownbeatIndices = Every(4, bar),
            PhraseStartIndices = Every(8, phrase),
            BlockPhase = master % 32,
            SourceActivity = Activity(mono, rate),
            StructureConfidence = structure,
            AnalyzerElapsedSeconds = clock.Elapsed.TotalSeconds,
            AnalysisRevision = Revision
        };
    }

    private static (float[] Mono, int Rate) Decode(string path, CancellationToken token)
    {
        var info = new SfInfo();
        var file = sf_open(path, 0x10, ref info);
        if (file == IntPtr.Zero)
        {
            string reason = Marshal.PtrToStringAnsi(sf_strerror(IntPtr.Zero)) ?? "unreadable";
            // libsndfile error 1 is an unrecognised format; every other open failure is damage or
            // an unreadable file.
            throw new SourceAnalysisException(sf_error(IntPtr.Zero) == 1 ? SourceAnalysisFailure.Unsupported : SourceAnalysisFailure.Corrupt,
                $"Could not decode '{Path.GetFileName(path)}': {reason}");
        }
        try
        {
            if (info.Channels < 1 || info.SampleRate < 1)
                throw new SourceAnalysisException(SourceAnalysisFailure.Corrupt, $"'{Path.GetFileName(path)}' has no audio.");
            var mono = new List<float>((int)Math.Clamp(info.Frames, 0, int.MaxValue / 2));
            var block = new float[8192 * info.Channels];
            long read;
            while ((read = sf_readf_float(file, block, 8192)) > 0)
            {
                token.ThrowIfCancellationRequested();
                for (long frame = 0; frame < read; frame++)
                {
                    float sum = 0;
                    for (int c = 0; c < info.Channels; c++) sum += block[frame * info.Channels + c];
                    mono.Add(sum / info.Channels);
                }
            }
            if (mono.Count == 0) throw new SourceAnalysisException(SourceAnalysisFailure.Corrupt, $"'{Path.GetFileName(path)}' has no audio.");
            return (mono.ToArray(), info.SampleRate);
        }
        finally { sf_close(file); }
    }

    /// <summary>Sum over three bands (below 150 Hz, 150–2000 Hz, above 2000 Hz) of the rectified rise
    /// of log energy from one hop to the next.</summary>
    private static double[] Onsets(float[] x, int rate, int hop)
    {
        int frames = x.Length / hop;
        var energy = new double[3, frames];
        double aLow = Math.Exp(-2 * Math.PI * 150 / rate), aMid = Math.Exp(-2 * Math.PI * 2000 / rate), low = 0, mid = 0;
        for (int n = 0; n < frames; n++)
            for (int i = n * hop; i < (n + 1) * hop; i++)
            {
                low = (1 - aLow) * x[i] + aLow * low;
                mid = (1 - aMid) * x[i] + aMid * mid;
                energy[0, n] += low * low; energy[1, n] += (mid - low) * (mid - low); energy[2, n] += (x[i] - mid) * (x[i] - mid);
            }
        var onset = new double[frames];
        for (int b = 0; b < 3; b++)
        {
            double floor = 0;
            for (int n = 0; n < frames; n++) floor += energy[b, n];
            floor = floor / Math.Max(1, frames) * 1e-3 + 1e-12;
            for (int n = 1; n < frames; n++)
                onset[n] += Math.Max(0, Math.Log(1 + energy[b, n] / floor) - Math.Log(1 + energy[b, n - 1] / floor));
        }
        return onset;
    }

    /// <summary>Beat period in hops: the autocorrelation peak weighted toward 120 BPM (0.6-octave log
    /// spread) to settle octave doubt.</summary>
    private static double? TempoLag(double[] o, double frameRate)
    {
        double mean = o.Average();
        int min = (int)Math.Floor(frameRate * 60 / MaxBpm), max = Math.Min(o.Length - 2, (int)Math.Ceiling(frameRate * 60 / MinBpm) + 1);
        if (max <= min + 2) return null;
        var r = new double[max + 2];
        for (int lag = min - 1; lag <= max + 1; lag++)
        {
            double sum = 0;
            for (int n = 0; n + lag < o.Length; n++) sum += (o[n] - mean) * (o[n + lag] - mean);
            r[lag] = sum / (o.Length - lag);
        }
        int best = -1; double bestScore = 0;
        for (int lag = min; lag <= max; lag++)
        {
            double bpm = frameRate * 60 / lag, octave = Math.Log2(bpm / 120);
            double score = r[lag] * Math.Exp(-0.5 * octave * octave / 0.36);
            if (score > bestScore && r[lag] >= r[lag - 1] && r[lag] >= r[lag + 1]) { best = lag; bestScore = score; }
        }
        if (best < 0) return null;
        double a = r[best - 1], b = r[best], c = r[best + 1], d = a - 2 * b + c;
        return best + (d < 0 ? 0.5 * (a - c) / d : 0);
    }

    /// <summary>Period and phase (in hops) whose comb of beats collects the most onset energy.</summary>
    private static (double Period, double Phase) CombSearch(double[] o, double period, double span, int steps, double phaseStep, double? around = null)
    {
        double bestPeriod = period, bestPhase = 0, best = double.MinValue;
        for (int s = 0; s < steps; s++)
        {
            double p = period * (1 + span * (2.0 * s / (steps - 1) - 1));
            double from = around is { } a ? a - 4 : 0, to = around is { } b ? b + 4 : p;
            for (double phase = from; phase < to; phase += phaseStep)
                if (Comb(o, p, phase) is var score && score > best) { best = score; bestPeriod = p; bestPhase = phase; }
        }
        return (bestPeriod, bestPhase);
    }

    /// <summary>Weighted least squares of the onset peaks found near each grid beat.</summary>
    private static (double Period, double Phase) Regress(double[] o, double period, double phase)
    {
        for (int pass = 0; pass < 3; pass++)
        {
            var points = new List<(double K, double Position, double Weight)>();
            double window = period * (pass == 0 ? 0.1 : 0.05);
            for (int k = 0; phase + k * period < o.Length - 1; k++)
            {
                double center = phase + k * period;
                int lo = Math.Max(1, (int)Math.Floor(center - window)), hi = Math.Min(o.Length - 2, (int)Math.Ceiling(center + window));
                int peak = -1;
                for (int n = lo; n <= hi; n++) if (peak < 0 || o[n] > o[peak]) peak = n;
                if (peak < 0 || o[peak] <= 0) continue;
                double a = o[peak - 1], b = o[peak], c = o[peak + 1], d = a - 2 * b + c;
                points.Add((k, peak + (d < 0 ? Math.Clamp(0.5 * (a - c) / d, -0.5, 0.5) : 0), b));
            }
            if (points.Count < 4) break;
            double limit = points.Select(p => p.Weight).Order().ElementAt(points.Count / 2) * 0.25;
            points.RemoveAll(p => p.Weight < limit);
            double w = points.Sum(p => p.Weight), mk = points.Sum(p => p.Weight * p.K) / w, mp = points.Sum(p => p.Weight * p.Position) / w;
            double skk = points.Sum(p => p.Weight * (p.K - mk) * (p.K - mk)), skp = points.Sum(p => p.Weight * (p.K - mk) * (p.Position - mp));
            if (skk <= 0) break;
            period = skp / skk;
            phase = mp - period * mk;
        }
        return (period, phase);
    }

    /// <summary>Mean onset on the comb of beats phase + k·period.</summary>
    private static double Comb(double[] o, double period, double phase)
    {
        double sum = 0; int count = 0;
        for (double t = phase - Math.Floor(phase / period) * period; t < o.Length - 1; t += period) { sum += At(o, t); count++; }
        return count > 0 ? sum / count : 0;
    }

    private static int BestPhase(double[] strength, int step, IEnumerable<int> phases)
        => phases.Where(q => q < strength.Length).DefaultIfEmpty(0)
            .MaxBy(q => Enumerable.Range(0, strength.Length).Where(i => i >= q % step && (i - q) % step == 0).Select(i => strength[i]).DefaultIfEmpty(0).Average());

    private static double PeakNear(double[] o, double center, double window)
    {
        int lo = Math.Max(0, (int)Math.Floor(center - window)), hi = Math.Min(o.Length - 1, (int)Math.Ceiling(center + window));
        double peak = 0;
        for (int n = lo; n <= hi; n++) peak = Math.Max(peak, o[n]);
        return peak;
    }

    private static double At(double[] o, double t)
    {
        int n = (int)t; double f = t - n;
        return o[n] * (1 - f) + o[n + 1] * f;
    }

    private static double[] Activity(float[] x, int rate)
    {
        int size = Math.Max(1, (int)Math.Round(rate * ActivitySeconds));
        var rms = new double[(x.Length + size - 1) / size];
        for (int f = 0; f < rms.Length; f++)
        {
            double sum = 0; int end = Math.Min(x.Length, (f + 1) * size);
            for (int i = f * size; i < end; i++) sum += x[i] * x[i];
            rms[f] = Math.Sqrt(sum / (end - f * size));
        }
        double loudest = rms.DefaultIfEmpty(0).Max();
        return rms.Select(v => loudest > 0 ? Math.Round(v / loudest, 4) : 0).ToArray();
    }

    private static string Fingerprint(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SfInfo { public long Frames; public int SampleRate, Channels, Format, Sections, Seekable; }

    [DllImport("libsndfile.so.1", CharSet = CharSet.Ansi, BestFitMapping = false)]
    private static extern IntPtr sf_open(string path, int mode, ref SfInfo info);
    [DllImport("libsndfile.so.1")]
    private static extern long sf_readf_float(IntPtr file, float[] buffer, long frames);
    [DllImport("libsndfile.so.1")]
    private static extern int sf_close(IntPtr file);
    [DllImport("libsndfile.so.1")]
    private static extern int sf_error(IntPtr file);
    [DllImport("libsndfile.so.1")]
    private static extern IntPtr sf_strerror(IntPtr file);
}
