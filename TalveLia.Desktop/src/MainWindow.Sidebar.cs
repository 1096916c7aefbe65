/*
 * Builds and drives the main window's session sidebar and the window chrome around it.
 * FilterSessions merges catalog and hidden sessions, filters them by the archive toggle and
 * workspace metadata, and turns them into either a flat "rail" list or a tree of section, project
 * and session rows. It replaces the list only when the rows or the display key change, and it
 * keeps the selection and scroll position. Mouse, keyboard and search handlers open sessions, pick
 * a project as launch target or toggle sections, and each of these ends in FilterSessions. Hotkeys
 * are throttled per name, and collapsed-project state is persisted through SecretStore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using TalveLia.Core;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
  private void SetTerminalState(SessionInfo? session, TerminalState state)
  {
    // A throwaway SessionRow with a placeholder project label is built only to reuse its Title,
    // Hint, Cli and ShortId formatting. A null session gives a null row, which collapses the badge
    // and shows the "choose a session" title.
    var row = session == null ? null : new SessionRow(session, "Без проекта", "", 0);
    TerminalTitle.Text = row?.Title ?? "Выберите сессию";
    TerminalTitle.ToolTip = row?.Hint;
    CrumbBadge.Content = row;
    CrumbBadge.Visibility = row == null ? Visibility.Collapsed : Visibility.Visible;
    // For any state other than Connecting or Connected, the text tells apart "no session chosen"
    // from "session chosen but disconnected".
    ConnectionState.Text = state switch
    {
      TerminalState.Connecting => "Подключение…",
      TerminalState.Connected => "Подключено",
      _ => row == null ? "Не подключено" : "Отключено"
    };
    // SetResourceReference binds the brush dynamically, so the dot follows later theme resource
    // changes without this method running again.
    StateDot.SetResourceReference(Shape.FillProperty, state switch
    {
      TerminalState.Connecting => "WaitBrush",
      TerminalState.Connected => "OkBrush",
      _ => "Text3Brush"
    });
    SessionIdText.Text = row == null ? "" : row.Cli + " · " + row.ShortId;
    SessionIdText.ToolTip = session?.SessionId;
    // The git panel follows this session only while the secondary pane is not the selected one.
    if (!SecondarySelected) SetGitSession(session);
    UpdateLaunchButton();
    FilterSessions();
  }
  private void SetVoiceUi(VoiceUi state)
  {
    // The mic stays clickable while recording, so the same button can stop the recording; it is
    // disabled only during recognition.
    MicButton.IsEnabled = state != VoiceUi.Recognizing;
    MicButton.Tag = state == VoiceUi.Recording ? "rec" : null;
    MicButton.Content = FindResource(state == VoiceUi.Recording ? "IconStop" : "IconMic");
    MicButton.ToolTip = (state == VoiceUi.Recording ? "Остановить и распознать" : "Диктовка · зажмите, чтобы говорить") + " · " + HotkeyHint("voice");
    var visible = settings.IsVoiceUiVisible;
    // The recording panel shows for every non-idle state (recording and recognizing), but the stop
    // button and signal panel show only while recording. All three stay hidden when the voice UI
    // setting is off.
    RecordingPanel.Visibility = visible && state != VoiceUi.Idle ? Visibility.Visible : Visibility.Collapsed;
    StopVoiceButton.Visibility = visible && state == VoiceUi.Recording ? Visibility.Visible : Visibility.Collapsed;
    RecordingSignalPanel.Visibility = StopVoiceButton.Visibility;
  }
  /// <summary>
  /// Maps a built node to its row view model. Session and project nodes get guide lines from their
  /// chain relative to the launch target. Any node that is neither a session nor a project is cast
  /// to SidebarSectionNode, so an unknown node type throws InvalidCastException.
  /// </summary>
  private object ToSidebarItem(SidebarNode node, string query, string view, DateTimeOffset now, string target)
  {
    switch (node)
    {
      case SidebarSessionNode s:
        // The boolean is true in every view except "projects". The age text comes from the
        // session's activity timestamp measured against the shared "now" of this render pass.
        return new SessionRow(s.Session, s.HasProject ? s.ProjectPath : "Без проекта", query, s.Depth, s.ProjectShortName, s.ProjectColor, view != "projects", SidebarDisplay.FormatAge(SidebarDisplay.ActivityTimestamp(s.Session), now), SidebarGuideList.From(s.Chain, target, workspace.Projects));
      case SidebarProjectNode p:
      {
        var project = p.Id == null ? null : workspace.Projects.FirstOrDefault(x => x.Id == p.Id);
        // The project tooltip joins the path, the project's working directory and its Obsidian
        // references one per line, dropping blank entries. When no project matches the node's id,
        // the tooltip is just the path.
        var hint = project == null ? p.Path : string.Join("\n", new[] { p.Path, project.Cwd }.Concat(project.ObsidianRefs).Where(x => !string.IsNullOrWhiteSpace(x)));
        // A project counts as selected only when selectedProject holds a real id; "*" means no
        // specific project is chosen.
        return new ProjectRow(p, hint, project?.Icon, project?.Bold == true, selectedProject != null && selectedProject != "*" && p.Id == selectedProject, p.Branch == 0, SidebarGuideList.From(p.Chain, target, workspace.Projects));
      }
      default:
      {
        var s = (SidebarSectionNode)node;
        return new SidebarSectionRow(s.Key, s.Title, s.Count, s.Collapsible, s.Expanded, s.Group, s.Kind);
      }
    }
  }
  private static ScrollViewer? FindScroll(DependencyObject root)
  {
    // Depth-first search in child order. The root itself wins if it is a ScrollViewer; otherwise
    // the first ScrollViewer found in the subtree is returned.
    if (root is ScrollViewer scroll) return scroll;
    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
      if (FindScroll(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
    return null;
  }
  private void FilterSessions()
  {
    // Returns early while SessionList is still unassigned.
    if (SessionList == null) return;
    RenderAttention();
    // Created only once. The lambdas read the list's Tag and the compact setting on each call, so
    // later mode changes need no new selector.
    SessionList.ItemTemplateSelector ??= new SidebarTemplateSelector(key => (DataTemplate)FindResource(key), () => SessionList.Tag as string ?? "full", () => settings.View.Compact);
    var query = SearchBox.Text.Trim();
    var mode = SessionList.Tag as string ?? "full";
    var view = SidebarBuilder.NormalizeView(settings.View.SidebarView);
    var now = DateTimeOffset.Now;
    // Catalog sessions come first, so DistinctBy on "cli:id" keeps the catalog copy over a hidden
    // duplicate. Archive filtering and the workspace standby flag are then applied.
    var all = catalog.Sessions.Concat(hiddenSessions).DistinctBy(s => s.Cli + ":" + s.SessionId).Where(Included).Select(WithWorkspaceFlags).ToArray();
    object[] items;
    if (mode == "rail")
    {
      // Rail mode gives a flat, ordered list of matching sessions. A session's project name feeds
      // the ordering only when its workspace project id is non-empty; otherwise null is passed.
      items = SessionOrdering.OrderForSidebar(all.Where(s => s.Matches(query)).ToArray(), s => SessionOrdering.NormalizeProject(Meta(s)?.ProjectId is { Length: > 0 } ? ProjectName(s) : null))
        .Select(s => (object)new SessionRow(s, ProjectName(s), query, 0)).ToArray();
    }
    else
    {
      // Empty project ids are turned into null so that the builder treats them as "no project".
      var nodes = SidebarBuilder.Build(view, workspace.Projects, all, s => { var id = Meta(s)?.ProjectId; return string.IsNullOrEmpty(id) ? null : id; }, settings.CollapsedProjects.ToHashSet(), toggledSections, query, now);
      var target = LaunchTarget;
      items = nodes.Select(n => ToSidebarItem(n, query, view, now, target)).ToArray();
    }
    // The empty-list text checks the server connection first, then whether a search is active.
    EmptyList.Text = api == null ? "Нет подключения к серверу" : query.Length > 0 ? "Ничего не найдено" : "Сессий пока нет";
    EmptyList.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    var key = $"{mode}|{settings.View.Compact}|{view}|{EffectiveTheme}";
    // When the display key and the rows are element-wise equal, the list is left alone, which
    // avoids losing containers, focus and scroll. Decorations are still refreshed.
    if (key == shownKey && items.SequenceEqual(shownItems)) { UpdateNewYearDecorations(); return; }
    // Selection to restore is the currently selected session, or else the opened session. The
    // scroll offset is read before ItemsSource is replaced.
    var keep = (SessionList.SelectedItem as SessionRow)?.Info ?? catalog.Opened;
    var offset = FindScroll(SessionList)?.VerticalOffset ?? 0;
    var sameList = key == shownKey;
    shownKey = key; shownItems = items; shownRows = items.OfType<SessionRow>().ToArray();
    SessionList.ItemsSource = items;
    // Rows are new objects, so the match is by Cli and SessionId. If nothing matches, the
    // selection becomes null.
    if (keep != null) SessionList.SelectedItem = shownRows.FirstOrDefault(r => r.Info.Cli == keep.Cli && r.Info.SessionId == keep.SessionId);
    // Scroll is restored only when mode, density, view and theme are unchanged. It is posted at
    // Loaded priority so the regenerated containers exist first.
    if (sameList && offset > 0) Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => FindScroll(SessionList)?.ScrollToVerticalOffset(offset));
    UpdateNewYearDecorations();
  }
  private void ToggleSection(string key)
  {
    // HashSet.Add returns false when the key is already present, so a second call removes it,
    // which flips membership.
    if (!toggledSections.Add(key)) toggledSections.Remove(key);
    FilterSessions();
  }
  private void SelectProjectTarget(ProjectRow row)
  {
    // Clicking the already-selected project, or a project row without an id, resets the target to
    // "*".
    selectedProject = row.Id == null || row.Id == selectedProject ? "*" : row.Id;
    UpdateLaunchButton();
    FilterSessions();
  }
  private void FocusSidebarItem(Func<object, bool> match)
  {
    // The list is usually rebuilt just before this call, so the item is found again by predicate.
    // Focus is posted at Background priority, after the containers are generated; if no container
    // exists yet, nothing is focused.
    SessionList.SelectedItem = SessionList.Items.Cast<object>().FirstOrDefault(match);
    Dispatcher.BeginInvoke(DispatcherPriority.Background, () => (SessionList.ItemContainerGenerator.ContainerFromItem(SessionList.SelectedItem) as ListBoxItem)?.Focus());
  }
  private static bool InsideButton(DependencyObject source, DependencyObject container)
  {
    // Walks up the visual tree from the click source to the row container. Any button on that path
    // makes row clicks ignore the event, so inline buttons don't also open the row.
    for (var node = source; node != null && node != container; node = VisualTreeHelper.GetParent(node))
      if (node is System.Windows.Controls.Primitives.ButtonBase) return true;
    return false;
  }
  private void UpdateSearchKey()
  {
    // The shortcut hint shows only while the placeholder is visible and the box is at least 190
    // pixels wide.
    SearchKey.Visibility = SearchHint.Visibility == Visibility.Visible && SearchBox.ActualWidth >= 190 ? Visibility.Visible : Visibility.Collapsed;
  }
  private void SearchBoxSizeChanged(object sender, SizeChangedEventArgs e) => UpdateSearchKey();
  private void SearchChanged(object sender, TextChangedEventArgs e)
  {
    SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    UpdateSearchKey();
    FilterSessions();
  }
  private async void SearchKeyDown(object sender, KeyEventArgs e)
  {
    // The first Escape clears the query. Escape on an empty box ends the temporary sidebar and
    // returns focus to the terminal.
    if (e.Key == Key.Escape)
    {
      e.Handled = true;
      if (SearchBox.Text.Length > 0) SearchBox.Clear();
      else { EndTemporarySidebar(); FocusTerminal(); }
    }
    else if (e.Key == Key.Down && shownRows.Length > 0)
    {
      e.Handled = true;
      // Down selects the first session row only when no session row is selected, then moves
      // keyboard focus into the list.
      if (SessionList.SelectedItem is not SessionRow) SessionList.SelectedItem = shownRows[0];
      (SessionList.ItemContainerGenerator.ContainerFromItem(SessionList.SelectedItem) as ListBoxItem)?.Focus();
    }
    else if (e.Key == Key.Enter && shownRows.Length > 0)
    {
      e.Handled = true;
      // Enter opens the selected session, or the first shown session when a project or section is
      // selected.
      await OpenRowAsync(SessionList.SelectedItem as SessionRow ?? shownRows[0]);
    }
  }
  private void SearchClick(object sender, RoutedEventArgs e) => FocusSearch();
  private void FocusSearch()
  {
    ClosePopups(null, EventArgs.Empty);
    // When the sidebar is not in full mode, it is expanded temporarily so the search box becomes
    // reachable; Escape later ends that state.
    if (settings.View.Sidebar != "full" && !temporarySidebar)
    {
      temporarySidebar = true;
      ApplyView();
    }
    Activate();
    SearchBox.Focus();
    SearchBox.SelectAll();
  }
  private void FocusTerminal()
  {
    // Does nothing in go mode. With the secondary pane selected, focus goes there only if that
    // pane exists.
    if (goMode) return;
    if (SecondarySelected)
    { if (secondaryActive != null) SelectSecondaryPane(); }
    else if (active != null)
      RequestTerminalFocus(active, Keyboard.FocusedElement);
  }
  private async void SessionListMouseUp(object sender, MouseButtonEventArgs e)
  {
    // Выбор поверх таскания: не перехватываем отпускание после перетаскивания
    if (draggingSession || suppressSessionClick) return;
    if (e.OriginalSource is not DependencyObject source) return;
    var item = ItemsControl.ContainerFromElement(SessionList, source) as ListBoxItem;
    // Clicks that land outside any row, or on a button inside a row, are ignored.
    if (item == null || InsideButton(source, item)) return;
    if (item.DataContext is SessionRow row)
    { selectedProject = "*"; UpdateLaunchButton(); await OpenRowAsync(row); }
    else if (item.DataContext is ProjectRow projectRow) SelectProjectTarget(projectRow);
    else if (item.DataContext is SidebarSectionRow section && section.Collapsible) ToggleSection(section.Key);
  }
  private async void SessionListKeyDown(object sender, KeyEventArgs e)
  {
    var open = e.Key == Key.Enter;
    var select = open || e.Key == Key.Space;
    switch (SessionList.SelectedItem)
    {
      case SessionRow row when open:
        e.Handled = true;
        selectedProject = "*";
        UpdateLaunchButton();
        await OpenRowAsync(row);
        break;
      // Left on an expanded project with children collapses it, and Right on a collapsed one
      // expands it. ToggleProject receives the row's current expanded state, and focus is then
      // found again by key in the rebuilt list.
      case ProjectRow row when e.Key == Key.Left && row.HasChildren && row.Expanded:
        ToggleProject(row.Key, true);
        e.Handled = true;
        FocusSidebarItem(x => x is ProjectRow project && project.Key == row.Key);
        break;
      case ProjectRow row when e.Key == Key.Right && row.HasChildren && !row.Expanded:
        ToggleProject(row.Key, false);
        e.Handled = true;
        FocusSidebarItem(x => x is ProjectRow project && project.Key == row.Key);
        break;
      case ProjectRow row when select:
        SelectProjectTarget(row);
        e.Handled = true;
        FocusSidebarItem(x => x is ProjectRow project && project.Key == row.Key);
        break;
      // Collapsible sections toggle on Enter, Space, Left or Right, whatever their current state.
      case SidebarSectionRow section when (select || e.Key == Key.Right || e.Key == Key.Left) && section.Collapsible:
        e.Handled = true;
        ToggleSection(section.Key);
        FocusSidebarItem(x => x is SidebarSectionRow item && item.Key == section.Key);
        break;
    }
  }
  private async Task OpenRowAsync(SessionRow row)
  {
    // Ignored while a connection, profile change or window close is in progress.
    if (connecting || profileChanging || closing) return;
    SessionList.SelectedItem = row;
    await OpenAsync(row.Info, false);
  }
  private void Hotkey(string? name)
  {
    // Voice and screenshot hotkeys are blocked in go mode.
    if (name == null || closing || goMode && name is "voice" or "screenshot") return;
    var now = DateTime.UtcNow;
    // Per-name debounce: a second "search" 250 ms after an accepted one is dropped, while one at
    // 450 ms passes. The timestamp is updated only for accepted presses.
    if (lastHotkey.TryGetValue(name, out var last) && now - last < TimeSpan.FromMilliseconds(400)) return;
    lastHotkey[name] = now;
    switch (name)
    {
      case "voice":
        if (settings.IsVoiceUiVisible)
          MicClick(this, new RoutedEventArgs());
        break;
      case "search":
        FocusSearch();
        break;
      case "reconnect":
        _ = ReconnectAsync();
        break;
      case "sidebar":
        CycleSidebar();
        break;
      case "refresh":
        RefreshSessionsAsync(true);
        break;
      case "screenshot":
        _ = CaptureRegionAsync(false);
        break;
    }
  }
  private void OnPreviewKeyDown(object sender, KeyEventArgs e)
  {
    NoteUpdateActivity();
    var hotkey = ResolveHotkey(e);
    // Keys that are not hotkeys go to paste handling unless in go mode. Every key still counts as
    // update activity.
    if (hotkey == null) { if (!goMode) WindowPaste(e); return; }
    e.Handled = true;
    // Hotkeys are always marked handled, but auto-repeats don't run them again.
    if (!e.IsRepeat) Hotkey(hotkey);
  }
  private void ServerMenuClick(object sender, RoutedEventArgs e)
  {
    // The server and view popups are mutually exclusive, and the server popup's profile list is
    // refreshed before it toggles.
    ViewPopup.IsOpen = false;
    RefreshProfiles();
    ServerPopup.IsOpen = !ServerPopup.IsOpen;
  }
  private void ViewMenuClick(object sender, RoutedEventArgs e)
  {
    ServerPopup.IsOpen = false;
    SyncViewPanel();
    ViewPopup.IsOpen = !ViewPopup.IsOpen;
  }
  private void ClosePopups(object? sender, EventArgs e)
  {
    // Returns early while the popups are still unassigned.
    if (ServerPopup == null) return;
    ServerPopup.IsOpen = false;
    ViewPopup.IsOpen = false;
    if (NotificationPopup != null)
      NotificationPopup.IsOpen = false;
  }
  private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
  private void MaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
  private void CloseClick(object sender, RoutedEventArgs e) => Close();
  private void WindowActivated(object? sender, EventArgs e)
  {
    var wasEffective = EffectiveTheme;
    UpdateNewYearHint();
    // A full ApplyView runs only when the effective theme differs from the last applied one;
    // otherwise only the animation look is refreshed.
    if (wasEffective != lastAppliedEffectiveTheme)
      ApplyView();
    else
      RefreshAnimationAppearance();
  }
  private void AnimationPreferencesChanged()
  {
    if (closing) return;
    UpdateNewYearDecorations();
    // PostAppearance runs only when the animation decision reports a change.
    if (animationDecision.Update(RequestedTerminalAnimation))
      PostAppearance(false);
  }
  private void RefreshAnimationAppearance()
  {
    if (closing) return;
    UpdateNewYearDecorations();
    if (animationDecision.Update(RequestedTerminalAnimation)) PostAppearance(false);
  }
  private void OnStateChanged(object? sender, EventArgs e)
  {
    var max = WindowState == WindowState.Maximized;
    // When maximized, the outer border is dropped and replaced by 7-pixel padding; otherwise it is
    // a 1-pixel border with no padding.
    RootBorder.Padding = max ? new Thickness(7) : new Thickness(0);
    RootBorder.BorderThickness = max ? new Thickness(0) : new Thickness(1);
    MaximizeButton.Content = FindResource(max ? "IconRestore" : "IconMax");
    MaximizeButton.ToolTip = max ? "Восстановить" : "Развернуть";
    ClosePopups(null, EventArgs.Empty);
    RefreshAnimationAppearance();
  }
  private void PublishWorkSessionVisibility()
  {
    if (!fleetInitialized || closing) return;
    try
    {
      // Posts the module visibility to the fleet WebView. InvalidOperationException and
      // COMException from the post are swallowed.
      FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "workSessionVisibility", visible = settings.Interface.IsModuleVisible("workSession") }));
    }
    catch (InvalidOperationException) { } catch (COMException) { }
  }
  private async Task OpenWorkSessionAsync(SessionInfo session)
  {
    var client = api;
    var generation = catalog.Generation;
    // Requires a client, a visible work-session module, a JSON object in Fleet, and no dialog
    // already open.
    if (client == null || closing || workSessionOpen || !settings.Interface.IsModuleVisible("workSession") || session.Fleet.ValueKind != JsonValueKind.Object) return;
    var window = new WorkSessionWindow(client, session, profileCancel.Token) { Owner = this };
    workSessionOpen = true;
    bool opened;
    // The flag blocks a second dialog and is cleared in finally, even if ShowDialog throws.
    try { opened = window.ShowDialog() == true; }
    finally { workSessionOpen = false; }
    // Client and catalog generation are captured before the modal dialog. If the dialog was not
    // confirmed, the window is closing, the catalog was reloaded, or the API client was replaced,
    // nothing is opened.
    if (!opened || closing || generation != catalog.Generation || !ReferenceEquals(client, api)) return;
    // When the session is already shown in the open secondary pane, that pane is selected instead
    // of being opened again.
    if (secondaryActive is { } pane && secondaryBridge?.IsOpen == true && pane.Cli == session.Cli && pane.SessionId == session.SessionId)
    { SelectSecondaryPane(); return; }
    await OpenAsync(session, false);
  }
  /// <summary>
  /// Linear lookup of the workspace record by Cli and SessionId; it returns null when there is
  /// none.
  /// </summary>
  private WorkspaceSession? Meta(SessionInfo s) => workspace.Sessions.FirstOrDefault(x => x.Cli == s.Cli && x.SessionId == s.SessionId);
  private bool IsStandby(SessionInfo s) => SessionActivity.IsStandby(s) || Meta(s)?.Standby == true;
  private SessionInfo WithWorkspaceFlags(SessionInfo s)
  {
    // Returns the same instance unless only the workspace marks the session as standby; in that
    // case a copy with Standby set is returned.
    if (s.Standby || Meta(s)?.Standby != true) return s;
    return s with { Standby = true };
  }
  private bool Included(SessionInfo s)
  {
    var meta = Meta(s);
    // The archive toggle splits sessions into two complementary sets. Checked shows sessions that
    // are server-hidden, or hidden or archived in the workspace; unchecked shows all the others.
    return ShowArchived.IsChecked == true ? (s.Hidden || meta?.Hidden == true || meta?.Archived == true) : !s.Hidden && meta?.Hidden != true && meta?.Archived != true;
  }
  private string ProjectName(SessionInfo s)
  {
    var path = ProjectTree.Path(workspace.Projects, Meta(s)?.ProjectId);
    return path.Length > 0 ? path : "Без проекта";
  }
  private bool Live(SessionInfo s) => s.Alive && !s.Hidden && Meta(s)?.Hidden != true && Meta(s)?.Archived != true;
  private bool IsCollapsed(string id) => settings.CollapsedProjects.Contains(id);
  private bool SetCollapsed(string id, bool collapsed, bool save = true)
  {
    // Returns false and saves nothing when the state is already as requested.
    if (IsCollapsed(id) == collapsed) return false;
    // The list is rebuilt without the id, and the id is appended when collapsing. A collapsed id
    // therefore appears at most once.
    var ids = settings.CollapsedProjects.Where(x => x != id).ToList();
    if (collapsed) ids.Add(id);
    settings.CollapsedProjects = ids;
    if (save) SaveBranchState();
    return true;
  }
  private void SaveBranchState()
  {
    // Saves only after settings have loaded. On IOException the new state stays in memory and the
    // status bar reports that it was not saved.
    try { if (settingsLoaded) SecretStore.SaveSettings(settings); }
    catch (IOException) { Status.Text = "Состояние веток применено, но не сохранено."; }
  }
}
