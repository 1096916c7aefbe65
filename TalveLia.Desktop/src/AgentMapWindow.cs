/*
 * Shows one session's agent map as an indented agent list, with the selected agent's task and
 * result below it. Load is the single path for window load, the refresh button and a five-second
 * timer. It hands the JSON reply to ShowMap, which rebuilds the list only when the raw text has
 * changed. A token linked to the profile token is cancelled on close, which ends any request in
 * flight.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using TalveLia.Core;
namespace TalveLia.Desktop;
sealed class AgentMapWindow:Window{
 readonly ListBox nodes=new()
 {MaxHeight=200}; readonly TextBlock status=new()
 {TextWrapping=TextWrapping.Wrap}; readonly TextBox details=new()
 {IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Padding=new(8)};
 /// <summary>
 /// refreshing drops a tick or click that arrives while a request is pending. previous holds the
 /// last rendered raw JSON, so an unchanged reply redraws nothing.
 /// </summary>
 bool refreshing;string? previous;
 internal AgentMapWindow(ApiClient client,SessionInfo session,CancellationToken profileToken){
  var lifetime=CancellationTokenSource.CreateLinkedTokenSource(profileToken);
  var token=lifetime.Token;
  Title="Карта агентов · "+(session.Title ?? session.SessionId);
  Width=560;Height=470;MinWidth=300;MinHeight=280;
  WindowStartupLocation=WindowStartupLocation.CenterOwner;
  SetResourceReference(BackgroundProperty,"BgBrush");
  SetResourceReference(ForegroundProperty,"TextBrush");
  AutomationProperties.SetName(nodes,"Связи агентов");
  AutomationProperties.SetName(details,"Поручение и результат");
  ScrollViewer.SetHorizontalScrollBarVisibility(nodes,
   ScrollBarVisibility.Disabled);
  var layout=new DockPanel{Margin=new(12)};
  var refresh=new Button{Content="Обновить",Margin=new(0,6,0,0)};
  DockPanel.SetDock(refresh,Dock.Bottom);layout.Children.Add(refresh);
  DockPanel.SetDock(status,Dock.Top);layout.Children.Add(status);
  DockPanel.SetDock(nodes,Dock.Top);layout.Children.Add(nodes);
  layout.Children.Add(details);Content=layout;
  status.Text="Загрузка…";
  nodes.SelectionChanged+=(_,_)=>ShowSelection();
  var timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(5)};
  async Task Load(){
   if(refreshing||token.IsCancellationRequested)return;refreshing=true;
   try{var response=await client.AgentMapAsync(session,token);
    if(!token.IsCancellationRequested)ShowMap(response);
   }catch(Exception){
    // After the window closes, cancellation is expected and leaves the window untouched.
    if(token.IsCancellationRequested)return;
    // Clearing previous makes the next successful reply redraw even if its JSON matches what was
    // shown before the failure. A reply without a nodes array also ends up here, because ShowMap
    // throws inside the try.
    previous=null;nodes.Items.Clear();
    status.Text="Не удалось загрузить карту агентов.";
   }finally{refreshing=false;}
  }
  Loaded+=async(_,_)=>{timer.Start();await Load();};
  refresh.Click+=async(_,_)=>await Load();
  timer.Tick+=async(_,_)=>await Load();
  Closed+=(_,_)=>{timer.Stop();lifetime.Cancel();lifetime.Dispose();};
 }
 void ShowMap(JsonElement response){
  var raw=response.GetRawText();
  if(raw==previous)return;
  // Captured before the list is cleared so the same agent, matched by id, is reselected after the
  // rebuild.
  string?selected=(nodes.SelectedItem as ListBoxItem)?.Tag as string;
  var rows=response.GetProperty("nodes").EnumerateArray().ToArray();
  status.Text=FleetText.String(response,"status")switch{
   "unsupported"=>"Карта агентов пока доступна для сессий Codex.",
   "unavailable"=>"Журнал сессии недоступен.",
   "partial"=>"Доступна часть журнала. Показаны подтверждённые связи.",
   "available"when rows.Length==1=>"В журнале нет подтверждённых субагентов.",
   _=>""};
  // Rows are grouped by parent id and the tree is walked from the first row as root, so rows not
  // reachable from it are not listed.
  var groups=rows.ToLookup(row=>FleetText.String(row,"parent_id"));
  var seen=new System.Collections.Generic.HashSet<string>();
  nodes.Items.Clear();
  if(rows.Length>0){Add(rows[0],0);
   // If the old selection is gone, the root is selected, which fills the details box through
   // SelectionChanged.
   if(nodes.SelectedIndex<0)nodes.SelectedIndex=0;}
  nodes.Visibility=details.Visibility=rows.Length==0?System.Windows.Visibility.Collapsed:Visibility.Visible;
  previous=raw;
  void Add(JsonElement row,int depth){
   string id=FleetText.String(row,"id");
   // An empty id, or one already added, is skipped, so duplicate rows or a parent cycle cannot
   // recurse forever.
   if(id.Length==0||!seen.Add(id))return;
   string name=FleetText.String(row,"name",id);
   // Indentation is 12 pixels per level, capped at depth 5: depth 7 still gets 60.
   var item=new ListBoxItem{Tag=id,HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,Content=new TextBlock{Text=name+" · "+FleetText.Label(FleetText.String(row,"state")),TextWrapping=TextWrapping.Wrap,Margin=new(Math.Min(depth,5)*12,0,0,0)},DataContext=row};
   nodes.Items.Add(item);
   if(id==selected)nodes.SelectedItem=item;
   foreach(var child in groups[id])Add(child,depth+1);
  }
 }
 void ShowSelection(){
  details.Text=nodes.SelectedItem is ListBoxItem{DataContext:
  JsonElement row}?
   "Поручение\n"+FleetText.String(row,"task","Поручение недоступно")+"\n\n"+
   "Результат\n"+FleetText.String(row,"result","Итоговый ответ недоступен"):"";
 }
}
