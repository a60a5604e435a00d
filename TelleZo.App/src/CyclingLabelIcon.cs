/*
 * Draws a small cyclist icon. It strokes a circle and lines with a pen, then fills a hub dot and
 * the static Rider path with the accent brush. Rider is parsed once and shared by every instance.
 */
using Avalonia;
using Avalonia.Media;

namespace TelleZo.App;

/// <summary>Vector cyclist icon.</summary>
public sealed class CyclingLabelIcon : Avalonia.Controls.Control
{
    private static readonly Geometry Rider = Geometry.Parse("M15,1 A2.4,2.4 0 1 1 15,5.8 A2.4,2.4 0 1 1 15,1 M11,5.1 Q12,4.8 13,6 L16,9.1 L19.1,10 Q20,10.3 19.5,11.4 Q19.2,12 18.2,11.8 L15.2,11 Q14.7,10.9 14.2,10.3 L11.4,7.9 L8.6,10.6 L12,12 Q13.3,12.6 12.6,14 L9,19 L10.4,19.7 Q11.2,20.3 10.5,21 L7.2,21 Q5.9,20.8 6.6,19.4 L9.3,14.3 L6.2,13 Q4.8,12.4 5.6,10.9 L9.4,6.1 Q10.1,5.3 11,5.1 Z");
    public CyclingLabelIcon()
    {
        Width = 24;
        Height = 24;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Design coordinates span 24 wide and 26 tall, since the lowest line sits at y 25. At the
        // default 24×24 bounds the vertical scale is 24/26, which puts that line near y 23.1. The
        // disposed state pops the transform when Render returns.
        using var state = context.PushTransform(Matrix.CreateScale(Bounds.Width / 24, Bounds.Height / 26));
        var accent = Brush.Parse("#b6ef32");
        var pen = new Pen(Brush.Parse("#5fae26"), 1.6, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        context.DrawEllipse(null, pen, new Point(18, 19.5), 4.4, 4.4);
        context.DrawLine(pen, new Point(3,25), new Point(22,25));
        context.DrawLine(pen, new Point(4,25), new Point(8,20));
        context.DrawLine(pen, new Point(8,20), new Point(18,19.5));
        context.DrawLine(pen, new Point(7,20), new Point(4.5,14));
        context.DrawLine(pen, new Point(3,14), new Point(6.5,14));
        context.DrawLine(pen, new Point(18,15), new Point(19.5,12));
        context.DrawLine(pen, new Point(19.5,12), new Point(22,9));
        context.DrawEllipse(accent, null, new Point(18,19.5), 1, 1);
        context.DrawGeometry(accent, null, Rider);
    }
}
