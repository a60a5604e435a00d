/*
 * Writes periodic playback diagnostics as JSON lines to the file named by TELLEZO_PLAYBACK_LOG;
 * when it is unset or empty, every call does nothing. Sample puts a snapshot into a channel
 * bounded at 512 that drops the oldest lines when full. A background task drains the channel to
 * the file. Complete closes the channel and releases the process handle.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using TelleZo.Audio.Interop;

namespace TelleZo.App;

internal sealed class PlaybackDiagnostics
{
    private readonly Channel<string>? queue;
    private readonly Process? process;
    /// <summary>
    /// lastSample starts at zero, so the elapsed time on the first call is huge and that first
    /// sample is always written.
    /// </summary>
    private long lastTick = Stopwatch.GetTimestamp(), lastSample;
    public PlaybackDiagnostics()
    {
        var path = Environment.GetEnvironmentVariable("TELLEZO_PLAYBACK_LOG");
        if (string.IsNullOrEmpty(path)) return;
        process = Process.GetCurrentProcess();
        queue = Channel.CreateBounded<string>(new BoundedChannelOptions(512)
        { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        // An I/O or access error ends the writer silently; later lines then only fill the bounded
        // channel.
        _ = Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                using var writer = new StreamWriter(path, append: true) { AutoFlush = true };
                await foreach (var line in queue.Reader.ReadAllAsync())
                    await writer.WriteLineAsync(line);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        });
    }

    public void Sample(NativeLivePlaylistEngine? audio, LibraryPreviewSession preview, string analysis)
    {
        if (queue is null) return;
        var now = Stopwatch.GetTimestamp();
        var tickMs = Stopwatch.GetElapsedTime(lastTick, now).TotalMilliseconds;
        lastTick = now;
        // Writes when the gap since the last tick was at least 80 ms, or a second has passed since
        // the last sample. With ticks every 16 ms, that logs once per second.
        if (tickMs < 80 && Stopwatch.GetElapsedTime(lastSample, now).TotalSeconds < 1) return;
        lastSample = now;
        // Refresh is needed so the CPU time and working set read below are current.
        process!.Refresh();
        queue.Writer.TryWrite(JsonSerializer.Serialize(new
        {
            utc = DateTimeOffset.UtcNow, tickMs,
            engineState = audio?.State, position = audio?.Position,
            underruns = audio?.Underruns, preview = preview.IsPlaying,
            previewSeconds = preview.CurrentSeconds,
            invalidatedGraph = (ulong?)null, analysis,
            performance = LibraryPerformance.Snapshot(),
            cpuSeconds = process.TotalProcessorTime.TotalSeconds,
            workingSet = process.WorkingSet64
        }));
    }
    public void Complete() { queue?.Writer.TryComplete(); process?.Dispose(); }
}
