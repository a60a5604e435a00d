/*
 * Wraps a native audio engine library through P/Invoke for real-time preview playback and waveform
 * peak extraction. NativePreviewEngine holds one opaque native handle from creation until Dispose,
 * and every instance method forwards that handle to a matching native export. Native calls that
 * can fail fill a 512-character StringBuilder with a message; a zero handle or a nonzero return
 * code is turned into an InvalidOperationException carrying that text. NativeWaveformExtractor
 * allocates the peak buffer on the managed side and lets the native code fill it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TelleZo.Audio.Interop;

/// <summary>Managed wrapper around the C ABI. Native memory remains inside PremierAudioEngine.</summary>
public sealed class NativePreviewEngine : IDisposable
{
    private const string Library = "PremierAudioEngine";
    /// <summary>
    /// Opaque engine pointer: set once by the constructor and reset to zero by Dispose, so a second
    /// Dispose skips Destroy.
    /// </summary>
    private nint handle;

    /// <summary>
    /// Returns a zero handle on failure and writes up to capacity characters of error text into the
    /// builder.
    /// </summary>
    [DllImport(Library, EntryPoint="premier_audio_realtime_create", CallingConvention = CallingConvention.Cdecl)] private static extern nint Create([MarshalAs(UnmanagedType.LPUTF8Str)] string wav, StringBuilder error, int capacity);
    [DllImport(Library, EntryPoint="premier_audio_realtime_init_device", CallingConvention = CallingConvention.Cdecl)] private static extern int Init(nint h, StringBuilder error, int capacity);
    [DllImport(Library, EntryPoint="premier_audio_realtime_play")] private static extern void PlayNative(nint h);
    [DllImport(Library, EntryPoint="premier_audio_realtime_pause")] private static extern void PauseNative(nint h);
    [DllImport(Library, EntryPoint="premier_audio_realtime_resume")] private static extern void ResumeNative(nint h);
    [DllImport(Library, EntryPoint="premier_audio_realtime_stop")] private static extern void StopNative(nint h);
    [DllImport(Library, EntryPoint="premier_audio_realtime_seek")] private static extern void SeekNative(nint h, ulong f);
    [DllImport(Library, EntryPoint="premier_audio_realtime_replace", CallingConvention = CallingConvention.Cdecl)] private static extern int ReplaceNative(nint h, [MarshalAs(UnmanagedType.LPUTF8Str)] string wav, StringBuilder error, int capacity);
    [DllImport(Library, EntryPoint="premier_audio_realtime_set_preview_gain")] private static extern void SetPreviewGainNative(nint h, double gain);
    /// <summary>
    /// Parallel arrays: index i of timelineSeconds pairs with index i of rates, and count gives how
    /// many entries are read.
    /// </summary>
    [DllImport(Library, EntryPoint="premier_audio_realtime_set_rate_automation")] private static extern void SetRateAutomationNative(nint h, double[] timelineSeconds, double[] rates, int count);
    [DllImport(Library, EntryPoint="premier_audio_realtime_preview_transition")] private static extern void PreviewNative(nint h, ulong start, ulong end, ulong before, ulong after);
    [DllImport(Library, EntryPoint="premier_audio_realtime_seek_smooth", CallingConvention=CallingConvention.Cdecl)]
    private static extern void SeekSmoothNative(nint h, ulong frame);
    [DllImport(Library, EntryPoint="premier_audio_realtime_set_metronome", CallingConvention=CallingConvention.Cdecl)]
    private static extern void SetMetronomeNative(nint h, double[] seconds, int[] accents, int count);
    public void SeekSmooth(ulong frame)=>SeekSmoothNative(handle,frame);

    /// <summary>
    /// Splits the tuples into two parallel arrays in list order without sorting, unlike
    /// SetPlaybackRateAutomation; beats.Count is passed as the length of both arrays.
    /// </summary>
    public void SetMetronome(IReadOnlyList<(double seconds,int accent)> beats)=>
        SetMetronomeNative(handle,beats.Select(b=>b.seconds).ToArray(),beats.Select(b=>b.accent).ToArray(),beats.Count);
    [DllImport(Library, EntryPoint="premier_audio_realtime_position")] private static extern ulong PositionNative(nint h);
    [DllImport(Library, EntryPoint="premier_audio_realtime_state")] private static extern int StateNative(nint h);
    [DllImport(Library, EntryPoint="premier_audio_realtime_destroy")] private static extern void Destroy(nint h);

    /// <summary>
    /// Creation failure is detected only through a zero handle, and the native error text becomes
    /// the exception message.
    /// </summary>
    public NativePreviewEngine(string preparedWav) { var e = new StringBuilder(512); handle = Create(preparedWav, e, e.Capacity); if (handle == nint.Zero) throw new InvalidOperationException(e.ToString()); }

    /// <summary>
    /// Any nonzero result counts as failure. Play and the other transport calls run only after this
    /// has succeeded on the same handle.
    /// </summary>
    public void InitializeDevice() { var e = new StringBuilder(512); if (Init(handle, e, e.Capacity) != 0) throw new InvalidOperationException(e.ToString()); }
    public void Play() => PlayNative(handle);
    public void Pause() => PauseNative(handle);
    public void Resume() => ResumeNative(handle);
    public void Stop() => StopNative(handle);
    public void Seek(ulong frame) => SeekNative(handle, frame);
    /// <summary>
    /// Keeps the same handle and follows the zero-means-success convention of InitializeDevice.
    /// </summary>
    public void ReplaceAudio(string preparedWav) { var e = new StringBuilder(512); if (ReplaceNative(handle, preparedWav, e, e.Capacity) != 0) throw new InvalidOperationException(e.ToString()); }
    public void SetPreviewGain(double gain) => SetPreviewGainNative(handle, gain);
    public void SetPlaybackRateAutomation(IReadOnlyList<(double seconds,double rate)> points)
    {
        // Points are ordered by time before marshaling. OrderBy is stable, so points with equal
        // times keep their input order. For example, (2.0, 1.5) and (0.0, 1.0) become seconds
        // [0.0, 2.0] and rates [1.0, 1.5].
        var sorted=points.OrderBy(p=>p.seconds).ToArray();
        SetRateAutomationNative(handle,sorted.Select(p=>p.seconds).ToArray(),sorted.Select(p=>p.rate).ToArray(),sorted.Length);
    }
    public void PreviewTransition(ulong start, ulong end, ulong before, ulong after) => PreviewNative(handle, start, end, before, after);
    /// <summary>
    /// Both properties query native code on every read, so two reads may return different values
    /// while audio is playing.
    /// </summary>
    public ulong Position => PositionNative(handle);
    public int State => StateNative(handle);

    /// <summary>
    /// Clearing the handle after Destroy makes repeated Dispose calls harmless.
    /// </summary>
    public void Dispose() { if (handle != nint.Zero) { Destroy(handle); handle = nint.Zero; } GC.SuppressFinalize(this); }
}

/// <summary>Peaks and duration of the decoded source; the duration is that of the source file.</summary>
public readonly record struct WaveformExtraction(float[] Peaks,double DurationSeconds){public double SourceDurationSeconds=>DurationSeconds;}

public static class NativeWaveformExtractor
{
    [DllImport("PremierAudioEngine", EntryPoint="premier_audio_extract_peaks_v2", CallingConvention=CallingConvention.Cdecl)]
    private static extern int ExtractDetailedNative(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,[Out] float[] peaks,int count,out double duration,StringBuilder error,int capacity);

    /// <summary>
    /// The caller's peakCount sets the buffer size, 1600 by default; [Out] copies the native-filled
    /// values back into the managed array.
    /// </summary>
    public static float[] Extract(string sourcePath,int peakCount=1600)
    {
        float[] peaks=new float[peakCount];
        StringBuilder error=new(512);
        if(ExtractNative(sourcePath,peaks,peakCount,error,error.Capacity)!=0)
            throw new InvalidOperationException(error.ToString());
        return peaks;
    }

    /// <summary>
    /// Uses the versioned export that also reports the source duration through the out parameter;
    /// the default buffer here is 32768 peaks.
    /// </summary>
    public static WaveformExtraction ExtractDetailed(string sourcePath,int peakCount=32768)
    {
        float[] peaks=new float[peakCount];
        StringBuilder error=new(512);
        if(ExtractDetailedNative(sourcePath,peaks,peakCount,out double duration,error,error.Capacity)!=0)
            throw new InvalidOperationException(error.ToString());
        return new(peaks,duration);
    }

    /// <summary>
    /// Older export without a duration output, used only by Extract.
    /// </summary>
    [DllImport("PremierAudioEngine", EntryPoint="premier_audio_extract_peaks", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ExtractNative([MarshalAs(UnmanagedType.LPUTF8Str)] string sourcePath,
        [Out] float[] peaks,int peakCount,StringBuilder error,int capacity);

}
