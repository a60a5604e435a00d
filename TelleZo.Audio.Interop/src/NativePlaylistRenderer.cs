/*
 * Packs a playlist (song paths, tempos, transition placements, offsets, volume and tempo
 * envelopes, beat grids, segments) into unmanaged buffers and hands them to one native render or
 * live-engine publish entry point. Render checks list lengths first. It then flattens the managed
 * lists into parallel arrays, allocates and fills native memory, and stores every pointer and
 * count in a sequential Options struct. It picks an entry point from the optional arguments and
 * frees every buffer in a finally block. Progress and cancellation cross the native boundary
 * through a callback; its exceptions are caught and rethrown only after the native call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TelleZo.Audio.Interop;

public static class NativePlaylistRenderer
{
    /// <summary>
    /// The return value is the native side's stop signal: the callback below returns 1 when
    /// cancellation is requested or progress reporting threw, and 0 otherwise.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ExportCallback(double fraction);

    /// <summary>
    /// Fields are laid out sequentially in declaration order, so the order must match the native
    /// struct exactly; moving or inserting a field shifts every later offset. Each pointer is
    /// paired with a count field and is IntPtr.Zero when its array is empty.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Options
    {
        /// <summary>
        /// Points to an array of SongCount pointers, each a UTF-8 path string.
        /// </summary>
        public IntPtr Paths;
        public IntPtr Bpms;
        public int SongCount;
        /// <summary>
        /// Holds one long per transition, converted from the caller's ulong placements;
        /// TransitionCount gives the length.
        /// </summary>
        public IntPtr Placements;
        /// <summary>
        /// InOffsets and OutOffsets are IntPtr.Zero when the caller passes no offsets.
        /// </summary>
        public IntPtr InOffsets;
        public IntPtr OutOffsets;
        public int TransitionCount;
        public IntPtr Output;
        public IntPtr Diagnostics;
        /// <summary>
        /// VolumeSongIndices, VolumeSourceSeconds and VolumeGains are parallel arrays of
        /// VolumePointCount entries, one entry per VolumePoint.
        /// </summary>
        public IntPtr VolumeSongIndices;
        public IntPtr VolumeSourceSeconds;
        public IntPtr VolumeGains;
        public int VolumePointCount;

        /// <summary>
        /// Render fills this with each tempo point's Beat value, not a time in seconds, sorted
        /// ascending; TempoBpms holds the matching BPM at the same index.
        /// </summary>
        public IntPtr TempoTimelineSeconds;
        public IntPtr TempoBpms;

        public int TempoPointCount;

        /// <summary>
        /// Flattened transition by transition, so transition t's frames start at index t * 33.
        /// </summary>
        public IntPtr TransitionVolumeBeatFrames;
        /// <summary>
        /// Render sets this to 33 when any envelope frames were supplied and to 0 otherwise.
        /// </summary>
        public int TransitionVolumePointsPerTransition;
        /// <summary>
        /// The four TransitionPoint arrays are parallel, with TransitionPointCount entries each.
        /// </summary>
        public IntPtr TransitionPointTransitionIndices;
        public IntPtr TransitionPointSides;
        public IntPtr TransitionPointRelativeBeats;
        public IntPtr TransitionPointGains;
        public int TransitionPointCount;
        /// <summary>
        /// All songs' beat times are concatenated here. SourceBeatOffsets holds each song's start
        /// index and SourceBeatCounts its length: grids of 3 and 5 beats give offsets [0, 3],
        /// counts [3, 5] and 8 times in total.
        /// </summary>
        public IntPtr SourceBeatTimes;
        public IntPtr SourceBeatOffsets;
        public IntPtr SourceBeatCounts;
        /// <summary>
        /// InAnchorBeatIndices and OutAnchorBeatIndices each hold one index per transition when
        /// supplied.
        /// </summary>
        public IntPtr InAnchorBeatIndices;

        public IntPtr OutAnchorBeatIndices;

        public IntPtr Segments;

        public int SegmentCount;

        /// <summary>
        /// Bit flags: 1 when segments were supplied, 2 when timeline volume is requested; both
        /// together give 3.
        /// </summary>
        public int Segmented;
    }

    /// <summary>
    /// Written into native memory with StructureToPtr, one after another at a stride of
    /// Marshal.SizeOf&lt;Segment&gt;().
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Segment
    {
        public int SongIndex;
        public double StartBeat;
        public double SourceStartSeconds;
        public double SourceEndSeconds;
    }
    /// <summary>
    /// Passed by reference to the final-out entry points.
    /// </summary>
    public readonly record struct FinalOut(int SongIndex, double StartBeat, int WindowBeats);
    public sealed record VolumePoint(int SongIndex, double SourceTimeSeconds, double Gain);
    public sealed record TransitionVolumePoint(int TransitionIndex, int Side, double RelativeBeat, double Gain);

    /// <summary>
    /// Render requires this to return 1 before it accepts a timelineVolume request.
    /// </summary>
    [DllImport("PremierAudioEngine", EntryPoint = "premier_audio_timeline_volume_version",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int TimelineVolumeVersion();

    /// <summary>
    /// Each import's error buffer is a StringBuilder whose capacity is passed alongside it, so the
    /// native side knows how many characters it may write.
    /// </summary>
    [DllImport("PremierAudioEngine", EntryPoint = "premier_audio_render_playlist",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int RenderNative(ref Options options, StringBuilder error, int capacity);

    [DllImport("PremierAudioEngine", EntryPoint = "premier_audio_render_playlist_v2",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int RenderPremierNative(ref Options options, int enabled, StringBuilder error, int capacity);

    [DllImport("PremierAudioEngine", EntryPoint = "premier_audio_render_playlist_observed",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int RenderObserved(ref Options options, int enabled, ExportCallback progress, StringBuilder error, int capacity);

    /// <summary>
    /// The beats and gains arrays are parallel, with count entries each.
    /// </summary>
    [DllImport("PremierAudioEngine", EntryPoint = "premier_audio_render_playlist_final_out_v2",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int RenderFinalOutV2(ref Options options, ref FinalOut finalOut,
        [In] double[] beats, [In] double[] gains, int count, int enabled, ExportCallback progress,
        StringBuilder error, int capacity);

    [DllImport("PremierAudioEngine", EntryPoint = "premier_audio_render_playlist_final_out_v1",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern int RenderFinalOut(ref Options options, ref FinalOut finalOut, int enabled,
        ExportCallback progress, StringBuilder error, int capacity);

    /// <summary>
    /// Only the first argument group is required. The optional lists must line up with placements
    /// (one entry per transition) or with paths (one beat grid per song). All validation runs
    /// before any native memory is allocated, so an ArgumentException or NotSupportedException
    /// leaves nothing to free.
    /// </summary>
    public static void Render(IReadOnlyList<string> paths, IReadOnlyList<double> bpms,
        IReadOnlyList<ulong> placements, string output, string diagnostics,
        IReadOnlyList<long>? inSourceOffsets = null, IReadOnlyList<long>? outSourceOffsets = null,
        IReadOnlyList<VolumePoint>? volumePoints = null,
        IReadOnlyList<(double Beat, double Bpm)>? tempoPoints = null,
        IReadOnlyList<IReadOnlyList<ulong>>? transitionVolumeBeatFrames = null,
        IReadOnlyList<TransitionVolumePoint>? transitionVolumePoints = null,
        IReadOnlyList<IReadOnlyList<double>>? sourceBeatTimes = null,
        IReadOnlyList<int>? inAnchorBeatIndices = null,
        IReadOnlyList<int>? outAnchorBeatIndices = null,
        NativeLivePlaylistEngine? liveEngine = null, ulong revision = 0,
        IReadOnlyList<Segment>? segments = null, bool audioPremierEnabled = false,
        Action<double>? progress = null, CancellationToken cancellationToken = default,
        IReadOnlyList<Guid>? monitoringIds = null, bool timelineVolume = false,
        FinalOut? finalOut = null, IReadOnlyList<(double Beat, double Gain)>? finalOutPoints = null)
    {
        if (inSourceOffsets is not null && inSourceOffsets.Count != placements.Count)
            throw new ArgumentException("IN offset cardinality must match transitions.", nameof(inSourceOffsets));
        if (outSourceOffsets is not null && outSourceOffsets.Count != placements.Count)
            throw new ArgumentException("OUT offset cardinality must match transitions.", nameof(outSourceOffsets));
        // Every transition envelope must hold exactly 33 frames, and there must be one envelope
        // per transition.
        if (transitionVolumeBeatFrames is not null &&
            (transitionVolumeBeatFrames.Count != placements.Count ||
             transitionVolumeBeatFrames.Any(points => points.Count != 33)))
            throw new ArgumentException("Every transition volume envelope must contain beat frames 0 through 32.",
                nameof(transitionVolumeBeatFrames));
        if (sourceBeatTimes is not null && sourceBeatTimes.Count != paths.Count)
            throw new ArgumentException("Source beat-grid cardinality must match songs.", nameof(sourceBeatTimes));
        if (inAnchorBeatIndices is not null && inAnchorBeatIndices.Count != placements.Count)
            throw new ArgumentException("IN beat-anchor cardinality must match transitions.",
                nameof(inAnchorBeatIndices));
        if (outAnchorBeatIndices is not null && outAnchorBeatIndices.Count != placements.Count)
            throw new ArgumentException("OUT beat-anchor cardinality must match transitions.",
                nameof(outAnchorBeatIndices));
        // The version function is called only when timelineVolume is set and segments are present,
        // because of short-circuit evaluation.
        if (timelineVolume && (segments is null || TimelineVolumeVersion() != 1))
            throw new NotSupportedException(
                "Continuous volume requires segments and native timeline volume v1.");
        var ins = inSourceOffsets is null ? null : inSourceOffsets.ToArray();
        var outs = outSourceOffsets is null ? null : outSourceOffsets.ToArray();
        // Null lists become empty arrays here, which later turn into null pointers with a count of
        // zero.
        var volumes = (volumePoints ?? Array.Empty<VolumePoint>()).ToArray();
        // Sorted by beat; OrderBy is stable, so points with equal beats keep their input order.
        var tempos = (tempoPoints ?? Array.Empty<(double, double)>()).OrderBy(point => point.Beat).ToArray();
        var transitionPointFrames = (transitionVolumeBeatFrames ?? Array.Empty<IReadOnlyList<ulong>>())
            .SelectMany(value => value)
            .Select(value => (long)value)
            .ToArray();
        var transitionPoints = transitionVolumePoints is null
            ? Array.Empty<TransitionVolumePoint>()
            : transitionVolumePoints.ToArray();
        // Each song's offset is the sum of the counts of all earlier grids, giving the start index
        // of its beats in the flattened sourceBeats array.
        var sourceBeatOffsets = sourceBeatTimes?
            .Select((_, index) => sourceBeatTimes.Take(index).Sum(grid => grid.Count))
            .ToArray() ?? Array.Empty<int>();
        var sourceBeatCounts = sourceBeatTimes?.Select(grid => grid.Count).ToArray()
            ?? Array.Empty<int>();
        var sourceBeats = sourceBeatTimes?.SelectMany(grid => grid).ToArray()
            ?? Array.Empty<double>();
        var inAnchors = inAnchorBeatIndices is null ? Array.Empty<int>() : inAnchorBeatIndices.ToArray();
        var outAnchors = outAnchorBeatIndices is null ? Array.Empty<int>() : outAnchorBeatIndices.ToArray();

        // Each path becomes its own UTF-8 CoTaskMem string, freed one by one in the finally block.
        var songPointers = paths.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
        var songPtr = Marshal.AllocHGlobal(IntPtr.Size * songPointers.Length);
        // The BPM buffer is sized from bpms.Count, and the copy below uses the same count.
        var bpmPtr = Marshal.AllocHGlobal(sizeof(double) * bpms.Count);
        var placementPtr = Marshal.AllocHGlobal(sizeof(long) * placements.Count);
        // Allocate returns IntPtr.Zero for a zero count, so absent or empty inputs reach the
        // native side as null pointers.
        var inPtr = Allocate<long>(ins is null ? 0 : ins.Length);
        var outPtr = Allocate<long>(outs is null ? 0 : outs.Length);
        var songIndexPtr = Allocate<int>(volumes.Length);
        var sourcePtr = Allocate<double>(volumes.Length);
        var gainPtr = Allocate<double>(volumes.Length);
        var tempoTimelinePtr = Allocate<double>(tempos.Length);
        var tempoBpmPtr = Allocate<double>(tempos.Length);
        var transitionFramePtr = Allocate<long>(transitionPointFrames.Length);
        var transitionIndexPtr = Allocate<int>(transitionPoints.Length);
        var transitionSidePtr = Allocate<int>(transitionPoints.Length);
        var transitionBeatPtr = Allocate<double>(transitionPoints.Length);
        var transitionGainPtr = Allocate<double>(transitionPoints.Length);
        var sourceBeatPtr = Allocate<double>(sourceBeats.Length);
        var sourceOffsetsPtr = Allocate<int>(sourceBeatOffsets.Length);
        var sourceCountsPtr = Allocate<int>(sourceBeatCounts.Length);
        var inAnchorPtr = Allocate<int>(inAnchors.Length);
        var outAnchorPtr = Allocate<int>(outAnchors.Length);
        var outputPtr = Marshal.StringToCoTaskMemUTF8(output);
        var diagnosticsPtr = Marshal.StringToCoTaskMemUTF8(diagnostics);
        var segmentPtr = Allocate<Segment>(segments?.Count ?? 0);
        try
        {
            Marshal.Copy(songPointers, 0, songPtr, songPointers.Length);
            Marshal.Copy(bpms.ToArray(), 0, bpmPtr, bpms.Count);
            // Placements are converted to long so they fit the long buffer the native side reads.
            Marshal.Copy(placements.Select(value => (long)value).ToArray(), 0, placementPtr, placements.Count);
            Copy(ins, inPtr);
            Copy(outs, outPtr);
            Copy(volumes.Select(point => point.SongIndex).ToArray(), songIndexPtr);
            Copy(volumes.Select(point => point.SourceTimeSeconds).ToArray(), sourcePtr);
            Copy(volumes.Select(point => point.Gain).ToArray(), gainPtr);
            Copy(tempos.Select(point => point.Beat).ToArray(), tempoTimelinePtr);
            Copy(tempos.Select(point => point.Bpm).ToArray(), tempoBpmPtr);
            Copy(transitionPointFrames, transitionFramePtr);
            Copy(transitionPoints.Select(point => point.TransitionIndex).ToArray(), transitionIndexPtr);
            Copy(transitionPoints.Select(point => point.Side).ToArray(), transitionSidePtr);
            Copy(transitionPoints.Select(point => point.RelativeBeat).ToArray(), transitionBeatPtr);
            Copy(transitionPoints.Select(point => point.Gain).ToArray(), transitionGainPtr);
            Copy(sourceBeats, sourceBeatPtr);
            Copy(sourceBeatOffsets, sourceOffsetsPtr);
            Copy(sourceBeatCounts, sourceCountsPtr);
            Copy(inAnchors, inAnchorPtr);
            Copy(outAnchors, outAnchorPtr);
            // fDeleteOld is false because the target memory is freshly allocated and holds no
            // earlier structure.
            if (segments is not null)
                for (var index = 0; index < segments.Count; index++)
                    Marshal.StructureToPtr(segments[index], IntPtr.Add(segmentPtr, index * Marshal.SizeOf<Segment>()), false);
            var options = new Options
            {
                Paths = songPtr, Bpms = bpmPtr, SongCount = paths.Count, Placements = placementPtr,
                InOffsets = inPtr, OutOffsets = outPtr, TransitionCount = placements.Count,
                Output = outputPtr, Diagnostics = diagnosticsPtr,
                VolumeSongIndices = songIndexPtr, VolumeSourceSeconds = sourcePtr,
                VolumeGains = gainPtr, VolumePointCount = volumes.Length,
                TempoTimelineSeconds = tempoTimelinePtr, TempoBpms = tempoBpmPtr, TempoPointCount = tempos.Length,
                TransitionVolumeBeatFrames = transitionFramePtr,
                TransitionVolumePointsPerTransition = transitionPointFrames.Length == 0 ? 0 : 33,
                TransitionPointTransitionIndices = transitionIndexPtr,
                TransitionPointSides = transitionSidePtr,
                TransitionPointRelativeBeats = transitionBeatPtr,
                TransitionPointGains = transitionGainPtr,
                TransitionPointCount = transitionPoints.Length,
                SourceBeatTimes = sourceBeatPtr, SourceBeatOffsets = sourceOffsetsPtr, SourceBeatCounts = sourceCountsPtr,
                InAnchorBeatIndices = inAnchorPtr, OutAnchorBeatIndices = outAnchorPtr,
                Segments = segmentPtr, SegmentCount = segments?.Count ?? 0,
                Segmented = (segments is null ? 0 : 1) | (timelineVolume ? 2 : 0),
            };
            // Holds up to 512 characters of native error text, which is thrown as the exception
            // message on failure.
            var error = new StringBuilder(512);
            Exception? callbackError = null;
            // Exceptions are caught inside the callback so none unwinds through native frames; the
            // first one is kept and the native render is asked to stop by returning 1.
            ExportCallback callback = fraction =>
            {
                try
                {
                    progress?.Invoke(fraction);
                    return cancellationToken.IsCancellationRequested ? 1 : 0;
                }
                catch (Exception error)
                {
                    callbackError = error;
                    return 1;
                }
            };
            // Final-out points are split into parallel beat and gain arrays for the v2 final-out
            // calls.
            var beatArray = finalOutPoints is null ? null : finalOutPoints.Select(p => p.Beat).ToArray();
            var gainArray = finalOutPoints is null ? null : finalOutPoints.Select(p => p.Gain).ToArray();
            // Choice order: a finalOut with points uses the v2 final-out call; a finalOut without
            // points uses v1; otherwise a live engine publishes, monitored or not. With no
            // progress and an uncancellable token, a plain render runs (premier with enabled=1 or
            // the basic call). Anything else uses the observed render. The callback is passed only
            // to direct native renders, never to live-engine publishes.
            var result = finalOut is { } fo && beatArray is not null && gainArray is not null
                ? (liveEngine is null
                    ? RenderFinalOutV2(ref options, ref fo, beatArray, gainArray, beatArray.Length,
                        audioPremierEnabled ? 1 : 0, callback, error, error.Capacity)
                    : liveEngine.PublishFinalOutV2(revision, ref options, ref fo, beatArray, gainArray, monitoringIds, error))
                : finalOut is { } fallback
                ? (liveEngine is null
                    ? RenderFinalOut(ref options, ref fallback, audioPremierEnabled ? 1 : 0, callback, error, error.Capacity)
                    : liveEngine.PublishFinalOut(revision, ref options, ref fallback, monitoringIds, error))
                : liveEngine is not null
                    ? monitoringIds is null ? liveEngine.Publish(revision, ref options, error)
                        : liveEngine.PublishMonitored(revision, ref options, monitoringIds, error)
                : progress is null && !cancellationToken.CanBeCanceled
                    ? audioPremierEnabled ? RenderPremierNative(ref options, 1, error, error.Capacity)
                        : RenderNative(ref options, error, error.Capacity)
                    : RenderObserved(ref options, audioPremierEnabled ? 1 : 0, callback, error, error.Capacity);
            // Keeps the delegate reachable until the native call has returned; otherwise the GC
            // could collect it while native code still holds its function pointer.
            GC.KeepAlive(callback);
            // Cancellation is checked before the result, so a render stopped by cancellation
            // surfaces as OperationCanceledException rather than as a native error.
            cancellationToken.ThrowIfCancellationRequested();
            // A progress-callback exception takes precedence over the native result and is kept as
            // the inner exception.
            if (callbackError is not null)
                throw new InvalidOperationException("Export progress callback failed", callbackError);
            if (result is not 0) throw new InvalidOperationException(error.ToString());
        }
        finally
        {
            // CoTaskMem strings and HGlobal buffers must each be freed with the call that matches
            // how they were allocated.
            foreach (var pointer in songPointers) Marshal.FreeCoTaskMem(pointer);
            Marshal.FreeHGlobal(songPtr);
            Marshal.FreeHGlobal(bpmPtr);
            Marshal.FreeHGlobal(placementPtr);
            // Buffers from Allocate may be IntPtr.Zero when their count was zero, so those are
            // skipped.
            foreach (var pointer in new[] { inPtr, outPtr, songIndexPtr, sourcePtr, gainPtr, tempoTimelinePtr,
                         tempoBpmPtr, transitionFramePtr, transitionIndexPtr, transitionSidePtr, transitionBeatPtr,
                         transitionGainPtr, sourceBeatPtr, sourceOffsetsPtr, sourceCountsPtr, inAnchorPtr,
                         outAnchorPtr,
                         segmentPtr })
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            Marshal.FreeCoTaskMem(outputPtr);
            Marshal.FreeCoTaskMem(diagnosticsPtr);
        }
    }

    /// <summary>
    /// The buffer size is the element size times the count, in bytes; for example, 4 doubles give
    /// 32 bytes. A count of zero allocates nothing.
    /// </summary>
    private static IntPtr Allocate<T>(int count) where T : unmanaged =>
        count == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(Marshal.SizeOf<T>() * count);

    /// <summary>
    /// Each Copy overload skips empty input because the target is then IntPtr.Zero; the long
    /// overload also accepts null, for offsets the caller did not supply.
    /// </summary>
    private static void Copy(int[] values, IntPtr target)
    {
        if (values.Length > 0) Marshal.Copy(values, 0, target, values.Length);
    }

    private static void Copy(long[]? values, IntPtr target)
    {
        if (values is not null && values.Length > 0) Marshal.Copy(values, 0, target, values.Length);
    }

    private static void Copy(double[] values, IntPtr target)
    {
        if (values.Length > 0) Marshal.Copy(values, 0, target, values.Length);
    }
}
