/*
 * Lays out one class playlist row, tagged with its song instance id, and draws playback progress
 * over it. A non-hit-testable overlay spans both columns and reads the row's progress on each
 * render. It draws a faint wash, a 3-pixel accent bar along the bottom and a 1-pixel vertical
 * marker at the progress edge.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace TelleZo.App;

/// <summary>
/// Progress is clamped to 0..1, so 1.4 stores 1. The overlay is only redrawn when the value
/// changes, and null hides all drawing. The overlay measures to zero so it never enlarges the row,
/// and the marker is clamped to width-1 so it stays visible at full progress.
/// </summary>
public sealed class ClassPlaylistRow:Grid{private double? playbackProgress;private readonly PlaybackOverlay overlay;private static readonly IBrush PlaybackWash=new SolidColorBrush(Color.FromArgb(0x19,0xc7,0xef,0x55));private static readonly IBrush PlaybackAccent=new SolidColorBrush(Color.Parse("#c7ef55"));public Guid SongInstanceId{get;}public double? PlaybackProgress=>playbackProgress;public ClassPlaylistRow(Guid songInstanceId){SongInstanceId=songInstanceId;overlay=new PlaybackOverlay(this){IsHitTestVisible=false};SetColumnSpan(overlay,2);Children.Add(overlay);}public void SetPlaybackProgress(double? progress){double? normalized=progress is null?null:Math.Clamp(progress.Value,0,1);if(playbackProgress==normalized)return;playbackProgress=normalized;overlay.InvalidateVisual();}private sealed class PlaybackOverlay:Control{private readonly ClassPlaylistRow owner;public PlaybackOverlay(ClassPlaylistRow row){owner=row;}protected override Size MeasureOverride(Size availableSize)=>default;public override void Render(DrawingContext context){if(owner.playbackProgress is not {} progress)return;double width=Bounds.Width*progress;context.FillRectangle(PlaybackWash,new Rect(Bounds.Size));context.FillRectangle(PlaybackAccent,new Rect(0,Math.Max(0,Bounds.Height-3),width,Math.Min(3,Bounds.Height)));context.FillRectangle(PlaybackAccent,new Rect(Math.Clamp(width,0,Math.Max(0,Bounds.Width-1)),0,1,Bounds.Height));}}}
