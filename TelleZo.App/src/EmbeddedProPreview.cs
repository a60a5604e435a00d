/*
 * Shows a rendered PNG preview of a Premier PRO chart for a `PremierProject`, and lets the user
 * inspect a label or edit it from that image. The host calls `ShowLoading`, then `AdvanceLoading`
 * repeatedly, then `ShowGraph` or `ShowError`. `ShowGraph` stores the bitmap, the project and the
 * point positions. Clicks on the image go through `ShowInformation`, which finds nearby points and
 * opens a popup; its buttons call `Select`, and `Save` passes the edited values to the `apply`
 * callback given to the constructor. Closing, card visibility and undo/redo are handed to the host
 * through events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TelleZo.Core;

namespace TelleZo.App;
/// <summary>Embedded window. It is not a MessageBox and opens no other window:
/// it is part of the same Studio and follows the workspace.</summary>
public sealed class EmbeddedProPreview : Border, IDisposable
{
/// <summary>
/// `bitmap` is the decoded image shown in `graph`; this class disposes it when it is replaced and
/// in `Dispose`.
/// </summary>
private readonly Image graph=new(){Name="EmbeddedProGraph",Stretch=Stretch.Uniform,Height=190};private Bitmap? bitmap;
private readonly Stopwatch loadingClock=new();
private readonly ProgressBar loadingProgress;
private readonly TextBlock loadingCaption;
private readonly Border loadingPanel;
private readonly TextBlock summary=new(){Foreground=Brushes.LightGray};
private readonly TextBlock hint=new(){Text="Dois cliques: informações · Botão direito: editar label.",Foreground=Brushes.LightGray,TextWrapping=TextWrapping.Wrap};
private readonly TextBlock readout=new(){Foreground=Brushes.LightGray};
private readonly ZoneNumericUpDown zone=new(){Name="PreviewLabelZone",Minimum=1,Maximum=6,Increment=.1m,Value=1,Width=110};
private readonly ComboBox load=new(){Name="PreviewLabelLoad",ItemsSource=LocalizedLabels.Loads,Width=165};
private readonly TextBox method=new(){Name="PreviewLabelMethod",MinWidth=210};
private readonly Button save=new(){Name="PreviewLabelSave",Content="Aplicar ao label",IsEnabled=false};
private readonly Button cancel=new(){Content="Cancelar edição",IsEnabled=false};
private readonly CheckBox cards=new(){Content="Mostrar cartões na timeline"};
private readonly StackPanel editor=new(){Spacing=9};
private readonly Popup information=new(){IsLightDismissEnabled=true};
private readonly Popup editPopup=new(){IsLightDismissEnabled=true};
private readonly StackPanel informationRows=new(){Spacing=8};
private readonly TextBlock editHint=new(){TextWrapping=TextWrapping.Wrap,Foreground=Brushes.LightGray};
/// <summary>
/// Id of the nearest hit from the last information popup; it is cleared when that popup closes.
/// </summary>
private Guid? hovered;
/// <summary>
/// Takes the project, label id, zone, legacy load code and method text; a false result means the
/// edit was refused, and `Save` then makes the user reselect.
/// </summary>
private readonly Func<PremierProject,Guid,decimal,string,string,bool> apply;
/// <summary>
/// Positions are in bitmap pixel coordinates; `ShowInformation` converts them to control
/// coordinates before testing distance.
/// </summary>
private IReadOnlyList<PreviewChartPoint> points=[];
/// <summary>
/// `selectedProject` keeps the project the selected label came from, so a later `ShowGraph` with
/// another project can be detected.
/// </summary>
private PremierProject? displayed,selectedProject;private LabelEvent? selected;
/// <summary>
/// `settingCards` mutes `CardsChanged` while `SetCards` updates the box; `renderErrorShown` marks
/// that `hint` holds error text that `ShowGraph` must replace.
/// </summary>
private bool settingCards, renderErrorShown;
public event Action? CloseRequested;public event Action<bool>? CardsChanged,HistoryRequested;
public EmbeddedProPreview(Func<PremierProject,Guid,decimal,string,string,bool> apply)
{this.apply=apply;Name="EmbeddedProPreview";
Background=Brush.Parse("#101a22");BorderBrush=Brush.Parse("#00bce5");BorderThickness=new Thickness(1);CornerRadius=new CornerRadius(8);
Padding=new Thickness(15);Margin=new Thickness(14);MaxWidth=878.90625;Opacity=1;
HorizontalAlignment=HorizontalAlignment.Stretch;VerticalAlignment=VerticalAlignment.Center;
loadingProgress=new ProgressBar{Name="PreviewLoadingProgress",Minimum=0,Maximum=100,Height=5,Foreground=Brush.Parse("#00bce5")};
loadingCaption=new TextBlock{Name="PreviewLoadingCaption",Foreground=Brushes.LightGray,FontSize=12,TextAlignment=TextAlignment.Center,TextWrapping=TextWrapping.Wrap};
// The overlay sits over the graph but is not hit-testable, so clicks still reach the image while
// loading.
loadingPanel=new Border{Name="PreviewLoading",IsVisible=false,Width=280,Padding=new Thickness(12),Background=Brush.Parse("#101a22"),
HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false,
Child=new StackPanel{Spacing=8,Children={loadingCaption,loadingProgress}}};
var close=new Button{Name="CloseEmbeddedPreview",Content="Fechar"};close.Click+=(_,_)=>CloseRequested?.Invoke();
var header=new DockPanel{Children={close,
new TextBlock{Name="PreviewExplanation",Text="Vista prévia de como ficará o Gráfico no Premier PRO.",FontSize=14,TextWrapping=TextWrapping.Wrap,
VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.White}}};
DockPanel.SetDock(close,Dock.Right);
var controls=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10,Children={
new Button{Name="PreviewUndo",Content="Desfazer"},new Button{Name="PreviewRedo",Content="Refazer"}}};
((Button)controls.Children[0]).Click+=(_,_)=>HistoryRequested?.Invoke(false);
((Button)controls.Children[1]).Click+=(_,_)=>HistoryRequested?.Invoke(true);
cards.IsCheckedChanged+=(_,_)=>{if(!settingCards)CardsChanged?.Invoke(cards.IsChecked==true);};
var fields=new WrapPanel{Orientation=Orientation.Horizontal};
static void Field(string name,Control input,ref WrapPanel fields)
{fields.Children.Add(new StackPanel{Spacing=5,Margin=new Thickness(0,0,15,0),Children={new TextBlock{Text=name,Foreground=Brushes.LightGray},input}});}
Field("Zona",zone,ref fields);Field("Carga",load,ref fields);Field("Método",method,ref fields);
var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10,Children={save,cancel}};
editor.Children.Add(new TextBlock{Text="Editar label",FontSize=18,FontWeight=FontWeight.Bold});
editor.Children.Add(readout);editor.Children.Add(fields);editor.Children.Add(editHint);editor.Children.Add(actions);
editPopup.PlacementTarget=this;editPopup.Placement=PlacementMode.Center;
editPopup.Child=new Border{Width=350,Padding=new Thickness(16),Background=Brush.Parse("#101a22"),BorderBrush=Brush.Parse("#00bce5"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),
Child=editor};
// Any close, including a light dismiss, drops the selection, so a later `Save` returns without
// calling `apply`.
editPopup.Closed+=(_,_)=>{selected=null;selectedProject=null;save.IsEnabled=false;};
information.PlacementTarget=graph;information.Placement=PlacementMode.Pointer;
information.Child=new Border{MaxWidth=340,Padding=new Thickness(12),Background=Brush.Parse("#182a36"),BorderBrush=Brush.Parse("#00bce5"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),
Child=informationRows};
information.Closed+=(_,_)=>hovered=null;
var panel=new StackPanel{Spacing=8,Margin=new Thickness(0,0,10,12),Children={header,summary}};
save.Click+=(_,_)=>Save();cancel.Click+=(_,_)=>Cancel();
// A right-button press opens the edit-menu variant; a double click opens the information rows.
graph.PointerPressed+=(_,e)=>
{bool rightButton=e.GetCurrentPoint(graph).Properties.PointerUpdateKind==PointerUpdateKind.RightButtonPressed;
if(rightButton||e.ClickCount==2){ShowInformation(e.GetPosition(graph),rightButton);e.Handled=true;}};
var graphArea=new Grid{Margin=new Thickness(0,9,0,9)};graphArea.Children.Add(graph);
graphArea.Children.Add(new PreviewZoneScale{IsHitTestVisible=false});
graphArea.Children.Add(loadingPanel);
var graphSurface=new StackPanel{Spacing=9,Children={graphArea,hint}};
var innerPanel=new DockPanel{Children={panel,
new ScrollViewer{MaxHeight=320,Content=graphSurface,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}}};
DockPanel.SetDock(panel,Dock.Top);
// The popups sit outside the 1.25 scale transform, next to it in the grid.
Child=new Grid{Children={new LayoutTransformControl{LayoutTransform=new ScaleTransform(1.25,1.25),Child=innerPanel},information,editPopup}};
// Undo/redo buttons end up at the bottom of the edit popup.
editor.Children.Add(controls);
// Tunnel routing sees Escape before child controls do; it cancels an open edit first and only
// closes the preview when nothing is selected.
AddHandler(KeyDownEvent,(_,e)=>{if(e.Key==Key.Escape){if(selected is not null)Cancel();else CloseRequested?.Invoke();e.Handled=true;}},RoutingStrategies.Tunnel);
}
private void ShowInformation(Point at,bool editMenu=false)
{if(bitmap is null||displayed is null||editPopup.IsOpen)return;
// Mirrors `Stretch.Uniform`. Example: a 1000×400 bitmap in 500×190 bounds gives scale min(0.5,
// 0.475)=0.475, a 475-wide image and x0=12.5, y0=0. Bitmap point (200,100) then lands at (107.5,
// 47.5).
double scale=Math.Min(graph.Bounds.Width/bitmap.PixelSize.Width,graph.Bounds.Height/bitmap.PixelSize.Height),
x0=(graph.Bounds.Width-bitmap.PixelSize.Width*scale)/2,y0=(graph.Bounds.Height-bitmap.PixelSize.Height*scale)/2;
// Points more than 12 pixels outside the bitmap are ignored; the rest count as hits within 12
// control units of the click, nearest first.
var hits=points.Where(p=>p.X>=-12&&p.X<=bitmap.PixelSize.Width+12&&p.Y>=-12&&p.Y<=bitmap.PixelSize.Height+12)
.Select(p=>(p,Distance:Math.Sqrt(Math.Pow(at.X-x0-p.X*scale,2)+Math.Pow(at.Y-y0-p.Y*scale,2))))
.Where(p=>p.Distance<=12).OrderBy(p=>p.Distance).ToArray();
if(hits.Length==0){information.IsOpen=false;return;}information.IsOpen=false;informationRows.Children.Clear();
foreach(var hit in hits)
{var label=displayed.Labels.SingleOrDefault(l=>l.LabelId==hit.p.LabelId);if(label is null)continue;
var info=LabelEditing.Derive(displayed,label);
// With several hits, each button adds time, method and zone so overlapping labels can be told
// apart.
if(editMenu){var edit=new Button{Name="PreviewContextEdit",Content=hits.Length==1?"✎  Editar este label":$"✎  Editar este label · {TimeSpan.FromSeconds(info.ProjectSeconds):mm\\:ss} · {LocalizedLabels.Method(label)} · Z{label.Zone}"};
edit.Click+=(_,_)=>Select(label.LabelId);informationRows.Children.Add(edit);}
else{var edit=new Button{Name="PreviewEditPencil",Content="✎",FontSize=20};ToolTip.SetTip(edit,"Editar este label");edit.Click+=(_,_)=>Select(label.LabelId);
DockPanel.SetDock(edit,Dock.Right);
informationRows.Children.Add(new DockPanel{Children={edit,new TextBlock{Text=$"{TimeSpan.FromSeconds(info.ProjectSeconds):mm\\:ss} · Zona {label.Zone}\n{LocalizedLabels.Method(label)} · {LocalizedLabels.Load(label)}\nBPM {info.Bpm:0.#} · RPM {info.Rpm:0.#}",TextWrapping=TextWrapping.Wrap,MaxWidth=250,Margin=new Thickness(0,0,10,0)}}});}
}
// The nearest hit is recorded even if its row was skipped.
hovered=hits[0].p.LabelId;
information.IsOpen=true;}
private void Save()
{if(selected is null||selectedProject is null||load.SelectedItem is not LabelOption option)return;
// Zone text is read with a comma treated as a decimal point, e.g. "3,5" becomes 3.5; signs and
// values outside 1–6 are rejected before `apply` runs.
if(!decimal.TryParse(zone.Text?.Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out decimal value)||value is<1m or>6m){editHint.Text="Informe uma zona entre 1 e 6.";return;}
if(!apply(selectedProject,selected.LabelId,value,option.Legacy,method.Text??""))
{editHint.Text="A aula mudou ou está ocupada. Selecione o ponto novamente.";save.IsEnabled=false;return;}
// `Cancel` resets the hint first, so the success message is set after it.
Cancel();hint.Text="Label atualizado no Studio. Você pode desfazer esta alteração.";}
/// <summary>
/// Closing `editPopup` also fires its Closed handler, which clears the same fields.
/// </summary>
public void Cancel(){selected=null;selectedProject=null;editPopup.IsOpen=false;save.IsEnabled=cancel.IsEnabled=false;hint.Text="Dois cliques: informações · Botão direito: editar label.";}
public void ShowLoading()
{loadingProgress.Value=0;loadingPanel.IsVisible=true;loadingClock.Restart();AdvanceLoading();}
public void AdvanceLoading()
{if(!loadingPanel.IsVisible)return;
// Estimate is 90·(1−e^(−t/2)), floored: at t=2 s it is 56, and it approaches but never passes 90
// until `ShowGraph` sets 100.
loadingProgress.Value=Math.Min(90,Math.Floor(90*(1-Math.Exp(-loadingClock.Elapsed.TotalSeconds/2.0))));
loadingCaption.Text=$"Abrindo a visualização prévia… {loadingProgress.Value:0}% (estimativa)";
// After 15 s a note about the slow first opening is added to the caption.
if(loadingClock.Elapsed.TotalSeconds>=15)
loadingCaption.Text+="\nA primeira abertura está levando mais tempo. Aguarde…";}
public void ShowError(string text)
{loadingClock.Stop();loadingPanel.IsVisible=false;renderErrorShown=true;hint.Text=text;}
public void SetCards(bool value){settingCards=true;cards.IsChecked=value;settingCards=false;}
/// <summary>
/// An information popup built for a different project instance is closed, since its rows refer to
/// that project's labels.
/// </summary>
public void ShowGraph(PremierProject project,byte[] png,IReadOnlyList<PreviewChartPoint> positions,double duration)
{if(!ReferenceEquals(displayed,project))information.IsOpen=false;
// The bitmap is decoded while the stream is open; the stream is disposed when the method returns.
using var stream=new MemoryStream(png);var image=new Bitmap(stream);
graph.Source=image;loadingProgress.Value=100;loadingClock.Stop();loadingPanel.IsVisible=false;
// The old bitmap is disposed only after `graph` points at the new one.
bitmap?.Dispose();bitmap=image;displayed=project;points=positions;
if(renderErrorShown){renderErrorShown=false;hint.Text=selected is null?"Dois cliques: informações · Botão direito: editar label.":"Edite os campos e aplique. A posição musical do label será preservada.";}
summary.Text=$"Aula em edição • {TimeSpan.FromSeconds(duration):mm\\:ss} • {project.Labels.Count} labels";
// An edit begun on another project instance stays open but cannot be saved.
if(selected is not null&&!ReferenceEquals(selectedProject,project)){save.IsEnabled=false;editHint.Text="A aula mudou. Feche a edição e selecione o ponto novamente.";}
}
public void Select(Guid id)
{var label=displayed?.Labels.SingleOrDefault(l=>l.LabelId==id);if(label is null)return;
// `decimal.Parse` throws if the label's zone is not an invariant-culture number.
selected=label;selectedProject=displayed;zone.Value=decimal.Parse(label.Zone,CultureInfo.InvariantCulture);
// If no load matches the label's legacy code, the combo stays empty and `Save` returns early until
// one is chosen.
load.SelectedItem=LocalizedLabels.Loads.FirstOrDefault(l=>l.Legacy==label.Load);method.Text=label.Technique;
var info=LabelEditing.Derive(displayed!,label);
readout.Text=$"Tempo {TimeSpan.FromSeconds(info.ProjectSeconds):mm\\:ss} · BPM {info.Bpm:0.#} · RPM {info.Rpm:0.#}";
hint.Text="Edite os campos e aplique. A posição musical do label será preservada.";
information.IsOpen=false;editHint.Text="";editPopup.IsOpen=true;save.IsEnabled=cancel.IsEnabled=true;zone.Focus();
}
/// <summary>
/// Stops loading, closes both popups and releases the bitmap; events and the callback stay
/// attached.
/// </summary>
public void Dispose(){loadingClock.Stop();loadingPanel.IsVisible=false;information.IsOpen=false;editPopup.IsOpen=false;graph.Source=null;bitmap?.Dispose();bitmap=null;}
}
