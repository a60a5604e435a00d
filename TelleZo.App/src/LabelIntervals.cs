/*
 * Turns the project's labels into export labels sorted by time, each carrying the span to the next
 * label.
 */
using TelleZo.Core;
using TelleZo.Metadata;

namespace TelleZo.App;

public static class LabelIntervals
{
    public static IReadOnlyList<PremierExportLabel> Derive(PremierProject project)
    {
        var labels = project.Labels.Select(l => LabelEditing.Derive(project, l)).OrderBy(l => l.ProjectSeconds).ToArray();
        // The last label ends at its own RPM with no next time; RpmIsProgressive needs two known,
        // different RPMs, e.g. 80 then 90.
        return labels.Select((l, i) => new PremierExportLabel(l.ProjectSeconds, l.Zone, l.Load, l.Method, l.Bpm, l.Rpm) { RpmStart = l.Rpm, RpmEnd = i + 1 < labels.Length ? labels[i + 1].Rpm : l.Rpm, NextLabelTime = i + 1 < labels.Length ? labels[i + 1].ProjectSeconds : null, RpmIsProgressive = i + 1 < labels.Length && l.Rpm is not null && labels[i + 1].Rpm is not null && l.Rpm != labels[i + 1].Rpm }).ToArray();
    }
}
