/*
 * Records one failed analysis of a source file, keyed to its length and last-write time, with an
 * attempt count and a time before which a retry should wait.
 */
using System.Buffers;
using static TelleZo.App.LibraryPersistence;

namespace TelleZo.App;

/// <summary>Extraction failure keyed to an exact source snapshot.</summary>
public sealed record LibraryAnalysisFailure(
    string SourcePath,
    long FileLength,
    long LastWriteUtcTicks,
    LibraryFailureKind Kind,
    string Diagnostic,
    int Attempts,
    DateTimeOffset RetryAfter,
    DateTimeOffset RecordedAt)
{
    /// <summary>
    /// Only unreadable, unsupported-format and corrupt-or-zero-audio failures count as permanent;
    /// every other kind is not.
    /// </summary>
    public bool Permanent => Kind is LibraryFailureKind.UnreadableFile or LibraryFailureKind.UnsupportedFormat
        or LibraryFailureKind.CorruptOrZeroAudio;
}
