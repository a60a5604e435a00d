/*
 * Tests the music library service against real files in a per-test temporary folder. Each test
 * writes WAV click tracks, a deliberately broken file or a hand-built MP3 tag, adds the folder,
 * and sometimes runs background analysis until nothing is pending. It then checks tempo, tags,
 * failure state, sorting, grid saving, removal, exclusion, folder names and folder relocation.
 * Every service opened here points at the same state file and analyzer runtime folder under that
 * root, so a second Open reads back what the first one saved. Dispose deletes the whole root
 * recursively.
 */
using System.Text;
using TelleZo.Analyzer;
using TelleZo.App;
using TelleZo.Core;
using Xunit;

namespace TelleZo.Tests.Library;

public sealed class MusicLibraryServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own fresh temporary
    /// root and cannot see another test's state.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("tellezo-library-").FullName;
    /// <summary>
    /// Recomputed from the root on each use; every Open therefore targets the same file, which is
    /// what the restart checks rely on.
    /// </summary>
    private string StatePath => Path.Combine(root, "state", "music-library-v1.json");

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Each call creates an independent service over the shared state file; the analyzer runtime
    /// lives under the root so Dispose removes it as well.
    /// </summary>
    private MusicLibraryService Open() => new(StatePath, new PrivateAnalyzerRuntime(Path.Combine(root, "Runtime", "Analyzer")));

    private string MusicFolder(string name)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        // The two tracks have clearly different tempos, 100 and 128 BPM, and artists whose
        // alphabetical order, Ann before Zed, is the reverse of their tempo order, so the BPM and
        // artist sorts give distinguishable results.
        ClickTrack.Write(Path.Combine(folder, "warmup.wav"), 100, title: "Warm Up", artist: "Zed");
        ClickTrack.Write(Path.Combine(folder, "sprint.wav"), 128, title: "Sprint", artist: "Ann");
        return folder;
    }

    private static async Task<MusicLibraryTrack[]> AnalysedAsync(MusicLibraryService library)
    {
        library.StartBackgroundAnalysis();
        // Polls every 100 ms for at most 600 rounds, about 60 seconds, and exits early once no
        // track is Pending; if the limit is reached, the returned tracks can still be pending and
        // the callers' assertions fail.
        for (var wait = 0; wait < 600 && library.Tracks.Any(track => track.State == LibraryAnalysisState.Pending); wait++) await Task.Delay(100);
        // Analysis is stopped before the snapshot is taken so no track changes state while the
        // test inspects it.
        library.StopBackgroundAnalysis();
        return library.Tracks.ToArray();
    }

    [Fact]
    public async Task AddedFolderIsListedAnalysedSortedAndKeptAcrossRestart()
    {
        var folder = MusicFolder("Music");
        // A .wav name with plain text inside; it is still catalogued and only fails once analysis
        // runs.
        File.WriteAllText(Path.Combine(folder, "broken.wav"), "not audio at all");
        var library = Open();

        await library.AddFolderAsync(folder);
        // Adding a folder only lists the files: all three, the broken one included, stay Pending
        // until StartBackgroundAnalysis is called.
        Assert.Equal(3, library.Tracks.Count(track => track.State == LibraryAnalysisState.Pending));
        var tracks = await AnalysedAsync(library);

        var warmup = library.FindByPath(Path.Combine(folder, "warmup.wav"))!;
        var sprint = library.FindByPath(Path.Combine(folder, "sprint.wav"))!;
        Assert.Equal((LibraryAnalysisState.Ready, "Zed"), (warmup.State, warmup.Artist));
        // The detected tempo only has to fall within 1 BPM of the tempo the click track was
        // written at.
        Assert.InRange(warmup.Bpm!.Value, 99, 101);
        Assert.InRange(sprint.Bpm!.Value, 127, 129);
        // The unreadable file shows its failure; the others still analyse.
        var broken = library.FindByPath(Path.Combine(folder, "broken.wav"))!;
        Assert.Equal(LibraryAnalysisState.Failed, broken.State);
        Assert.False(string.IsNullOrEmpty(broken.Error));

        // Sorting: BPM ascending then descending, failed rows last either way; then by artist.
        var sort = new LibrarySort();
        sort.Toggle(LibrarySortColumn.Bpm);
        // The broken file has no title tag, so its display title falls back to the file name
        // without extension.
        Assert.Equal(["Warm Up", "Sprint", "broken"], sort.Apply(tracks).Select(track => track.DisplayTitle));
        sort.Toggle(LibrarySortColumn.Bpm);
        Assert.Equal(["Sprint", "Warm Up", "broken"], sort.Apply(tracks).Select(track => track.DisplayTitle));
        sort.Toggle(LibrarySortColumn.Artist);
        // After the artist toggle, Ann's Sprint comes before Zed's Warm Up, and the failed row is
        // still last.
        Assert.Equal(["Sprint", "Warm Up", "broken"], sort.Apply(tracks).Select(track => track.DisplayTitle));

        // A saved master phase comes back with the next source-grid revision.
        var beats = warmup.BeatTimesSeconds.Select((time, index) => new Beat(index, TimeSpan.FromSeconds(time))).ToArray();
        // Rebuilds a BeatGrid from the analysed beat times; master beat n points at the beat index
        // stored for it, with that beat's source time.
        var grid = new BeatGrid(beats, warmup.MasterBeatIndices.Select((index, n) => new MasterBeat(n, index, beats[index].SourceTime)).ToArray()) { DownbeatIndices = warmup.DownbeatIndices };
        // Defines the master phase at the second downbeat; the first save of this track's grid
        // yields source-grid revision 1, and the reopened track reports the passed 100 as its Bpm.
        var stored = library.SaveGrid(warmup, MasterBeatPhase.Define(grid, warmup.DownbeatIndices[1]), 100);
        Assert.Equal(1, stored.SourceGridRevision);

        // A second service over the same state file stands in for an application restart.
        var reopened = Open();
        Assert.Equal(library.Folders, reopened.Folders);
        var restored = reopened.FindByPath(warmup.SourcePath)!;
        Assert.Equal((LibraryAnalysisState.Ready, 100.0, 1L, warmup.DownbeatIndices[1]), (restored.State, restored.Bpm!.Value, restored.SourceGridRevision, restored.ManualMasterBeatIndex!.Value));
        Assert.Equal(sprint.BeatTimesSeconds, reopened.FindByPath(sprint.SourcePath)!.BeatTimesSeconds);
        Assert.Equal(LibraryAnalysisState.Failed, reopened.FindByPath(broken.SourcePath)!.State);
    }

    [Fact]
    public async Task TrackRemovedFolderRenamedAndMovedFolderRelinked()
    {
        var folder = MusicFolder("Old");
        var library = Open();
        await library.AddFolderAsync(folder);

        // Removing one track takes it out of the listing and records its path as excluded.
        library.RemoveFromCatalog(Path.Combine(folder, "sprint.wav"), false);
        Assert.Equal(["warmup.wav"], library.Tracks.Select(track => Path.GetFileName(track.SourcePath)));
        Assert.True(library.IsExcluded(Path.Combine(folder, "sprint.wav")));

        // Folder display names are kept in their own JSON file; a new instance over that file at
        // the next line must read the rename back.
        var names = new LibraryFolderNames(Path.Combine(root, "folder-names.json"));
        names.Rename(folder, "Spinning");
        Assert.Equal("Spinning", new LibraryFolderNames(Path.Combine(root, "folder-names.json")).Display(folder));

        var before = library.Tracks.Single();
        var moved = Path.Combine(root, "New");
        // The folder is moved on disk before planning, so the plan has to find the catalogued file
        // at its new location.
        Directory.Move(folder, moved);
        var plan = await library.PlanFolderRelocationAsync(folder, moved);
        // Only warmup.wav is still catalogued after the removal, so the plan has exactly one match
        // and nothing missing or ambiguous.
        Assert.Equal((1, 0, 0), (plan.Matches.Count, plan.Missing, plan.Ambiguous));
        Assert.Equal(1, await library.ApplyFolderRelocationAsync(plan));
        // Carries the custom display name from the old path over to the moved folder.
        names.PreserveRelocatedAlias(folder, moved);

        Assert.Equal([moved], library.Folders);
        var relinked = library.FindByPath(Path.Combine(moved, "warmup.wav"))!;
        // The relinked track keeps its content fingerprint and title, and the old path no longer
        // resolves.
        Assert.Equal((before.ContentFingerprint, "Warm Up"), (relinked.ContentFingerprint, relinked.Title));
        Assert.Null(library.FindByPath(before.SourcePath));
        Assert.Equal("Spinning", names.Display(moved));
    }

    /// <summary>An MP3 whose key is only in a UTF-16 TXXX frame, each string behind its byte-order mark, as ID3v2.3 tags write it.</summary>
    [Fact]
    public async Task Mp3KeyIsReadFromAUtf16TxxxFrame()
    {
        // Builds a minimal ID3v2.3 file by hand with a single TXXX frame whose text encoding byte
        // is 1, so each string is UTF-16 behind its own byte-order mark.
        var folder = Directory.CreateDirectory(Path.Combine(root, "Tagged")).FullName;
        var payload = new byte[] { 1 }.Concat(Encoding.Unicode.GetPreamble()).Concat(Encoding.Unicode.GetBytes("INITIALKEY\0"))
            .Concat(Encoding.Unicode.GetPreamble()).Concat(Encoding.Unicode.GetBytes("8A")).ToArray();
        // The frame size is written big-endian by reversing the little-endian BitConverter bytes,
        // followed by two zero flag bytes. The payload is 1 + 2 + 22 + 2 + 4 = 31 bytes, so the
        // whole frame is 41 bytes.
        var frame = "TXXX"u8.ToArray().Concat(BitConverter.GetBytes(payload.Length).Reverse()).Concat(new byte[2]).Concat(payload).ToArray();
        // The tag header is ID3, version 3, revision 0, no flags and a four-byte size of which
        // only the last byte is set; 41 stays below 128, so it is valid as a sync-safe size.
        File.WriteAllBytes(Path.Combine(folder, "tagged.mp3"), [.. "ID3"u8, 3, 0, 0, 0, 0, 0, (byte)frame.Length, .. frame]);
        var library = Open();

        await library.AddFolderAsync(folder);
        Assert.Equal("8A", library.FindByPath(Path.Combine(folder, "tagged.mp3"))!.KeyCode);
    }
}
