/*
 * Immutable records describing a library folder move: matched source and destination files with
 * fingerprint, revision, length and write time, plus missing, ambiguous and hashed counts.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed record LibraryRelocationMatch(string Source, string Destination, string Fingerprint, long Revision, long Length, long LastWriteTicks);
public sealed record LibraryRelocationPlan(string OldFolder, string NewFolder, IReadOnlyList<LibraryRelocationMatch> Matches,
    int Missing, int Ambiguous, int FilesHashed);
