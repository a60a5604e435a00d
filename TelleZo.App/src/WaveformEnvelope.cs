namespace TelleZo.App;

/// <summary>
/// A run of waveform peaks summed up for one pixel: its highest peak, its mean level (density) and
/// the amplitude drawn for it, which is the peak.
/// </summary>
public readonly record struct WaveformEnvelope(double Peak, double Density, double DisplayAmplitude)
{
    /// <summary>Indices are clamped into the array, so a neighbourhood may reach past either end.</summary>
    public static WaveformEnvelope Sample(float[] peaks, int from, int to)
    {
        if (peaks.Length == 0) return default;
        from = Math.Clamp(from, 0, peaks.Length - 1);
        to = Math.Clamp(to, from, peaks.Length - 1);
        double peak = 0, sum = 0;
        for (var index = from; index <= to; index++)
        {
            var value = float.IsFinite(peaks[index]) ? Math.Abs(peaks[index]) : 0;
            peak = Math.Max(peak, value);
            sum += value;
        }
        return new(peak, sum / (to - from + 1), peak);
    }
}
