/*
 * Creates, edits and derives display metadata for score labels whose position is held as a beat
 * count (ProjectQn), a timestamp, or an anchor resolved by LabelAnchoring. Every position
 * conversion builds a MusicalTempoClock from the project's tempo points, so Beat, Time and Derive
 * agree only when given the same project. Create and AtBeat set ProjectQn and Timestamp together,
 * while Edit changes only the descriptive fields.
 */
using System.Globalization;
namespace TelleZo.Core;
/// Semantic editing of a global score label. Beat/BPM/RPM are derived.
public static class LabelEditing
{
    /// <summary>
    /// Values from 110 up are halved, values from 1 to below 110 pass through, and anything below 1
    /// or non-finite gives null; e.g. 128 gives 64, 90 gives 90, and 0.5 gives null.
    /// </summary>
    public static double? Rpm(double bpm) => !double.IsFinite(bpm) ? null : bpm >= 1 && bpm < 110 ? bpm : bpm >= 110 ? bpm / 2 : null;
    /// <summary>
    /// Unanchored labels use their stored ProjectQn and fall back to converting the timestamp;
    /// anchored labels go through Time, so the beat follows the anchor.
    /// </summary>
    public static double Beat(PremierProject project, LabelEvent label) => label.BeatAnchor is null
        && label.AutomaticBoundary is null ? label.ProjectQn ?? new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)).BeatsAt(label.Timestamp.TotalSeconds) : new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)).BeatsAt(Time(project, label));
    /// <summary>
    /// The anchor's time wins when LabelAnchoring returns one, then the stored beat converted by
    /// the clock, and only then the raw timestamp.
    /// </summary>
    public static double Time(PremierProject project, LabelEvent label)
        => LabelAnchoring.Time(project, label) ?? (label.ProjectQn is { } qn ? new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)).TimeAtBeat(qn) : label.Timestamp.TotalSeconds);
    public static LabelEvent AtBeat(LabelEvent label, MusicalTempoClock clock, double qn)
        => label with { ProjectQn = qn, Timestamp = TimeSpan.FromSeconds(clock.TimeAtBeat(qn)) };
    public static LabelEvent Create(PremierProject project, double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        var tempo = ProjectMusicalTiming.TempoPoints(project);
        return LabelAnchoring.Attach(project, new LabelEvent(TimeSpan.FromSeconds(seconds), "1", "Baixa", "Sentado") { MethodPresetId = "seated", ProjectQn = new MusicalTempoClock(tempo).BeatsAt(seconds) }, seconds);
    }
    public static LabelEvent Edit(LabelEvent label, decimal zone, string load, string method)
    {
        // Zone is inclusive 1 to 6 and may be fractional, and invariant formatting writes 2.5 as
        // "2.5" under any culture; load must exactly match an entry of LoadOptions.
        if (zone < 1 || zone > 6) throw new ArgumentOutOfRangeException(nameof(zone));
        if (!LoadOptions.Contains(load)) throw new ArgumentException("Carga inválida.", nameof(load));
        // The preset id is cleared because the edited fields may no longer match the preset.
        return label with { Zone = zone.ToString(CultureInfo.InvariantCulture), Load = load, Technique = method, MethodPresetId = null };
    }
    public static LabelMetadata Derive(PremierProject project, LabelEvent label)
    {
        var clock = new MusicalTempoClock(ProjectMusicalTiming.TempoPoints(project)); var beat = Beat(project, label);
        var time = clock.TimeAtBeat(beat); var bpm = clock.BpmAt(time);
        return new(1, label.LabelId, beat, time, bpm, Rpm(bpm), label.Zone, label.Load, label.Technique);
    }
    public static IReadOnlyList<string> LoadOptions { get; } = Array.AsReadOnly(new[] { "Baixa", "Média baixa", "Média", "Média alta", "Alta" });
    public static IReadOnlyList<string> MethodSuggestions { get; } = Array.AsReadOnly(new[] { "Sentado", "De pé", "Aquecimento", "Relaxa", "Alongamento", "Final" });
}
public static class LabelVocabulary
{
    public static IReadOnlyDictionary<string, string> Loads { get; } = new Dictionary<string,string>{ ["low"]="Baixa",["medium_low"]="Média baixa",["medium"]="Média",["medium_high"]="Média alta",["high"]="Alta"};
    public static IReadOnlyDictionary<string, string> Methods { get; } = new Dictionary<string,string>{ ["seated"]="Sentado",["standing"]="De pé",["warmup"]="Aquecimento",["cooldown"]="Relaxa",["stretching"]="Alongamento",["finish"]="Final"};
    public static string LoadId(string legacy) => Loads.FirstOrDefault(p=>p.Value==legacy).Key;
}
