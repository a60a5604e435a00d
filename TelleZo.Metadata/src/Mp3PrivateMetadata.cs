/*
 * Reads and writes a private ID3v2 tag that carries one sealed payload in front of MPEG audio, and
 * fingerprints that audio separately from the tag. AudioStart finds where the audio begins after
 * any ID3v2.3 or 2.4 tag, and the other methods use that offset. Identify hashes Layer III frames
 * from that point. Extract scans the tag's frames for the PRIV frame owned by Owner. Embed writes
 * a fresh v2.3 tag holding only that frame, then copies the audio bytes that followed the old tag
 * without changing them. Unsynchronize is the write side and Synchronize the read side of ID3
 * unsynchronisation.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

namespace TelleZo.Metadata;

/// <summary>Premier-owned ID3 container; preserves exported MP3 audio frames.</summary>
public static class Mp3PrivateMetadata
{
    public const string Owner = "evnelix.pro/metadata/v1";
    /// <summary>
    /// AudioStart rejects tags that declare a larger size, which also caps the buffer Extract
    /// allocates from the same size field.
    /// </summary>
    private const int MaxTag = 16_000_000;

    /// <summary>
    /// Decodes a 28-bit syncsafe size in which each byte holds 7 bits and must be below 128; for
    /// example, 00 00 02 01 gives 2&lt;&lt;7 | 1 = 257.
    /// </summary>
    private static int Sync(ReadOnlySpan<byte> b)
    {
        if (b.Length != 4 || b.ToArray().Any(x => x >= 128)) throw new InvalidDataException("Invalid ID3 size.");
        return (b[0] << 21) | (b[1] << 14) | (b[2] << 7) | b[3];
    }
    /// <summary>
    /// Inverse of Sync; any bits of the value above 28 are dropped.
    /// </summary>
    private static byte[] SyncBytes(int value) => [
        (byte)((value >> 21) & 127), (byte)((value >> 14) & 127),
        (byte)((value >> 7) & 127), (byte)(value & 127)];
    /// <summary>
    /// Inserts a zero after every 0xFF that is last or is followed by zero or by a byte of 0xE0 or
    /// more, so no MPEG sync pattern appears inside the tag. Embed compares lengths to learn
    /// whether anything was inserted.
    /// </summary>
    private static byte[] Unsynchronize(byte[] data)
    {
        using var o = new MemoryStream();
        for (int i = 0; i < data.Length; i++)
        {
            o.WriteByte(data[i]);
            if (data[i] == 0xFF && (i + 1 == data.Length || data[i + 1] == 0 || data[i + 1] >= 0xE0))
                o.WriteByte(0);
        }
        return o.ToArray();
    }
    /// <summary>
    /// Undoes Unsynchronize: the i++ skips the zero that follows each 0xFF.
    /// </summary>
    private static byte[] Synchronize(byte[] data)
    {
        using var o = new MemoryStream();
        for (int i = 0; i < data.Length; i++)
        {
            o.WriteByte(data[i]);
            if (data[i] == 0xFF && i + 1 < data.Length && data[i + 1] == 0) i++;
        }
        return o.ToArray();
    }
    /// <summary>
    /// Returns 0 when there is no ID3 header. Otherwise it returns the offset after the 10-byte
    /// header, the tag body and, for v2.4 with footer flag 0x10, a 10-byte footer. The stream needs
    /// at least 10 bytes or ReadExactly throws, which Identify guards against.
    /// </summary>
    private static long AudioStart(Stream stream)
    {
        stream.Position = 0;
        Span<byte> h = stackalloc byte[10];
        stream.ReadExactly(h);
        if (!h[..3].SequenceEqual("ID3"u8)) return 0;
        if (h[3] is not 3 and not 4) throw new InvalidDataException("Unsupported ID3 version.");
        int size = Sync(h.Slice(6, 4));
        if (size > MaxTag || size + 10L > stream.Length) throw new InvalidDataException("Invalid ID3 tag.");
        return 10L + size + (h[3] == 4 && (h[5] & 0b00010000) != 0 ? 10 : 0);
    }

    /// <summary>
    /// Hashes the MPEG Layer III frames that follow any ID3v2 tag and sums their samples, so the
    /// identity is unchanged when Embed replaces the tag. Anything after the last whole frame (an
    /// ID3v1 or APE tag) is not audio and is left out.
    /// </summary>
    public static Mp3Identity Identify(string path)
    {
        using var stream = File.OpenRead(path);
        long position = stream.Length < 10 ? 0 : AudioStart(stream), frames = 0;
        double seconds = 0;
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // 1441 bytes fits the largest frame the tables allow: 1152/8*320*1000/32000 = 1440, plus
        // one padding byte.
        var frame = new byte[1441];
        while (position + 4 <= stream.Length)
        {
            stream.Position = position; stream.ReadExactly(frame, 0, 4);
            int version = (frame[1] >> 3) & 3, bitrate = frame[2] >> 4, rate = (frame[2] >> 2) & 3;
            // Only Layer III headers (sync, layer bits 01) with a known bitrate and sample rate count.
            if (frame[0] != 0xFF || (frame[1] & 0xE0) != 0xE0 || version == 1 || ((frame[1] >> 1) & 3) != 1 || bitrate is 0 or 15 || rate == 3) break;
            // The index is the version offset (MPEG-1 at 8, MPEG-2 at 4, MPEG-2.5 at 0) plus the
            // rate field.
            int sampleRate = new[] { 11025, 12000, 8000, 0, 22050, 24000, 16000, 0, 44100, 48000, 32000 }[version switch { 3 => 8, 2 => 4, _ => 0 } + rate];
            // For example, MPEG-1 at 128 kbps and 44100 Hz gives 144*128000/44100 = 417 bytes with
            // integer division, or 418 when the padding bit is set.
            int kbps = version == 3 ? new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 }[bitrate] : new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 }[bitrate];
            // MPEG-1 frames carry 1152 samples, MPEG-2 and 2.5 frames 576.
            int samples = version == 3 ? 1152 : 576, length = samples / 8 * kbps * 1000 / sampleRate + ((frame[2] >> 1) & 1);
            // A final frame that is cut short ends the scan without being hashed.
            if (position + length > stream.Length) break;
            stream.ReadExactly(frame, 4, length - 4);
            hash.AppendData(frame, 0, length);
            seconds += (double)samples / sampleRate; position += length; frames++;
        }
        if (frames == 0) throw new InvalidDataException("No MPEG audio frames.");
        return new Mp3Identity("sha256-mpeg-frames-v1:" + Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), seconds);
    }

    public static byte[]? Extract(string path)
    {
        using var stream = File.OpenRead(path);
        if (AudioStart(stream) == 0) return null;
        stream.Position = 0;
        var header = new byte[10]; stream.ReadExactly(header);
        // Only flags 0 are accepted, or the v2.3 unsynchronisation flag alone as Embed writes it.
        if (header[5] != 0 && (header[3] != 3 || header[5] != 128))
            throw new InvalidDataException("Unsupported ID3 flags for Premier metadata.");
        var tag = new byte[Sync(header.AsSpan(6, 4))]; stream.ReadExactly(tag);
        byte[]? found = null;
        if (header[5] == 128) tag = Synchronize(tag);
        int p = 0;
        // Each frame has a 10-byte header: a 4-byte id, a 4-byte size (syncsafe in v2.4, plain
        // big-endian in v2.3) and 2 flag bytes. A zero id byte marks the start of padding.
        while (p + 10 <= tag.Length)
        {
            if (tag[p] == 0) break;
            int size = header[3] == 4
                ? Sync(tag.AsSpan(p + 4, 4))
                : BinaryPrimitives.ReadInt32BigEndian(tag.AsSpan(p + 4, 4));
            if (size < 0 || p + 10L + size > tag.Length) throw new InvalidDataException("Truncated ID3 frame.");
            if (tag.AsSpan(p, 4).SequenceEqual("PRIV"u8))
            {
                var body = tag.AsSpan(p + 10, size);
                int owner = body.IndexOf((byte)0);
                // The body is a Latin-1 owner string, a zero byte, then the payload; only frames
                // whose owner equals Owner count.
                if (owner >= 0 && Encoding.Latin1.GetString(body[..owner]) == Owner)
                {
                    // A second matching frame, or nonzero frame flags, throws instead of picking
                    // one.
                    if (found != null || tag[p + 8] != 0 || tag[p + 9] != 0)
                        throw new InvalidDataException("Ambiguous Premier payload.");
                    found = body[(owner + 1)..].ToArray();
                    SealedEnvelope.Parse(found);
                }
            }
            p += 10 + size;
        }
        // Null when a tag exists but holds no matching frame, just as when there is no tag.
        return found;
    }

    public static void Embed(string encodedMp3, string destination, byte[] sealedBlob)
    {
        SealedEnvelope.Parse(sealedBlob);
        // Rejects writing in place (the full-path comparison ignores case), and CreateNew refuses
        // any existing file, so the source is never truncated while it is read.
        if (Path.GetFullPath(encodedMp3).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Use a separate export destination.");
        using var src = File.OpenRead(encodedMp3);
        long audioStart = AudioStart(src);
        using var dst = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // ASCII here and Latin-1 in Extract yield identical bytes while Owner stays ASCII.
        var owner = Encoding.ASCII.GetBytes(Owner + "\0");
        int payloadSize = owner.Length + sealedBlob.Length;
        using var raw = new MemoryStream();
        raw.Write("PRIV"u8);
        // The size is plain big-endian and both flag bytes are zero, matching how Extract reads
        // v2.3 frames and its zero-flag check.
        Span<byte> sz = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(sz, payloadSize);
        raw.Write(sz); raw.Write(new byte[2]); raw.Write(owner); raw.Write(sealedBlob);
        var rawFrame = raw.ToArray();
        var tag = Unsynchronize(rawFrame);
        dst.Write("ID3"u8);
        // The header says version 3.0, and flag 128 is set only if Unsynchronize changed the
        // bytes, which is what Extract tests before calling Synchronize.
        dst.Write([3, 0, (byte)(tag.Length == rawFrame.Length ? 0 : 128)]);
        dst.Write(SyncBytes(tag.Length));
        dst.Write(tag);
        // Copying from audioStart drops any old ID3v2 tag, so the destination holds exactly one
        // Premier frame followed by the original audio bytes.
        src.Position = audioStart;
        src.CopyTo(dst);
        dst.Flush(flushToDisk: true);
    }
}
