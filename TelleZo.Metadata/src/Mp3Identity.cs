namespace TelleZo.Metadata;

/// <summary>Structural MP3 identity; never a RIFF timeline sample.</summary>
public sealed record Mp3Identity(string Fingerprint, double Duration);
