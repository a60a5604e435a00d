/*
 * Drives the native audio interop wrappers (waveform extraction, the live playlist engine, the
 * preview engine and the offline renderer) against WAV files written into a per-instance temp
 * folder. Wav builds each file from parts of constant amplitude, so peaks and rendered samples can
 * be checked against known levels. ReadWav parses a rendered file back into its rate, channel
 * count and samples. The playback tests sleep so that real time passes between calls.
 */
using TelleZo.Audio.Interop;
using Xunit;

namespace TelleZo.Tests.Interop;

/// <summary>The interop classes against the native engine stand-ins (stubs/native), with WAVs made here.</summary>
public sealed class NativeEngineTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("tellezo-interop-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SongWaveformPeaksAndDurationComeFromItsFile()
    {
        // 44.1 kHz stereo, 1.5 s at 0.25 then 1.5 s at 0.75, for 3 s in all.
        var song = Wav("song.wav", 44100, 2, (1.5, 0.25), (1.5, 0.75));
        var (peaks, duration) = NativeWaveformExtractor.ExtractDetailed(song, 6);
        Assert.Equal(3.0, duration, 3);
        // Six peaks over 3 s are 0.5 s buckets, three for each part. Rounding to two places
        // absorbs the 16-bit quantization.
        Assert.Equal(new[] { 0.25, 0.25, 0.25, 0.75, 0.75, 0.75 }, peaks.Select(p => Math.Round(p, 2)));
        // Two buckets give one peak per part.
        Assert.Equal(new[] { 0.25, 0.75 }, NativeWaveformExtractor.Extract(song, 2).Select(p => Math.Round(p, 2)));
        // With the default bucket count the reported duration is the same.
        Assert.Equal(duration, NativeWaveformExtractor.ExtractDetailed(song).SourceDurationSeconds);
    }

    [Fact]
    public void MissingSourceFailsWithTheEngineMessage()
    {
        var missing = Path.Combine(dir, "missing.wav");
        // Both the extractor and the preview engine report the missing file's name in the message.
        Assert.Contains("missing.wav", Assert.Throws<InvalidOperationException>(() => NativeWaveformExtractor.ExtractDetailed(missing)).Message);
        Assert.Contains("missing.wav", Assert.Throws<InvalidOperationException>(() => new NativePreviewEngine(missing)).Message);
    }

    [Fact]
    public void ClassPlayerPlaysPausesAndSeeksAndMovesOnlyWhilePlaying()
    {
        using var engine = new NativeLivePlaylistEngine();
        // The render below passes revision 1, matching the revision requested here.
        engine.RequestRevision(1);
        engine.InitializeDevice();
        // Song 2 takes over at 0.5 s and plays its 1 s to the end: the timeline spans 1.5 s.
        NativePlaylistRenderer.Render([Wav("a.wav", 48000, 1, (1, 0.5)), Wav("b.wav", 48000, 1, (1, 0.5))], [120, 120], [24000UL], "", dir, liveEngine: engine, revision: 1);
        Assert.Equal(NativePlaybackState.Stopped, engine.State);
        engine.Play();
        Thread.Sleep(100);
        Assert.Equal(NativePlaybackState.Playing, engine.State);
        engine.Pause();
        var paused = engine.Position;
        // 100 ms of playback at 48 kHz is about 4800 frames, so the position lies between 50 ms
        // (2400) and the end at 1.5 s (72000).
        Assert.InRange(paused, 2400UL, 72000UL);
        Thread.Sleep(60);
        // While paused, both the state and the position stay where they were.
        Assert.Equal((NativePlaybackState.Paused, paused), (engine.State, engine.Position));
        // A seek past the 72000-frame end is kept as given.
        engine.Seek(96000);
        Assert.Equal(96000UL, engine.Position);
        // This lands 2400 frames (50 ms) before the end. Playing for 150 ms reaches the end, where
        // playback stops at exactly 72000.
        engine.Seek(72000 - 2400);
        engine.Play();
        Thread.Sleep(150);
        Assert.Equal((NativePlaybackState.Stopped, 72000UL), (engine.State, engine.Position));
        // Once playback has stopped, the output peaks read as zero and no underruns were counted.
        Assert.Equal((0f, 0f), engine.ConsumeOutputPeaks());
        Assert.Equal(0UL, engine.Underruns);
    }

    [Fact]
    public void LibraryPreviewPlaysATrackAndStops()
    {
        // 0.2 s at 44.1 kHz is 8820 frames per channel.
        using var preview = new NativePreviewEngine(Wav("track.wav", 44100, 2, (0.2, 0.5)));
        preview.SetPlaybackRateAutomation([]);
        preview.InitializeDevice();
        preview.Play();
        Assert.Equal(NativePlaybackState.Playing, preview.State);
        Thread.Sleep(300);
        // 9600 is 0.2 s counted at 48 kHz, not the file's 8820 source frames.
        Assert.Equal((NativePlaybackState.Stopped, 9600UL), (preview.State, preview.Position));
        preview.SeekSmooth(4800);
        preview.Play();
        preview.Stop();
        // Stop returns the position to 0, even after the smooth seek to 4800.
        Assert.Equal((NativePlaybackState.Stopped, 0UL), (preview.State, preview.Position));
    }

    [Fact]
    public void RenderingATwoSongClassWritesTheSongsWhereTheyArePlaced()
    {
        var output = Path.Combine(dir, "class.wav");
        var progress = new List<double>();
        // Song 2 (44.1 kHz stereo, 2 s) takes over at 0.5 s from its own 0.25 s: 0.5 + 1.75 = 2.25 s.
        NativePlaylistRenderer.Render([Wav("a.wav", 48000, 1, (1, 0.25)), Wav("b.wav", 44100, 2, (2, 0.5))], [120, 128], [24000UL], output, dir,
            inSourceOffsets: [12000], progress: progress.Add);
        // The output is 48 kHz stereo. 108000 frames is 2.25 s at 48 kHz, with two samples per
        // frame.
        var (rate, channels, samples) = ReadWav(output);
        Assert.Equal((48000, 2, 108000 * 2), (rate, channels, samples.Length));
        // The first 48000 samples are 24000 stereo frames (0.5 s) of song 1 at 0.25, and
        // everything after comes from song 2 at 0.5.
        Assert.All(samples[..48000], s => Assert.Equal(0.25, s / 32768.0, 2));
        Assert.All(samples[48000..], s => Assert.Equal(0.5, s / 32768.0, 2));
        // Progress ends at exactly 1.0 and never decreases.
        Assert.Equal(1.0, progress[^1]);
        Assert.Equal(progress.Order(), progress);
    }

    [Fact]
    public void CancelledRenderThrowsAndLeavesNoFile()
    {
        var output = Path.Combine(dir, "cancelled.wav");
        using var cancel = new CancellationTokenSource();
        // The first progress report cancels the token, so the render throws while it runs. The
        // single song needs no transition.
        Assert.Throws<OperationCanceledException>(() => NativePlaylistRenderer.Render([Wav("a.wav", 48000, 1, (3, 0.25))], [120], [], output, dir,
            progress: _ => cancel.Cancel(), cancellationToken: cancel.Token));
        // The cancelled render leaves no partial output file.
        Assert.False(File.Exists(output));
    }

    /// <summary>A 16-bit PCM WAV whose parts hold a constant amplitude each.</summary>
    private string Wav(string name, int rate, int channels, params (double Seconds, double Amplitude)[] parts)
    {
        var path = Path.Combine(dir, name);
        // Each part repeats its amplitude, scaled to 32767 and rounded, for seconds × rate ×
        // channels samples.
        var samples = parts.SelectMany(p => Enumerable.Repeat((short)Math.Round(p.Amplitude * 32767), (int)Math.Round(p.Seconds * rate) * channels)).ToArray();
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels);
        // The byte rate is rate × channels × 2, and the block align is channels × 2 bytes.
        w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16); w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return path;
    }

    private static (int Rate, int Channels, short[] Samples) ReadWav(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        // Skips the RIFF id, the RIFF size and "WAVE".
        r.ReadBytes(12);
        int rate = 0, channels = 0;
        while (true)
        {
            var id = new string(r.ReadChars(4)); var size = r.ReadInt32();
            // Reading stops at the data chunk. The fmt chunk before it has already set the rate
            // and channels.
            if (id == "data") return (rate, channels, Enumerable.Range(0, size / 2).Select(_ => r.ReadInt16()).ToArray());
            // RIFF chunks of odd size carry one pad byte, which is read as well.
            var chunk = r.ReadBytes(size + (size & 1));
            // In the fmt chunk, the channel count is at offset 2 and the sample rate at offset 4.
            if (id == "fmt ") (channels, rate) = (BitConverter.ToInt16(chunk, 2), BitConverter.ToInt32(chunk, 4));
        }
    }
}
