/*
 * Converts LabelEvent to and from JSON, always writing version 3 and reading either an unversioned
 * legacy shape or versions 1 to 3. Reading parses the value into a JsonDocument and pulls fields
 * through a local helper that falls back whenever a property is absent or not a string. Load and
 * method text pass through LabelVocabulary in both directions: identifiers are written, then
 * mapped back to display text on read. When built with a project, writing adds derived Bpm and Rpm
 * values that Read never consumes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelleZo.Core;

namespace TelleZo.Project {
 internal sealed class LabelContract : JsonConverter<LabelEvent> {
  private readonly PremierProject? Project;
  public LabelContract(PremierProject? project = null) { Project = project; }
  public override LabelEvent Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) {
   using var doc = JsonDocument.ParseValue(ref reader); var root = doc.RootElement;
   var text = root.TryGetProperty("Text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
   var metadata = root.TryGetProperty("Metadata", out var m) && m.ValueKind != JsonValueKind.Null ? JsonSerializer.Deserialize<Dictionary<string,string>>(m) : null;
   // Without LabelVersion the label gets no identity, musical position or anchor; Timestamp
   // defaults to zero and is parsed with the invariant culture.
   if (!root.TryGetProperty("LabelVersion", out var v)) return new LabelEvent(TimeSpan.Parse(S("Timestamp", "00:00:00"), CultureInfo.InvariantCulture), S("Zone", ""), S("Load", ""), S("Technique", ""), text, metadata);
   // Version 1 keeps the Load and Method strings as written; versions 2 and 3 resolve IDs below. A
   // missing required property throws from GetProperty rather than as a JsonException.
   int ver = v.GetInt32(); if (ver is 1 or 2 or 3) {
    var id = root.GetProperty("LabelId").GetGuid();
    var qn = root.GetProperty("ProjectQn").GetDouble();
    var seconds = root.GetProperty("ProjectSeconds").GetDouble();
    if (id == Guid.Empty || !double.IsFinite(qn) || !double.IsFinite(seconds)) throw new JsonException("Invalid label position or identity.");
    string load = S("Load", ""), technique = S("Method", ""); string? method = null;
    if (v.GetInt32() >= 2) {
     var loadId = S("LoadId", "");
     if (!LabelVocabulary.Loads.TryGetValue(loadId, out var loadText)) throw new JsonException("Invalid load ID.");
     load = loadText;
     method = root.TryGetProperty("MethodPresetId", out var mid) && mid.ValueKind == JsonValueKind.String ? mid.GetString() : null;
     // A preset ID overrides any custom text; without one, MethodCustom is used and the Method
     // value from version 1 remains the fallback.
     if (method != null) { if (!LabelVocabulary.Methods.TryGetValue(method, out var methodText)) throw new JsonException("Invalid method ID."); technique = methodText; } else technique = S("MethodCustom", technique);
    }
    LabelBeatAnchor? anchor = null;
    if (root.TryGetProperty("BeatAnchor", out var ba) && ba.ValueKind == JsonValueKind.Object) {
     var source = ba.GetProperty("SourceSeconds").GetDouble();
     var index = ba.GetProperty("BeatIndex").GetInt32();
     var instance = ba.GetProperty("SongInstanceId").GetGuid();
     var segment = ba.GetProperty("SegmentId").GetGuid();
     if (!double.IsFinite(source) || instance == Guid.Empty || segment == Guid.Empty || index < 0) throw new JsonException("Invalid label beat anchor.");
     anchor = new LabelBeatAnchor(instance, segment, new MusicalTuple(source, index, ba.GetProperty("MasterBeatIndex").GetInt32()));
    }
    var boundary = S("AutomaticBoundary", "");
    if (boundary != "" && boundary != "start" && boundary != "end") throw new JsonException("Invalid label boundary.");
    // Timestamp comes from ProjectSeconds; a boundary written as JSON null reads through S as an
    // empty string and returns here to null.
    return new LabelEvent(TimeSpan.FromSeconds(seconds), S("Zone", ""), load, technique, text, metadata) {LabelId = id, ProjectQn = qn, MethodPresetId = method, BeatAnchor = anchor, AutomaticBoundary = boundary == "" ? null : boundary };
   }
   throw new JsonException("Unsupported label version.");
   string S(string key, string fallback = "") => root.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : fallback;
  }
  public override void Write(Utf8JsonWriter writer, LabelEvent label, JsonSerializerOptions options) {
   // Only labels with an identity and a finite musical position can be saved, so legacy labels
   // read without LabelVersion must be given both first.
   if (label.LabelId == Guid.Empty || label.ProjectQn is not double qn || !double.IsFinite(qn)) throw new JsonException("Invalid label identity or musical position.");
   writer.WriteStartObject(); writer.WriteNumber("LabelVersion", 3); writer.WriteString("LabelId", label.LabelId);
   // A null boundary, preset or custom method is written as JSON null, which Read treats like an
   // absent property.
   writer.WriteString("AutomaticBoundary", label.AutomaticBoundary);
   if (label.BeatAnchor is { } anchor) { writer.WriteStartObject("BeatAnchor"); writer.WriteString("SongInstanceId", anchor.SongInstanceId); writer.WriteString("SegmentId", anchor.SegmentId); writer.WriteNumber("SourceSeconds", anchor.Beat.SourceTimeSeconds); writer.WriteNumber("BeatIndex", anchor.Beat.BeatIndex); writer.WriteNumber("MasterBeatIndex", anchor.Beat.MasterBeatIndex); writer.WriteEndObject(); }
   writer.WriteNumber("ProjectQn", label.ProjectQn ?? throw new JsonException("Label must be projected before saving.")); writer.WriteNumber("ProjectSeconds", label.Timestamp.TotalSeconds);
   if (Project != null) { var metadata = LabelEditing.Derive(Project, label); writer.WriteNumber("Bpm", metadata.Bpm); if (metadata.Rpm is { } rpm) writer.WriteNumber("Rpm", rpm); else writer.WriteNull("Rpm"); }
   writer.WriteString("Zone", label.Zone);
   // A preset ID is accepted only if its vocabulary text equals the label's Technique exactly, so
   // reading it back restores the same Technique.
   string loadId = LabelVocabulary.LoadId(label.Load) ?? throw new JsonException("Invalid label load."); if (label.MethodPresetId is { } selected && (!LabelVocabulary.Methods.TryGetValue(selected, out var expected) || expected != label.Technique)) throw new JsonException("Invalid label method preset.");
   // MethodCustom is written only when there is no preset, matching Read, which prefers the
   // preset.
   writer.WriteString("LoadId", loadId); writer.WriteString("MethodPresetId", label.MethodPresetId); writer.WriteString("MethodCustom", label.MethodPresetId == null ? label.Technique : null);
   writer.WriteString("Text", label.Text);
   writer.WritePropertyName("Metadata"); JsonSerializer.Serialize(writer, label.Metadata, options);
   writer.WriteEndObject();
  }
 }
}
