/*
 * Immutable label record for a moment on the timeline; zone, load and technique are required, and
 * the other fields may be null.
 */
namespace TelleZo.Core;

public sealed record LabelEvent(
    TimeSpan Timestamp,
    string Zone,
    string Load,
    string Technique,
    string? Text       = null,
    IReadOnlyDictionary<string, string>? Metadata = null
)
{
    public LabelBeatAnchor? BeatAnchor { get; init; }
    public string? AutomaticBoundary { get; init; }
    public string? MethodPresetId { get; init; }
    /// <summary>
    /// A fresh Guid is drawn for each construction unless init sets one; copies made with "with"
    /// keep the same id.
    /// </summary>
    public Guid LabelId { get; init; } = Guid.NewGuid();
    public double? ProjectQn { get; init; }
}
