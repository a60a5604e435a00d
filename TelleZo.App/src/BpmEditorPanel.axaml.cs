/*
 * Builds a compact editor for one BPM value, with a text box, minus and plus stepper buttons,
 * optional delete, cancel and save. The panel never closes itself. It reports through Completed,
 * passing the value on save and null on cancel or Escape, and through DeleteRequested. All
 * validation goes through TryValue, so save and the steppers share the 40–240 rule.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TelleZo.Localization;
using System.Globalization;

namespace TelleZo.App;

public sealed class BpmEditorPanel : Border
{
    public TextBox Input { get; }
    public event Action<double?>? Completed;
    public event Action? DeleteRequested;

    public BpmEditorPanel(double initial, string title, bool allowDelete)
    {
        Name = "BpmEditor"; Width = 188; Padding = new Thickness(8); Background = Brush("#18252e"); BorderBrush = Brush("#354b5a"); BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(8);
        var panel = new StackPanel { Spacing = 6 }; Child = panel;
        panel.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brush("#e5eef4") });

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,24") };
        // The initial value uses Loc.Culture with up to two decimals, so 128.5 may show as
        // "128,5". TryValue turns commas into dots, so either form parses back.
        Input = new TextBox { Name = "BpmValue", Text = initial.ToString("0.##", Loc.Culture), FontSize = 18, Padding = new Thickness(5, 3), Background = Brush("#101b24"), Foreground = Brush("#d7ed95"), BorderBrush = Brush("#456475"), MinHeight = 30 };
        var focusBorder = new Border { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), Child = Input };
        Input.GotFocus += (_, _) => focusBorder.BorderBrush = Brush("#b6d84a");
        Input.LostFocus += (_, _) => focusBorder.BorderBrush = Brushes.Transparent;
        grid.Children.Add(focusBorder);
        // Iteration 0 builds the minus button in column 1 and iteration 1 the plus button in
        // column 2. Each click handler captures its own delta.
        for (var i = 0; i < 2; i++)
        {
            var delta = i == 0 ? -1 : 1;
            var button = Button(i == 0 ? "−" : "+"); button.Padding = new Thickness(4); Grid.SetColumn(button, i + 1); grid.Children.Add(button);
            ToolTip.SetTip(button, delta < 0 ? Loc.T("Ui.DecreaseBPM") : Loc.T("Ui.IncreaseBPM"));
            // Steps only from valid text, then clamps: 239.5 + 1 becomes 240, and 40 − 1 stays 40.
            // Invalid text is left unchanged.
            button.Click += (_, _) => { if (TryValue(out var value)) Input.Text = Math.Clamp(value + delta, 40, 240).ToString("0.##", Loc.Culture); };
        }
        panel.Children.Add(grid);
        ToolTip.SetTip(Input, Loc.T("Ui.40240BPMEnterSavesEscCancels"));
        var hint = new TextBlock { IsVisible = false, FontSize = 10, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#eaa7a7") };
        panel.Children.Add(hint);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Right };
        if (allowDelete)
        {
            var delete = Button(Loc.T("Ui.Delete")); delete.Foreground = Brush("#eaa7a7");
            delete.Click += (_, _) => DeleteRequested?.Invoke(); actions.Children.Add(delete);
        }
        var cancel = Button(Loc.T("Ui.Cancel")); cancel.Click += (_, _) => Completed?.Invoke(null); actions.Children.Add(cancel);
        var confirm = Button(Loc.T("Ui.Save")); confirm.Background = Brush("#b6d84a"); confirm.Foreground = Brush("#152018"); actions.Children.Add(confirm);
        panel.Children.Add(actions);
        void Confirm()
        {
            // On invalid input Completed is not raised. The hint appears and focus returns to the
            // text box for correction.
            if (TryValue(out var value)) Completed?.Invoke(value);
            else { hint.Text = Loc.T("Ui.EnterABPMBetween40And240"); hint.IsVisible = true; Input.Focus(); }
        }
        confirm.Click += (_, _) => Confirm();
        // Tunnel routing lets the panel see Enter and Escape before the text box does. Marking
        // them handled stops further processing.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Enter) { Confirm(); e.Handled = true; } else if (e.Key == Key.Escape) { Completed?.Invoke(null); e.Handled = true; } }, RoutingStrategies.Tunnel);
        // Tab cycles within the panel instead of leaving it.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
    }

    /// <summary>
    /// For example, "120,5" becomes "120.5" and parses as 120.5, which is valid. NaN, infinities
    /// and values like 39.9 or 240.1 fail, and the range bounds are inclusive.
    /// </summary>
    private bool TryValue(out double value) =>
        double.TryParse(Input.Text?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value) && value >= 40 && value <= 240;

    private static SolidColorBrush Brush(string color) => new(Color.Parse(color));
    private static Button Button(string text) => new() { Content = text, FontSize = 11, MinHeight = 26, Padding = new Thickness(5, 3), Background = Brush("#263946"), Foreground = Brush("#d9e4eb"), CornerRadius = new CornerRadius(4) };
}
