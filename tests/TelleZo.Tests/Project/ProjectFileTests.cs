/*
 * Exercises saving, opening, autosaving and recovering protected project files, and decoding
 * payloads that declare different schema versions. The constructor sets ProjectProtection to the
 * test key service before every test, so the one test that swaps in an untrusted signer does not
 * affect the others. The collection attribute keeps tests that share this process-wide
 * configuration from running in parallel. Comparisons use the encoded JSON payload, so two
 * projects count as equal when they encode to the same text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using TelleZo.Core;
using TelleZo.Project;
using TelleZo.Protection;
using Xunit;

namespace TelleZo.Tests.Project;

[Collection("ProjectProtection")]
public sealed class ProjectFileTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("tellezo-project-").FullName;

    public ProjectFileTests() => ProjectProtection.Configure(TestProjectKeys.Service());

    public void Dispose() => Directory.Delete(folder, true);

    private static PremierProject ClassOfTwoSongs()
    {
        // Each song has 400 beats 0.5 s apart (120 BPM) and 13 master beats, one every 32 beats,
        // which is 16 s.
        SongInstance Song(string file) => new(SongId.New(), Guid.NewGuid(), file, 120, new BeatGrid(
            Enumerable.Range(0, 400).Select(i => new Beat(i, TimeSpan.FromSeconds(i * 0.5))).ToArray(),
            Enumerable.Range(0, 13).Select(i => new MasterBeat(i, i * 32, TimeSpan.FromSeconds(i * 16))).ToArray()));
        var transition = new Transition(TransitionId.New(), new TransitionSideState(new(64, 128, 4), new(64, 128, 4)), new TransitionSideState(new(0, 0, 0), new(0, 0, 0)), 32, 64, []);
        var label = new LabelEvent(TimeSpan.FromSeconds(10), "2", "Média", "Sentado") { MethodPresetId = "seated", ProjectQn = 20 };
        return new PremierProject(Guid.NewGuid(), ProjectVersion.V8, new Playlist([Song("/music/a.mp3"), Song("/music/b.mp3")], [transition]), [], [label]);
    }

    /// <summary>
    /// Compares projects structurally by their encoded payload text, since the test does not rely
    /// on record equality over their collections.
    /// </summary>
    private static string Wire(PremierProject project) => Encoding.UTF8.GetString(PremierProjectCodec.EncodePayload(project));

    /// <summary>
    /// Snapshot of every file in the folder with its bytes, used to prove that a failed open writes
    /// nothing.
    /// </summary>
    private static Dictionary<string, byte[]> Files(string folder) => Directory.GetFiles(folder).ToDictionary(f => f, File.ReadAllBytes);

    [Fact]
    public void Save_then_open_gives_the_same_project_and_keeps_the_previous_file_as_bak()
    {
        var project = ClassOfTwoSongs();
        var path = Path.Combine(folder, "class.p360s");
        ProjectProtection.EnsureAccess(project.ProjectId);
        PremierProjectCodec.Save(path, project);
        // The first saved bytes are kept to check that the second save moves them to the .bak file
        // unchanged.
        var first = File.ReadAllBytes(path);
        var renamed = project with { Labels = [project.Labels[0] with { Text = "sprint" }] };
        PremierProjectCodec.Save(path, renamed);

        Assert.True(ProjectEnvelope.IsProtected(File.ReadAllBytes(path)));
        var loaded = PremierProjectCodec.Load(path);
        Assert.Equal(project.ProjectId, loaded.ProjectId);
        Assert.Equal(2, loaded.Playlist.Songs.Count);
        Assert.Equal("sprint", Assert.Single(loaded.Labels).Text);
        Assert.Equal(Wire(renamed), Wire(loaded));
        // The second save keeps the previous file byte for byte as .bak, and that backup still
        // opens as the original project.
        Assert.Equal(first, File.ReadAllBytes(path + ".bak"));
        Assert.Equal(Wire(project), Wire(PremierProjectCodec.Load(path + ".bak")));
        // No temporary or extra files remain after two saves.
        Assert.Equal(["class.p360s", "class.p360s.bak"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Open_fails_and_writes_nothing_when_the_key_is_refused_or_the_file_was_tampered(bool tampered)
    {
        var path = Path.Combine(folder, "class.p360s");
        PremierProjectCodec.Save(path, ClassOfTwoSongs());
        // Flips one bit 20 bytes before the end of the saved file.
        if (tampered) { var bytes = File.ReadAllBytes(path); bytes[^20] ^= 1; File.WriteAllBytes(path, bytes); }
        // A fresh service whose backend signs with a key the verifier does not trust.
        else ProjectProtection.Configure(TestProjectKeys.Service(ECDsa.Create(ECCurve.NamedCurves.nistP256)));
        // The snapshot is taken after setup, so any file the failed load creates or changes shows
        // up in the comparison.
        var before = Files(folder);

        var error = Assert.ThrowsAny<CryptographicException>(() => PremierProjectCodec.Load(path));
        // The exact message is only asserted for the refused key; tampering may surface as any
        // CryptographicException.
        if (!tampered) Assert.Equal("Invalid project grant signature.", error.Message);
        Assert.Equal(before, Files(folder));
    }

    [Fact]
    public async Task Autosave_writes_an_encrypted_snapshot_that_recovery_lists_and_recovers()
    {
        var project = ClassOfTwoSongs();
        var recovery = new ProjectRecovery(Path.Combine(folder, "Recovery"));
        var session = Guid.NewGuid();
        Assert.Empty(recovery.Candidates());

        // The await using block disposes the autosave before the candidates are read, so the
        // snapshot is complete by then.
        await using (var autosave = new DurableProjectRecovery(ProjectProtection.Store.BeginPreservation(project.ProjectId), recovery.SnapshotPath(session)))
        {
            Assert.True(autosave.UsageAllowed);
            autosave.Queue(project);
            // Waits until the queued project has actually been written to the snapshot path.
            await autosave.DrainAsync();
        }

        var snapshot = Assert.Single(recovery.Candidates());
        Assert.Equal(recovery.SnapshotPath(session), snapshot);
        Assert.True(ProjectEnvelope.IsProtected(File.ReadAllBytes(snapshot)));
        Assert.Equal(Wire(project), Wire(recovery.Recover(snapshot)));
        recovery.Clear(session);
        Assert.Empty(recovery.Candidates());
    }

    [Fact]
    public void Open_keeps_the_stored_beatmix_length_and_gates_each_newer_field_on_its_own_schema()
    {
        var project = ClassOfTwoSongs();
        // A beatmix length shorter than the default survives an encode/decode round trip as
        // stored.
        var shorter = project with { Playlist = project.Playlist with { Transitions = [project.Playlist.Transitions[0] with { BeatmixBeats = 16 }] } };
        Assert.Equal(16, PremierProjectCodec.DecodePayload(PremierProjectCodec.EncodePayload(shorter)).Playlist.Transitions[0].BeatmixBeats);

        // Re-encodes the project with the given second song, then overwrites schema_version so the
        // payload claims an older schema.
        byte[] AsSchema(SongInstance last, int schema)
        {
            var node = JsonNode.Parse(PremierProjectCodec.EncodePayload(project with { Playlist = project.Playlist with { Songs = [project.Playlist.Songs[0], last] } }))!;
            node["schema_version"] = schema;
            return Encoding.UTF8.GetBytes(node.ToJsonString());
        }
        var occurrence = project.Playlist.Songs[1] with { PlannedOutSegmentId = Guid.NewGuid() };
        var extended = project.Playlist.Songs[1] with { PlannedOutVolumeEnvelope = new([new(VolumePointId.New(), TransitionVolumeSide.Outgoing, 0, 1, VolumePointMode.Manual), new(VolumePointId.New(), TransitionVolumeSide.Outgoing, 40, 0, VolumePointMode.Manual)]) };
        // The planned OUT segment id decodes under schema 23 and is rejected under 22; an extended
        // final volume envelope needs 24 and is rejected under 23.
        Assert.Equal(occurrence.PlannedOutSegmentId, PremierProjectCodec.DecodePayload(AsSchema(occurrence, 23)).Playlist.Songs[1].PlannedOutSegmentId);
        Assert.Equal("Planned OUT occurrence requires schema 23.", Assert.Throws<InvalidDataException>(() => PremierProjectCodec.DecodePayload(AsSchema(occurrence, 22))).Message);
        Assert.Equal("Extended final volume points require schema 24.", Assert.Throws<InvalidDataException>(() => PremierProjectCodec.DecodePayload(AsSchema(extended, 23))).Message);
    }
}
