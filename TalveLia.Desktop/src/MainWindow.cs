/*
 * Handles the main window's interface settings, hotkeys, quick-command buttons, the embedded
 * WebView2 fleet dock and the Git summary button. Settings in settings.Interface and settings.View
 * drive everything here: hotkeys go to the terminal page and into tooltips, and quick commands
 * become buttons that paste into the primary or secondary terminal. The fleet page is built on the
 * first click and locked to one virtual host. Later it gets JSON messages only while
 * fleetInitialized is set and the window is not closing. The dock's column widths come from the
 * window size, and Git snapshots use a generation counter so a stale reply never overwrites a
 * newer one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalveLia.Core;
using Microsoft.Web.WebView2.Core;

namespace TalveLia.Desktop;


public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends the attention module's visibility to the fleet page. Errors from posting to the
        /// page are swallowed, so a failed post never reaches the settings or appearance code that
        /// calls this.
        /// </summary>
        void PublishAttentionVisibility()
        {
            if (!fleetInitialized || closing) return;
            try
            {
                FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    type = "attentionVisibility", visible = settings.Interface.IsModuleVisible("attention"),
                }));
            }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }

        /// <summary>
        /// Order matters: the buttons are rebuilt first, then gestures and their labels are posted,
        /// then the capture hotkey is registered. OpenInterfaceSettings calls this again after a
        /// save so new bindings take effect.
        /// </summary>
        public void InitializeCommands()
        {
            RenderQuickCommands();
            PostHotkeys();
            RegisterCaptureHotkey();
        }

        /// <summary>
        /// Refuses to open while closing, switching profiles or connecting. The dialog returns a
        /// whole profile, whose Interface and View replace the current ones together.
        /// </summary>
        public void OpenInterfaceSettings()
        {
            if (closing || profileChanging || connecting) return;
            try
            {
                var window = new InterfaceSettingsWindow(settings) { Owner = this };
                if (window.ShowDialog() != true) return;
                var profile = window.Profile;
                var originalInterface = settings.Interface;
                var originalView = settings.View;
                settings.Interface = profile.Interface;
                settings.View = profile.View;
                try
                {
                    // With no loaded settings file nothing is written, and the status text says
                    // the change applies only to this run.
                    if (settingsLoaded) SecretStore.SaveSettings(settings);
                }
                catch
                {
                    // Restores both sections when saving fails, so the in-memory settings never
                    // differ from what is on disk. The rethrow lands in the outer catch, which
                    // shows the error.
                    settings.Interface = originalInterface;
                    settings.View = originalView;
                    throw;
                }
                // The view is applied before commands are rebuilt because RenderQuickCommands
                // reads module visibility from the new interface settings.
                ApplyView();
                InitializeCommands();
                Status.Text = settingsLoaded
                    ? "Настройки интерфейса сохранены."
                    : "Настройки интерфейса применены для текущего запуска.";
            }
            catch (Exception exception) { Status.Text = SafeError(exception); }
        }

        /// <summary>
        /// Takes the first binding for the action. A missing binding or an empty gesture both give
        /// the disabled label, so callers can always append the result to a tooltip.
        /// </summary>
        public string HotkeyHint(string action)
        {
            var gesture = settings.Interface.Hotkeys.FirstOrDefault(item => item.Action == action)?.Gesture;
            return gesture is not { Length: > 0 } ? "отключено" : gesture;
        }

        /// <summary>
        /// Sends every binding to the terminal page, blanking the voice gesture while the voice UI
        /// is hidden so the page cannot fire it. The same hints are then written into the tooltips
        /// and labels of the native buttons.
        /// </summary>
        public void PostHotkeys()
        {
            var voiceVisible = settings.IsVoiceUiVisible;
            Post(new
            {
                type = "hotkeys",
                bindings = settings.Interface.Hotkeys.Select(h => new
                {
                    action = h.Action, gesture = h.Action == "voice" && !voiceVisible ? "" : h.Gesture,
                }),
            });
            PostSecondaryHotkeys();
            var voice = HotkeyHint("voice");
            var find = HotkeyHint("search");
            // The microphone tooltip depends on whether a recording is under way, so it changes
            // while a dictation is running.
            MicButton.ToolTip = (recorder is null ? "Диктовка · зажмите, чтобы говорить" : "Остановить и распознать") +
                " · " + voice;
            StopVoiceButton.Content = "Готово · " + voice;
            SearchButton.ToolTip = RailSearchButton.ToolTip = "Поиск сессий · " + find;
            if (SearchKey.Child is TextBlock key) key.Text = find;
            // Only Reconnect and Refresh carry an inline hint, written into the first TextBlock of
            // their DockPanel content. Buttons with other content are left unchanged.
            foreach (var (button, action) in new[] { (ReconnectButton, "reconnect"), (RefreshButton, "refresh") })
                if (button.Content is DockPanel panel && panel.Children.OfType<TextBlock>().FirstOrDefault() is { } text)
                    text.Text = HotkeyHint(action);
        }

        /// <summary>
        /// Rebuilds the pressed key as a gesture string in the same fixed Ctrl+Alt+Shift+Key order
        /// the settings store. Alt combinations arrive as Key.System, with the real key in
        /// SystemKey. Any combination held with the Windows key returns null.
        /// </summary>
        public string? ResolveHotkey(KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var modifiers = Keyboard.Modifiers;
            if (modifiers.HasFlag(ModifierKeys.Windows)) return null;
            // Digit keys lose their D prefix, so Ctrl with D5 gives "Ctrl+5". Other keys are
            // upper-cased names, so Shift with F5 gives "Shift+F5". Null parts are dropped before
            // joining.
            var gesture = string.Join("+", new[]
            {
                modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl" : null,
                modifiers.HasFlag(ModifierKeys.Alt) ? "Alt" : null,
                modifiers.HasFlag(ModifierKeys.Shift) ? "Shift" : null,
                key.ToString().StartsWith("D") && key.ToString().Length == 2 ? key.ToString()[1..] : key.ToString().ToUpperInvariant(),
            }.Where(x => x is not null));
            // Empty gestures are skipped so disabled bindings can never match. When two bindings
            // share a gesture, the first one in the list wins.
            var action = settings.Interface.Hotkeys.FirstOrDefault(h => h.Gesture != "" && h.Gesture == gesture)?.Action;
            // Voice stays unreachable by keyboard while its UI is hidden, matching the blank
            // gesture posted to the page.
            if (action == "voice" && !settings.IsVoiceUiVisible) return null;
            return action;
        }

        /// <summary>
        /// Clears the panel and rebuilds it on every call. First requires a module with the
        /// quickCommands id to exist in the interface settings.
        /// </summary>
        public void RenderQuickCommands()
        {
            QuickCommandsPanel.Visibility = settings.Interface.Modules.First(m => m.Id == "quickCommands").Visible
                ? Visibility.Visible : Visibility.Collapsed;
            QuickCommandsPanel.Children.Clear();
            foreach (var command in settings.Interface.QuickCommands)
            {
                // The button is not focusable, so clicking it leaves keyboard focus in the
                // terminal.
                var button = new Button
                {
                    Content = command.Name,
                    ToolTip = command.Text,
                    Focusable = false,
                    Margin = new Thickness(3, 0, 3, 0),
                    Padding = new Thickness(9, 5, 9, 5),
                };
                AutomationProperties.SetName(button, command.Name);
                button.Click += (_, _) => InsertQuickCommand(command);
                QuickCommandsPanel.Children.Add(button);
            }
        }

        /// <summary>
        /// Sends the click to the secondary panel when that one is selected. Otherwise it needs a
        /// connected API, an active session, a ready terminal, an open bridge and a tracker that
        /// accepts delivery for that session.
        /// </summary>
        private void InsertQuickCommand(QuickCommand command)
        {
            if (SecondarySelected)
            {
                InsertSecondaryQuickCommand(command);
                return;
            }
            if (api is null || active is null || !ready || bridge?.IsOpen != true || !tracker.CanDeliver(active))
            {
                Status.Text = "Для вставки команды откройте терминал.";
                return;
            }
            // Only one paste receipt exists, shared with the secondary panel, so a pending paste
            // in either panel blocks new ones in both.
            if (quickCommandPasteReceipt is not null)
            {
                Status.Text = "Дождитесь подтверждения предыдущей команды.";
                return;
            }
            try
            {
                // Validates the command by putting it alone into a fresh InterfaceSettings. An
                // ArgumentException from the check is shown in the status bar, and nothing is
                // sent.
                new InterfaceSettings { QuickCommands = [command] }.Validated();
                // The receipt pairs a random 32-hex-digit request id with the session generation,
                // so the acknowledgement from the page can be matched to this exact paste and
                // session.
                quickCommandPasteReceipt = new TerminalPasteReceipt(Guid.NewGuid().ToString("N"),
                    active.Generation, submit: true);
                quickCommandPasteName = command.Name;
                Post(new
                {
                    type = "pasteText", text = command.Text, generation = active.Generation,
                    requestId = quickCommandPasteReceipt.RequestId,
                });
                FocusTerminal();
                Status.Text = $"Команда «{command.Name}» передаётся в терминал…";
                // The expiry task is not awaited and is tied to the session's cancellation token,
                // so it stops when that session is cancelled.
                _ = ExpireQuickCommandPasteAsync(quickCommandPasteReceipt, command.Name, sessionCancel.Token);
            }
            catch (ArgumentException exception) { Status.Text = exception.Message; }
        }

        /// <summary>
        /// Mirrors InsertQuickCommand but checks the secondary session, bridge and tracker. It
        /// posts through PostSecondary and ties expiry to the secondary session's token.
        /// </summary>
        private void InsertSecondaryQuickCommand(QuickCommand command)
        {
            if (api is null || secondaryActive is null || !secondaryReady || secondaryBridge?.IsOpen != true
                || !secondaryTracker.CanDeliver(secondaryActive))
            {
                Status.Text = "Для вставки команды подключите вторую панель.";
                return;
            }
            if (quickCommandPasteReceipt is not null)
            {
                Status.Text = "Дождитесь подтверждения предыдущей команды.";
                return;
            }
            try
            {
                new InterfaceSettings { QuickCommands = [command] }.Validated();
                quickCommandPasteReceipt = new TerminalPasteReceipt(Guid.NewGuid().ToString("N"),
                    secondaryActive.Generation, submit: true);
                quickCommandPasteName = command.Name;
                PostSecondary(new
                {
                    type = "pasteText", text = command.Text, generation = secondaryActive.Generation,
                    requestId = quickCommandPasteReceipt.RequestId,
                });
                FocusTerminal();
                Status.Text = $"Команда «{command.Name}» передаётся во вторую панель…";
                _ = ExpireQuickCommandPasteAsync(quickCommandPasteReceipt, command.Name, secondarySessionCancel.Token);
            }
            catch (ArgumentException exception) { Status.Text = exception.Message; }
        }

        /// <summary>
        /// Toggles the fleet dock. fleetOpening blocks re-entry while the awaits below are pending,
        /// and a click while the dock is shown just hides it.
        /// </summary>
        async void FleetClick(object sender, RoutedEventArgs e)
        {
            if (fleetOpening) return;
            if (fleetShowing) { HideFleet(); return; }
            if (api is null) { Status.Text = "Подключитесь к серверу для просмотра флота."; return; }
            fleetOpening = true;
            try
            {
                if (!fleetInitialized)
                {
                    // The WebView2 user data lives under the app's data directory. The virtual
                    // host maps to the FleetView folder installed beside the executable, with
                    // cross-origin access denied.
                    var environment = await CoreWebView2Environment.CreateAsync(null,
                        Path.Combine(SecretStore.DataDirectory, "WebView2"));
                    await FleetView.EnsureCoreWebView2Async(environment);
                    var core = FleetView.CoreWebView2;
                    core.SetVirtualHostNameToFolderMapping("fleet.talvelia.invalid",
                        Path.Combine(AppContext.BaseDirectory, "FleetView"),
                        CoreWebView2HostResourceAccessKind.DenyCors);
                    core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.AreHostObjectsAllowed = false;
                    core.Settings.AreBrowserAcceleratorKeysEnabled = false; core.Settings.IsStatusBarEnabled = false;
                    core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false;
                    core.NavigationStarting += (_, args) =>
                    {
                        // Only the exact index page may load. Every other top-level navigation,
                        // frame navigation, download, popup and permission request is refused.
                        args.Cancel = args.Uri != "https://fleet.talvelia.invalid/index.html";
                        // The sidebar actions document is cleared on each allowed navigation
                        // because the page is reloaded.
                        if (!args.Cancel) sidebarActionsDocument = null;
                    };
                    core.FrameNavigationStarting += (_, args) => args.Cancel = true;
                    core.NewWindowRequested += (_, args) => args.Handled = true;
                    core.DownloadStarting += (_, args) => args.Cancel = true;
                    core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
                    // Every request from the page passes this filter. A URI that does not parse,
                    // or whose scheme-and-authority differs from FleetOrigin, gets an empty 403
                    // response.
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += (_, args) =>
                    {
                        if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri)
                            || uri.GetLeftPart(UriPartial.Authority) != FleetOrigin)
                            args.Response = core.Environment.CreateWebResourceResponse(Stream.Null, 403, "Forbidden", "");
                    };
                    core.WebMessageReceived += FleetView_WebMessageReceived;
                    // After each load the page gets the current theme, workspace mode and active
                    // session, since a reload loses what was sent before.
                    core.NavigationCompleted += (_, _) => { ApplyFleetAppearance(); PublishFleetMode(); PublishFleetActive(); };
                    // Set only after all handlers are attached. An exception earlier leaves it
                    // false, so a later click repeats the setup.
                    fleetInitialized = true;
                }
                // Opening the fleet selects the fleet tab and closes the session panel. The choice
                // is saved, and the page is loaded again on every open.
                fleetShowing = true; settings.View.FleetVisible = true;
                settings.View.RightDockTab = "fleet"; sessionPanelOpen = false;
                FleetView.Visibility = Visibility.Visible; ApplyFleetLayout(); SyncViewPanel();
                SaveFleetSettings();
                FleetView.CoreWebView2.Navigate("https://fleet.talvelia.invalid/index.html");
            }
            catch
            {
                // Every failure is shown as a WebView2 problem. The finally block clears
                // fleetOpening so the button works again.
                Status.Text = "Не удалось открыть панель флота. Проверьте WebView2.";
            }
            finally
            {
                fleetOpening = false;
            }
        }

        /// <summary>
        /// Monitor windows are restyled even when the fleet page does not exist. Everything after
        /// the guard needs a live WebView.
        /// </summary>
        void ApplyFleetAppearance()
        {
            // Turns a SolidColorBrush resource into #RRGGBB and drops the alpha. For example,
            // R=30, G=30, B=46 gives "#1E1E2E". A resource that is not a SolidColorBrush makes the
            // cast throw.
            string Color(string key) { var color = ((SolidColorBrush)FindResource(key)).Color; return $"#{color.R:X2}{color.G:X2}{color.B:X2}"; }
            var theme = RenderTheme;
            var customTheme = CurrentCustomTheme;
            foreach (var monitor in monitorWindows.Values) monitor.ApplyAppearance(settings.View, settings.View.FontSize);
            if (!fleetInitialized || closing) return;
            PublishWorkSessionVisibility();
            PublishAttentionVisibility();
            PublishTaskBoardSettings();
            PublishFleetConfig();
            FleetView.CoreWebView2.Profile.PreferredColorScheme = Themes.IsDarkTheme(theme, customTheme)
                ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
            var values = new Dictionary<string, string>
            {
                ["--bg"] = Color("BgBrush"), ["--surface"] = Color("PanelBrush"), ["--surface-2"] = Color("Panel2Brush"),
                ["--border"] = Color("LineBrush"), ["--text"] = Color("TextBrush"), ["--dim"] = Color("Text2Brush"),
                ["--green"] = Color("OkBrush"), ["--done"] = Color("OkBrush"), ["--amber"] = Color("WaitBrush"),
                ["--amber-2"] = Color("WaitBrush"),
                ["--red"] = Color("DangerBrush"), ["--codex"] = Color("CodexBrush"), ["--claude"] = Color("ClaudeBrush"),
                ["--kimi"] = Color("KimiBrush"), ["--antigravity"] = Color("AntigravityBrush"),
                ["--active-ring"] = theme switch
                {
                    "contrast" => "#FFFFFF",
                    "red" or "fir" or "tangerine" => Color("AccentBrush"),
                    _ => "",
                },
            };
            // The map is serialised to JSON so that keys and values go into the script as an
            // object literal. Each entry becomes a CSS custom property on the root element.
            FleetView.CoreWebView2.ExecuteScriptAsync("for(const [key,value] of Object.entries(" +
                JsonSerializer.Serialize(values) + "))document.documentElement.style.setProperty(key,value);");
        }

        /// <summary>
        /// In go mode the active session is the one found through goSessionKey; otherwise it is the
        /// terminal's active session. A missing CLI or session id sends null.
        /// </summary>
        void PublishFleetActive()
        {
            if (!fleetInitialized || closing || FleetView.CoreWebView2 is null) return;
            var goSession = goSessionKey is { } key ? FindGoSession(key) : null;
            var cli = goMode ? goSession?.Cli : active?.Cli;
            var sessionId = goMode ? goSession?.SessionId : active?.SessionId;
            try { FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "active", active = cli is null || sessionId is null ? null : new { cli, sessionId },
            })); }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }

        void PublishFleetMode()
        {
            if (!fleetInitialized || closing || FleetView.CoreWebView2 is null) return;
            try { FleetView.CoreWebView2.PostWebMessageAsJson(
                JsonSerializer.Serialize(new { type = "workspaceMode", go = goMode })); }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }

        /// <summary>
        /// Quotas show in the fleet only when limits are placed there and the limits module is
        /// visible. embedded is always true for this host.
        /// </summary>
        void PublishFleetConfig()
        {
            if (!fleetInitialized || closing || FleetView.CoreWebView2 is null) return;
            var limits = settings.View.LimitsPlacement == "fleet"
                && settings.Interface.IsModuleVisible("limits");
            try { FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "fleetConfig", showQuotas = limits, compact = settings.View.FleetCompact, embedded = true,
            })); }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }

        /// <summary>
        /// Tells the page it is no longer shown, saves the hidden state and returns keyboard focus
        /// to the terminal.
        /// </summary>
        void HideFleet()
        {
            CancelSidebarSaveClean();
            fleetShowing = false; sessionPanelOpen = false; settings.View.FleetVisible = false;
            FleetView.Visibility = Visibility.Collapsed;
            if (fleetInitialized) FleetView.CoreWebView2.ExecuteScriptAsync("window.desktopActive=false");
            ApplyFleetLayout(); SyncViewPanel();
            SaveFleetSettings();
            FocusTerminal();
        }

        /// <summary>
        /// Only IOException is caught. The new view stays applied in memory, and the status bar
        /// says it was not saved.
        /// </summary>
        void SaveFleetSettings()
        {
            try { if (settingsLoaded) SecretStore.SaveSettings(settings); }
            catch (IOException) { Status.Text = "Вид флота применён, но не сохранён."; }
        }

        /// <summary>
        /// Returns early while any of the three named elements is null. The dock counts as open if
        /// the fleet or the session panel is open and its module is visible.
        /// </summary>
        void ApplyFleetLayout()
        {
            if (FleetColumn is null || FleetSidebar is null || BodyGrid is null) return;
            var fleetAvailable = settings.Interface.IsModuleVisible("fleet");
            var sessionAvailable = settings.Interface.IsModuleVisible("session");
            var fleetOpen = fleetShowing && fleetAvailable;
            var sessionOpen = sessionPanelOpen && sessionAvailable;
            var open = fleetOpen || sessionOpen;
            var selectedTab = settings.View.RightDockTab;
            // If the saved tab cannot be shown but the other one can, the other tab is used.
            if (selectedTab == "session" && !sessionOpen && fleetOpen) selectedTab = "fleet";
            if (selectedTab == "fleet" && !fleetOpen && sessionOpen) selectedTab = "session";
            // With an open dock, a full or temporary sidebar is capped to leave 550 pixels. For
            // example, width 1200 and SidebarWidth 300 give min(300, 650) = 300, while width 600
            // gives min(300, max(160, 50)) = 160.
            if (settings.View.Sidebar == "full" || temporarySidebar)
                SideColumn.Width = new GridLength(open
                    ? Math.Min(settings.View.SidebarWidth, Math.Max(160, BodyGrid.ActualWidth - 550))
                    : settings.View.SidebarWidth);
            var actualSide = SideColumn.Width.Value;
            // The fleet may take what remains after the sidebar, the splitter and 265 pixels, but
            // never less than 280. For example, 1200 - 300 - 5 - 265 = 630.
            var maxFleet = Math.Max(280, BodyGrid.ActualWidth - actualSide - SplitterColumn.Width.Value - 265);
            FleetColumn.Width = new GridLength(open ? Math.Min(settings.View.FleetWidth, maxFleet) : 0);
            FleetSplitterColumn.Width = new GridLength(open ? 5 : 0);
            FleetSidebar.Visibility = FleetSplitter.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            FleetView.Visibility = open && selectedTab == "fleet" ? Visibility.Visible : Visibility.Collapsed;
            SessionPanel.Visibility = open && selectedTab == "session" ? Visibility.Visible : Visibility.Collapsed;
            if (FleetDensityToggle is not null)
                FleetDensityToggle.Visibility = open && selectedTab == "fleet" ? Visibility.Visible : Visibility.Collapsed;
            // SessionPanelColumn is kept at zero width in every case.
            SessionPanelColumn.Width = new GridLength(0);
            ApplyTerminalPaneLayout();
            FleetButton.ToolTip = open ? "Скрыть правый док" : "Показать правый док";
        }

        /// <summary>
        /// A dragged width is clamped to 280–900, then the layout may narrow it further to fit the
        /// window.
        /// </summary>
        void FleetResized(object sender, DragCompletedEventArgs e)
        {
            settings.View.FleetWidth = Math.Clamp(FleetColumn.ActualWidth, 280, 900);
            ApplyFleetLayout(); SaveFleetSettings();
        }

        void WindowSizeChanged(object sender, SizeChangedEventArgs e) { ApplyFleetLayout(); QueueServerLoadFit(); }

        /// <summary>
        /// Hides the dock and replaces the page body with a prompt to connect, so the old data does
        /// not stay on the page.
        /// </summary>
        void ResetFleet()
        {
            CancelSidebarSaveClean();
            if (fleetShowing) HideFleet();
            if (fleetInitialized) FleetView.CoreWebView2.ExecuteScriptAsync("document.body.textContent='Подключитесь к серверу';");
        }

        /// <summary>
        /// Collects local paths of the files dropped on the fleet page, and stops with an error if
        /// there are none.
        /// </summary>
        async Task DropFromFleetAsync(CoreWebView2WebMessageReceivedEventArgs args, JsonElement message, ApiClient client, long epoch)
        {
            var paths = new List<string>();
            if (args.AdditionalObjects is { } objects)
                foreach (var item in objects)
                    if (item is CoreWebView2File file && !string.IsNullOrEmpty(file.Path)) paths.Add(file.Path);
            if (paths.Count == 0)
            {
                ShowAttachResult(AttachNoticeKind.Error, "Не удалось получить перетащенные файлы. Перетащите их на окно клиента.");
                return;
            }
            var cli = FleetText.String(message, "cli", "");
            var sid = FleetText.String(message, "sessionId", "");
            // A local function, so the lookup runs again after the refresh below replaces the
            // session list.
            SessionInfo? Target() => WorkspaceFindSession(cli, sid);
            // With neither cli nor sessionId, the files go to the active session. When only one is
            // given, the target cannot be known and the drop is refused.
            if (cli.Length > 0 || sid.Length > 0)
            {
                if (cli.Length == 0 || sid.Length == 0)
                {
                    ShowAttachResult(AttachNoticeKind.Error, "Не удалось определить сессию для файлов. Перетащите их ещё раз.");
                    return;
                }
                var session = Target();
                if (session is null)
                {
                    await RefreshSessionsAsync(false);
                    // After awaiting, a changed client, a changed catalog generation or a closing
                    // window means the session list no longer matches the drop.
                    if (client != api || epoch != catalog.Generation || closing)
                    {
                        ShowAttachResult(AttachNoticeKind.Error, "Подключение изменилось. Перетащите файлы ещё раз.");
                        return;
                    }
                    session = Target();
                }
                if (session is null)
                {
                    ShowAttachResult(AttachNoticeKind.Error, "Этой сессии нет в списке сервера. Файлы не прикреплены.");
                    return;
                }
                await OpenAsync(session, false);
                // Opening may fail or switch to another session, so the active session is checked
                // against the requested one before attaching.
                if (client != api || epoch != catalog.Generation || !TerminalReady
                    || active?.Cli != cli || active?.SessionId != sid)
                {
                    ShowAttachResult(AttachNoticeKind.Error, "Не удалось открыть выбранную сессию. Файлы не прикреплены.");
                    return;
                }
            }
            await AttachFilesAsync(paths, active is null ? null : new AttachTarget(active, epoch), client);
        }

        /// <summary>
        /// Passing the session already shown, or null twice, does nothing. Otherwise the old
        /// snapshot is dropped and the loading state is drawn before a new fetch starts.
        /// </summary>
        void SetGitSession(SessionInfo? session)
        {
            if (gitSession?.Cli == session?.Cli && gitSession?.SessionId == session?.SessionId) return;
            gitSession = session;
            gitSnapshot = null;
            RenderGitSnapshot(null);
            if (session is not null && api is not null && !closing)
                _ = RefreshGitSnapshotAsync(session, api, catalog.Generation);
        }

        /// <summary>
        /// The button is hidden without a session and disabled while gitOpening is set. A null
        /// snapshot shows the loading text.
        /// </summary>
        void RenderGitSnapshot(GitSnapshot? snapshot)
        {
            if (GitButton is null) return;
            GitButton.Visibility = gitSession is null ? Visibility.Collapsed : Visibility.Visible;
            GitButton.Content = snapshot is null ? "Git…" : snapshot.CompactSummaryLabel;
            GitButton.ToolTip = snapshot is null
                ? "Получение сведений о рабочей копии…"
                : snapshot.Available
                    ? snapshot.SummaryLabel + "\n" + snapshot.Cwd + "\nНажмите, чтобы открыть список изменений и diff"
                    : snapshot.AvailabilityHint;
            GitButton.IsEnabled = gitSession is not null && !gitOpening;
            AutomationProperties.SetName(GitButton, snapshot is null ? "Сведения о Git загружаются" : snapshot.SummaryLabel);
        }

        async Task RefreshGitSnapshotAsync(SessionInfo session, ApiClient client, long epoch)
        {
            // Each call takes a new generation. Only the newest call may apply its result, so an
            // older request that finishes late is dropped.
            var generation = ++gitGeneration;
            try
            {
                var snapshot = await client.GitSnapshotAsync(session, false, profileCancel.Token);
                // The result is also dropped if the window is closing, the catalog changed, the
                // client changed or the Git session changed during the await.
                if (generation != gitGeneration || closing || epoch != catalog.Generation || api != client
                    || gitSession?.Cli != session.Cli || gitSession?.SessionId != session.SessionId) return;
                gitSnapshot = snapshot;
                RenderGitSnapshot(snapshot);
            }
            catch (Exception exception) when (exception is ApiException or HttpRequestException
                or OperationCanceledException or InvalidDataException)
            {
                // For the listed failures, an unavailable snapshot with zero change counts is
                // stored for the same session, so the button shows its availability hint instead
                // of loading forever.
                if (generation != gitGeneration || closing || epoch != catalog.Generation
                    || gitSession?.Cli != session.Cli || gitSession?.SessionId != session.SessionId) return;
                gitSnapshot = new GitSnapshot(false, "unavailable", session.Cwd, null, null, null, false, null,
                    new GitChangeCounts(0, 0, 0, 0), Array.Empty<GitChange>(), null, false, false);
                RenderGitSnapshot(gitSnapshot);
            }
        }
    }
