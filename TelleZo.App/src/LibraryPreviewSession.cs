/*
 * Plays a library track for preview, separate from any open document. The factory builds and
 * initializes a native engine for one file path, and the session creates that engine only when
 * playback or a seek needs it. Changing to a track with a different path disposes the engine, so
 * the next play opens the new file. Before starting playback, the session calls the supplied
 * callback to pause the other playback. Engine positions are read as frames at 48,000 per second.
 */
using TelleZo.Audio.Interop;

namespace TelleZo.App;

/// <summary>One document-independent playback session driven only by the library UI.</summary>
public interface ILibraryPreviewAudio:IDisposable
{
    int State { get; }
    ulong Position { get; }
    void Play();
    void Pause();
    void Stop();
    void Seek(ulong frame);
    /// <summary>
    /// The default body does nothing, so an implementation without a metronome can leave this out.
    /// </summary>
    void SetMetronome(IReadOnlyList<(double Seconds,int Velocity)> beats) { }
}

/// <summary>Creates the native playback session for the selected row.</summary>
public sealed class NativeLibraryPreviewAudioFactory:ILibraryPreviewAudioFactory
{
    public ILibraryPreviewAudio Create(string sourcePath)
    {
        var engine=new NativePreviewEngine(sourcePath);
        try
        {
            // The engine gets an empty rate automation list before its device is initialized.
            engine.SetPlaybackRateAutomation(Array.Empty<(double,double)>());
            engine.InitializeDevice();
        }
        catch
        {
            // If either setup call throws, the half-built engine is released here and the
            // exception still reaches the caller.
            engine.Dispose();
            throw;
        }
        return new NativeLibraryPreviewAudio(engine);
    }

    private sealed class NativeLibraryPreviewAudio(NativePreviewEngine engine):ILibraryPreviewAudio
    {
        public int State => engine.State;
        public ulong Position => engine.Position;
        public void Play()=>engine.Play();
        public void Pause()=>engine.Pause();
        public void Stop()=>engine.Stop();
        /// <summary>
        /// Seeks go through the engine's smooth seek, not a hard jump.
        /// </summary>
        public void Seek(ulong frame)=>engine.SeekSmooth(frame);
        public void SetMetronome(IReadOnlyList<(double Seconds,int Velocity)> beats)=>engine.SetMetronome(beats);
        public void Dispose()=>engine.Dispose();
    }
}

public sealed class LibraryPreviewSession(ILibraryPreviewAudioFactory factory,Action pauseClassPlayback):IDisposable
{
    public const int SampleRate=48_000;
    private readonly ILibraryPreviewAudioFactory factory=factory;
    private readonly Action pauseClassPlayback=pauseClassPlayback;
    private ILibraryPreviewAudio? audio;
    private MusicLibraryTrack? selected;

    public MusicLibraryTrack? Selected=>selected;
    /// <summary>
    /// Only the Playing state counts as playing here; any other value reads as not playing.
    /// </summary>
    public bool IsPlaying=>audio?.State==NativePlaybackState.Playing;
    /// <summary>
    /// Frames become seconds: a position of 96,000 reads as 2.0. With no session it reads 0.
    /// </summary>
    public double CurrentSeconds=>(audio?.Position??0)/(double)SampleRate;
    /// <summary>Selected track length, available without creating an audio output device.</summary>
    public double DurationSeconds=>selected?.DurationSeconds??0;

    public void Select(MusicLibraryTrack track)
    {
        // Reselecting the same path, compared case-insensitively, keeps the current session and
        // playhead but takes the newer record, whose analysis may have finished since.
        if(string.Equals(selected?.SourcePath,track?.SourcePath,StringComparison.OrdinalIgnoreCase)) { selected=track; return; }
        // The old engine is stopped and released, and the field is cleared, so the next play or
        // seek creates an engine for the new path.
        audio?.Stop();
        audio?.Dispose();
        audio=null;
        selected=track;
    }

    public void PlayPause()
    {
        // Only a track whose analysis is Ready can start playing.
        if(selected is null||selected.State!=LibraryAnalysisState.Ready) return;
        if(audio?.State==NativePlaybackState.Playing) { audio.Pause(); return; }
        pauseClassPlayback();
        // An engine that already exists is reused, so a paused preview resumes where it stopped.
        audio??=factory.Create(selected.SourcePath);
        audio.Play();
    }

    public void PlayFromStart(MusicLibraryTrack track)
    {
        if(track.State!=LibraryAnalysisState.Ready) return;
        Select(track);
        pauseClassPlayback();
        audio??=factory.Create(track.SourcePath);
        // Stop and a seek to frame 0 restart the track even when it is already playing.
        audio.Stop();
        audio.Seek(0);
        audio.Play();
    }

    public void Pause()=>audio?.Pause();
    public void Seek(double fraction)
    {
        if(selected is null) return;
        // The fraction is clamped to 0..1 and scaled by the duration, which counts as 0 when
        // unknown. For example, 0.5 of 200 s gives 100 s, which rounds to 4,800,000 frames.
        double seconds=Math.Clamp(fraction,0,1)*Math.Max(0,selected.DurationSeconds??0);
        audio??=factory.Create(selected.SourcePath);
        audio.Seek((ulong)Math.Round(seconds*SampleRate));
    }
    public void Dispose()
    {
        audio?.Dispose();
        audio=null;
    }
}
