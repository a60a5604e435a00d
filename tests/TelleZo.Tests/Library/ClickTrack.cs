/*
 * Computes every sample in memory first, then writes the RIFF header, the fmt chunk, an optional
 * LIST INFO chunk and the data chunk in one pass, so every size field is known before it is
 * written.
 */
using System.Text;

namespace TelleZo.Tests.Library;

/// <summary>Writes a mono 16-bit 44.1 kHz WAV click track (1 kHz blips, every fourth one louder),
/// with optional RIFF INFO title and artist.</summary>
internal static class ClickTrack
{
    public static string Write(string path, double bpm, double seconds = 20, string? title = null, string? artist = null)
    {
        const int rate = 44100;
        var samples = new short[(int)(seconds * rate)];
        // Beats start at 0.25 s and are 60/bpm seconds apart; at 100 BPM over 20 s that is beats 0
        // to 32, since beat 33 would start at 20.05 s.
        for (int beat = 0; 0.25 + beat * 60 / bpm < seconds; beat++)
        {
            int start = (int)Math.Round((0.25 + beat * 60 / bpm) * rate);
            // Each blip lasts rate/20 = 2205 samples (50 ms), cut short at the end of the buffer,
            // and decays to about e^-10 of its peak.
            for (int i = 0; i < rate / 20 && start + i < samples.Length; i++)
                samples[start + i] = (short)(20000 * (beat % 4 == 0 ? 1 : 0.6) * Math.Sin(2 * Math.PI * 1000 * i / rate) * Math.Exp(-i * 200.0 / rate));
        }
        var info = new MemoryStream();
        foreach (var (id, text) in new[] { ("INAM", title), ("IART", artist) })
        {
            if (text is null) continue;
            var bytes = Encoding.UTF8.GetBytes(text + "\0");
            info.Write(Encoding.ASCII.GetBytes(id)); info.Write(BitConverter.GetBytes(bytes.Length)); info.Write(bytes);
            // RIFF chunks must have an even length, so an odd-sized string gets one padding byte
            // that its size field does not count.
            if (bytes.Length % 2 == 1) info.WriteByte(0);
        }
        using var writer = new BinaryWriter(File.Create(path));
        // The RIFF size 36 covers the WAVE id (4), the fmt chunk (24) and the data chunk header
        // (8), plus the sample bytes and, when present, the LIST chunk's 8-byte header, its 4-byte
        // INFO id and the entries.
        writer.Write("RIFF"u8); writer.Write(36 + samples.Length * 2 + (info.Length > 0 ? 12 + (int)info.Length : 0)); writer.Write("WAVE"u8);
        // PCM format 1, one channel, a byte rate of rate*2 and a block align of 2 for 16-bit mono
        // samples.
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        if (info.Length > 0) { writer.Write("LIST"u8); writer.Write(4 + (int)info.Length); writer.Write("INFO"u8); writer.Write(info.ToArray()); }
        writer.Write("data"u8); writer.Write(samples.Length * 2);
        foreach (var sample in samples) writer.Write(sample);
        return path;
    }
}
