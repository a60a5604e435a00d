/*
 * Wraps one native live playlist player in a managed object. A SafeHandle, created while the
 * object is built, owns the native instance, and each member forwards that handle to one C entry
 * point. Publish calls send render options with a revision number; some variants also send
 * final-out settings, beat and gain arrays, or fader ids. Fader ids cross the boundary as one
 * string: each Guid in 32-digit "N" form, joined by '|'. Failures come back as a nonzero int with
 * a message written into a caller-sized StringBuilder; the publish methods return that code, while
 * device setup and monitoring mutes throw.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TelleZo.Audio.Interop;

/// <summary>Owns a continuously-running native low-latency playlist player.</summary>
public sealed class NativeLivePlaylistEngine : IDisposable
{
    /// <summary>
    /// All imports share this name, so on macOS they go through NativeEngineLoader's resolver,
    /// which handles only this exact string.
    /// </summary>
    private const string Library = "JaldeVoEngine";
    /// <summary>
    /// One count covers both the beat and gain arrays; the wrapper below sets it from beats.Length.
    /// </summary>
    [DllImport(Library, EntryPoint = "jaldevo_live_publish_final_out_v2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int PublishFinalOutV2Native(EngineHandle handle,ulong revision,ref NativePlaylistRenderer.Options options,ref NativePlaylistRenderer.FinalOut finalOut,[In] double[] beats,[In] double[] gains,int count,[MarshalAs(UnmanagedType.LPUTF8Str)] string ids,StringBuilder error,int capacity);
    [DllImport(Library, EntryPoint = "jaldevo_live_publish_final_out_v1", CallingConvention = CallingConvention.Cdecl)]
    private static extern int PublishFinalOutNative(EngineHandle handle,ulong revision,ref NativePlaylistRenderer.Options options,ref NativePlaylistRenderer.FinalOut finalOut,[MarshalAs(UnmanagedType.LPUTF8Str)] string ids,StringBuilder error,int capacity);
    [DllImport(Library, EntryPoint = "jaldevo_live_publish_monitored", CallingConvention = CallingConvention.Cdecl)]
    private static extern int PublishMonitoredNative(EngineHandle handle,ulong revision,ref NativePlaylistRenderer.Options options,[MarshalAs(UnmanagedType.LPUTF8Str)] string ids,StringBuilder error,int capacity);
    [DllImport(Library, EntryPoint = "jaldevo_live_set_monitoring_muted", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SetMonitoringMutedNative(EngineHandle handle,[MarshalAs(UnmanagedType.LPUTF8Str)] string ids,StringBuilder error,int capacity);
    [DllImport(Library, EntryPoint = "jaldevo_live_set_audio_premier", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetAudioPremierNative(EngineHandle handle,int enabled);
    [DllImport(Library, EntryPoint = "jaldevo_live_underruns", CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong UnderrunsNative(EngineHandle handle);
    [DllImport(Library, EntryPoint = "jaldevo_live_consume_peaks", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ConsumePeaksNative(EngineHandle handle,out float left,out float right);
    [DllImport(Library, EntryPoint = "jaldevo_live_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Create();
    [DllImport(Library, EntryPoint = "jaldevo_live_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern void Destroy(nint handle);
    [DllImport(Library, EntryPoint = "jaldevo_live_request_revision", CallingConvention = CallingConvention.Cdecl)]
    private static extern void RequestNative(EngineHandle handle, ulong revision);
    [DllImport(Library, EntryPoint = "jaldevo_live_publish", CallingConvention = CallingConvention.Cdecl)]
    private static extern int PublishNative(EngineHandle handle,ulong revision,ref NativePlaylistRenderer.Options options,StringBuilder error,int capacity);
    [DllImport(Library, EntryPoint = "jaldevo_live_init_device", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Init(EngineHandle handle,StringBuilder error,int capacity);
    [DllImport(Library, EntryPoint = "jaldevo_live_play", CallingConvention = CallingConvention.Cdecl)]
    private static extern void PlayNative(EngineHandle handle);
    [DllImport(Library, EntryPoint = "jaldevo_live_pause", CallingConvention = CallingConvention.Cdecl)]
    private static extern void PauseNative(EngineHandle handle);
    [DllImport(Library, EntryPoint = "jaldevo_live_stop", CallingConvention = CallingConvention.Cdecl)]
    private static extern void StopNative(EngineHandle handle);
    [DllImport(Library, EntryPoint = "jaldevo_live_seek", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SeekNative(EngineHandle handle, ulong frame);
    [DllImport(Library, EntryPoint = "jaldevo_live_preview", CallingConvention = CallingConvention.Cdecl)]
    private static extern void PreviewNative(EngineHandle handle,ulong start,ulong end);
    [DllImport(Library, EntryPoint = "jaldevo_live_position", CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong PositionNative(EngineHandle handle);
    [DllImport(Library, EntryPoint = "jaldevo_live_state", CallingConvention = CallingConvention.Cdecl)]
    private static extern int StateNative(EngineHandle handle);
    /// <summary>
    /// A null id list becomes an empty string. Two ids become "aaaa…|bbbb…", each 32 hex digits
    /// with no hyphens. A null beats array throws here before any native call.
    /// </summary>
    internal int PublishFinalOutV2(ulong revision,ref NativePlaylistRenderer.Options options,ref NativePlaylistRenderer.FinalOut finalOut,double[] beats,double[] gains,IReadOnlyList<Guid> ids,StringBuilder error)=>PublishFinalOutV2Native(handle,revision,ref options,ref finalOut,beats,gains,beats.Length,string.Join('|',(ids??Array.Empty<Guid>()).Select(id=>id.ToString("N"))),error,error.Capacity);

    /// <summary>
    /// The field initializer runs before the constructor body, so the native player already exists,
    /// or has failed, when the validity check runs.
    /// </summary>
    private readonly EngineHandle handle = new();

    /// <summary>Creates a player without opening the output device.</summary>
    public NativeLivePlaylistEngine()
    {
        // A zero or -1 pointer from create counts as invalid for this SafeHandle base, so a failed
        // native create surfaces here as an exception.
        if (handle.IsInvalid) throw new InvalidOperationException("Não foi possível criar o player em tempo real.");
    }

    /// <summary>Requests that only this generation may render.</summary>
    public void RequestRevision(ulong revision)
    {
        // The call only forwards the number. Any gating of rendering by revision happens on the
        // native side.
        RequestNative(handle, revision);
    }

    /// <summary>
    /// The native status code is returned unchanged. The caller reads the message from error, whose
    /// current Capacity is passed as the buffer size.
    /// </summary>
    internal int Publish(ulong revision, ref NativePlaylistRenderer.Options options, StringBuilder error)
    {
        return PublishNative(handle, revision, ref options, error, error.Capacity);
    }
    /// <summary>
    /// Like the V2 variant but without beat and gain arrays. Null ids are again treated as an empty
    /// list.
    /// </summary>
    internal int PublishFinalOut(ulong revision,ref NativePlaylistRenderer.Options options,ref NativePlaylistRenderer.FinalOut finalOut,IReadOnlyList<Guid> ids,StringBuilder error)=>PublishFinalOutNative(handle,revision,ref options,ref finalOut,string.Join('|',(ids??Array.Empty<Guid>()).Select(id=>id.ToString("N"))),error,error.Capacity);
    /// <summary>
    /// This variant has no null guard, so ids must be non-null or Select throws before the native
    /// call.
    /// </summary>
    internal int PublishMonitored(ulong revision,ref NativePlaylistRenderer.Options options,IReadOnlyList<Guid> ids,StringBuilder error)=>PublishMonitoredNative(handle,revision,ref options,string.Join('|',ids.Select(id=>id.ToString("N"))),error,error.Capacity);
    /// <summary>Replaces the set of faders muted only at the shared convergence bus.</summary>
    public void SetMonitoringMuted(IEnumerable<Guid> ids){var e=new StringBuilder(512);if(SetMonitoringMutedNative(handle,string.Join('|',ids.Select(id=>id.ToString("N"))),e,e.Capacity)!=0)throw new InvalidOperationException(e.ToString());}

    /// <summary>Opens or reopens the low-latency default output device.</summary>
    public void InitializeDevice()
    {
        // The 512-character buffer receives any native error text. A nonzero result becomes an
        // InvalidOperationException that carries that text.
        var error = new StringBuilder(512);
        if (Init(handle, error, error.Capacity) != 0) throw new InvalidOperationException(error.ToString());
    }

    /// <summary>Starts playback from the current frame.</summary>
    public void Play()
    {
        // No status comes back. The outcome can be observed only through State afterwards.
        PlayNative(handle);
    }
    /// <summary>Configures the shared stereo convergence bus at the output endpoint.</summary>
    public void SetAudioPremier(bool enabled){SetAudioPremierNative(handle,enabled?1:0);}

    /// <summary>Pauses without releasing the output stream.</summary>
    public void Pause()
    {
        // Unlike Stop, this keeps the output stream open according to its contract, so Play can
        // resume from Position.
        PauseNative(handle);
    }

    /// <summary>Stops playback.</summary>
    public void Stop()
    {
        // Any reset of the position on stop is left to the native side; nothing changes here on
        // the managed side.
        StopNative(handle);
    }

    /// <summary>Moves the position in timeline frames.</summary>
    public void Seek(ulong frame)
    {
        // The frame is passed as given. Clamping to the timeline length, if any, is left to the
        // engine.
        SeekNative(handle, frame);
    }

    /// <summary>Plays a temporary window around a transition, extended by the given frames before and after.</summary>
    public void PreviewTransition(ulong start, ulong end, ulong before, ulong after)
    {
        // The start is clamped so the unsigned subtraction cannot wrap. For example, start=100 and
        // before=300 gives 0, while start=1000 and before=300 gives 700. The end is end+after, so
        // end=2000 and after=500 gives 2500.
        PreviewNative(handle, start > before ? start - before : 0, end + after);
    }

    /// <summary>Current timeline frame.</summary>
    public ulong Position
    {
        // Read live from the native player on each access, so two reads can differ while playing.
        get { return PositionNative(handle); }
    }

    /// <summary>Count of underruns reported by the native engine.</summary>
    public ulong Underruns
    {
        // The count comes straight from the native counter. This class does not reset it.
        get { return UnderrunsNative(handle); }
    }

    /// <summary>
    /// Raw native code; the values map to the NativePlaybackState constants 0, 1 and 2.
    /// </summary>
    public int State
    {
        get { return StateNative(handle); }
    }

    /// <summary>Takes and resets the output peaks since the previous sample.</summary>
    public (float Left, float Right) ConsumeOutputPeaks()
    {
        // Per the contract, each call returns the peaks accumulated since the previous call and
        // resets them, so only one consumer should poll.
        ConsumePeaksNative(handle, out var left, out var right);
        return (left, right);
    }
    /// <summary>Releases the native player.</summary>
    public void Dispose() => handle.Dispose();

    /// <summary>
    /// Owns the native pointer, so destroy runs exactly once, whether through Dispose or
    /// finalization.
    /// </summary>
    private sealed class EngineHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Stores create's result directly. Failure shows up as an invalid handle rather than an
        /// exception here.
        /// </summary>
        public EngineHandle() : base(ownsHandle: true) { SetHandle(Create()); }
        /// <summary>
        /// Always reports success, since destroy returns nothing to check.
        /// </summary>
        protected override bool ReleaseHandle() { Destroy(handle); return true; }
    }
}

/// <summary>State codes returned by the native players (live and preview) for <c>State</c>.</summary>
public static class NativePlaybackState { public const int Stopped=0, Playing=1, Paused=2; }
