using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TelleZo.Localization;

namespace TelleZo.App;

/// <summary>
/// The export indicator beside the MP3 button: the current phase, a busy bar and a cancel button.
/// It is hidden until the first export begins and keeps the last outcome afterwards.
/// </summary>
public sealed class ExportProgressControl : Border
{
    private readonly TextBlock phase = new() { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ProgressBar bar = new() { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 0 };
    private readonly Button cancel = new() { Name = "ExportCancel", Content = "×", Padding = new Thickness(6, 0), MinHeight = 0, VerticalAlignment = VerticalAlignment.Center };
    public event Action? CancelRequested;

    public ExportProgressControl()
    {
        Name = "ExportProgress"; IsVisible = false; Margin = new Thickness(5, 0);
        ToolTip.SetTip(cancel, Loc.T("Ui.Cancel"));
        cancel.Click += (_, _) => CancelRequested?.Invoke();
        var grid = new Grid { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto"), VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(phase); Grid.SetRow(bar, 1); grid.Children.Add(bar);
        Grid.SetColumn(cancel, 1); Grid.SetRowSpan(cancel, 2); grid.Children.Add(cancel);
        Child = grid;
    }

    public string Phase { set => phase.Text = value; }

    public void Begin()
    {
        IsVisible = true; cancel.IsEnabled = true; bar.IsIndeterminate = true;
        Phase = Loc.T("Export.Preparing");
    }

    /// <summary>Stops the busy bar (full on success, empty otherwise) and shows the outcome.</summary>
    public void Finish(string messageKey, bool success)
    {
        cancel.IsEnabled = false; bar.IsIndeterminate = false; bar.Value = success ? 1 : 0;
        Phase = Loc.T(messageKey);
    }
}
