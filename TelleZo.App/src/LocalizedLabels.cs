/*
 * Turns the label vocabulary into options and display text whose captions come from the localizer
 * under "Load." or "Method." plus the vocabulary key. Stored text that matches no known id or
 * method preset is shown as it stands.
 */
using TelleZo.Core;
using TelleZo.Localization;

namespace TelleZo.App;

public sealed record LabelOption(string Id, string Legacy, string Caption)
{
    /// <summary>
    /// List and combo controls render options through ToString, so they show the localized caption
    /// rather than the id or stored value.
    /// </summary>
    public override string ToString() => Caption;
}

public static class LocalizedLabels
{
    public static LabelOption[] Loads => LabelVocabulary.Loads.Select(p => new LabelOption(p.Key, p.Value, Loc.T("Load." + p.Key))).ToArray();
    public static LabelOption[] Methods => LabelVocabulary.Methods.Select(p => new LabelOption(p.Key, p.Value, Loc.T("Method." + p.Key))).ToArray();

    public static string Load(LabelEvent label)
    {
        // A load text with no vocabulary id, such as free text, is returned unchanged instead of
        // being sent to the localizer.
        var id = LabelVocabulary.LoadId(label.Load);
        return id is null ? label.Load : Loc.T("Load." + id);
    }

    public static string Method(LabelEvent label)
    {
        // The preset id is used only if it is still in the method vocabulary; otherwise the
        // recorded technique text is shown.
        if (label.MethodPresetId is { } id && LabelVocabulary.Methods.ContainsKey(id)) return Loc.T("Method." + id);
        return label.Technique;
    }

    /// <summary>The localized text of a known method preset, else the given text.</summary>
    public static string Method(string presetId, string text) => LabelVocabulary.Methods.ContainsKey(presetId) ? Loc.T("Method." + presetId) : text;
}
