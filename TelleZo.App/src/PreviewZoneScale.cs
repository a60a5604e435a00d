/*
 * Draws the labels Z1 to Z6 in white beside a 1600 by 500 area that is scaled uniformly and
 * centred in the control, with Z1 at the bottom.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
namespace TelleZo.App;
public sealed class PreviewZoneScale : Control
{
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The smaller ratio keeps the whole area visible; for example, 800 by 500 bounds give a
        // scale of 0.5.
        var scale = Math.Min(Bounds.Width / 1600.0, Bounds.Height / 500.0);
        var left = (Bounds.Width - 1600.0 * scale) / 2.0;
        var top = (Bounds.Height - 500.0 * scale) / 2.0;
        for (var i = 1; i <= 6; i++)
        {
            var formattedText = new FormattedText(textToFormat: "Z" + i, culture: CultureInfo.InvariantCulture, flowDirection: FlowDirection.LeftToRight, typeface: new Typeface("Segoe UI", FontStyle.Normal, FontWeight.SemiBold), emSize: 14.0, foreground: Brushes.White);
            // Labels are 100 units apart, so Z6 sits at the top edge and Z1 at the bottom edge.
            var y = top + (6 - i) * 100.0 * scale;
            // Each label ends 10 pixels left of the area and is centred vertically on its line.
            context.DrawText(formattedText, new Point(left - formattedText.Width - 10.0, y - formattedText.Height / 2.0));
        }
    }
}
