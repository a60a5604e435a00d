/*
 * Checks a binary metadata envelope and its JSON payload before use. SealedEnvelope.Parse reads a
 * fixed header, then slices the key identifier, export identity, nonce, ciphertext, trailing tag
 * and the header bytes before the ciphertext into a record. PremierPayload.Validate checks payload
 * ranges and, for schema 2, that each label's RPM fields agree with its BPM and with the following
 * label. The two interfaces declare the sealing, unsealing and account calls built on these types.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelleZo.Metadata;

public sealed record SealedEnvelope(
    string KeyId,
    Guid ExportId,
    byte[] Nonce,
    byte[] Ciphertext,
    byte[] Tag,
    byte[] Header)
{
    public const int MaxBytes = 2_000_000;
    public static SealedEnvelope Parse(ReadOnlySpan<byte> data)
    {
        // The first 8 bytes must be the magic text, byte 8 the version (1 or 2), byte 9 must be 1,
        // and byte 10 holds the key identifier length.
        if (data.Length < 60 || data.Length > MaxBytes || !data[..8].SequenceEqual("P360META"u8) || data[8] is not (1 or 2) || data[9] != 1)
        {
            throw new InvalidDataException("Unsupported or truncated Premier metadata.");
        }

        int keyLength = data[10];
        // Layout after the 11 fixed bytes is key identifier, 16-byte export identity, 12-byte
        // nonce and a 4-byte length. With an 8-byte key this gives 51, so at least 67 bytes are
        // needed once the 16-byte tag is counted.
        int ciphertextOffset = 11 + keyLength + 16 + 12 + 4;
        if (keyLength is < 1 or > 32 || data.Length < ciphertextOffset + 16)
        {
            throw new InvalidDataException("Invalid Premier envelope.");
        }

        string keyId = Encoding.ASCII.GetString(data.Slice(11, keyLength));
        if (keyId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new InvalidDataException("Invalid key identifier.");
        }

        // The big-endian length must cover exactly the bytes between the header and the final
        // 16-byte tag, so extra or missing bytes are rejected.
        int cipherLength = BinaryPrimitives.ReadInt32BigEndian(data.Slice(ciphertextOffset - 4, 4));
        if (cipherLength < 2 || cipherLength != data.Length - ciphertextOffset - 16)
        {
            throw new InvalidDataException("Invalid Premier ciphertext length.");
        }

        // Going through hex with format "N" keeps the 16 bytes in written order, unlike the Guid
        // byte-array constructor, which reorders the first three fields.
        string export = Convert.ToHexString(data.Slice(11 + keyLength, 16));
        Guid exportId = Guid.ParseExact(export, "N");
        if (exportId == Guid.Empty)
        {
            throw new InvalidDataException("Invalid export identity.");
        }

        // Header is every byte before the ciphertext, including the length field, and the tag is
        // always the last 16 bytes.
        return new SealedEnvelope(keyId, exportId, data.Slice(27 + keyLength, 12).ToArray(), data.Slice(ciphertextOffset, cipherLength).ToArray(), data[^16..].ToArray(), data[..ciphertextOffset].ToArray());
    }
}

public sealed record PremierExportLabel(
    double ProjectTime,
    string Zone,
    string Load,
    string Method,
    double Bpm,
    double? Rpm)
{
    public double? RpmStart { get; init; }
    public double? RpmEnd { get; init; }
    public bool RpmIsProgressive { get; init; }
    public double? NextLabelTime { get; init; }
}
public sealed record PremierPayload(
    int SchemaVersion,
    Guid ExportId,
    string AudioFingerprint,
    double AudioDuration,
    IReadOnlyList<PremierExportLabel> Labels)
{
    /// <summary>
    /// Snake-case naming maps ProjectTime to project_time and RpmIsProgressive to
    /// rpm_is_progressive.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public void Validate()
    {
        if (SchemaVersion is not (1 or 2) || ExportId == Guid.Empty || !double.IsFinite(AudioDuration) || AudioDuration <= 0 || AudioDuration > 86400 || !Regex.IsMatch(AudioFingerprint ?? "", "^sha256-mpeg-frames-v1:[a-f0-9]{64}$") ||
            Labels == null || Labels.Count > 10000)
        {
            throw new InvalidDataException("Invalid Premier payload.");
        }
        foreach (PremierExportLabel l in Labels)
        {
            if (!double.IsFinite(l.ProjectTime) || l.ProjectTime < 0 || l.ProjectTime > AudioDuration ||
                !double.IsFinite(l.Bpm) || l.Bpm <= 0 ||
                (l.Rpm is { } rpm && (!double.IsFinite(rpm) || rpm <= 0)) || l.Zone == null || l.Load == null || l.Method == null ||
                l.Zone.Length > 128 || l.Load.Length > 128 || l.Method.Length > 512)
            {
                throw new InvalidDataException("Invalid Premier label.");
            }
        }
        // BPM from 1 up to but not including 110 is used as RPM, and 110 or more is halved, so 150
        // gives 75. Below 1 there is no value.
        static double? RpmAt(double bpm) => bpm is >= 1 and < 110 ? bpm : bpm >= 110 ? bpm / 2 : null;
        if (SchemaVersion == 2)
        {
            for (int index = 0; index < Labels.Count; index++)
            {
                PremierExportLabel label = Labels[index];
                PremierExportLabel? next = index + 1 < Labels.Count ? Labels[index + 1] : null;
                // A label passes when its RPM equals the derived value, or when BPM is outside
                // 80–180 and RPM is absent. So BPM 60 with no RPM passes even though the derived
                // value is 60.
                bool cadenceOnly = label.Rpm == RpmAt(label.Bpm) || (label.Bpm is < 80 or > 180 && label.Rpm is null);
                // RpmStart must equal this label's RPM, and RpmEnd must equal the next label's
                // RPM, or this label's own on the last label. NextLabelTime must match the next
                // label's time, and times must not decrease. The progressive flag must be set
                // exactly when a next label exists and the start and end values differ.
                bool fixedRpm = label.RpmStart == label.Rpm && label.RpmEnd == (next is null ? label.Rpm : next.Rpm) && label.NextLabelTime == next?.ProjectTime &&
                    (next is null || next.ProjectTime >= label.ProjectTime) &&
                    label.RpmIsProgressive == (next is not null && label.RpmStart is not null && label.RpmEnd is not null && label.RpmStart != label.RpmEnd);
                if (!cadenceOnly || !fixedRpm) throw new InvalidDataException("Invalid Premier RPM interval.");
            }
        }
    }
}

public interface IPremierMetadataService
{
    Task<byte[]> SealAsync(PremierPayload payload, CancellationToken cancellationToken = default);
    Task<PremierPayload> UnsealAsync(byte[] blob, string audioFingerprint, double audioDuration, CancellationToken cancellationToken = default);
}

public interface IPremierAccount
{
    bool SignedIn { get; }
    Task<PremierLicenseStatus> StatusAsync(CancellationToken token = default);
    Task<bool> LoginAsync(CancellationToken token = default);
    Task LogoutAsync(CancellationToken token = default);
    Task<JsonElement> MetadataAsync(object body, CancellationToken token = default);
}
