/*
 * Exports a rendered two-song class to MP3 through ProtectedMp3Export, and a list of labels to an
 * xlsx sheet through LabelExcelExport, then reads both outputs back. For the MP3, the render
 * callback first checks the account status with OnlineExportAuthorization and then renders a WAV
 * with NativePlaylistRenderer; lame, found on PATH, encodes it. The labels are sealed by an
 * IPremierMetadataService, here TestSealingServer, whose per-instance AES-GCM key lets the same
 * object unseal what it sealed. Source WAVs go in a per-instance temp folder, outputs go in its
 * "out" subfolder, and Dispose deletes the whole tree.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using TelleZo.Audio.Interop;
using TelleZo.Export;
using TelleZo.Metadata;
using Xunit;

namespace TelleZo.Tests.Export;

/// <summary>
/// The class as a protected MP3 (engine stand-in, Debian's lame as the encoder) and the labels as an
/// Excel sheet. The licence checks stay: each test supplies its own fresh online grant and a sealing
/// server of its own with a key made here, in place of the account service.
/// </summary>
public sealed class ExportTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("tellezo-export-").FullName;
    /// <summary>
    /// CreateDirectory does nothing if the folder exists. Keeping outputs apart from the source
    /// WAVs lets the tests list exactly what an export left behind.
    /// </summary>
    private string Out => Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The first PATH folder that holds a file named "lame" is used. If none does, the static
    /// initializer throws and every test in the class fails.
    /// </summary>
    private static readonly string Lame = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
        .Select(folder => Path.Combine(folder, "lame")).FirstOrDefault(File.Exists) ?? throw new InvalidOperationException("lame is not installed");
    /// <summary>
    /// The label times 0, 1.25 and 3 s fall inside the 3.5 s class, and the last label's optional
    /// value is null.
    /// </summary>
    private static readonly PremierExportLabel[] Labels = [new(0, "Z1", "Leve", "Sentado", 92, 92), new(1.25, "Z3", "Média", "Em pé", 128, 64), new(3, "Z5", "Pesada", "Escalada", 75, null)];
    // The account companion stand-in's answer (stubs/PremierAccount).
    private static readonly JsonElement SignedOut = JsonSerializer.SerializeToElement(new { ok = false, code = "signed_out" });

    private static JsonElement FreshGrant()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // issued and trustedNow use the same current time and the subscription ends 30 days ahead,
        // which RequireFreshGrant accepts.
        return JsonSerializer.SerializeToElement(new { ok = true, product = "evnelix-studio", issued = now, trustedNow = now, licenseId = "test-licence", subscriptionExpiresAt = DateTimeOffset.UtcNow.AddDays(30).ToString("O") });
    }

    /// <summary>Exports a class of two 2-second songs, song 2 taking over at 1.5 s (3.5 s in all).</summary>
    private Task ExportClass(string destination, JsonElement accountStatus, IPremierMetadataService server)
    {
        // The two sources use different tones, 440 and 660 Hz, so the two songs differ in the
        // encoded audio.
        string[] songs = [Wav("a.wav", 440), Wav("b.wav", 660)];
        return new ProtectedMp3Export(server).ExportAsync(destination, songs, async (wav, token) =>
        {
            // The check runs before rendering, so a refused status throws before any audio is
            // written.
            OnlineExportAuthorization.RequireFreshGrant(accountStatus);
            // 72000 samples at 48 kHz is 1.5 s, the takeover point. Song 2's 2 s then runs to 3.5
            // s.
            await Task.Run(() => NativePlaylistRenderer.Render(songs, [120, 120], [72000UL], wav, dir, cancellationToken: token), token);
        }, Lame, Labels);
    }

    [Fact]
    public async Task ClassExportsAsAnMp3CarryingItsSealedLabels()
    {
        var server = new TestSealingServer();
        var destination = Path.Combine(Out, "class.mp3");
        await ExportClass(destination, FreshGrant(), server);
        var identity = Mp3PrivateMetadata.Identify(destination);
        // lame adds its encoder delay, padding and an info frame: under 0.1 s.
        Assert.InRange(identity.Duration, 3.5, 3.6);
        // The sealed blob is taken from the MP3 and opened with the same server key that sealed
        // it.
        var payload = await server.UnsealAsync(Mp3PrivateMetadata.Extract(destination)!, identity.Fingerprint, identity.Duration);
        Assert.Equal((identity.Fingerprint, identity.Duration), (payload.AudioFingerprint, payload.AudioDuration));
        Assert.Equal(Labels, payload.Labels);
        // Only the MP3 is left: no intermediate WAV or other file remains in the output folder.
        Assert.Equal(["class.mp3"], Directory.GetFiles(Out).Select(Path.GetFileName));
    }

    [Fact]
    public async Task LabelsExportAsASheetWithOneRowEach()
    {
        // 3725.25 s goes past one hour, which exercises the hours field of the time column. The
        // nulls test empty cells.
        LabelExcelRow[] rows = [
            new(1, "Warm up", 0, 62.5, "Z1", "Leve", "Sentado", 92, 92, 92, false, "Respirar"),
            new(1, "Warm up", 62.5, 3725.25, "Z2", "Média", "Em pé", 128, 64, 70, true, ""),
            new(2, "Climb", 3725.25, 3800, "Z4", "Pesada", "Escalada", 75, null, null, false, "Subida final")];
        var path = Path.Combine(Out, "labels.xlsx");
        // The Excel export gets its authorization through the callback, which here checks a fresh
        // grant.
        await LabelExcelExport.ExportAsync(path, rows, _ => { OnlineExportAuthorization.RequireFreshGrant(FreshGrant()); return Task.CompletedTask; });
        using var zip = ZipFile.OpenRead(path);
        XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        // Each row becomes the text values of its cells, in column order.
        var cells = sheet.Descendants(main + "row").Select(row => row.Elements(main + "c").Select(cell => cell.Value).ToArray()).ToArray();
        Assert.Equal(4, cells.Length);
        Assert.Equal(["Label", "Faixa", "Música"], cells[0][..3]);
        // The columns run: label number, track, song, formatted start, start, end, length (62.5 -
        // 0), the three text fields, the three numbers, the flag shown as "Não" or "Sim", and a
        // note.
        Assert.Equal(["1", "1", "Warm up", "00:00:00.000", "0", "62.5", "62.5", "Z1", "Leve", "Sentado", "92", "92", "92", "Não", "Respirar"], cells[1]);
        // The length is 3725.25 - 62.5 = 3662.75, and the start 62.5 s is written as 00:01:02.500.
        Assert.Equal(["2", "1", "Warm up", "00:01:02.500", "62.5", "3725.25", "3662.75", "Z2", "Média", "Em pé", "128", "64", "70", "Sim", ""], cells[2]);
        // 3725.25 s is 1 h 2 min 5.25 s, and the two null values become empty cells.
        Assert.Equal(["3", "2", "Climb", "01:02:05.250", "3725.25", "3800", "74.75", "Z4", "Pesada", "Escalada", "75", "", "", "Não", "Subida final"], cells[3]);
        // The filter covers 15 columns, A to O, over the header and the three data rows.
        Assert.Equal("A1:O4", sheet.Descendants(main + "autoFilter").Single().Attribute("ref")!.Value);
    }

    [Theory]
    [InlineData("labels.xlsx", false, "Export.ExcelOnlineRequired")]
    [InlineData("class.mp3", false, "Export.ExcelOnlineRequired")]
    [InlineData("class.mp3", true, "Entre na sua conta Premier para exportar.")]
    public async Task RefusedAuthorizationStopsTheExportAndLeavesNoFile(string name, bool licensed, string message)
    {
        var target = Path.Combine(Out, name);
        // Unlicensed cases fail at the grant check, and the message is the value shown in the
        // data.
        var status = licensed ? FreshGrant() : SignedOut;
        // Licensed but signed out of the sealing service: the backend client refuses before any request.
        using var backend = new PremierBackendClient(new HttpClient(), new Uri("https://studio-backend.example/"), "test-key");
        // Even an empty label list goes through authorization, so the sheet export is refused too.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => name.EndsWith(".mp3")
            ? ExportClass(target, status, backend)
            : LabelExcelExport.ExportAsync(target, [], _ => { OnlineExportAuthorization.RequireFreshGrant(status); return Task.CompletedTask; }));
        Assert.Equal(message, error.Message);
        // A refused export must not create any file or folder in the output directory.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Out));
    }

    /// <summary>A 2-second 48 kHz stereo 16-bit sine source.</summary>
    private string Wav(string name, double hertz)
    {
        // 2 s at 48 kHz is 96000 frames, each 4 bytes: two channels of 16 bits.
        const int rate = 48000, frames = 2 * rate;
        var path = Path.Combine(dir, name);
        using var output = new BinaryWriter(File.Create(path));
        // The RIFF size is 36 plus the data bytes, counting "WAVE", the 24-byte fmt chunk and the
        // 8-byte data chunk header. Format 1 is PCM, with 2 channels.
        output.Write("RIFF"u8); output.Write(36 + frames * 4); output.Write("WAVEfmt "u8); output.Write(16); output.Write((short)1); output.Write((short)2);
        // The byte rate is 48000 × 4 = 192000 and the block align is 4 bytes per frame.
        output.Write(rate); output.Write(rate * 4); output.Write((short)4); output.Write((short)16); output.Write("data"u8); output.Write(frames * 4);
        // The sine peaks at 16000 of 32767, and the same sample is written to both channels.
        for (int i = 0; i < frames; i++) { var sample = (short)(16000 * Math.Sin(2 * Math.PI * hertz * i / rate)); output.Write(sample); output.Write(sample); }
        return path;
    }

    /// <summary>
    /// The test's own sealing server: an AES-GCM key made here seals the payload JSON into a P360META
    /// envelope (the header is the associated data) and unseals it back.
    /// </summary>
    private sealed class TestSealingServer : IPremierMetadataService
    {
        /// <summary>
        /// 32 random bytes make an AES-256 key that exists only in this instance, so only this
        /// server can unseal its blobs.
        /// </summary>
        private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

        public Task<byte[]> SealAsync(PremierPayload payload, CancellationToken cancellationToken = default)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(payload, PremierPayload.Json);
            // The header holds the magic text, three fixed bytes, "test", the 16 bytes of
            // ExportId, a random 12-byte nonce and four bytes reserved for the length.
            byte[] header = [.. "P360META"u8, 1, 1, 4, .. "test"u8, .. Convert.FromHexString(payload.ExportId.ToString("N")), .. RandomNumberGenerator.GetBytes(12), 0, 0, 0, 0];
            // The plaintext length is written big-endian into the last four header bytes before
            // encryption, so it is covered by the tag.
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(^4), plain.Length);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using var aes = new AesGcm(key, 16);
            // The nonce is header[^16..^4], the 12 random bytes. The whole header is the
            // associated data, so changing any header byte makes decryption fail.
            aes.Encrypt(header.AsSpan()[^16..^4], plain, cipher, tag, header);
            // The blob is the header, then the ciphertext (as long as the plaintext), then the
            // 16-byte tag.
            return Task.FromResult<byte[]>([.. header, .. cipher, .. tag]);
        }

        public Task<PremierPayload> UnsealAsync(byte[] blob, string audioFingerprint, double audioDuration, CancellationToken cancellationToken = default)
        {
            // SealedEnvelope.Parse splits the blob back into header, nonce, ciphertext and tag.
            var envelope = SealedEnvelope.Parse(blob);
            var plain = new byte[envelope.Ciphertext.Length];
            using var aes = new AesGcm(key, 16);
            // AesGcm.Decrypt throws if the tag or the associated header does not match.
            aes.Decrypt(envelope.Nonce, envelope.Ciphertext, envelope.Tag, plain, envelope.Header);
            return Task.FromResult(JsonSerializer.Deserialize<PremierPayload>(plain, PremierPayload.Json)!);
        }
    }
}
