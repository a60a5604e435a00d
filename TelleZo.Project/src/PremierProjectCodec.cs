/*
 * Converts a PremierProject to and from a JSON envelope that holds a schema_version number beside
 * the project. Encoding re-places labels on the tempo clock, rejects duplicate label ids, stamps
 * the project version, validates segments and planned-OUT data, and serializes with a
 * LabelContract built from the project. Decoding accepts a legacy "SchemaVersion" key,
 * deserializes, and rejects any feature stored under a schema older than the one that introduced
 * it. It then fills null collections and empty ids and applies per-schema upgrades.
 * ValidateSegments and ValidateDormantOverrides run in both directions, so the same structural
 * rules hold on write and on read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using TelleZo.Core;

namespace TelleZo.Project;

public static class PremierProjectCodec
{
    /// <summary>
    /// Every encoded envelope carries this number, and DecodePayload rejects any schema below 1 or
    /// above it.
    /// </summary>
    public const int SchemaVersion = 24;
    /// <summary>
    /// These shared options carry a LabelContract with no project and are used for decoding as they
    /// stand. EncodePayload copies them and swaps in a contract bound to the project being written.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, TypeInfoResolver = ProjectWireContract.Resolver(), Converters = { new LabelContract(null) } };

    public static void Save(string path, PremierProject project)
    {
        ProjectProtection.Store.Save(path, project);
    }

    public static byte[] EncodePayload(PremierProject project)
    {
        // Each label is moved to the beat it currently maps to on the project's own tempo points,
        // so stored positions agree with the tempo map being saved.
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project));
        project = project with { Labels = project.Labels.Select(l => LabelEditing.AtBeat(l, clock, LabelEditing.Beat(project, l))).ToArray() };
        // The check runs after re-placement, so it covers the labels as they will be written.
        if (project.Labels.Select(l => l.LabelId).Distinct().Count() != project.Labels.Count) throw new InvalidDataException("Duplicate label identity.");
        if (project.Segments is not null) project = project with 
        { 
            Version = new ProjectVersion(11),
            Segments = SongSegmentEditing.StoredState(project).Segments
        };
        if (project.Labels.Count > 0) project = project with { Version = new ProjectVersion(12) };
        ValidateSegments(project);
        ValidateDormantOverrides(project);
        // Working on a copy leaves the shared Options, and their project-less LabelContract,
        // untouched for DecodePayload.
        var options = new JsonSerializerOptions(Options);
        options.Converters.Clear();
        options.Converters.Add(new LabelContract(project));
        return JsonSerializer.SerializeToUtf8Bytes(new Envelope(SchemaVersion, project), options);
    }

    /// <summary>
    /// Null segments are allowed. Otherwise each segment needs a non-empty, unique id and a
    /// reference whose source instance is a playlist song with the same SourceReference. Start must
    /// be finite and at least 0 with end strictly after it, and DurationQn must be finite and
    /// positive. For example, a segment running from 10 s to 10 s fails.
    /// </summary>
    private static void ValidateSegments(PremierProject project)
    {
        if (project.Segments is null) return;
        var identities = new HashSet<Guid>();
        foreach (var segment in project.Segments)
        {
            var reference = segment.Reference;
            var song = project.Playlist.Songs.FirstOrDefault(s => s.InstanceId == reference?.Source?.InstanceId);
            if (segment.Id == Guid.Empty || !identities.Add(segment.Id) ||
                reference is null || song is null ||
                song.SourceReference != reference.Source.SourceReference ||
                !double.IsFinite(segment.StartProjectQn) || !double.IsFinite(reference.Start.SourceTimeSeconds) ||
                !double.IsFinite(reference.End.SourceTimeSeconds) || reference.Start.SourceTimeSeconds < 0 ||
                reference.End.SourceTimeSeconds <= reference.Start.SourceTimeSeconds ||
                !double.IsFinite(reference.DurationQn()) || reference.DurationQn() <= 0)
                throw new InvalidDataException("Invalid .p360s source segment.");
            // An unset trim falls back to the reference's own bound, so an untrimmed segment
            // always passes. With a reference of 5–20 s, a TrimStart of 4 s fails, and an unset
            // TrimEnd becomes 20 s.
            var trimStart = segment.TrimStart ?? reference.Start;
            var trimEnd = segment.TrimEnd ?? reference.End;
            if (!double.IsFinite(trimStart.SourceTimeSeconds) ||
                !double.IsFinite(trimEnd.SourceTimeSeconds) ||
                trimStart.SourceTimeSeconds < reference.Start.SourceTimeSeconds ||
                trimEnd.SourceTimeSeconds > reference.End.SourceTimeSeconds ||
                trimStart.SourceTimeSeconds >= trimEnd.SourceTimeSeconds)
                throw new InvalidDataException("Invalid .p360s segment trim bounds.");
        }
    }

    /// <summary>
    /// A planned OUT envelope, when present, needs at least two points with distinct, non-empty
    /// ids. All of them must be Outgoing, with RelativeBeat in 0–1,000,000 and Gain in 0–2. Dormant
    /// manual sides only need a finite source time.
    /// </summary>
    private static void ValidateDormantOverrides(PremierProject project)
    {
        foreach (var song in project.Playlist.Songs)
        {
            var plannedOut = song.PlannedOutVolumeEnvelope;
            if (plannedOut is not null && (plannedOut.Points is null ||
                plannedOut.Points.Count < 2 ||
                plannedOut.Points.Select(p => p.Id).Distinct().Count() != plannedOut.Points.Count ||
                plannedOut.Points.Any(p => p.Id.Value == Guid.Empty ||
                    p.Side is not TransitionVolumeSide.Outgoing ||
                    !double.IsFinite(p.RelativeBeat) || p.RelativeBeat < 0 ||
                    p.RelativeBeat > 1_000_000 || !double.IsFinite(p.Gain) ||
                    p.Gain < 0 || p.Gain > 2)))
                throw new InvalidDataException("Invalid planned OUT volume envelope.");
        }
        foreach (var song in project.Playlist.Songs)
            foreach (var side in new[] { song.DormantManualIn, song.DormantManualOut })
                if (side is not null &&
                    !double.IsFinite(side.GetValueOrDefault().SourceTimeSeconds))
                    throw new InvalidDataException("Invalid dormant manual transition side.");
    }

    public static PremierProject Load(string path) => ProjectProtection.Store.Load(path);

    public static PremierProject DecodePayload(ReadOnlySpan<byte> bytes)
    {
        // A JSON null literal gives a null node and is reported as an empty document.
        var node = JsonNode.Parse(bytes)?.AsObject() ?? throw new InvalidDataException("Empty .p360s document.");
        // The PascalCase key is renamed to the name the Envelope record is bound to. DeepClone is
        // needed because a node cannot be attached to two parents, and a document carrying both
        // keys is refused rather than guessing which one wins.
        if (node.ContainsKey("SchemaVersion"))
        {
            if (node.ContainsKey("schema_version"))
                throw new InvalidDataException("Ambiguous .p360s schema.");
            node["schema_version"] = node["SchemaVersion"]!.DeepClone();
            node.Remove("SchemaVersion");
        }
        var envelope = JsonSerializer.Deserialize<Envelope>(node, Options)
            ?? throw new InvalidDataException("Empty .p360s document.");
        if (envelope.SchemaVersion < 18)
            envelope = envelope with
            {
                Project = envelope.Project with
                {
                    BoundaryLabelsInitialized = envelope.Project.Playlist.Songs.Count > 0
                }
            };
        if (envelope.SchemaVersion < 14)
            envelope = envelope with
            {
                Project = envelope.Project with
                {
                    AudioPremierEnabled = false
                }
            };
        if (envelope.SchemaVersion is < 1 or > SchemaVersion)
            throw new InvalidDataException($"Unsupported .p360s schema {envelope.SchemaVersion}.");
        if (envelope.SchemaVersion >= 14)
        {
            // The raw JSON is inspected because the deserialized record cannot tell a missing
            // AudioPremierEnabled from a stored false.
            if (node["Project"]?.AsObject().ContainsKey("AudioPremierEnabled") != true)
                throw new InvalidDataException(
                    "Missing AudioPremierEnabled in .p360s schema 14.");
        }
        // From here on, each feature is refused when the file's schema predates it.
        // ValidateSegments runs once the segment and trim gates have passed.
        if (envelope.SchemaVersion < 11 && envelope.Project.Segments is not null)
            throw new InvalidDataException("Segments require .p360s schema 11.");
        if (envelope.SchemaVersion < 17 &&
            envelope.Project.Segments?.Any(s => s.TrimStart is not null ||
                s.TrimEnd is not null || s.TrimHidden) == true)
            throw new InvalidDataException("Edge trims require .p360s schema 17.");
        if (envelope.SchemaVersion < 20 && envelope.Project.ContinuousVolume)
            throw new InvalidDataException("Continuous volume requires .p360s schema 20.");
        ValidateSegments(envelope.Project);
        if (envelope.SchemaVersion < 22 &&
            envelope.Project.Playlist.Songs.Any(s => s.PlannedOutVolumeEnvelope is not null))
            throw new InvalidDataException("Planned OUT volume requires schema 22.");
        // The planned OUT occurrence came with schema 23, points beyond beat 32 with schema 24.
        if (envelope.SchemaVersion < 23 &&
            envelope.Project.Playlist.Songs.Any(s => s.PlannedOutSegmentId is not null))
            throw new InvalidDataException("Planned OUT occurrence requires schema 23.");
        if (envelope.SchemaVersion < 24 &&
            envelope.Project.Playlist.Songs.Any(s => s.PlannedOutVolumeEnvelope is
                { Points: var points } && points.Any(p => p.RelativeBeat > 32)))
            throw new InvalidDataException("Extended final volume points require schema 24.");
        ValidateDormantOverrides(envelope.Project);
        if (envelope.SchemaVersion < 19 &&
            envelope.Project.Playlist.Songs.Any(s => s.DormantManualIn is not null ||
                                                     s.DormantManualOut is not null))
            throw new InvalidDataException("Dormant manual sides require .p360s schema 19.");
        // Each song's OriginalBpm is replaced by the calibration's AutomaticBpm when one exists.
        // Null grid arrays become empty, and SourceActivity is dropped before schema 19. Volume
        // automation points with an empty id get a fresh Guid. PlannedOut is cleared before schema
        // 20, and tempo automation is kept only from schema 3 on.
        var songs = envelope.Project.Playlist.Songs.Select(s =>
        {
            var generatedBpm = s.BeatGrid.Calibration?.AutomaticBpm ?? s.OriginalBpm;
            var normalized = s with
            {
                OriginalBpm = generatedBpm,
                BeatGrid = s.BeatGrid with
                {
                    SourceActivity = envelope.SchemaVersion >= 19
                        ? s.BeatGrid.SourceActivity ?? Array.Empty<double>()
                        : Array.Empty<double>(),
                    DownbeatIndices = s.BeatGrid.DownbeatIndices ?? Array.Empty<int>(),
                    PhraseStartIndices = s.BeatGrid.PhraseStartIndices ?? Array.Empty<int>(),
                    PhaseResets =
                        s.BeatGrid.PhaseResets ?? Array.Empty<MusicalPhaseReset>()
                },
                VolumeAutomation = (s.VolumeAutomation ?? Array.Empty<VolumeAutomationPoint>())
                    .Select(p => p.Id == Guid.Empty ? p with { Id = Guid.NewGuid() } : p)
                    .ToArray(),
                PlannedOut = envelope.SchemaVersion < 20 ? null : s.PlannedOut,
                TempoAutomation = envelope.SchemaVersion > 2
                    ? s.TempoAutomation ?? Array.Empty<TempoAutomationPoint>()
                    : Array.Empty<TempoAutomationPoint>()
            };
            return normalized;
        }).ToArray();
        var transitions = envelope.Project.Playlist.Transitions.Select(transition =>
        {
            // Schema 4 and earlier, or a transition without points, gets the automatic envelope.
            // Otherwise points with an empty id receive new ids, and at schema 6 or below an
            // all-Auto envelope also reverts to automatic.
            var volumeEnvelope = envelope.SchemaVersion <= 4 ||
                transition.VolumeEnvelope?.Points is null
                    ? TransitionVolumeEnvelope.Automatic()
                    : new TransitionVolumeEnvelope(transition.VolumeEnvelope.Points.Select(point =>
                        point.Id.Value == Guid.Empty ? point with { Id = VolumePointId.New() } : point).ToArray());
            if (envelope.SchemaVersion <= 6 && volumeEnvelope.Points.All(point => point.Mode is VolumePointMode.Auto))
                volumeEnvelope = TransitionVolumeEnvelope.Automatic();
            // A stored beatmix length is kept; a file that stores none gets the 32-beat default.
            return transition with 
            { 
                BeatmixBeats = transition.BeatmixBeats > 0 ? transition.BeatmixBeats : 32, 
                VolumeEnvelope = volumeEnvelope
            };
        }).ToArray();
        // Files at schema 6 or below have no placement, so one is rebuilt from a running start
        // that is clamped at 0. For example, start 0 with Out at 100 s places the first transition
        // at 100; an In of 8 s moves start to 92, and a next Out of 60 s places it at 152.
        if (envelope.SchemaVersion <= 6)
        {
            double start = 0;
            for (int index = 0; index < transitions.Length; index++)
            {
                var placement = Math.Max(0, start + transitions[index].Out.Current.SourceTimeSeconds);
                transitions[index] = transitions[index] with { PlacementSeconds = placement };
                start = placement - transitions[index].In.Current.SourceTimeSeconds;
            }
        }
        // Files older than schema 8 are given ProjectVersion.V8. The normalized songs and
        // transitions replace the deserialized ones.
        var loaded = envelope.Project with
        {
            Version = envelope.SchemaVersion < 8 ? ProjectVersion.V8 : envelope.Project.Version,
            Playlist = envelope.Project.Playlist with { Songs = songs, Transitions = transitions }
        };
        // The duplicate check runs before labels are re-placed, matching the encoder's rule.
        if (loaded.Labels.Select(l => l.LabelId).Distinct().Count() != loaded.Labels.Count) throw new InvalidDataException("Duplicate label identity.");
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(loaded));
        var normalizedProject = loaded with { Labels = loaded.Labels.Select(l => LabelEditing.AtBeat(l, clock, LabelEditing.Beat(loaded, l))).ToArray() };
        // Pre-18 projects pass the normalized project as both arguments to
        // LabelAnchoring.Reconcile.
        normalizedProject = envelope.SchemaVersion < 18
            ? LabelAnchoring.Reconcile(normalizedProject, normalizedProject)
            : normalizedProject;
        // Files older than schema 20 predate continuous volume, so they are upgraded through
        // ContinuousVolume.Upgrade as the final step.
        return envelope.SchemaVersion >= 20
            ? normalizedProject
            : ContinuousVolume.Upgrade(normalizedProject);
    }

    private sealed record Envelope([property: JsonPropertyName("schema_version")] int SchemaVersion, PremierProject Project);
}
