namespace TelleZo.App;

/// <summary>Reads the tags and format facts the library lists for an audio file.</summary>
public interface IAudioFileMetadataReader
{
    AudioFileMetadata Read(string sourcePath);
}
