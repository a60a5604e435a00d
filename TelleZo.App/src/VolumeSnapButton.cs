/*
 * Toggle button with a path icon that starts switched on. Each change to IsChecked recolours the
 * icon, background and border and swaps the tooltip. The button dims to 0.3 opacity whenever it is
 * not effectively enabled.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Loc = TelleZo.Localization.Loc;

namespace TelleZo.App;

public sealed class VolumeSnapButton : ToggleButton
{
    /// <summary>
    /// Reusing the ToggleButton style key lets this subclass pick up the existing ToggleButton
    /// styles.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ToggleButton);

    public VolumeSnapButton()
    {
        Name = "VolumeSnapButton";
        Width = 30;
        Height = 28;
        MinHeight = 0;
        Padding = new Avalonia.Thickness(6);
        IsChecked = true;

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M2,2 L2,10 C2,20 18,20 18,10 L18,2 L13,2 L13,10 C13,14 7,14 7,10 L7,2 Z"),
            Stretch = Stretch.Uniform
        };
        Content = icon;
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsCheckedProperty)
                ApplyState();

            if (e.Property.Name is nameof(IsEnabled) or nameof(IsEffectivelyEnabled))
                Opacity = IsEffectivelyEnabled ? 1.0 : 0.3;
        };

        // Comparing with true makes an unset (null) state show the off look.
        void ApplyState()
        {
            icon.Fill = Brush.Parse(IsChecked == true ? "#72bcdf" : "#82949e");
            Background = Brush.Parse(IsChecked == true ? "#203848" : "#18242d");
            BorderBrush = Brush.Parse(IsChecked == true ? "#3e657a" : "#344550");
            ToolTip.SetTip(this, (IsChecked == true ? Loc.T("Ui.VolumeSnapOn") : Loc.T("Ui.VolumeSnapOff")) + Loc.T("Ui.HelpsPositionVolumePoints_777509"));
        }
        // IsChecked was set before the handler was attached, so the first paint has to be called
        // directly.
        ApplyState();

        StudioPresentation.MagnetTemplate(this);
        AutomationProperties.SetName(this, Loc.T("Ui.VolumeSnap_62E4EB"));
    }
}
