/*
 * Builds a slim horizontal seek slider with its own template. A left press, caught in the tunnel
 * phase, starts scrubbing: it captures the pointer and moves Value to the pointer. While
 * scrubbing, pointer moves keep updating Value. On release the slider sets the final value,
 * releases capture and raises SeekCommitted. If capture is lost, scrubbing ends without a commit,
 * and IsScrubbing lets callers see a drag in progress.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TelleZo.App;

/// <summary>Compact seek slider that scrubs on a left press and reports when a seek is committed.</summary>
public sealed class LibraryPreviewSlider:Slider
{
    public bool IsScrubbing { get; private set; }

    public event Action? SeekCommitted;

    public LibraryPreviewSlider()
    {
        Name="LibraryPreviewSeek";
        Height=24;
        MinHeight=0;
        // The 10 px inset on each side matches the track margin and half the 20 px thumb. For
        // example, with width 220 and x 110, (110-10)/200 gives 0.5, the midpoint of
        // Minimum..Maximum. Max(1,…) keeps a zero width from dividing by zero.
        void PositionByPoint(Point point)=>Value=Minimum+Math.Clamp((point.X-10)/Math.Max(1,Bounds.Width-20),0,1)*(Maximum-Minimum);
        AddHandler(PointerPressedEvent,(_,e)=>
        {
            // Right, middle and other presses fall through to default handling.
            if(e.GetCurrentPoint(this).Properties.PointerUpdateKind!=PointerUpdateKind.LeftButtonPressed) return;
            IsScrubbing=true;
            PositionByPoint(e.GetPosition(this));
            e.Pointer.Capture(this);
            e.Handled=true;
        },RoutingStrategies.Tunnel);
        PointerMoved+=(_,e)=>
        {
            if(IsScrubbing)
            {
                PositionByPoint(e.GetPosition(this));
                e.Handled=true;
            }
        };
        PointerReleased+=(_,e)=>
        {
            if(IsScrubbing)
            {
                PositionByPoint(e.GetPosition(this));
                IsScrubbing=false;
                e.Pointer.Capture(null);
                SeekCommitted?.Invoke();
                e.Handled=true;
            }
        };
        // Losing capture ends the scrub without raising SeekCommitted.
        PointerCaptureLost+=(_,_)=>IsScrubbing=false;
        Template=new FuncControlTemplate<Slider>((owner,names)=>
        {
            var root=new Grid{Background=Brushes.Transparent};
            // The 2 px line uses the same 10 px side margin as the position mapping.
            root.Children.Add(new Border{Height=2,Margin=new Thickness(10,0),Background=Brush.Parse("#52636e"),VerticalAlignment=VerticalAlignment.Center});
            var thumb=new Thumb
            {
                Width=20,
                Height=24,
                MinWidth=0,
                MinHeight=0,
                Template=new FuncControlTemplate<Thumb>((_,_)=>new Border
                {
                    Background=Brushes.Transparent,
                    Child=new Border{Width=8,Height=8,CornerRadius=new CornerRadius(4),Background=Brush.Parse("#becbd1"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}
                })
            };
            var track=new Track{Name="PART_Track",Orientation=Orientation.Horizontal,Thumb=thumb};
            // The base Slider looks for a part named PART_Track, so the track is registered under
            // that name.
            names.Register("PART_Track",track);
            track.Bind(Track.MinimumProperty,new Avalonia.Data.Binding("Minimum"){Source=owner});
            track.Bind(Track.MaximumProperty,new Avalonia.Data.Binding("Maximum"){Source=owner});
            // Two-way binding writes the track's value back to the slider's Value.
            track.Bind(Track.ValueProperty,new Avalonia.Data.Binding("Value"){Source=owner,Mode=Avalonia.Data.BindingMode.TwoWay});
            root.Children.Add(track);
            return root;
        });
    }
}
