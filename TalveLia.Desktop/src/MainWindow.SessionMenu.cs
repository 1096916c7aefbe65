/*
 * Builds the session list's right-click menu, moves sessions between projects by menu or by
 * drag-and-drop, and sets their hidden, archived and standby flags. It also applies module
 * visibility to the toolbar and panels, runs the right dock's session panel, and fills the
 * notification bell popup. Async handlers take `api` and `catalog.Generation` before awaiting and
 * compare them afterwards. If the client was replaced or the catalog reloaded, the late result is
 * dropped. The session panel also uses `detailGeneration`, so only the newest refresh writes its
 * text, and `dragHover` tracks how long a drag has hovered over a project.
 */
using System;
using System.Linq; using System.Text.Json; using System.Collections.Generic; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using TalveLia.Core;
namespace TalveLia.Desktop;
public partial class MainWindow {
 /// <summary>
 /// Finds the list item under the mouse with ContainerFromElement. Project rows go to
 /// ProjectContext; a session row is selected, and a new ContextMenu is built for it on every
 /// click.
 /// </summary>
 void SessionContextMenu(object sender, System.Windows.Input.MouseButtonEventArgs e)
 { var source=e.OriginalSource as DependencyObject; var item=source is null?null:ItemsControl.ContainerFromElement(SessionList,source) as ListBoxItem; if(item?.DataContext is ProjectRow project){ProjectContext(project,e);return;}
  var row=item?.DataContext as SessionRow; if(row is null)return;
  // Client and epoch are taken once here. Actions run later use these values, so an action after a
  // profile switch still calls the client that built the menu. Only some actions check the epoch
  // again before refreshing.
  SessionList.SelectedItem=row;var s=row.Info;var client=api;var epoch=catalog.Generation; if(client is null)return;
  ContextMenu menu=new(); AddMenu(menu,"Открыть",()=>OpenRowAsync(row));
  AddMenu(menu,"Открыть рядом",()=>OpenAdjacentAsync(s));
  // Work session and agent map need the module to be visible and the session's Fleet to be a JSON
  // object. An undefined or null Fleet hides both items.
  if(settings.Interface.IsModuleVisible("workSession")&&s.Fleet.ValueKind==System.Text.Json.JsonValueKind.Object)
    AddMenu(menu,"Рабочая сессия",()=>OpenWorkSessionAsync(s));
  if(settings.Interface.IsModuleVisible("agentMap")&&s.Fleet.ValueKind==System.Text.Json.JsonValueKind.Object)
   AddMenu(menu,"Карта агентов",()=>{new AgentMapWindow(client,s,profileCancel.Token){Owner=this}.ShowDialog();return Task.CompletedTask;});
  AddPinAction(menu,s);
  // Save & Clean reuses the drag payload type, so it carries the same client and epoch that a
  // sidebar drag would.
  AddMenu(menu,"Save & Clean",()=>SidebarSaveCleanAsync(new SessionDragPayload(s,epoch,client))); AddHandoffMenu(menu,s);
  // A null answer from PromptWindow means the dialog was cancelled. Any other text, even an empty
  // one, is sent as the new title. The list is refreshed only if the catalog generation has not
  // changed.
  AddMenu(menu,"Переименовать…",async()=>{var title=PromptWindow.Ask(this,"Название сессии",s.Title??"");if(title is null)return;
    await client.SessionActionAsync(s,"rename",new{title},profileCancel.Token);if(epoch==catalog.Generation)await RefreshSessionsAsync(true);});
  AddMenu(menu,"Результаты сессии…",()=>ShowSessionResults(s));
  AddMenu(menu,"Скопировать ID",()=>{Clipboard.SetText(s.SessionId);return Task.CompletedTask;});
  menu.Items.Add(new Separator{Style=(Style)FindResource(typeof(Separator))});
  var move=new MenuItem{Header="Переместить в проект",Icon=MenuIcon("Переместить")}; menu.Items.Add(move);
  // The first entry, "Без проекта", has a null id, which assigns the session to no project. Every
  // project path from ProjectTree.Build follows it. Each click checks the client and epoch again
  // at click time.
  foreach(var choice in new[]{(Id:(string?)null,Path:"Без проекта")}.Concat(ProjectTree.Build(workspace.Projects,new HashSet<string>(),new Dictionary<string,int>()).Select(t=>(Id:(string?)t.Project.Id,Path:t.Path))))
  {var moveItem=new MenuItem{Header=choice.Path};moveItem.Click+=async(_,_)=>{if(client!=api||epoch!=catalog.Generation)return;await MoveSessionAsync(s,choice.Id);};move.Items.Add(moveItem);}
  menu.Items.Add(new Separator{Style=(Style)FindResource(typeof(Separator))});
  // Hidden is true if either the session or its metadata says so. Each toggle passes the other
  // current flags unchanged, so only one flag flips. Only the standby item passes a standby value;
  // the others leave it null.
  var meta=Meta(s);var hidden=s.Hidden||(meta?.Hidden??false);var archived=meta?.Archived??false;
  bool standby=IsStandby(s);
  AddMenu(menu,standby?"Вернуть из ожидания":"В режим ожидания",()=>SetSessionFlagsAsync(s,hidden,archived,!standby));
  AddMenu(menu,hidden?"Показать сессию":"Скрыть сессию",()=>SetSessionFlagsAsync(s,!hidden,archived));AddMenu(menu,archived?"Вернуть из архива":"Архивировать",()=>SetSessionFlagsAsync(s,hidden,!archived));
  AddMenu(menu,"Панель сессии",async()=>{await OpenRowAsync(row);await OpenRightDockTabAsync("session");});
  // Only shown for live sessions, and the kill is sent only after the user answers Yes.
  if(s.Alive)AddMenu(menu,"Остановить процесс…",async()=>{if(MessageBox.Show(this,$"Остановить процесс сессии «{s.Title??s.SessionId}»?","TalveLia",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;await client.SessionActionAsync(s,"kill",null,profileCancel.Token);if(epoch==catalog.Generation)await RefreshSessionsAsync(true);});
  // The menu is attached to the list and opened by hand; marking the event handled keeps the click
  // from going further.
  SessionList.ContextMenu=menu;menu.PlacementTarget=SessionList;menu.IsOpen=true;e.Handled=true;
 }
 /// <summary>
 /// Sends the new flags, then refreshes sessions, workspace and filter, but only while client and
 /// epoch are unchanged. Nothing is caught here, so a failed request surfaces to the caller.
 /// </summary>
 async System.Threading.Tasks.Task SetSessionFlagsAsync(SessionInfo s,bool hidden,bool archived,bool? standby=null)
 {var client=api;var epoch=catalog.Generation;if(client is null)return;await client.SetSessionStateAsync(s.Cli,s.SessionId,hidden,archived,profileCancel.Token,standby);if(client!=api||epoch!=catalog.Generation)return;await RefreshSessionsAsync(false);await RefreshWorkspaceAsync(true);FilterSessions();}
 /// <summary>
 /// Errors are shown in the status bar via SafeError. On success, only the workspace is refreshed.
 /// </summary>
 async System.Threading.Tasks.Task MoveSessionAsync(SessionInfo s,string? project)
 {var client=api;var epoch=catalog.Generation;if(client is null)return;try{await client.AssignSessionAsync(s.Cli,s.SessionId,project,profileCancel.Token);
   if(client!=api||epoch!=catalog.Generation)return;await RefreshWorkspaceAsync(true);
   Status.Text="Сессия перемещена. Каталог работающего процесса сохраняется.";}catch(Exception exception){Status.Text=SafeError(exception);}}
 /// <summary>
 /// Accepts only session data over project rows. Hovering on a collapsed project with children
 /// auto-expands it. The first event stores the id and time; a later event for the same id at least
 /// 500 ms on expands it and clears the state. For example, events at 0, 300 and 520 ms expand at
 /// 520.
 /// </summary>
 void SidebarItemDragOver(object sender,DragEventArgs e)
 {if(sender is not ListBoxItem{DataContext:ProjectRow target}||!e.Data.GetDataPresent("TalveLia.Session"))
  {dragHover=default;return;}
  e.Effects=DragDropEffects.Move;e.Handled=true;
  string? id=target.Id;
  // A null id, no children or an already expanded project clears the timer, so nothing expands.
  if(id is null||!target.HasChildren||target.Expanded){dragHover=default;return;}
  if(dragHover.Id!=id){dragHover=(id,DateTime.UtcNow);return;}
  if(DateTime.UtcNow-dragHover.Since>=TimeSpan.FromMilliseconds(500))
  {dragHover=default;Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
    new System.Action(()=>ToggleProject(id,false)));}
 }
 /// <summary>
 /// Leaving a project clears the timer, so a later hover starts again from zero.
 /// </summary>
 void ProjectDragLeave(object sender,DragEventArgs e)=>dragHover=default;
 /// <summary>
 /// Payloads from an older client or catalog generation are ignored silently. A target with a null
 /// Id moves the session out of any project.
 /// </summary>
 async void SidebarItemDrop(object sender,DragEventArgs e)
 {dragHover=default;
  if(sender is not ListBoxItem{DataContext:ProjectRow target}||
    e.Data.GetData("TalveLia.Session") is not SessionDragPayload payload||
    payload.Client!=api||payload.Epoch!=catalog.Generation)return;
  e.Handled=true;await MoveSessionAsync(payload.Session,target.Id);}
 /// <summary>
 /// Only applies in "full" sidebar mode. The width is clamped to 160–600, so a drag to 700 snaps
 /// the column back to 600. It is saved only once settings are loaded; an IOException keeps the
 /// width but reports that it was not saved.
 /// </summary>
 void SidebarResized(object sender,System.Windows.Controls.Primitives.DragCompletedEventArgs e)
 {if(settings.View.Sidebar!="full")return;settings.View.SidebarWidth=Math.Clamp(SideColumn.ActualWidth,160,600);
  SideColumn.Width=new GridLength(settings.View.SidebarWidth);ApplyFleetLayout();try{if(settingsLoaded)SecretStore.SaveSettings(settings);}catch(System.IO.IOException){Status.Text="Ширина применена, но не сохранена.";}}
 void InterfaceSettingsClick(object sender, RoutedEventArgs e)
 {ClosePopups(null,EventArgs.Empty);OpenInterfaceSettings();}
 /// <summary>
 /// Unknown ids throw. The entry gets its visibility at once and is kept in sync by ApplyModules
 /// until the returned action unregisters it.
 /// </summary>
 internal Action RegisterModuleNavigationEntry(string id,System.Windows.UIElement entry)
 {if(!InterfaceModule.WorkspaceIds.Contains(id))throw new ArgumentException("Неизвестный модуль.",nameof(id));
  moduleNavigation.Add(entry,id);entry.Visibility=settings.Interface.IsModuleVisible(id)?Visibility.Visible:Visibility.Collapsed;
  return ()=>moduleNavigation.Remove(entry);}
 /// <summary>
 /// Nothing is applied while SessionPanel is null. Otherwise, every module setting is pushed to its
 /// controls, voice windows and dock state in one pass.
 /// </summary>
 void ApplyModules()
 {bool Visible(string id)=>settings.Interface.IsModuleVisible(id);
  if(SessionPanel is null)return;
  foreach(var (entry,id) in moduleNavigation)entry.Visibility=Visible(id)?Visibility.Visible:Visibility.Collapsed;
  ApplyQuotaVisibility();ApplyServerLoadVisibility(Visible("load"));FleetButton.Visibility=Visible("fleet")?Visibility.Visible:Visibility.Collapsed;BellButton.Visibility=Visible("notifications")?Visibility.Visible:Visibility.Collapsed;
  bool voiceVisible=settings.IsVoiceUiVisible;MicButton.Visibility=voiceVisible?Visibility.Visible:Visibility.Collapsed;VoiceStatus.Visibility=voiceVisible?Visibility.Visible:Visibility.Collapsed;
  // Hiding voice cancels any recording and clears the draft. Showing it brings back the preview
  // panel only if a draft exists.
  if(!voiceVisible){CancelVoice();ClearVoiceDraft("");RecordingPanel.Visibility=Visibility.Collapsed;RecordingSignalPanel.Visibility=Visibility.Collapsed;}
  else if(voiceDraft is not null)VoicePreviewPanel.Visibility=Visibility.Visible;
  PostHotkeys();goView?.SetVoiceEnabled(voiceVisible);foreach(var monitor in monitorWindows.Values)monitor.SetVoiceEnabled(voiceVisible);
  SessionPanelButton.Visibility=Visible("session")?Visibility.Visible:Visibility.Collapsed;
  if(DockTabSession!=null)DockTabSession.Visibility=Visible("session")?Visibility.Visible:Visibility.Collapsed;
  if(!Visible("fleet")&&fleetShowing)HideFleet();
  // Hiding the session module closes an open panel, and a dock left on "session" falls back to
  // "fleet".
  if(!Visible("session")&&sessionPanelOpen)
  {sessionPanelOpen=false;if(settings.View.RightDockTab=="session")settings.View.RightDockTab="fleet";}
  SessionPanelColumn.Width=new GridLength(0);
  ApplyFleetLayout();
  RenderQuickCommands();
  bool quickVisible=Visible("quickCommands");
  QuickCommandsPanel.Visibility=quickVisible?Visibility.Visible:Visibility.Collapsed;
  if(ComposerDivider!=null)ComposerDivider.Visibility=quickVisible?Visibility.Visible:Visibility.Collapsed;
  if(FleetButton.Parent is System.Windows.Controls.StackPanel toolbar)
  {
   // Module ids that have no toolbar control map to null and are dropped. The remaining controls
   // keep the order of settings.Interface.Modules.
   var controls=settings.Interface.Modules.Select<InterfaceModule,System.Windows.FrameworkElement?>(m=>m.Id switch
   {"load"=>LoadPanel,"limits"=>QuotaSummaryButton,"fleet"=>FleetButton,"notifications"=>BellButton,"session"=>SessionPanelButton,_=>null})
    .Where(x=>x is not null).Cast<System.Windows.UIElement>().ToArray();
   // Controls are placed directly after PresetBar, or at the top of the toolbar if PresetBar is
   // missing.
   int insertion=PresetBar!=null && toolbar.Children.Contains(PresetBar)?toolbar.Children.IndexOf(PresetBar)+1:0;
   // Controls are removed first and then reinserted in module order. The index is capped at the
   // child count, so the insert never goes past the end. If PresetBar is at index 2, the controls
   // go to 3, 4, 5 and so on.
   foreach(var c in controls)toolbar.Children.Remove(c);
   for(int i=0;i<controls.Length;i++)toolbar.Children.Insert(Math.Min(insertion+i,toolbar.Children.Count),controls[i]);
  }
  PublishFleetConfig();
  RenderAttention();
  QueueServerLoadFit();
 }
 /// <summary>
 /// A second click while the session tab is open closes it. If the fleet is showing, the dock
 /// switches to the fleet tab.
 /// </summary>
 async void SessionPanelClick(object sender,RoutedEventArgs e)
 {if(sessionPanelOpen&&settings.View.RightDockTab=="session")
  {sessionPanelOpen=false;
   if(!fleetShowing)ApplyFleetLayout();
   else{settings.View.RightDockTab="fleet";ApplyFleetLayout();SyncViewPanel();}
   return;}
  await OpenRightDockTabAsync("session");
 }
 /// <summary>
 /// "session" opens and refreshes the session panel. Any other value is treated as the fleet tab,
 /// which is opened through FleetClick only when it is not showing and a client exists.
 /// </summary>
 async System.Threading.Tasks.Task OpenRightDockTabAsync(string tab)
 {if(tab=="session")
  {sessionPanelOpen=true;
   settings.View.RightDockTab="session";
   ApplyFleetLayout();SyncViewPanel();await RefreshSessionPanelAsync();return;}
  sessionPanelOpen=false;
  settings.View.RightDockTab="fleet";
  if(!fleetShowing&&api!=null)FleetClick(this,new RoutedEventArgs());
  else{ApplyFleetLayout();SyncViewPanel();}
 }
 /// <summary>
 /// With the secondary pane selected, the session is looked up by Cli and SessionId in both visible
 /// and hidden sessions, and may be null. Otherwise the opened session is used.
 /// </summary>
 SessionInfo? SessionForDetails => SecondarySelected
  ? catalog.Sessions.Concat(hiddenSessions).FirstOrDefault(s=>s.Cli==secondaryActive?.Cli&&s.SessionId==secondaryActive?.SessionId)
  : catalog.Opened;
 /// <summary>
 /// Each call bumps detailGeneration. After the await, only the newest call for the same epoch,
 /// client and still-selected session writes its results.
 /// </summary>
 async System.Threading.Tasks.Task RefreshSessionPanelAsync()
 {var s=SessionForDetails;var client=api;var gen=++detailGeneration;var epoch=catalog.Generation;
  if(s is null||client is null)
  {detailTarget=null;SessionDetails.Text="Выберите сессию";SessionTranscript.Text="";return;}
  // Selection changed: reset before the network call so nothing from the
  // previous session remains visible. Refreshes of current ones stay visible.
  if(detailTarget is not{} expected||expected.Epoch!=epoch||expected.Cli!=s.Cli||expected.Id!=s.SessionId)
  {detailTarget=(epoch,s.Cli,s.SessionId);SessionDetails.Text="Загрузка…";SessionTranscript.Text="";}
  try{var details=await client.SessionDetailsAsync(s,profileCancel.Token);
   if(gen!=detailGeneration||epoch!=catalog.Generation||api!=client)return;
   var current=SessionForDetails;if(current is null||current.SessionId!=s.SessionId||current.Cli!=s.Cli)return;
   // A missing "fleet" property gives a default element, and FleetText.String then returns the
   // given fallbacks.
   var fleet=details.TryGetProperty("fleet",out var fleetValue)?fleetValue:default;var activity=SessionActivity.From(s);
   SessionDetails.Text=$"{activity.Symbol} {activity.Label}\n{activity.Hint}\n\n{s.Title}\n{s.Cli} · {s.SessionId}\nПроект: {ProjectName(s)}\nКаталог: {FleetText.String(details,"cwd","неизвестен")}\n{FleetText.Label(FleetText.String(fleet,"state","UNKNOWN"))}\n{FleetText.String(fleet,"action","")}\nМодель: {FleetText.String(fleet,"model","не опубликована")}\nКонтекст: {SessionContextUsage.Display(details)}";
   // "tail_messages" is used first, each shown as role and text, with content used when text is
   // missing. If that is absent, "tail" items are joined with single newlines. If neither exists,
   // the transcript keeps its current text.
   if(details.TryGetProperty("tail_messages",out var messages)&&messages.ValueKind==System.Text.Json.JsonValueKind.Array)
    SessionTranscript.Text=string.Join("\n\n",messages.EnumerateArray().Select(m=>FleetText.String(m,"role","")+": "+FleetText.String(m,"text",FleetText.String(m,"content",""))));
   else if(details.TryGetProperty("tail",out var tail)&&tail.ValueKind==System.Text.Json.JsonValueKind.Array)
    SessionTranscript.Text=string.Join("\n",tail.EnumerateArray().Select(x=>x.ToString()));
  }catch{if(gen==detailGeneration&&epoch==catalog.Generation)SessionDetails.Text="Не удалось обновить сведения. Проверьте подключение.";}
 }
 /// <summary>
 /// The foreground is a resource reference, so the unread colour follows theme changes.
 /// </summary>
 void UpdateBell()
 {if(BellCountText==null)return;BellCountText.Text=notifications.Unread.ToString();BellCountText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,notifications.Unread>0?"WaitBrush":"Text2Brush");
 }
 /// <summary>
 /// The list is rebuilt on every click, and the popup open state toggles. Clicking a notice marks
 /// it read, closes the popup, selects its row, opens the session and focuses the terminal.
 /// </summary>
 void BellClick(object sender,RoutedEventArgs e)
 {NotificationsPanel.Children.Clear();
  foreach(var notice in notifications.Items)
  {var button=new Button{Content=new TextBlock{Text=$"{notice.At:HH:mm} · {notice.Session.Title}\n{notice.Message}",TextWrapping=System.Windows.TextWrapping.Wrap},HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left,FontWeight=notice.Read?FontWeights.Normal:FontWeights.SemiBold,Padding=new Thickness(8),ToolTip=notice.Session.SessionId};
   button.Click+=async(_,_)=>
   {notice.Read=true;UpdateBell();NotificationPopup.IsOpen=false;var row=shownRows.FirstOrDefault(r=>r.Info.Cli==notice.Session.Cli&&r.Info.SessionId==notice.Session.SessionId);SessionList.SelectedItem=row;
    // A session hidden by the current filter has no row, so it is opened directly.
    if(row is null)await OpenAsync(notice.Session);else await OpenRowAsync(row);
    FocusTerminal();
   };NotificationsPanel.Children.Add(button);}
  if(notifications.Items.Count==0)NotificationsPanel.Children.Add(new TextBlock{Text="Новых событий пока нет",Margin=new Thickness(8)});
  NotificationPopup.IsOpen=!NotificationPopup.IsOpen;
 }
 /// <summary>
 /// Marks every notification read, updates the count and closes the popup.
 /// </summary>
 void ReadNotificationsClick(object sender,RoutedEventArgs e){notifications.MarkRead();UpdateBell();NotificationPopup.IsOpen=false;}
}
