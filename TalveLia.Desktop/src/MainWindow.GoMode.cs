/*
 * Switches the window between the Go chat workspace and the Code terminal workspace, and hosts
 * per-session actions: the git changes dialog, handing a session to another agent, Telegram
 * mirroring, and monitor windows. Async work captures the api client and catalog.Generation before
 * awaiting and drops its result if either changed or the window is closing, so a reconnect or
 * catalog reload cancels stale updates. Mode changes all pass through SetWorkspaceMode, which
 * swaps the surfaces, title and fleet state and persists the choice. goSessionKey, formatted
 * "cli:sessionId", ties the Go chat selection to the sidebar and to the switch back to Code. Flags
 * such as gitOpening, switchingToCode, launchBusy and monitorOpening stop a second run while one
 * is in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalveLia.Core;
using ContextMenu = System.Windows.Controls.ContextMenu;
namespace TalveLia.Desktop;
public partial class MainWindow : Window
{
 /// <summary>Показать изменения git выбранной сессии.</summary>
 private async void GitClick(object sender, RoutedEventArgs e)
 {
  // Session, client and generation are captured before the await; after the snapshot returns it is
  // discarded if the catalog was reloaded, the client replaced or another session selected for
  // git.
  var session = gitSession;
  var client = api;
  long epoch = catalog.Generation;
  if (session is null || client is null || gitOpening) return;
  var originalSlot = selectedPane;
  var originalContext = SelectedContext;
  // The flag blocks repeat clicks while fetching and while the dialog is open; the cached snapshot
  // is re-rendered here and again in finally, once the flag is cleared.
  gitOpening = true;
  RenderGitSnapshot(gitSnapshot);
  try
  {
   var snapshot = await client.GitSnapshotAsync(session, true, profileCancel.Token);
   if (closing || epoch != catalog.Generation || api != client ||
       gitSession?.Cli != session.Cli || gitSession?.SessionId != session.SessionId) return;
   gitSnapshot = snapshot;
   RenderGitSnapshot(snapshot);
   // ShowDialog blocks until the dialog closes; the pane and context captured before the request
   // are then handed back together with the epoch.
   new GitChangesWindow(snapshot, session.Title ?? session.SessionId) { Owner = this }.ShowDialog();
   RestorePaneAfterDialog(originalSlot, originalContext, epoch);
  }
  catch (Exception error) when (error is ApiException or HttpRequestException or OperationCanceledException or InvalidDataException)
  {
   // Only network, API, data and cancellation errors are caught here; the status is updated only
   // if the catalog has not been reloaded meanwhile.
   if (!closing && epoch == catalog.Generation) Status.Text = SafeError(error);
  }
  finally
  {
   gitOpening = false;
   RenderGitSnapshot(gitSnapshot);
  }
 }
 /// <summary>Текущая версия клиентской сборки.</summary>
 internal static string ReleaseVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
 /// <summary>Восстановить сохранённый режим после входа в сервер.</summary>
 private void RestoreInitialWorkspace()
 {
  // initialWorkspaceRestored makes this run once; a saved "go" opens Go directly, otherwise Go
  // opens only if the first-run chooser returns true.
  if (api is null || closing || initialWorkspaceRestored) return;
  initialWorkspaceRestored = true;
  if (settings.WorkspaceMode == "go") OpenGo();
  else if (firstWorkspaceChoice && ChooseFirstWorkspace()) OpenGo();
 }
 /// <summary>Открыть TalveLia Go.</summary>
 private void GoClick(object sender, RoutedEventArgs e) => OpenGo();
 /// <summary>Перейти в режим Go.</summary>
 private void OpenGo()
 {
  // Ignored when already in Go, while closing or connecting, or while CodeClick is still switching
  // to Code.
  if (goMode || closing || connecting || switchingToCode) return;
  if (api is null) { Status.Text = "Подключитесь к серверу, чтобы открыть TalveLia Go."; return; }
  var selectedBeforeGo = SelectedContext;
  // Only an owned, non-hidden catalog entry that matches the selected pane's session can seed the
  // Go chat.
  var selected = selectedBeforeGo is null ? null : catalog.Sessions.FirstOrDefault(item =>
   item.Cli == selectedBeforeGo.Cli && item.SessionId == selectedBeforeGo.SessionId && item.Owned && !item.Hidden);
  // sameSource is true when the Go view exists and the pane still shows the session recorded on
  // leaving Go; then goSessionKey is left as is and ShowChat receives a null key.
  bool sameSource = goView is not null && selectedBeforeGo?.Cli == codeAtGoExit?.Cli &&
                    selectedBeforeGo?.SessionId == codeAtGoExit?.SessionId;
  if (!sameSource && selected is not null) goSessionKey = KeyOf(selected);
  CancelVoice();
  SetWorkspaceMode(true);
  ShowGoView(sameSource ? null : selected);
 }
 private void ShowGoView(SessionInfo? session)
 {
  // The Go view is created once and reused; its Selected event stores the key (empty becomes null)
  // and syncs the sidebar and fleet.
  if (api is not { } client) return;
  if (goView is null)
  {
   goView = new GoView(client, profileCancel.Token, Themes.IsDarkTheme(RenderTheme, CurrentCustomTheme),
    () => (settings.MicrophoneDevice, SelectedProfile()?.Preset ?? "default"), settings.IsVoiceUiVisible);
   goView.Selected += key =>
   {
    goSessionKey = string.IsNullOrEmpty(key) ? null : key;
    SyncGoSidebar();
    PublishFleetActive();
   };
   GoSurface.Content = goView;
  }
  goView.ShowChat(KeyOf(session), Themes.IsDarkTheme(RenderTheme, CurrentCustomTheme));
 }
 private void ShowSessionInGo(SessionInfo session)
 {
  // Same rule as FindGoSession: only owned, non-hidden sessions can be shown in Go.
  if (!session.Owned || session.Hidden) { Status.Text = "Диалог этой сессии недоступен в TalveLia Go."; return; }
  goSessionKey = KeyOf(session);
  SyncGoSidebar();
  ShowGoView(session);
  PublishFleetActive();
 }
 /// <summary>Перейти в Code и подключить выбранный в Go чат.</summary>
 private async void CodeClick(object sender, RoutedEventArgs e)
 {
  if (!goMode || closing) return;
  var source = SelectedContext;
  var key = goSessionKey;
  var client = api;
  long epoch = catalog.Generation;
  // Перерисовать интерфейс до «тяжёлых» операций подключения.
  switchingToCode = true;
  try
  {
   goView?.Suspend();
   SetWorkspaceMode(false);
   // The mode has already switched; nothing is connected when Go has no chat or the pane already
   // shows it, e.g. key "cli:42" with source Cli "cli" and SessionId "42".
   if (key is null || (source is not null && key == source.Cli + ":" + source.SessionId)) return;
   var target = FindGoSession(key);
   // A key missing from the catalog triggers one refresh and one more lookup before giving up.
   if (target is null) { await RefreshSessionsAsync(false); target = FindGoSession(key); }
   if (client != api || epoch != catalog.Generation || closing) return;
   if (target is null || !target.Alive) { Status.Text = "Терминал этого чата сейчас недоступен."; return; }
   // If the second pane already hosts the target with an open bridge, that pane is selected
   // instead of opening the session again.
   if (secondaryActive?.Cli == target.Cli && secondaryActive.SessionId == target.SessionId &&
       secondaryBridge?.IsOpen == true)
   {
    SelectSecondaryPane();
    return;
   }
   await OpenAsync(target, false);
  }
  catch (Exception error)
  {
   if (!closing) Status.Text = SafeError(error);
  }
  finally
  {
   // Records what Code shows on leaving Go; OpenGo compares the selected context with this to
   // decide whether to keep the current Go chat.
   codeAtGoExit = SelectedContext;
   switchingToCode = false;
  }
 }
 /// <summary>Показать один из двух режимов и обновить навигацию/заголовок.</summary>
 private void SetWorkspaceMode(bool go)
 {
  goMode = go;
  CodeSurface.Visibility = go ? Visibility.Collapsed : Visibility.Visible;
  GoSurface.Visibility = go ? Visibility.Visible : Visibility.Collapsed;
  CodeBreadcrumb.Visibility = go ? Visibility.Collapsed : Visibility.Visible;
  CodeButton.FontWeight = go ? FontWeights.Normal : FontWeights.SemiBold;
  GoButton.FontWeight = go ? FontWeights.SemiBold : FontWeights.Normal;
  var accent = go ? GoButton : CodeButton;
  var inactive = go ? CodeButton : GoButton;
  // A resource reference keeps following AccentSoftBrush when the theme changes; ClearValue
  // returns the other button to its style default.
  accent.SetResourceReference(Control.BackgroundProperty, "AccentSoftBrush");
  inactive.ClearValue(Control.BackgroundProperty);
  // E.g. going to Go with version "1.4.2" gives the title "TalveLia Go 1.4.2".
  Title = "TalveLia " + (go ? "Go" : "Code") + " " + ReleaseVersion;
  PublishFleetMode();
  PublishFleetActive();
  // Persisted so that RestoreInitialWorkspace reopens Go on the next start when "go" was saved.
  SaveWorkspaceMode(go ? "go" : "code");
 }
 /// <summary>
 /// Produces the "cli:sessionId" key, e.g. Cli "a" and SessionId "7" give "a:7"; null session gives
 /// null.
 /// </summary>
 private static string? KeyOf(SessionInfo? session) => session is null ? null : session.Cli + ":" + session.SessionId;
 private SessionInfo? FindGoSession(string key) => catalog.Sessions.FirstOrDefault(item => item.Owned && !item.Hidden && KeyOf(item) == key);
 private void SyncGoSidebar()
 {
  // A key whose row is not in shownRows leaves the current sidebar selection unchanged.
  if (goSessionKey is null) { SessionList.SelectedItem = null; return; }
  var row = shownRows.FirstOrDefault(item => KeyOf(item.Info) == goSessionKey);
  if (row is not null) SessionList.SelectedItem = row;
 }
 private void ResetGoView()
 {
  // The field is cleared and the surface emptied before Dispose, so no code path reaches the view
  // through goView once it is disposed.
  var disposed = goView;
  goView = null;
  goSessionKey = null;
  GoSurface.Content = null;
  disposed?.Dispose();
 }
 private void SaveWorkspaceMode(string mode)
 {
  settings.WorkspaceMode = mode;
  // The mode always changes in memory, but is written only after settings have loaded; the listed
  // write failures leave it applied and unsaved.
  try { if (settingsLoaded) SecretStore.SaveSettings(settings); }
  catch (Exception error) when (error is IOException or CryptographicException or UnauthorizedAccessException)
  {
   Status.Text = "Режим применён, но не сохранён.";
  }
 }
 private bool ChooseFirstWorkspace()
 {
  var chooser = new Window { Owner = this, Title = "Режим работы TalveLia", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
  var panel = new StackPanel { Margin = new Thickness(22), MinWidth = 320 };
  panel.Children.Add(new TextBlock { Text = "Выберите режим. Его можно сменить в любое время." });
  var go = new Button { Content = "TalveLia Go · Чат с помощником", Margin = new Thickness(0, 14, 0, 5) };
  // IsCancel makes this button, like Escape or closing the chooser, end with a result other than
  // true, which saves "code"; choosing Go is saved later by SetWorkspaceMode.
  var code = new Button { Content = "TalveLia Code · Терминал и рабочие панели", IsCancel = true };
  go.Click += (_, _) => { chooser.DialogResult = true; };
  panel.Children.Add(go); panel.Children.Add(code);
  chooser.Content = panel;
  if (chooser.ShowDialog() == true) return true;
  SaveWorkspaceMode("code"); return false;
 }
 private void AddHandoffMenu(ContextMenu menu, SessionInfo source)
 {
  var transfer = new MenuItem { Header = "Передать другому агенту", Icon = MenuIcon("Передать"), IsEnabled = SessionHandoff.CanTransfer(source) };
  var client = api;
  long epoch = catalog.Generation;
  // One submenu item per other available agent; with none, the entry is disabled even if the
  // session allows transfer.
  foreach (var target in availableAgents.Where(item => item != source.Cli))
  {
   var item = new MenuItem { Header = target };
   // Client and epoch are captured when the menu is built, so clicks after a reconnect or catalog
   // reload do nothing.
   item.Click += async (_, _) => { if (api == client && catalog.Generation == epoch) await HandoffSessionAsync(source, target); };
   transfer.Items.Add(item);
  }
  transfer.IsEnabled &= transfer.Items.Count > 0;
  menu.Items.Add(transfer);
  var mirror = new MenuItem { Header = "Дублировать в Telegram", Icon = MenuIcon("Дублировать в Telegram"),
   IsEnabled = SessionHandoff.CanMirrorToTelegram(source) };
  mirror.Click += async (_, _) => { if (api == client && catalog.Generation == epoch) await MirrorSessionToTelegramAsync(source); };
  menu.Items.Add(mirror);
  AddMenu(menu, "FEVM: задачи и обучение…", async () => { if (api == client && catalog.Generation == epoch) await OpenFevmAsync(source); });
 }
 private void PublishHandoffState(SessionInfo source, bool busy)
 {
  // Posts only once the fleet web view exists; posting errors are swallowed so a failed
  // notification cannot break the handoff.
  if (!fleetInitialized || closing || FleetView.CoreWebView2 is null) return;
  try { FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "handoffState", cli = source.Cli, sessionId = source.SessionId, busy })); }
  catch (InvalidOperationException) { } catch (COMException) { }
 }
 /// <summary>Безопасно создать и показать Telegram-тему выбранной сессии.</summary>
 private async Task MirrorSessionToTelegramAsync(SessionInfo source)
 {
  var client = api;
  long epoch = catalog.Generation;
  var ct = profileCancel.Token;
  if (client is null) return;
  try
  {
   var status = await client.TelegramMirrorAsync(source, ct);
   if (!Current(client, epoch)) return;
   if (status.Status == "active")
   {
    ShowAttachResult(AttachNoticeKind.Success, "Сессия уже дублируется в Telegram: " + (status.TopicName ?? "без названия") + ".");
    return;
   }
   ShowAttachResult(AttachNoticeKind.Progress, "Запрошена тема в Telegram…");
   // Polls up to 20 times at 1.5 s intervals, about 30 s, until the status is active, failed or
   // stopped; otherwise the timeout message is shown.
   for (int attempt = 0; attempt < 20; attempt++)
   {
    await Task.Delay(1500, ct);
    if (!Current(client, epoch)) return;
    var polled = await client.TelegramMirrorStatusAsync(source, ct);
    if (!Current(client, epoch)) return;
    if (polled.Status == "active") { ShowAttachResult(AttachNoticeKind.Success, "Тема в Telegram создана: " + (polled.TopicName ?? "без названия") + "."); return; }
    if (polled.Status == "failed") { ShowAttachResult(AttachNoticeKind.Error, "Тема не создана: " + (polled.Error ?? "неизвестная ошибка")); return; }
    if (polled.Status == "stopped") { ShowAttachResult(AttachNoticeKind.Info, "Дублирование остановлено."); return; }
   }
   if (Current(client, epoch)) ShowAttachResult(AttachNoticeKind.Error, "Бот пока не ответил. Тема появится, когда он заработает.");
  }
  catch (Exception error)
  {
   // Cancellation of the profile token also ends here; the message is shown only if client and
   // generation are still current.
   if (Current(client, epoch)) ShowAttachResult(AttachNoticeKind.Error, SafeError(error));
  }
 }
 private async Task HandoffSessionAsync(SessionInfo source, string targetCli)
 {
  var client = api;
  long epoch = catalog.Generation;
  var ct = profileCancel.Token;
  if (client is null) return;
  // launchBusy is shared with session launches; the fleet is told the handoff is not busy so it
  // does not stay marked pending.
  if (launchBusy)
  {
   Status.Text = "Дождитесь завершения текущего запуска.";
   PublishHandoffState(source, false);
   return;
  }
  // The source project is read before the handoff so the new session can be assigned to the same
  // project afterwards.
  string? projectId = Meta(source)?.ProjectId;
  launchBusy = true;
  NewSessionButton.IsEnabled = NewSessionAgentButton.IsEnabled = false;
  PublishHandoffState(source, true);
  try
  {
   // Живой агент мог исчезнуть с сервера с момента открытия меню.
   var status = await client.StatusAsync(ct);
   if (!Current(client, epoch)) return;
   SetAvailableAgents(status);
   if (!availableAgents.Contains(targetCli)) { Status.Text = "Агент недоступен на выбранном сервере."; return; }
   Status.Text = "Передаём контекст в " + targetCli + "…";
   var receipt = await client.HandoffAsync(source, targetCli, ct);
   if (!Current(client, epoch)) return;
   // A receipt without an id is turned into an exception so the catch below reports it.
   if (string.IsNullOrWhiteSpace(receipt.HandoffId))
    throw new InvalidOperationException();
   Status.Text = "Запущен " + targetCli + ". Ожидаем подтверждение целевой сессии…";
   // Up to 65 polls with a 1.5 s pause after each unconfirmed one, roughly 97 s plus request time.
   for (int attempt = 0; attempt < 65; attempt++)
   {
    var handoff = await client.HandoffStatusAsync(receipt.HandoffId, ct);
    if (!Current(client, epoch)) return;
    // A failure counts only when the server reports it for this handoff id.
    if (handoff.Status == "failed" && handoff.HandoffId == receipt.HandoffId) { Status.Text = "Передача не подтверждена. Проверьте список сессий перед повторной попыткой."; return; }
    string? confirmedId = SessionHandoff.VerifiedTargetId(handoff, receipt.HandoffId, targetCli);
    if (confirmedId is not null)
    {
     // Waits out any refresh in progress so the call below performs a new one that can include the
     // confirmed session.
     while (refreshing) { await Task.Delay(100, ct); if (!Current(client, epoch)) return; }
     await RefreshSessionsAsync(false);
     if (!Current(client, epoch)) return;
     var target = catalog.Sessions.FirstOrDefault(item => item.Cli == targetCli && item.SessionId == confirmedId);
     if (target is not null)
     {
      if (projectId is not null)
      {
       // PTY уже подтверждён; при сбое проекта остаётся открыта сама сессия.
       try { await client.AssignSessionAsync(target.Cli, target.SessionId, projectId, ct); }
       catch (Exception error) when (error is not OperationCanceledException)
       {
        if (Current(client, epoch))
        {
         await OpenAsync(target, false);
         Status.Text = "Сессия передана, но проект не назначен. Назначьте его через меню сессии.";
        }
        return;
       }
       if (!Current(client, epoch)) return;
      }
      // The pattern matches only a non-null bool; a null result leaves the status unchanged.
      if (await OpenStartedSessionAsync(target, projectId, client, epoch) is { } connected)
       Status.Text = connected
        ? "Контекст передан в " + targetCli + ". Открыта целевая сессия."
        : "Контекст передан в " + targetCli + ", но терминал не подключён. Откройте целевую сессию из списка.";
      return;
     }
    }
    await Task.Delay(1500, ct);
    if (!Current(client, epoch)) return;
   }
   Status.Text = "Передача ещё не подтверждена. Проверьте список сессий перед повторной попыткой.";
  }
  catch (Exception error)
  {
   if (Current(client, epoch)) Status.Text = SafeError(error) + " Проверьте список сессий перед повторной передачей.";
  }
  finally
  {
   // Runs on every exit path, including the early returns, so the launch lock cannot stay set.
   launchBusy = false; if (!closing) UpdateLaunchButton();
   if (Current(client, epoch)) PublishHandoffState(source, false);
  }
 }
 /// <summary>
 /// Выбрать, какие сессии показать, с учётом сохранённой раскладки.
 /// </summary>
 private async Task ChooseMonitorSessionsAsync()
 {
  if (api is null || SelectedProfile() is not { } profile || closing) return;
  // Offers catalog and hidden sessions together, deduplicated by the (Cli, SessionId) pair.
  var selection = new MonitorSelectionWindow(catalog.Sessions.Concat(hiddenSessions)
   .DistinctBy(s => (s.Cli, s.SessionId)), null) { Owner = this };
  if (selection.ShowDialog() != true || selection.SelectedSessions.Count == 0) return;
  MonitorLayout? saved;
  try { saved = LoadMonitorLayout(profile.Id); }
  catch (Exception error) when (error is IOException or JsonException) { saved = null; }
  await ShowMonitorAsync(selection.SelectedSessions, saved, restoreSavedSessions: false);
 }
 /// <summary>Открыть окно монитора выбранных сессий.</summary>
 private async Task ShowMonitorAsync(IReadOnlyList<SessionInfo> sessions, MonitorLayout? saved, bool restoreSavedSessions)
 {
  if (monitorOpening || api is not { } client || SelectedProfile() is not { } profile || closing) return;
  MonitorSelection.Validate(sessions.Select(s => new MonitorSessionId(s.Cli, s.SessionId)));
  monitorOpening = true;
  MonitorWindow? openingWindow = null;
  EventHandler? appearanceHandler = null;
  try
  {
   // The saved layout goes to the constructor only if no open monitor already uses its WindowId;
   // Restore below still receives saved.
   var layoutToOpen = saved is null || monitorWindows.ContainsKey(saved.WindowId) ? null : saved;
   var window = new MonitorWindow(profile.Id, sessions, client, profileCancel.Token, themeResolver, null,
    layoutToOpen, catalog.Sessions.Concat(hiddenSessions), settings.MicrophoneDevice, profile.Preset ?? "default",
    settings.Interface.VoiceDeliveryMode == "immediate",
    restoreSavedSessions, settings.IsVoiceUiVisible) { Owner = this };
   monitorWindow = window; openingWindow = window;
   // Registered before Show and StartAsync so CloseMonitorAsync can reach a window that is still
   // starting.
   monitorWindows[window.WindowId] = window;
   appearanceHandler = (_, _) => window.ApplyAppearance(settings.View, settings.View.FontSize);
   window.Activated += appearanceHandler;
   window.Closed += (_, _) =>
   {
    window.Activated -= appearanceHandler;
    monitorWindows.Remove(window.WindowId);
    if (monitorWindow == window) monitorWindow = monitorWindows.Values.LastOrDefault();
   };
   window.Restore(saved);
   window.Show();
   await window.StartAsync(settings.View, settings.View.FontSize);
   // If the client changed or the main window began closing during start, the new monitor is shut
   // down at once.
   if (api != client || closing) await window.ShutdownAsync();
  }
  catch (Exception error)
  {
   Status.Text = "Не удалось открыть монитор: " + SafeError(error);
   // Undoes the same registration the Closed handler would undo, then shuts the half-opened window
   // down.
   if (openingWindow is not null)
   {
    if (appearanceHandler is not null) openingWindow.Activated -= appearanceHandler;
    monitorWindows.Remove(openingWindow.WindowId);
    if (monitorWindow == openingWindow) monitorWindow = monitorWindows.Values.LastOrDefault();
    await openingWindow.ShutdownAsync();
   }
  }
  finally { monitorOpening = false; }
 }
 /// <summary>Прочитать сохранённую раскладку монитора; при повреждении вернуть null.</summary>
 private MonitorLayout? LoadMonitorLayout(string profileId)
 {
  try { return MonitorLayoutStore.Load(profileId); }
  catch (Exception error) when (error is IOException or JsonException or ArgumentException)
  {
   Status.Text = "Сохранённая раскладка повреждена. Выберите сессии заново.";
   return null;
  }
 }
 /// <summary>Закрыть все мониторы.</summary>
 private async Task CloseMonitorAsync()
 {
  // The registry is copied and cleared before awaiting, so the Closed handlers fired by shutdown
  // find nothing left to remove.
  var closed = monitorWindows.Values.ToArray();
  monitorWindows.Clear();
  monitorWindow = null;
  await Task.WhenAll(closed.Select(window => window.ShutdownAsync()));
 }
 /// <summary>Выбрана ли вторая панель.</summary>
 private bool SecondarySelected => selectedPane == TerminalPaneSlot.Secondary;
 /// <summary>Выбрать панель.</summary>
 private void SetSelectedPane(TerminalPaneSlot slot)
 {
  // Selecting the already selected pane skips the redraw and refreshes.
  if (selectedPane == slot) return;
  selectedPane = slot;
  RenderAttention();
  SetGitSession(SessionForDetails);
  // The panel refresh is started without awaiting; the setter returns immediately.
  if (sessionPanelOpen) _ = RefreshSessionPanelAsync();
 }
 /// <summary>Сессия, к которой относятся действия выбранной панели.</summary>
 private SessionContext? SelectedContext => SecondarySelected ? secondaryActive : active;
 private TerminalBridge? SelectedBridge => SecondarySelected ? secondaryBridge : bridge;
 private bool SelectedReady => SecondarySelected ? secondaryReady : ready;
 private SessionTracker SelectedTracker => SecondarySelected ? secondaryTracker : tracker;
}
