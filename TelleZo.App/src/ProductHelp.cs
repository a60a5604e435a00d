/*
 * Supplies tooltip text for toolbar and timeline controls and limits where tooltips may appear.
 * Install registers Avalonia class handlers once. Each loaded control then goes through Ensure,
 * which clears its tip outside the two allowed visual areas. Otherwise Ensure picks text by
 * control name, then by visible label, then from a line built by Describe. The Tools catalog is
 * built lazily and rebuilt whenever Loc.Language differs from the language it was built for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TelleZo.Localization;

namespace TelleZo.App;

public static class ProductHelp
{
    /// <summary>
    /// Language in effect when catalog was built; every Tools read compares it with Loc.Language to
    /// detect a switch.
    /// </summary>
    private static string? catalogLanguage;
    private static IReadOnlyDictionary<string, Tool>? catalog;
    /// <summary>
    /// Keeps Install from registering the class handlers twice, which would run each handler twice
    /// per event.
    /// </summary>
    private static bool installed;

    /// <summary>
    /// Several keys are visible label text produced by Loc.T rather than control names, so the
    /// dictionary only matches one language and must be rebuilt with it.
    /// </summary>
    public static IReadOnlyDictionary<string, Tool> Tools
    {
        get
        {
            // A null catalog covers the first read; a language mismatch replaces the whole
            // dictionary rather than patching it.
            if (catalog is null || catalogLanguage != Loc.Language)
            {
                catalog = BuildTools();
                catalogLanguage = Loc.Language;
            }
            return catalog;
        }
    }

    /// <summary>
    /// Index initializers use the indexer setter, so if two keys produce the same text, the later
    /// entry silently replaces the earlier one instead of throwing. Tips already set on controls
    /// are not refreshed here; only later Ensure calls see the new text.
    /// </summary>
    private static IReadOnlyDictionary<string, Tool> BuildTools()
    {
        return new Dictionary<string, Tool>
        {
            ["PART_ExpandCollapseChevron"] = new(Loc.T("Ui.Folders"), Loc.T("Ui.ExpandOrCollapseTheFolderList"), ""),
            ["PART_LineUpButton"] = new(Loc.T("Ui.Scroll"), Loc.T("Ui.ShowPreviousContent"), ""),
            ["PART_LineDownButton"] = new(Loc.T("Ui.Scroll"), Loc.T("Ui.ShowNextContent"), ""),
            ["PART_PageUpButton"] = new(Loc.T("Ui.PreviousPage"), Loc.T("Ui.MoveTheViewBack"), ""),
            ["PART_PageDownButton"] = new(Loc.T("Ui.NextPage"), Loc.T("Ui.MoveTheViewForward"), ""),
            ["ProjectMenu"] = new(Loc.T("Ui.File"), Loc.T("Ui.CreateOpenSaveOrExportTheClass"), ""),
            ["MusicalSnapButton"] = new(Loc.T("Ui.MusicalSnap"), Loc.T("Ui.SnapsEditsToBeatsAndPrioritizesNearbyMasterBeats"), ""),
            ["VolumeSnapButton"] = new(Loc.T("Ui.VolumeSnap"), Loc.T("Ui.HelpsPositionVolumePoints"), ""),
            ["AddLabel"] = new(Loc.T("Command.AddLabel"), Loc.T("Ui.AddInstructionsAtTheCurrentTimelinePosition"), "L"),
            ["TimelineLabels"] = new(Loc.T("Ui.AddLabel"), Loc.T("Ui.AddInstructionsAtTheCurrentTimelinePosition"), "L"),
            ["BpmEditor"] = new(Loc.T("Ui.BPMEditor"), Loc.T("Ui.TypeTheTempoAdjustTheValue"), "Enter / Esc"),
            ["GridCalibration"] = new(Loc.T("Ui.CalibrateGrid"), Loc.T("Ui.AlignTheTrackSMusicalReferences"), "Esc"),
            ["TimelineNavigator"] = new(Loc.T("Ui.NavigateClass"), Loc.T("Ui.DragTheBarOrItsEdgesToNavigateAndZoom"), ""),
            ["TransitionHandles"] = new("IN / OUT", Loc.T("Ui.DragTheOrangeMarkerToAdjustTheTransitionBetweenTracks"), "Esc"),
            ["MasterMeter"] = new("Master L/R", Loc.T("Ui.CheckOutputPeaksClickClearsCLIPAndHeldPeaks"), ""),
            ["RepeatSegment"] = new(Loc.T("Ui.RepeatSegment"), Loc.T("Ui.Add12Or4RepeatsFromTheSelectionMenu"), ""),
            ["HelpMenu"] = new(Loc.T("Ui.Help"), Loc.T("Ui.OpenThePremier360StudioTutorial"), ""),
            ["PremierAccount"] = new(Loc.T("Ui.PremierAccount"), Loc.T("Ui.SignInOrRefreshActivationDays"), ""),
            ["ClassPlayPause"] = new(Loc.T("Ui.PlayPause"), Loc.T("Ui.PlayOrPauseTheClass"), Loc.T("Ui.Space")),
            ["ClassStop"] = new(Loc.T("Ui.Stop"), Loc.T("Ui.StopClassPlayback_D54A84"), ""),
            ["LabelVisibilityEye"] = new(Loc.T("Ui.ShowLabels"), Loc.T("Ui.ShowOrHideLabelInformation"), ""),
            ["PremierAudio"] = new(Loc.T("Ui.UdioPremier"), Loc.T("Ui.ProtectsTheMixAgainstClippingAndAppliesGentleTonalPolish"), ""),
            ["PreviewTransition"] = new(Loc.T("Ui.PreviewTransition"), Loc.T("Ui.ListenToTheSelectedTransitionRegion"), ""),
            ["RestoreMenu"] = new(Loc.T("Ui.Restore"), Loc.T("Ui.RestoreAutomaticINOUTOrVolume"), ""),
            ["CopyRange"] = new(Loc.T("Ui.CopySegment"), Loc.T("Ui.CopyTheSelectionFromTheSameTrack"), "Ctrl+C"),
            ["CutRange"] = new(Loc.T("Ui.CutSegment"), Loc.T("Ui.RemoveTheSelectionAndKeepItForPasting"), "Ctrl+X"),
            ["PasteRange"] = new(Loc.T("Ui.PasteSegment"), Loc.T("Ui.InsertTheCopiedSegmentInTheSameTrack"), "Ctrl+V"),
            ["DeleteRange"] = new(Loc.T("Ui.DeleteSegment"), Loc.T("Ui.DeleteTheSelectedSegment"), "Delete"),
            ["ExtendLoop"] = new(Loc.T("Ui.ExtendWithLoop"), Loc.T("Ui.DragTheRightHandleToRepeatCompleteSegments"), ""),
            ["UndoGlobal"] = new(Loc.T("Ui.Undo"), Loc.T("Ui.UndoTheLastChange"), "Ctrl+Z"),
            ["RedoGlobal"] = new(Loc.T("Ui.Redo"), Loc.T("Ui.RedoTheLastUndoneChange"), "Ctrl+Y / Ctrl+Shift+Z"),
            ["LabelSave"] = new(Loc.T("Ui.SaveLabel"), Loc.T("Ui.ConfirmLabelInformation"), "Enter"),
            ["LibraryPreviewPlayPause"] = new(Loc.T("Ui.PreviewTrack"), Loc.T("Ui.PreviewOrPauseTheLibraryTrackDoubleClickRestarts"), ""),
            ["ApplyGridCalibration"] = new(Loc.T("Ui.ApplyCalibration"), Loc.T("Ui.ConfirmManualGridAlignment"), ""),
            [Loc.T("Ui.NewProject")] = new(Loc.T("Ui.NewProject"), Loc.T("Ui.OpenAnEmptyClassInAnotherWindow"), ""),
            [Loc.T("Ui.OpenProject_46B599")] = new(Loc.T("Ui.OpenProject"), Loc.T("Ui.ChooseAP360sClassProject"), ""),
            [Loc.T("Ui.SaveCtrlS")] = new(Loc.T("Ui.SaveProject"), Loc.T("Ui.SaveTheEditableClass"), "Ctrl+S"),
            [Loc.T("Ui.SaveAs_CB5B46")] = new(Loc.T("Ui.SaveAs"), Loc.T("Ui.SaveACopyUnderAnotherName"), "Ctrl+Shift+S"),
            [Loc.T("Ui.RecoverAutosave_BD7420")] = new(Loc.T("Ui.RecoverAutosave"), Loc.T("Ui.OpenARecoverableClassCopy"), ""),
            [Loc.T("Ui.ExportMP3_4BDF52")] = new(Loc.T("Ui.ExportMP3"), Loc.T("Ui.GenerateClassAudioToListenToOrOpenInPremierPro"), ""),
            [Loc.T("Ui.Premier360StudioTutorial")] = new(Loc.T("Ui.Tutorial"), Loc.T("Ui.OpenTheQuickStartTextGuide"), ""),
            [Loc.T("Ui.AboutPremier360Studio")] = new(Loc.T("Ui.About"), Loc.T("Ui.ViewPremier360StudioBranding"), ""),
            [Loc.T("Ui.AddMusicFolder")] = new(Loc.T("Ui.AddFolder"), Loc.T("Ui.ChooseALibraryFolder"), ""),
            [Loc.T("Ui.Remove")] = new(Loc.T("Ui.RemoveSong"), Loc.T("Ui.RemoveTheSelectedTrackFromTheClass"), Loc.T("Ui.DeleteInTheClassList")),
            [Loc.T("Ui.FIT")] = new(Loc.T("Ui.FitView"), Loc.T("Ui.FitAllContent"), ""),
            ["100%"] = new(Loc.T("Ui.100Zoom"), Loc.T("Ui.RestoreTheViewingScale"), ""),
            [Loc.T("Ui.Cancel")] = new(Loc.T("Ui.Cancel"), Loc.T("Ui.CloseWithoutApplyingTheEdit"), ""),
            [Loc.T("Ui.Delete")] = new(Loc.T("Ui.Delete"), Loc.T("Ui.RemoveTheItemBeingEdited"), ""),
            [Loc.T("Ui.Edit")] = new(Loc.T("Ui.Edit"), Loc.T("Ui.ChangeTheItemInformation"), ""),
            [Loc.T("Ui.Save")] = new(Loc.T("Ui.Save"), Loc.T("Ui.ConfirmTheEdit"), Loc.T("Ui.EnterInTheBPMOrLabelEditor")),
            [Loc.T("Ui.Close")] = new(Loc.T("Ui.Close"), Loc.T("Ui.CloseThisWindow"), Loc.T("Ui.EscInTheAboutWindow")),
            [Loc.T("Ui.SendCode")] = new(Loc.T("Ui.SendCode"), Loc.T("Ui.ReceiveTheAccessCodeByEmail"), ""),
            [Loc.T("Ui.SignIn")] = new(Loc.T("Ui.SignIn"), Loc.T("Ui.ValidateTheReceivedCodeAndPremierLicense"), ""),
            ["▾"] = new(Loc.T("Ui.Suggestions"), Loc.T("Ui.ChooseASuggestedValue"), ""),
            ["BPM"] = new(Loc.T("Ui.SortByBPM"), Loc.T("Ui.ToggleTrackOrderByBPM"), ""),
            [Loc.T("Ui.Title")] = new(Loc.T("Ui.SortByTitle"), Loc.T("Ui.ToggleAlphabeticalTrackOrder"), ""),
            [Loc.T("Ui.Artist")] = new(Loc.T("Ui.SortByArtist"), Loc.T("Ui.ToggleArtistOrder"), ""),
            [Loc.T("Ui.Key")] = new(Loc.T("Ui.SortByKey"), Loc.T("Ui.ToggleKeyOrder"), ""),
            [Loc.T("Ui.Bitrate")] = new(Loc.T("Ui.SortByQuality"), Loc.T("Ui.ToggleBitrateOrder"), ""),
            [Loc.T("Ui.Duration")] = new(Loc.T("Ui.SortByDuration"), Loc.T("Ui.ToggleDurationOrder"), "")
        };
    }

    /// <summary>
    /// Controls loaded before this runs never pass through Ensure, since only the Loaded handler
    /// calls it.
    /// </summary>
    public static void Install()
    {
        if (installed) return;
        installed = true;
        // At load the control is in the visual tree, so AllowsToolTip can walk its ancestors.
        Control.LoadedEvent.AddClassHandler<Control>((control, _) => Ensure(control), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Blocks opening on any disallowed control even if a tip is still attached to it.
        ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>((control, e) =>
        {
            if (!AllowsToolTip(control)) e.Cancel = true;
        });
        ToolTip.TipProperty.Changed.AddClassHandler<Control>((control, _) =>
        {
            // IsLoaded skips controls not yet in the tree, where no ancestors would be found;
            // Ensure handles those on load. The GetTip check ends the recursion: SetTip(null)
            // raises Changed again, and that second pass finds no tip.
            if (control.IsLoaded && !AllowsToolTip(control) && ToolTip.GetTip(control) is not null)
                ToolTip.SetTip(control, null);
        });
    }

    /// <summary>
    /// True only for non-menu controls with a visual ancestor named StudioToolbar or
    /// TimelineZoomStrip; the control's own name does not count, and a detached control has no
    /// ancestors and is refused.
    /// </summary>
    public static bool AllowsToolTip(Control control)
    {
        return control is not MenuItem &&
               control.GetVisualAncestors().OfType<Control>()
                      .Any(parent => parent.Name is "StudioToolbar" or "TimelineZoomStrip");
    }

    /// <summary>
    /// Order of outcomes: disallowed controls lose any tip; only buttons and menu items go further;
    /// a name match beats a label match; generated text is added only when no tip exists. Example:
    /// an unnamed Button with Content "100%" gets the two-line "100%" entry, since that entry has
    /// no shortcut.
    /// </summary>
    public static void Ensure(Control control)
    {
        if (!AllowsToolTip(control))
        {
            ToolTip.SetTip(control, null);
            return;
        }

        if (control is not Button and not MenuItem) return;
        // Non-string Button content yields whatever its ToString returns, which then serves as the
        // lookup key and fallback label.
        var label = control is MenuItem menu ? menu.Header?.ToString() : (control as Button)?.Content?.ToString();
        var existing = ToolTip.GetTip(control)?.ToString();
        // Undo and redo keep a tip already set on them and only get catalog text when they have
        // none.
        if ((control.Name is "UndoGlobal" or "RedoGlobal") && existing is not null) return;
        // Name lookup runs first, so a named control gets its own entry even if its label also
        // matches another key.
        if (control.Name is not null && Tools.TryGetValue(control.Name, out var namedTool))
        {
            ToolTip.SetTip(control, namedTool.Tooltip);
            return;
        }
        if (label is not null && Tools.TryGetValue(label, out var tool))
        {
            ToolTip.SetTip(control, tool.Tooltip);
            return;
        }
        // Generated text never overwrites an existing tip, and a blank or missing label leaves the
        // control without one.
        if (existing is null && !string.IsNullOrWhiteSpace(label))
            ToolTip.SetTip(control, $"{label}\n{Describe(label)}");
    }

    /// <summary>
    /// Returns on the first matching rule: two tests against localized text, then case-sensitive
    /// "Master Beat" and "BPM", then "Label" ignoring case, else a generic line. So "BPM Label"
    /// gets the tempo text unless a localized rule matched first.
    /// </summary>
    private static string Describe(string name)
    {
        if (name.StartsWith(Loc.T("Ui.Repeat"), StringComparison.Ordinal))
            return Loc.T("Ui.AddCompleteRepeatsInTheSameTrack");
        if (name.Contains(Loc.T("Ui.Automatic"), StringComparison.Ordinal))
            return Loc.T("Ui.RestoreTheAutomaticReferenceThisCanBeUndone");
        if (name.Contains("Master Beat", StringComparison.Ordinal))
            return Loc.T("Ui.AdjustTheSelectedMusicalReference");
        if (name.Contains("BPM", StringComparison.Ordinal))
            return Loc.T("Ui.EditTempoAtTheSelectedPoint");
        if (name.Contains("Label", StringComparison.OrdinalIgnoreCase))
            return Loc.T("Ui.EditTheClassInstructionsAtThisPoint");
        return Loc.T("Ui.PerformThisActionOnTheSelectedItem");
    }

    public sealed record Tool(string Name, string Description, string Shortcut = "")
    {
        /// <summary>
        /// Joins parts with newlines: Tool("Copy", "Copy the selection", "Ctrl+C") gives
        /// "Copy\nCopy the selection\nCtrl+C"; an empty shortcut leaves two lines with no trailing
        /// newline.
        /// </summary>
        public string Tooltip => Name + "\n" + Description + (Shortcut.Length == 0 ? "" : "\n" + Shortcut);
    }
}
