using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TelleZo.Localization;

namespace TelleZo.App;

public static class StudioPresentation
{
    /// <summary>
    /// Replaces the toggle's template with a bordered presenter whose background and border follow
    /// the button's own properties.
    /// </summary>
    public static void MagnetTemplate(ToggleButton button) =>
        button.Template = new Avalonia.Controls.Templates.FuncControlTemplate<ToggleButton>((owner, _) =>
        {
            var border = new Border { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
            border.Child = new ContentPresenter { Content = owner.Content, Margin = new Thickness(5),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            border.Bind(Border.BackgroundProperty, new Avalonia.Data.Binding("Background") { Source = owner });
            border.Bind(Border.BorderBrushProperty, new Avalonia.Data.Binding("BorderBrush") { Source = owner });
            return border;
        });

    /// <summary>
    /// Makes a 29 by 28 glyph button whose tooltip doubles as its accessible name.
    /// </summary>
    public static void Compact(Button button, string name, string glyph, string tooltip)
    {
        button.Name = name;
        button.Content = glyph;
        button.Width = 29; button.Height = 28; button.MinHeight = 0; button.Padding = new Thickness(3);
        button.FontSize = 17;
        button.Background = Brushes.Transparent;
        button.Foreground = Brush.Parse("#c5d4df");
        button.BorderThickness = new Thickness(0);
        ToolTip.SetTip(button, tooltip);
        AutomationProperties.SetName(button, tooltip);
        // The template binds to the owner's Background and BorderBrush, so the colour changes made
        // below show through.
        button.Template = new Avalonia.Controls.Templates.FuncControlTemplate<Button>((owner, _) =>
        {
            var border = new Border { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
            border.Child = new ContentPresenter { Content = owner.Content, Margin = new Thickness(3),
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
            border.Bind(Border.BackgroundProperty, new Avalonia.Data.Binding("Background") { Source = owner });
            border.Bind(Border.BorderBrushProperty, new Avalonia.Data.Binding("BorderBrush") { Source = owner });
            return border;
        });
        void RefreshVisual()
        {
            // Disabled buttons fade to 30% opacity.
            button.Opacity = button.IsEffectivelyEnabled ? 1 : 0.30;
            // Toggles keep the checked-state colours set in Toggle instead of hover colours.
            if (button is not ToggleButton)
                button.Background = Brush.Parse(button.IsPointerOver ? "#2d414e" : "#192730");
        }
        button.PropertyChanged += (_, e) => { if (e.Property.Name is "IsEffectivelyEnabled" or "IsEnabled" or "IsPointerOver") RefreshVisual(); };
        RefreshVisual();
    }

    public static ToggleButton Toggle(string name, object icon, string tooltip, bool initial = false)
    {
        var button = new ToggleButton { IsChecked = initial };
        // Compact sets a text glyph, so the icon is assigned afterwards to replace it.
        Compact(button, name, "", tooltip);
        button.Content = icon;
        void RefreshColors() {
            var active = button.IsChecked == true;
            button.Background = Brush.Parse(active ? "#344128" : "#192730");
            button.BorderBrush = Brush.Parse(active ? "#93b743" : "#354650");
            button.Foreground = Brush.Parse(active ? "#d3f878" : "#8fa4b0");
        }
        // Colours follow IsChecked; they are applied once now so the initial state shows.
        button.PropertyChanged += (_, e) => { if (e.Property == ToggleButton.IsCheckedProperty) RefreshColors(); };
        RefreshColors();
        return button;
    }

    public static Control History(string title, Button undo, Button redo)
    {
        Compact(undo, "Undo" + title, "↶", Loc.T("Ui.Undo_4988E9") + title);
        Compact(redo, "Redo" + title, "↷", Loc.T("Ui.Redo_3E012E") + title);
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, Children = { undo, redo } };
    }

    /// <summary>Gathers the given restore commands into a drop-down menu button.</summary>
    public static Button Restore(params Button[] commands)
    {
        var button = new Button { Name = "RestoreMenu", Content = Loc.T("Ui.Restore_4DAC0C"), Height = 28, MinHeight = 0, Padding = new Thickness(9, 3), FontSize = 12 };
        // Each menu item raises the matching command's Click event, so the commands need not be
        // shown anywhere.
        var menu = new ContextMenu { ItemsSource = commands.Select(command =>
        {
            var item = new MenuItem { Header = command.Content };
            item.Click += (_, _) => command.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            return item;
        }).ToArray() };
        // A left click opens the same menu as a right click.
        button.Click += (_, _) => menu.Open(button);
        button.ContextMenu = menu;
        ToolTip.SetTip(button, Loc.T("Ui.RestoreAutomaticINOUTOrVolume_359FA0"));
        return button;
    }

    /// <summary>
    /// Turns a detailed status into a short label, and the order of checks matters: null or blank
    /// gives Ready, known prefixes map to fixed texts, and anything else is cut at the first '·'.
    /// </summary>
    public static string UserStatus(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return Loc.T("Ui.Ready");
        if (detail.StartsWith("Project ")) return Loc.T("Ui.ClickTheTimelineLToAddALabel");
        // "IN · 1:02" shows as "IN" plus the adjusting-position text.
        if (detail.StartsWith("IN ·") || detail.StartsWith("OUT ·")) return detail.Split('·')[0].Trim() + Loc.T("Ui.AdjustingPosition");
        if (detail.StartsWith("BPM ") && detail.Contains(Loc.T("Ui.Position"))) return Loc.T("Ui.AdjustingBPM");
        if (detail.StartsWith(Loc.T("Ui.AudioUnavailable"))) return Loc.T("Ui.AudioUnavailable");
        // Keeps only the part before the first ':' of a could-not message.
        if (detail.StartsWith(Loc.T("Ui.CouldNot"))) return detail.Split(':')[0];
        return detail.Split('·')[0].Trim();
    }
}
