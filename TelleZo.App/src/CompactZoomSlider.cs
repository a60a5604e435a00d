/*
 * A horizontal slider that replaces its theme template with a code-built one: a rounded groove
 * border plus a PART_Track whose thumb has its own gradient template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TelleZo.App;

public sealed class CompactZoomSlider : Slider
{
    public CompactZoomSlider()
    {
        Width = 110;
        Height = 24;
        // Set locally, so a style-supplied minimum height cannot stretch the 24-pixel control.
        MinHeight = 0d;
        Template = new FuncControlTemplate<Slider>((owner, names) =>
        {
            var root = new Grid();
            // The groove is added first and inset 5 pixels on each side, so the track added later
            // sits above it in the same Grid cell.
            root.Children.Add(new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = Brush.Parse("#0b1218"),
                BorderBrush = Brush.Parse("#34434e"),
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("inset 0 1 2 0 #70000000"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(5,0)
            });
            var track = new Track { Name = "PART_Track", Orientation = Avalonia.Layout.Orientation.Horizontal };
            track.Thumb = new Thumb
            {
                Width = 16,
                Height = 12,
                MinWidth = 0,
                MinHeight = 0,
                Template = new FuncControlTemplate<Thumb>((_, __) => new Border
                {
                    CornerRadius = new CornerRadius(6),
                    BorderBrush = Brush.Parse("#7a8790"),
                    BorderThickness = new Thickness(1),
                    BoxShadow = BoxShadows.Parse("0 1 2 0 #80000000"),
                    Background = new LinearGradientBrush { StartPoint = new RelativePoint(0,0,RelativeUnit.Relative), EndPoint = new RelativePoint(0,1,RelativeUnit.Relative),
                        GradientStops = { new GradientStop(Color.Parse("#6e7c87"),0), new GradientStop(Color.Parse("#394650"),1) } }
                })
            };
            // Slider looks up its track by the PART_Track name when the template is applied.
            // Registering it in the template's name scope is what connects dragging and clicking
            // to the control.
            names.Register("PART_Track", track);
            track.Bind(Track.MinimumProperty, new Avalonia.Data.Binding("Minimum") { Source = owner });
            track.Bind(Track.MaximumProperty, new Avalonia.Data.Binding("Maximum") { Source = owner });
            // Minimum and Maximum only flow into the track, while Value is two-way so thumb drags
            // write back to the slider.
            track.Bind(Track.ValueProperty, new Avalonia.Data.Binding("Value") { Source = owner, Mode = Avalonia.Data.BindingMode.TwoWay });
            root.Children.Add(track);
            return root;
        });
    }
}
