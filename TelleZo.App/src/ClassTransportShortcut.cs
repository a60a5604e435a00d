/*
 * Walks up the visual tree from an input source, including the source itself, to decide where a
 * shortcut applies. TargetsLibrary looks for a LibraryPane ancestor, and AllowsSpace refuses Space
 * inside text-entry controls, matching editors by type name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace TelleZo.App;

public static class ClassTransportShortcut
{
    public static bool TargetsLibrary(Visual? source)
    {
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
            if (visual is LibraryPane) return true;
        return false;
    }

    public static bool AllowsSpace(Visual? source)
    {
        for (Visual? visual = source; visual is not null; visual = visual.GetVisualParent())
            if (visual is TextBox or AutoCompleteBox or ComboBox or NumericUpDown ||
                visual.GetType().Name.Contains("TextEditor", StringComparison.Ordinal))
                return false;
        return true;
    }
}
