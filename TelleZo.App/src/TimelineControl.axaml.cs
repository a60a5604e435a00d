/*
 * Draws the per-song layers of the timeline: the volume curve with its transition and manual
 * automation points, the waveform, the beat grid, the in/out markers and the label of the active
 * point. DrawVolume gathers the times where the gain can change, evaluates the combined manual and
 * transition gain at each, joins the samples with lines, then places the editable points on that
 * same curve. Pending edits held in projection and preview fields replace stored values while
 * drawing, so an edit in progress is shown before it is applied. The out-marker badge geometry is
 * shared with its hit test through OutBadgeLeft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TelleZo.Analyzer;
using TelleZo.Core;
using TelleZo.Localization;
using TelleZo.Platform;

namespace TelleZo.App;
public sealed partial class TimelineControl:Control
{
 /// <summary>
 /// Draws one song's volume curve inside its lane. When a volume segment preview exists, its layout
 /// and that song's data are used instead of the current ones, so a dragged segment is drawn at its
 /// previewed gains.
 /// </summary>
 void DrawVolume(DrawingContext context, TimelineLayout layout,TimelineLayout coordinates,int songIndex,double width,TimelineSong song)
 {
  var songStartSec=song.ProjectStartSeconds;
  var songEndSec=song.ProjectEndSeconds;
  // The song's project span is read before any swap, so the clip and the point filters still
  // follow the song's current on-screen extent.
  var displayLayout=volumeSegmentPreview;
  if(displayLayout is not null)
  {
   layout=displayLayout;
   song=song with{Song=layout.Songs[songIndex].Song};
  }
  song=layout.VolumeSong(song);
 // Clips to the song's span plus 3 px on each side, so point markers at the edges are not cut in
 // half.
 using(context.PushClip(new(coordinates.TimeToX(songStartSec,width)-3,LaneTop(song.Lane),Math.Max(0,coordinates.TimeToX(songEndSec,width)-coordinates.TimeToX(songStartSec,width))+6,LaneHeight(song.Lane))))
 {
  // The curve runs between 22 px below the lane top and 22 px above its bottom, and unity gain is
  // at most 42 px tall. For a 100 px lane that gap is 56 px, so amplitude is 42; for a 40 px lane
  // it would be −4 and is raised to 12.
  double top=LaneTop(song.Lane)+22,baseY=LaneTop(song.Lane)+LaneHeight(song.Lane)-22,amplitude=Math.Max(12,Math.Min(42,baseY-top));
  var sampleInOutPreview=PreviewLine;
  var automation=ProjectedManualPoints(song);
  var points=TimelineTransitionVolumeCurve.PointsForSong(layout,songIndex,transitionVolumeProjection,sampleInOutPreview);
  // Sample times are collected wherever the gain can bend, so straight segments between them
  // follow the curve exactly.
  var set=new List<double>{song.ProjectStartSeconds,song.ProjectEndSeconds,song.InSeconds,song.OutSeconds};
  set.AddRange(automation.Select(point=>TimelineVisualMetrics.ProjectTimeAtSourceTime(song,point.SourceTimeSeconds)));
  set.AddRange(points.Select(point=>point.ProjectSeconds));
  AddTransitionSamples(layout,songIndex,set,sampleInOutPreview);
  var outVolume=((sampleInOutPreview?.EditedTransitionId is null?sampleInOutPreview?.VolumeLayout:null)??layout).PlannedOutVolume;
  if(outVolume is{} volume&&songIndex==volume.SongIndex)
  {
   // Envelope positions are in 32nds of the window: with 8 window beats, RelativeBeat 16 lands 4
   // beats after StartBeat.
   foreach(var point in volume.Envelope.Points)set.Add(volume.Clock.TimeAtBeat(volume.StartBeat+(point.RelativeBeat*volume.WindowBeats/32)));
   // When two envelope points share a beat, an extra sample one 48 kHz sample earlier keeps the
   // jump nearly vertical instead of sloping from the previous sample.
   foreach(var duplicate in volume.Envelope.Points.GroupBy(point=>point.RelativeBeat).Where(group=>group.Count()>1))set.Add(volume.Clock.TimeAtBeat(volume.StartBeat+(duplicate.Key*volume.WindowBeats/32))-(1.0/48000));
   for(int beat=0;beat<=volume.WindowBeats;beat++)set.Add(volume.Clock.TimeAtBeat(volume.StartBeat+beat));
   set.Add(volume.EndSeconds-(1.0/48000));
  }
  // Non-finite times are dropped and duplicates merged. Each remaining time becomes an x position
  // and a gain: manual automation at the matching source time times the automatic transition gain.
  var grid=set.Where(double.IsFinite).Distinct().Order().Select(t=>(x:coordinates.TimeToX(t,width),p:TimelineVolumeCurve.GainAt(automation,TimelineVisualMetrics.SourceTimeAtProjectTime(song,t),song.DurationSeconds)*TimelineTransitionGain.AutomaticGain(layout,songIndex,t,transitionVolumeProjection,sampleInOutPreview))).ToArray();
  var pen=new Pen(new SolidColorBrush(LightWaveforms?Color.Parse("#0875b4"):Color.FromArgb(220,39,155,218),1),1.35);
  // Consecutive samples are joined by straight lines at their curve height.
  void LineSegments(DrawingContext target,IEnumerable<(double x,double p)> samples,IPen stroke)
  {
   (double x,double p)? last=null;
   foreach(var sample in samples){if(last is{} a)target.DrawLine(stroke,new Point(a.x,baseY-a.p*amplitude),new Point(sample.x,baseY-sample.p*amplitude));last=sample;}
  }
  LineSegments(context,grid,pen);
  DrawFinalVolume(context,layout,coordinates,songIndex,width);
  // A segment being dragged takes precedence over a hovered one. The thicker overlay redraws only
  // the grid samples whose x lies inside that line's time range.
  var highlighted=volumeSegmentDrag?.Line??hoverVolumeLine;
  if(highlighted?.Song.Song.InstanceId==song.Song.InstanceId)
  LineSegments(context,grid.Where(p=>p.x>=coordinates.TimeToX(highlighted.Start,width)&&p.x<=coordinates.TimeToX(highlighted.End,width)),new Pen(new SolidColorBrush(LightWaveforms?Color.Parse("#005786"):Color.FromRgb(91,196,251),1),2.3));
  // Transition points are drawn only for songs after the first and only inside the song's project
  // span.
  foreach(var p in points.Where(p=>songIndex>0&&p.ProjectSeconds>=song.ProjectStartSeconds&&p.ProjectSeconds<=song.ProjectEndSeconds))
  {
   // The marker sits on the drawn curve, as the hit test expects: the point gain scaled by the
   // manual automation at its source time and by the companion gain.
   double value=TimelineVolumeCurve.GainAt(automation,p.SourceTimeSeconds,song.DurationSeconds)*p.Gain*TimelineTransitionGain.CompanionGain(layout,songIndex,p.Side,p.ProjectSeconds,transitionVolumeProjection,sampleInOutPreview);
   DrawPoint(context,coordinates.TimeToX(p.ProjectSeconds,width),baseY-value*amplitude,selectedTransitionPointId==p.PointId||transitionVolumeProjection?.PointId==p.PointId||transitionVolumeProjection?.SegmentGains?.ContainsKey(p.PointId)==true,hoverTransitionPointId==p.PointId,transitionVolumeProjection?.PointId==p.PointId,p.ProjectSeconds,transitionVolumeProjection?.PointId==p.PointId?transitionVolumeProjection.Gain:p.Gain);
  }
  foreach(var point in automation)
  {
  var time=TimelineVisualMetrics.ProjectTimeAtSourceTime(song,point.SourceTimeSeconds);
  if(time<song.ProjectStartSeconds||time>song.ProjectEndSeconds)continue;
  // Manual points are placed at their gain scaled by the transition fades, as the hit test expects.
  double value=TimelineTransitionGain.AutomaticGain(layout,songIndex,time,transitionVolumeProjection,sampleInOutPreview)*point.Gain;
  DrawPoint(context,coordinates.TimeToX(time,width),baseY-value*amplitude,selectedManualPointId==point.Id||manualVolumeProjection?.PointId==point.Id||manualVolumeProjection?.SegmentGains?.ContainsKey(point.Id)==true,hoverManualPointId==point.Id,manualVolumeProjection?.PointId==point.Id,time,point.Gain);
  }
 }
 }
 /// <summary>
 /// Returns the song's manual volume points with any pending manual edit applied, sorted by source
 /// time. A point with a segment gain keeps its time and takes that gain, and this is checked
 /// before the single-point edit, which moves the point and sets its gain. Songs other than the
 /// edited one get their stored automation unchanged.
 /// </summary>
 IReadOnlyList<VolumeAutomationPoint> ProjectedManualPoints(TimelineSong song)
 {
 var points=manualVolumeProjection?.SongInstanceId==song.Song.InstanceId?manualVolumeProjection.SegmentPoints??song.Song.VolumeAutomation:song.Song.VolumeAutomation;
 return points.Select(point=>manualVolumeProjection?.SongInstanceId==song.Song.InstanceId&&(manualVolumeProjection.SegmentGains?.TryGetValue(point.Id,out var gain)??false)?point with{Gain=gain}:manualVolumeProjection?.SongInstanceId==song.Song.InstanceId&&manualVolumeProjection.PointId==point.Id?point with{SourceTimeSeconds=manualVolumeProjection.SourceTimeSeconds,Gain=manualVolumeProjection.Gain}:point).OrderBy(point=>point.SourceTimeSeconds).ToArray();
 }
 /// <summary>
 /// Adds sample times around the song's transition points: its incoming transition is index
 /// songIndex−1 and its outgoing one is index songIndex. The first song has no incoming transition,
 /// and a song with no transition at its own index has no outgoing one.
 /// </summary>
 void AddTransitionSamples(TimelineLayout layout,int songIndex,List<double> destination,InOutLinePreview? inOutPreview=null)
 {
  if(songIndex>0)Add(songIndex-1,TransitionVolumeSide.Incoming);
  if(songIndex<layout.Transitions.Count)Add(songIndex,TransitionVolumeSide.Outgoing);
  void Add(int transitionIndex,TransitionVolumeSide side)
  {
   foreach(var point in TimelineTransitionVolumeCurve.Points(layout,transitionIndex,side,transitionVolumeProjection,inOutPreview))
   {
    // Samples one 48 kHz sample before and after each point, so a gain step at the point is drawn
    // as an edge rather than a slope to the next sample.
    destination.Add(point.ProjectSeconds-(1.0/48000));
    destination.Add(point.ProjectSeconds);
    destination.Add(point.ProjectSeconds+(1.0/48000));
   }
  }
 }
 /// <summary>
 /// Draws the waveform one pixel column at a time from ceil(x0) to x1, clipped to the control
 /// width, then dims the parts before In and after Out. Nothing is drawn, not even the dimming,
 /// when the song has no peaks.
 /// </summary>
 void DrawWaveform(DrawingContext context,TimelineLayout layout,TimelineSong song,double x0,double x1,double y,double waveTop,double baseY,double amplitude,double width)
 {
  var focused=layout.SelectedSongInstanceId==song.Song.InstanceId;
  if(song.Waveform.Peaks.Length==0)return;
  // Pen tables come in groups of three, plain, under-contrast and over-contrast; the focused song
  // uses the second group, starting at index 3.
  int tint=focused?3:0;
  var rhythmicAccent=RhythmicAccentEnabled?new RhythmicWaveformAccent(song.Song.BeatGrid):null;
  var normalization=Math.Max(1,Math.Min(amplitude*1.5,baseY-waveTop));
  Point? previous=null;
  for(double x=Math.Max(0,Math.Ceiling(x0));x<Math.Min(width,x1);x++)
  {
  var t0=TimelineVisualMetrics.SourceTimeAtProjectTime(song,layout.XToTime(x,width));
  var t1=TimelineVisualMetrics.SourceTimeAtProjectTime(song,layout.XToTime(x+1,width));
  int accentStep=(int)Math.Round(1000*(rhythmicAccent?.BrightnessAt(t0,t1-t0)??0));
  var pens=LightWaveforms?LightWaveformPens:WaveformPens;var penRaw=pens[tint][accentStep];
   var penUnderConRaw=pens[tint+1][accentStep];
   var penOverConRaw=pens[tint+2][accentStep];
  // The column's source-time range is mapped to peak indices, with b never below a, so each column
  // samples at least one peak.
  int a=Math.Clamp((int)(t0/song.DurationSeconds*song.Waveform.Peaks.Length),0,song.Waveform.Peaks.Length-1);
  int b=Math.Clamp((int)(t1/song.DurationSeconds*song.Waveform.Peaks.Length),a,song.Waveform.Peaks.Length-1);
  var e=WaveformEnvelope.Sample(song.Waveform.Peaks,a,b);
  // The comparison window reaches about 35 ms of peaks past each side, at least one peak. For a
  // 200 s song with 20000 peaks that is (int)3.5 = 3.
  int n=Math.Max(1,(int)(0.035/song.DurationSeconds*song.Waveform.Peaks.Length));
  var neighbourhood=WaveformEnvelope.Sample(song.Waveform.Peaks,a-n,b+n);
  double yResult=TimelineVisualMetrics.CompactPeak((float)e.DisplayAmplitude);
  var p=new Point(x,baseY-yResult*normalization);var q=new Point(x,baseY);
  context.DrawLine(penRaw,p,q);
  // The outline between column tops uses the over-contrast pen where this column's peak exceeds
  // 1.3 times the local density, which marks transients.
  var pen=e.Peak>neighbourhood.Density*1.3?penOverConRaw:penUnderConRaw;
  if(previous is{} last)context.DrawLine(pen,last,p);
  previous=p;
  }
  double inX=layout.TimeToX(song.InSeconds,width),outX=layout.TimeToX(song.OutSeconds,width);
  var dim=new SolidColorBrush(Color.FromArgb(LightWaveforms?(byte)24:(byte)100,8,14,19),1);
  context.FillRectangle(dim,new(x0,waveTop,Math.Max(0,inX-x0),baseY-waveTop+1));
  context.FillRectangle(dim,new(outX,waveTop,Math.Max(0,x1-outX),baseY-waveTop+1));
 }
 /// <summary>
 /// Draws beat lines for the song's on-screen beats. They are ranked manual master, master, phrase
 /// start, downbeat, then plain beat, and lesser lines are thinned when crowded.
 /// </summary>
 void DrawBeatGrid(DrawingContext context,TimelineLayout layout,TimelineSong song,double y,double baseY,double width)
 {
  var grid=song.Song.BeatGrid;
  var majorBeats=grid.MasterBeats.Select(master=>master.BeatIndex).ToHashSet();
  var phrases=grid.PhraseStartIndices.ToHashSet();
  var downbeats=grid.DownbeatIndices.ToHashSet();
  double lastLabel=double.NegativeInfinity;
  foreach(var beat in grid.Beats)
  {
   double t=TimelineVisualMetrics.ProjectTimeAtSourceTime(song,beat.SourceTime.TotalSeconds);
   double x=layout.TimeToX(t,width);
   bool major=majorBeats.Contains(beat.Index);
   if(x<0||x>width)continue;
   bool manual=grid.ManualMasterBeatIndex==beat.Index;
   bool phrase=!major&&phrases.Contains(beat.Index);
   bool downbeat=!major&&!phrase&&downbeats.Contains(beat.Index);
   // Pixels per beat at the song's original BPM: at 100 px/s and 128 BPM that is about 46.9 px.
   // With one beat or none it is 0.
   double beatPx=grid.Beats.Count<=1?0:layout.PixelsPerSecond(width)*60/song.Song.OriginalBpm;
   // Plain beats are skipped when beats are under 7 px apart or within 5 px of the last drawn
   // line. Every non-master line is skipped within 2 px of it. Master beats are never thinned.
   if(!major&&!phrase&&!downbeat&&(beatPx<7||x-lastLabel<5))continue;
   if(!major&&x-lastLabel<2)continue;
   lastLabel=x;
   var color=manual?Color.FromArgb(235,214,255,102):major?Color.FromArgb(125,199,239,85):phrase?Color.FromArgb(72,235,184,76):downbeat?Color.FromArgb(65,185,212,226):Color.FromArgb(25,220,235,245);
   if(LightWaveforms)
   {
   color=manual?Color.Parse("#466c08"):major?Color.Parse("#688728"):phrase?Color.FromArgb(155,133,92,15):downbeat?Color.FromArgb(100,58,68,76):Color.FromArgb(50,58,68,76);
   }
   double thick=manual?1.8:major?1.15:phrase?.75:downbeat?.65:.4;
   context.DrawLine(new Pen(new SolidColorBrush(color,1),thick),new Point(x,y+7),new Point(x,baseY));
   if(major)context.FillRectangle(new SolidColorBrush(LightWaveforms?color:(manual?Color.FromArgb(255,214,255,102):Color.FromArgb(220,199,239,85)),1),new(x-(manual?3:2),y+(manual?3:4),manual?6:4,manual?6:4));
  }
 }
 /// <summary>
 /// Draws the In and Out marker lines with their badges for a song shown in the layout's visible
 /// songs. An in/out preview for this song replaces the position on its side and adds a beat label
 /// under it.
 /// </summary>
 void DrawInOut(DrawingContext context,TimelineLayout layout,TimelineSong song,double waveTop,double baseY,double width,bool showIn,bool showOut)
 {
 var visibleInstance=layout.VisibleSongs.Where(s=>s.Song.InstanceId==song.Song.InstanceId).ToArray();
 if(visibleInstance.Length==0)return;
 showIn&=song.InMarkerVisible;showOut&=song.OutMarkerVisible;
  var preview=PreviewLine?.SongInstanceId==song.Song.InstanceId?PreviewLine:null;
  double inX=layout.TimeToX(preview?.Side==TransitionSide.In?preview.ProjectSeconds:song.InSeconds,width),outX=layout.TimeToX(preview?.Side==TransitionSide.Out?preview.ProjectSeconds:song.OutMarkerSeconds,width);
  var orange=new SolidColorBrush(Color.Parse("#ff9f43"),1);var pen=new Pen(LightWaveforms?Brush.Parse("#a7540d"):orange,1.25);
  if(showIn)context.DrawLine(pen,new Point(inX,waveTop-6),new Point(inX,baseY+2));if(showOut)context.DrawLine(pen,new Point(outX,waveTop-6),new Point(outX,baseY+2));
  double inLeft=inX-5,outLeft=OutBadgeLeft(outX);
  if(showIn)context.FillRectangle(orange,new Rect(inLeft,waveTop-6.5,10,6.5),1.5f);
  if(showOut)context.FillRectangle(orange,new(outLeft,baseY+2,11,6.5),1.5f);
  if(showIn)context.DrawText(new FormattedText("IN",System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typeface.Default,4.5,Brush.Parse("#17232c")),new Point(inLeft+2.5,waveTop-6));
  var outText=new FormattedText("OUT",System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typeface.Default,4.5,Brush.Parse("#17232c"));
  if(showOut)context.DrawText(outText,new Point(outLeft+(11-outText.Width)/2,baseY+2.5));
  if(preview is not null)
  {
   // A negative candidate beat index marks a free position that is not snapped to the grid.
   var label=new FormattedText(preview.Candidate.BeatIndex<0?Loc.T("Ui.Free"):Loc.T("Ui.Beat0Master1",preview.Candidate.BeatIndex,preview.Candidate.MasterBeatIndex),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typeface.Default,10,orange);
   context.DrawText(label,new Point(layout.TimeToX(preview.ProjectSeconds,width)+5,baseY+12));
  }
 }
 /// <summary>
 /// Centres the 11 px wide out badge on the marker. Drawing and hit testing both call this, so they
 /// stay aligned.
 /// </summary>
 static double OutBadgeLeft(double outX)=>outX-5.5;
 bool HitOutBadge(TimelineSong song,Point pointer)
 {
  if(!song.OutMarkerVisible)return false;
  var layout=Layout!;
  // The badge top is 20 px above the lane bottom. That matches baseY+2 in DrawInOut when baseY
  // sits 22 px above the lane bottom, as in DrawVolume.
  double outLeft=OutBadgeLeft(layout.TimeToX(song.OutMarkerSeconds,Bounds.Width)),y=LaneTop(song.Lane)+LaneHeight(song.Lane)-20;
  // The badge is 11 × 6.5 px, grown by 3 px on each side to make it easier to hit.
  return new Rect(outLeft,y,11,6.5).Inflate(3).Contains(pointer);
 }
 void DrawPoint(DrawingContext context,double x,double y,bool selected,bool hover,bool active,double projectSeconds,double gain)
 {
 // Active and selected points are 5 px in radius, hovered ones 4.2 and others 3.2. Only an active
 // point gets the time and gain label.
 double radius=active||selected?5:hover?4.2:3.2;
 var fill=new SolidColorBrush(active||selected?Color.Parse("#79cfff"):hover?Color.Parse("#51b8ed"):Color.Parse("#279bda"),1);
 context.DrawEllipse(fill,new Pen(new SolidColorBrush(LightWaveforms?Color.Parse("#084c78"):Color.FromArgb(220,225,244,252),1),.9),new Point(x,y),radius,radius);
 if(!active)return;
 // Gain is shown in decibels, 20·log10(gain): 0.5 gives −6.0 dB and 2 gives +6.0. Gains at or
 // below 0.00001 are shown as −∞.
 string db=gain<=.00001?"−∞ dB":$"{20*Math.Log10(gain):+0.0;-0.0;0.0} dB";
 var label=new FormattedText($"{TimeSpan.FromSeconds(Math.Max(0,projectSeconds)):mm\\:ss\\.fff}  {db}",System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,Typeface.Default,12,Brushes.White);
 context.FillRectangle(new SolidColorBrush(Color.FromArgb(225,24,31,38),1),new(x+8,y-23,label.Width+12,label.Height+6),4);
 context.DrawText(label,new Point(x+14,y-20));
  }
}
