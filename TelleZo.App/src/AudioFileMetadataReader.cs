/*
 * Reads title, artist, musical key, bitrate in kbps and duration in seconds from WAV and MP3
 * files, choosing the parser by file extension. The WAV path walks RIFF chunks, taking format
 * numbers from "fmt ", the audio size from "data" and tags from a LIST/INFO chunk. The MP3 path
 * parses ID3v2 frames, fills a missing title or artist from an ID3v1 trailer, then scans for the
 * first MPEG frame header to get a bitrate and a constant-bitrate duration. Both paths share the
 * small byte and text helpers at the end.
 */
using System.Text;

namespace TelleZo.App;

public sealed class AudioFileMetadataReader : IAudioFileMetadataReader
{
    /// <summary>
    /// The extension is lowercased, so ".WAV" also matches; any other extension returns all-null
    /// metadata without opening the file.
    /// </summary>
    public AudioFileMetadata Read(string sourcePath) =>
        Path.GetExtension(sourcePath).ToLowerInvariant() switch
        {
            ".wav" => ReadWave(sourcePath),
            ".mp3" => ReadMp3(sourcePath),
            _ => new(null, null, null, null, null)
        };

    private static AudioFileMetadata ReadWave(string path)
    {
        // ReadWrite and Delete sharing let other processes keep writing, renaming or deleting the
        // file while it is read.
        using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new BinaryReader(file, Encoding.UTF8, leaveOpen: true);
        if (ReadFourCc(reader) != "RIFF") return new(null, null, null, null, null);
        _ = reader.ReadUInt32();
        if (ReadFourCc(reader) != "WAVE") return new(null, null, null, null, null);

        ushort channels = 0, blockAlign = 0; uint sampleRate = 0, byteRate = 0; long dataBytes = 0;
        string? title = null, artist = null, key = null;
        // Every chunk starts with an 8-byte id and size, so the loop stops once less than a header
        // remains.
        while (file.Position + 8 <= file.Length)
        {
            var id = ReadFourCc(reader); var size = reader.ReadUInt32();
            // Clamping to the file length keeps a truncated chunk with an oversized declared size
            // from seeking past the end.
            var next = Math.Min(file.Length, file.Position + size);
            if (id == "fmt " && size >= 16)
            {
                _ = reader.ReadUInt16();
                channels = reader.ReadUInt16(); sampleRate = reader.ReadUInt32(); byteRate = reader.ReadUInt32();
                // Following the standard fmt layout, the skipped word is block alignment and the
                // kept one is bits per sample, which gives the fallback bitrate of channels × rate
                // × bits.
                _ = reader.ReadUInt16(); blockAlign = reader.ReadUInt16();
            }
            else if (id == "data") dataBytes = size;
            else if (id == "LIST" && size >= 4 && ReadFourCc(reader) == "INFO")
            {
                // The INFO id has already been consumed, so subchunks are read until the parent
                // chunk's end.
                while (file.Position + 8 <= next)
                {
                    var child = ReadFourCc(reader); var childSize = reader.ReadUInt32();
                    // ReadBytes takes an int, hence the clamp; values are NUL-padded, so trailing
                    // NULs and spaces are trimmed.
                    var value = Encoding.UTF8.GetString(reader.ReadBytes((int)Math.Min(childSize, int.MaxValue)))
                        .TrimEnd('\0', ' ');
                    if (child == "INAM") title = value;
                    else if (child == "IART") artist = value;
                    else if (child == "IKEY") key = value;
                    // Odd-sized subchunks carry one pad byte, which is skipped unless it would
                    // pass the parent's end.
                    if ((childSize & 1L) != 0 && file.Position < next) file.Position++;
                }
            }
            // Seeking from the header rather than from the bytes read skips unread fmt extensions
            // and data; a 17-byte chunk whose body starts at 100 resumes at 118.
            file.Position = next + (size & 1L);
        }
        // Bitrate comes from the byte rate when present: 176400 × 8 / 1000 = 1411.2, rounded to
        // 1411; the fallback gives 2 × 44100 × 16 / 1000 with the same result.
        int? bitrate = byteRate > 0
            ? (int)Math.Round(byteRate * 8d / 1000d)
            : channels > 0 && sampleRate > 0 && blockAlign > 0
                ? (int)Math.Round(channels * sampleRate * blockAlign / 1000d)
                : null;
        // For example, 1,764,000 data bytes at 176,400 bytes per second gives 10 seconds.
        double? duration = byteRate > 0 && dataBytes > 0 ? (double)dataBytes / byteRate : null;
        return new(BlankToNull(title), BlankToNull(artist), BlankToNull(key), bitrate, duration);
    }

    private static AudioFileMetadata ReadMp3(string path)
    {
        using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new BinaryReader(file, Encoding.UTF8, leaveOpen: true);
        string? title = null, artist = null, key = null;
        long audioStart = 0;
        // An ID3v2 header is "ID3", major version, revision, flags and a 4-byte syncsafe size;
        // without it reading restarts at offset 0.
        if (file.Length >= 10 && Encoding.ASCII.GetString(reader.ReadBytes(3)) == "ID3")
        {
            var version = reader.ReadByte(); _ = reader.ReadByte(); var flags = reader.ReadByte();
            var size = SyncSafe(reader.ReadBytes(4));
            // The size excludes the 10-byte header.
            var end = Math.Min(file.Length, 10 + size);
            if (version >= 3 && (flags & 0x40) != 0 && file.Position + 4 <= end)
            {
                var extendedBytes = reader.ReadBytes(4);
                // A v4 extended size is syncsafe and includes its own 4 bytes, hence the minus 4;
                // a v3 size is plain big-endian. An out-of-range size skips to the tag end, so no
                // frames are read.
                var extended = version == 4 ? SyncSafe(extendedBytes) - 4 : ReadBigEndian(extendedBytes);
                if (extended >= 0 && file.Position + extended <= end) file.Position += extended;
                else file.Position = end;
            }
            // v2 frame headers are 6 bytes (3-byte id, 3-byte size); later versions use 10 (4-byte
            // id, 4-byte size, 2 flag bytes).
            while (file.Position + (version == 2 ? 6 : 10) <= end)
            {
                var frame = Encoding.ASCII.GetString(reader.ReadBytes(version == 2 ? 3 : 4));
                // Three-letter v2 ids, and four-byte ids ending in NUL, are mapped to their
                // four-letter equivalents so one set of checks serves every version.
                frame = frame switch { "TIT\0" or "TT2" => "TIT2", "TPE\0" or "TP1" => "TPE1", "TKE\0" or "TKE" => "TKEY", "TXX" => "TXXX", _ => frame };
                var sizeBytes = reader.ReadBytes(version == 2 ? 3 : 4);
                // Syncsafe sizes use 7 bits per byte: bytes 00 00 02 01 give 2 × 128 + 1 = 257.
                var frameSize = version == 2
                    ? (sizeBytes[0] << 16) | (sizeBytes[1] << 8) | sizeBytes[2]
                    : version >= 4 ? SyncSafe(sizeBytes) : ReadBigEndian(sizeBytes);
                if (version != 2) _ = reader.ReadUInt16();
                // Padding (blank id or zero size) or a frame running past the tag end ends frame
                // parsing.
                if (string.IsNullOrWhiteSpace(frame) || frameSize <= 0 || file.Position + frameSize > end) break;
                var readText = frame is "TIT2" or "TPE1" or "TKEY" or "TXXX"; string? text = null;
                if (readText) text = DecodeId3Text(reader.ReadBytes(frameSize)); else file.Position += frameSize;
                if (!readText) continue;
                if (frame == "TIT2") title = text;
                else if (frame == "TPE1") artist = text;
                else if (frame == "TKEY" && CamelotKey.Display(text) is not null) key = text;
                else if (frame == "TXXX" && CamelotKey.Display(key) is null)
                {
                    // A TXXX payload is a description and a value separated by NUL, each with its own
                    // UTF-16 byte-order mark; only key-like descriptions are accepted.
                    var parts = text?.Split('\0', 2).Select(part => part.Trim('\uFEFF')).ToArray();
                    // Removing spaces and underscores lets "Initial Key" and "INITIAL_KEY" both
                    // match INITIALKEY.
                    var name = parts is { Length: 2 } ? parts[0].Trim().Replace(" ", "").Replace("_", "") : null;
                    if (name is not null
                        && (name.Equals("INITIALKEY", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("KEY", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("TONALITY", StringComparison.OrdinalIgnoreCase))
                        && CamelotKey.Display(parts![1]) is not null) key = parts[1].Trim();
                }
            }
            // The search for the first audio frame starts just after the tag.
            audioStart = end;
        }
        else file.Position = 0;
        if (file.Length >= 128)
        {
            // An ID3v1 tag fills the last 128 bytes as "TAG", a 30-byte title and a 30-byte
            // artist; these fill only fields that ID3v2 left null.
            file.Position = file.Length - 128;
            if (Encoding.ASCII.GetString(reader.ReadBytes(3)) == "TAG")
            {
                var v1Title = Encoding.Latin1.GetString(reader.ReadBytes(30)).Trim('\0', ' ');
                var v1Artist = Encoding.Latin1.GetString(reader.ReadBytes(30)).Trim('\0', ' ');
                title ??= v1Title;
                artist ??= v1Artist;
            }
        }
        file.Position = audioStart; int? bitrate = null;
        // The scan moves one byte at a time for up to 1 MiB past the tag end, and a hit moves
        // audioStart to that header.
        while (file.Position + 4 <= file.Length && file.Position < audioStart + 1_048_576)
        {
            var position = file.Position;
            if (TryMpegBitrate(reader.ReadBytes(4), out var found)) { bitrate = found; audioStart = position; break; }
            file.Position = position + 1;
        }
        // Duration assumes constant bitrate: 4,000,000 bytes at 128 kbps gives 32,000,000 /
        // 128,000 = 250 seconds.
        double? duration = bitrate is > 0 ? Math.Max(0L, file.Length - audioStart) * 8d / (bitrate.Value * 1000d) : null;
        return new(BlankToNull(title), BlankToNull(artist), BlankToNull(key), bitrate, duration);
    }

    private static bool TryMpegBitrate(byte[] bytes, out int bitrate)
    {
        bitrate = 0;
        // The first 11 bits must all be set, the MPEG frame sync.
        if (bytes.Length < 4 || bytes[0] != 0xFF || (bytes[1] & 0xE0) != 0xE0) return false;
        var version = (bytes[1] >> 3) & 3;
        var layer = (bytes[1] >> 1) & 3;
        var index = (bytes[2] >> 4) & 15;
        // Version 1 and layer 0 are reserved; index 0 (free format) and 15 are rejected.
        if (version == 1 || layer == 0 || index is 0 or 15) return false;
        int[] mpeg1L1 = [0,32,40,48,56,64,80,96,112,128,160,192,224,256,320];
        int[] mpeg2L1 = [0,8,16,24,32,40,48,56,64,80,96,112,128,144,160];
        // The layer plays no part in the lookup: MPEG-1 (version 3) uses the first table, others
        // the second, so FF FB 90 gives index 9 and 128.
        bitrate = (version == 3 ? mpeg1L1 : mpeg2L1)[index];
        return bitrate > 0;
    }

    private static string? DecodeId3Text(byte[] bytes)
    {
        if (bytes.Length < 2) return null;
        var payload = bytes[1..];
        // The first byte selects the encoding; for UTF-16 with a byte-order mark, FE FF means
        // big-endian, otherwise little-endian, and the decoded mark is trimmed below.
        string? text = bytes[0] switch
        {
            0 => Encoding.Latin1.GetString(payload),
            1 => payload.Length >= 2 && payload[0] == 0xFE && payload[1] == 0xFF
                ? Encoding.BigEndianUnicode.GetString(payload) : Encoding.Unicode.GetString(payload),
            2 => Encoding.BigEndianUnicode.GetString(payload),
            3 => Encoding.UTF8.GetString(payload),
            _ => null
        };
        return BlankToNull(text?.Trim('\0', '\uFEFF', ' '));
    }

    private static string ReadFourCc(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
    private static int SyncSafe(byte[] bytes) => bytes.Aggregate(0, (value, next) => (value << 7) | (next & 0x7F));
    private static int ReadBigEndian(byte[] bytes) => bytes.Aggregate(0, (value, next) => (value << 8) | next);
    private static string? BlankToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
