namespace TelleZo.App;

/// <summary>Opens a playback session for one source file (the library preview and the grid calibration window).</summary>
public interface ILibraryPreviewAudioFactory
{
    ILibraryPreviewAudio Create(string sourcePath);
}
