/*
 * Connects the main window to a server and to one terminal session, and hosts the terminal in a
 * locked-down WebView2 page. On load it reads saved settings and any pending recovery, restricts
 * the web view to its local virtual origin, starts a five-second refresh timer, and then either
 * connects the selected profile or shows first-run onboarding. ConnectSelectedAsync builds a
 * candidate client, tears down the old connection, and installs the new client only if the catalog
 * epoch is still current. RefreshSessionsAsync and OpenAsync capture the client and catalog
 * generation first and drop their results if either has changed by the time they finish. OpenAsync
 * connects a TerminalBridge under the lifecycle semaphore and hands it to ObserveTerminalAsync,
 * which pumps output through WriteOutputAsync and clears state when the bridge ends.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using TalveLia.Core;

namespace TalveLia.Desktop;
public partial class MainWindow : Window {
  string attachmentCli = "claude";
  readonly Dictionary<string, MonitorWindow> monitorWindows = [];
  readonly SessionTracker secondaryTracker = new();
  CancellationTokenSource secondarySessionCancel = new();
  readonly SemaphoreSlim secondaryLifecycle = new(1, 1);
  readonly Dictionary<long, TaskCompletionSource> secondaryAcknowledgements = new();
  int secondaryCols = 80; int secondaryRows = 24;
  readonly Dictionary<string, LoadChip> loadChips = new();
  DateTime serverLoadAt = DateTime.MinValue;
  bool serverLoadModuleVisible = true;
  ClientSettings settings = new();
  Task voiceWork = Task.CompletedTask;
  readonly DispatcherTimer voiceClock = new() { Interval = TimeSpan.FromMilliseconds(100) };
  readonly MicrophoneSignalMeter.Peak[] voiceWaveform = new MicrophoneSignalMeter.Peak[320];
  readonly DispatcherTimer updateClock = new() { Interval = TimeSpan.FromMinutes(1) };
  readonly UpdateClient updateClient = new();
  DateTime lastUpdateCheck = DateTime.MinValue;
  DateTime lastUpdateActivity = DateTime.UtcNow;
  string pendingUpdateChannel = "stable";
  readonly UpdateAutoInstallGate updateAutoInstallGate = new();
  readonly UpdateBannerState updateBanner = new();
  readonly DispatcherTimer updateStartupClock = new() { Interval = TimeSpan.FromSeconds(1) };
  SessionRow[] shownRows = [];
  object[] shownItems = [];
  string shownKey = "";
  readonly HashSet<string> toggledSections = [];
  bool settingsLoaded = true;
  readonly TelmedexThemeStore themeStore = new();
  readonly DispatcherTimer noticeTimer = new() { Interval = TimeSpan.FromSeconds(8) };
  readonly Dictionary<string, DateTime> lastHotkey = [];
  WorkspaceSnapshot workspace = new("Нортвинд", [], [],
    [], null);
  readonly SessionNotifications notifications = new();
  string selectedProject = "*";
  SessionInfo[] hiddenSessions = [];
  DateTime statusAt = DateTime.MinValue;
  string[] availableAgents = [];
  string[] launchAgents = [];
  string statusQuotaSummary = "";
  readonly Dictionary<UIElement, string> moduleNavigation = [];
  /// <summary>
  /// Queue of attach requests built with a capacity argument of 5; ConnectSelectedAsync empties it
  /// through ClearAttachQueue on every reconnect.
  /// </summary>
  readonly AttachQueue<PendingAttach> pendingAttach = new(5);
  readonly AttachNoticeState attachNoticeState = new();
  readonly SessionTracker tracker = new();
  readonly SessionCatalog catalog = new();
  /// <summary>
  /// Cancelled by OpenAsync before each new open and by ObserveTerminalAsync when the current
  /// bridge ends, so a terminal connect still in flight stops.
  /// </summary>
  CancellationTokenSource sessionCancel = new();
  /// <summary>
  /// Replaced on every ConnectSelectedAsync, so a refresh holding the previous token sees
  /// cancellation and discards its result.
  /// </summary>
  CancellationTokenSource profileCancel = new();
  /// <summary>
  /// Serializes the body of OpenAsync, so only one terminal open or teardown runs at a time.
  /// </summary>
  readonly SemaphoreSlim lifecycle = new(1, 1);
  DateTime lastPasteRequest = DateTime.MinValue;
  DateTime lastUrlOpened = DateTime.MinValue;
  readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };
  /// <summary>
  /// Terminal size passed to TerminalBridge.ConnectAsync, 80 columns by 24 rows until it changes.
  /// </summary>
  int cols = 80; int rows = 24;
  /// <summary>
  /// Waiters for output chunks posted to the page, keyed by the sequence number WriteOutputAsync
  /// assigns; each entry exists only while its write is being awaited.
  /// </summary>
  readonly Dictionary<long, TaskCompletionSource> acknowledgements = new();
  readonly WindowsAnimationPreferences animationPreferences = new(null);

  /// <summary>
  /// The optional clock replaces the local-date source used by Today and by the theme resolver;
  /// without it the local system date is used.
  /// </summary>
  public MainWindow(Func<DateOnly>? clock = null) {
    localDate = clock ?? (() => DateOnly.FromDateTime(DateTime.Now));
    themeResolver = new NewYearThemeResolver(localDate);
    animationDecision = new LiveAnimationDecision(animationPreferences);
    InitializeComponent();
    BuildVisualTree();
    RegisterModuleNavigationEntry("attention", AttentionPanel);
    newYearDecorations = new NewYearDecorationOverlay(GarlandCanvas, FirOrnamentCanvas, animationPreferences) {
      RenderError = message => Status.Text = message
    };
    animationPreferenceMonitor = new WindowAnimationPreferenceMonitor(this, AnimationPreferencesChanged);
    garlandSizeChangedHandler = (_, _) => UpdateNewYearDecorations();
    garlandLoadedHandler = (_, _) => UpdateNewYearDecorations();
    GarlandCanvas.SizeChanged += garlandSizeChangedHandler;
    GarlandCanvas.Loaded += garlandLoadedHandler;
    ReleaseVersionText.Text = ReleaseVersion;
    Title = "TalveLia Code " + ReleaseVersion;
    WatchStatus();
    SetTerminalState(null, TerminalState.Disconnected);
  }
  DateOnly Today() => localDate();
  async void OnLoaded(object sender, RoutedEventArgs e) {
    // Computed before the settings load, from whether any saved profile exists, so a failed load
    // does not change it.
    firstWorkspaceChoice = !SecretStore.HasSavedProfile;
    try {
      settings = SecretStore.LoadSettings();
      RefreshProfiles();
    } catch (Exception ex) when (ex is CryptographicException or IOException or JsonException) {
      // A false flag stops later code from saving over the unreadable profile (see the completion
      // callback) and suppresses the first-run onboarding in OnLoaded.
      settingsLoaded = false;
      Status.Text = "Не удалось прочитать профиль. Добавьте сервер заново в «Серверы и доступы».";  // no token or file path in UI
    }
    ApplyView();
    InitializeCommands();
    FilterSessions();
    try {
      pendingRecovery = RecoveryStore.Load();
      if (pendingRecovery is not null) ShowRecovery();
    } catch (Exception ex) when (ex is IOException or JsonException or ArgumentException) {
      Status.Text = "Не удалось прочитать сведения о незавершённой загрузке.";  // no token or file path in UI
    }
    try {
      // confirm the Evergreen runtime is installed before creating environment
      CoreWebView2Environment.GetAvailableBrowserVersionString();
      Directory.CreateDirectory(SecretStore.DataDirectory);
      // The browser user-data folder lives under the app data directory, which the line above
      // creates in case it does not exist yet.
      var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(SecretStore.DataDirectory,
        "WebView2"));
      await Terminal.EnsureCoreWebView2Async(environment);
      CoreWebView2 core = Terminal.CoreWebView2;
      // Serves the bundled TerminalView folder under a virtual host, so the page loads from disk
      // without a local web server; DenyCors blocks cross-origin access to those files.
      core.SetVirtualHostNameToFolderMapping("app.talvelia.invalid",
        Path.Combine(AppContext.BaseDirectory, "TerminalView"),
        CoreWebView2HostResourceAccessKind.DenyCors);
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.IsStatusBarEnabled = false;
      core.Settings.IsZoomControlEnabled = false;
      core.Settings.IsGeneralAutofillEnabled = false;
      core.Settings.IsPasswordAutosaveEnabled = false;
      core.Settings.AreBrowserAcceleratorKeysEnabled = false;
      // Only the exact index page may load, so any other top-level navigation, including reloads
      // to another path, is cancelled.
      core.NavigationStarting += (_, args) => args.Cancel = args.Uri != LocalOrigin + "/index.html";
      core.FrameNavigationStarting += (_, args) => args.Cancel = true;
      core.NewWindowRequested += (_, args) => args.Handled = true;
      core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
      core.DownloadStarting += (_, args) => args.Cancel = true;
      // Every request from the page passes through the handler below, and any request whose
      // scheme-host-port differs from LocalOrigin gets an empty 403 response.
      core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
      core.WebResourceRequested += (_, args) => {
        if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out Uri uri) ||
            uri.GetLeftPart(UriPartial.Authority) != LocalOrigin)
          args.Response = core.Environment.CreateWebResourceResponse(Stream.Null, 403, "Forbidden", "");
      };
      core.WebMessageReceived += OnWebMessage;
      // Clearing ready makes Post drop every later message, because the page is gone after a
      // process failure.
      core.ProcessFailed += (_, _) => { ready = false; DisconnectAsync();
        Status.Text = "Терминальный движок остановлен. Перезапустите приложение."; };
      core.Navigate(LocalOrigin + "/index.html");
    }
    catch (WebView2RuntimeNotFoundException) {
      Status.Text = "Установите Microsoft Edge WebView2 Evergreen Runtime и перезапустите приложение.";
      if (MessageBox.Show("Для терминала нужен WebView2 Runtime. Открыть официальную страницу установки?", "TalveLia", MessageBoxButton.YesNo) == MessageBoxResult.Yes) Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
    } catch (Exception ex) when (ex is COMException or IOException or InvalidOperationException) {
      Status.Text = "Не удалось запустить терминальный движок. Проверьте WebView2 Runtime.";
    }
    // Ticks run a non-manual refresh, which returns quietly while connecting, switching profiles,
    // refreshing or closing.
    refreshTimer.Tick += async (_, _) => {
      await RefreshSessionsAsync(false);
    };
    refreshTimer.Start();
    InitializeUpdates();
    // With no profiles, onboarding appears only if the settings were read successfully; after a
    // read failure the status message from the catch block stays visible instead.
    if (settings.Profiles.Count > 0) {
      UpdateOnboardingVisibility();
      await ConnectSelectedAsync();
    } else if (settingsLoaded) {
      Status.Text = "Добавьте сервер TalveLia: подключите существующий, установите по SSH или арендуйте управляемый.";
      ShowFirstRunOnboarding();
    }
  }

  /// <summary>
  /// Keeps exactly one of the onboarding host and the body grid visible. When profiles exist, it
  /// drops the onboarding view so it is rebuilt fresh next time. When there are none and no view
  /// exists, it builds one.
  /// </summary>
  void UpdateOnboardingVisibility() {
    if (FirstRunOnboardingHost is null || BodyGrid is null) return;
    bool hasProfiles = settings.Profiles.Count > 0;
    if (!hasProfiles && FirstRunOnboardingHost.Content is null) {
      ShowFirstRunOnboarding();
      return;
    }
    FirstRunOnboardingHost.Visibility = hasProfiles ? Visibility.Collapsed : Visibility.Visible;
    BodyGrid.Visibility = hasProfiles ? Visibility.Visible : Visibility.Collapsed;
    if (hasProfiles) FirstRunOnboardingHost.Content = null;
  }

  void ShowFirstRunOnboarding() {
    if (FirstRunOnboardingHost is null || BodyGrid is null) return;
    var adapter = new DefaultOnboardingFlowAdapter();
    FirstRunOnboardingHost.Content = new FirstRunOnboardingView(
      settings,
      adapter,
      async profile => {
        SecretStore.SaveSettings(settings);
        settingsLoaded = true;
        RefreshProfiles();
        await ConnectSelectedAsync();
        return api;
      },
      async () => { await OpenAgentConnectionsAsync(); },
      _ => {
        try {
          // Writes only when settings were loaded, so an unreadable profile file is not replaced
          // with defaults; a save error is reported in the status bar and the rest of the
          // completion steps still run.
          if (settingsLoaded) SecretStore.SaveSettings(settings);
        } catch (Exception ex) { Status.Text = SafeError(ex); }
        UpdateOnboardingVisibility();
        RefreshProfiles();
        ApplyModules();
        Status.Text = "Настройка завершена.";
      });
    BodyGrid.Visibility = Visibility.Collapsed;
    FirstRunOnboardingHost.Visibility = Visibility.Visible;
  }
  /// <summary>
  /// Messages are dropped rather than queued while the page is not ready or the window is closing.
  /// </summary>
  void Post(object message) { if (ready && !closing) Terminal.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message)); }
  /// <summary>
  /// A message counts as current only when a session is active and it carries a numeric generation
  /// equal to that session's. A missing or non-numeric generation counts as stale.
  /// </summary>
  bool IsCurrentGeneration(JsonElement root) => active is not null && root.TryGetProperty("generation", out var value) && value.TryGetInt64(out long generation) && generation == active.Generation;
  void CopyTerminalSelection(JsonElement root) {
    if (!root.TryGetProperty("text", out JsonElement value) || value.ValueKind != JsonValueKind.String) return;
    string text = value.GetString();
    // The cap is 1,048,576 UTF-16 characters; a null string is rejected the same way.
    if (text is null || text.Length > 1048576) { Status.Text = "Фрагмент слишком большой для копирования."; return; }
    try { System.Windows.Clipboard.SetText(text); Status.Text = "Скопировано."; }
    catch (Exception) { Status.Text = "Буфер обмена занят. Повторите копирование."; }
  }
  void OpenUrl(JsonElement root) {
    if (!root.TryGetProperty("url", out JsonElement value) || value.ValueKind != JsonValueKind.String ||
        !UrlGuard.TryNormalize(value.GetString(), out var uri)) { Status.Text = "Ссылка заблокирована."; return; }
    DateTime now = DateTime.UtcNow;
    // Rejected attempts do not move lastUrlOpened. For example, with requests at 0, 300 and 600
    // ms, the second is refused and the third opens.
    if (now - lastUrlOpened < TimeSpan.FromMilliseconds(500)) { Status.Text = "Слишком частые переходы. Повторите через полсекунды."; return; }
    lastUrlOpened = now;
    // Only the host is shown, not the full address.
    try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); Status.Text = "Открыта ссылка: " + uri.Host; }
    catch (Exception) { Status.Text = "Не удалось открыть ссылку."; }
  }
  async Task ConnectSelectedAsync() {
    if (connecting || profileChanging || closing) return; var selected = SelectedProfile();
    if (selected is null) { ShowServer(null, ServerState.Offline); Status.Text = "Выберите сервер в меню справа вверху или добавьте его в «Серверы и доступы»."; return; }
    connecting = true; ProfileControls(false); ApiClient candidateApi = null; ShowServer(selected, ServerState.Connecting);
    try {
      var profileIdentity = ServerProfile.Parse(selected.Server);
      candidateApi = new(profileIdentity, selected.Token);
      // Reset returns a new epoch; Replace with this epoch succeeds only if no later Reset
      // happened, so a newer connect makes this one's result stale.
      long epoch = catalog.Reset();
      ResetGoView();
      ResetWorkspace();
      ApiClient oldApi = api;
      // Clearing api before any await makes concurrent refreshes and opens bail out while the
      // switch is in progress.
      api = null; paste = null; FilterSessions();
      ClearAttachQueue();
      profileCancel.Cancel(); profileCancel.Dispose(); profileCancel = new CancellationTokenSource();
      var token = profileCancel.Token;
      // The old client is disposed only after the terminal, paste and voice work that might still
      // use it have finished.
      await DisconnectAsync(); await WaitForPasteAsync(); await voiceWork;
      oldApi?.Dispose(); token.ThrowIfCancellationRequested();
      var current = await candidateApi.SessionsAsync(token); token.ThrowIfCancellationRequested();
      // Returning here leaves candidateApi set, so the finally block disposes the unused client;
      // RestoreInitialWorkspace below is skipped on this path.
      if (!catalog.Replace(epoch, current) || closing) return;
      // Nulling the candidate hands ownership to api, so the finally block does not dispose the
      // live client.
      api = candidateApi; candidateApi = null; paste = new PasteWorkflow(api, tracker);
      refreshFailed = false; FilterSessions();
      foreach (MonitorWindow window in monitorWindows.Values) window.UpdateSessions(current);
      ShowServer(selected, ServerState.Online); Status.Text = $"Подключено. Сессий: {current.Length}. Выберите сессию в списке.";
      await RefreshDashboardAsync();
    } catch (Exception ex) {
      if (!closing) {
        ShowServer(selected, ServerState.Failed);
        Status.Text = SafeError(ex);
      }
    } finally { candidateApi?.Dispose(); connecting = false; ProfileControls(true); }
    // Reached after success or after a caught failure, but not after the stale-epoch return.
    RestoreInitialWorkspace();
    if (goMode && api is not null && goView is null) ShowGoView(null);
  }
  async void RefreshClick(object sender, RoutedEventArgs e) { ServerPopup.IsOpen = false; await RefreshSessionsAsync(true); }
  async Task RefreshSessionsAsync(bool manual = false) {
    // Client, epoch and token are captured before the busy checks, so a result that arrives after
    // a reconnect is matched against the state the request started with.
    var requestedApi = api;
    long epoch = catalog.Generation;
    var token = profileCancel.Token;
    if (requestedApi is null) { if (manual) Status.Text = "Сначала подключитесь к серверу."; return; }
    if (refreshing || connecting || profileChanging || closing) return;
    refreshing = true;
    try {
      var current = await requestedApi.SessionsAsync(token);
      // The result is applied only if the client is unchanged, the profile token is not cancelled,
      // and the catalog accepts the epoch.
      if (api == requestedApi && !token.IsCancellationRequested && catalog.Replace(epoch, current)) {
        // recovered is true when the previous refresh failed, so the first success after an outage
        // reports itself even when the refresh is automatic.
        bool recovered = refreshFailed;
        refreshFailed = false;
        FilterSessions();
        foreach (MonitorWindow window in monitorWindows.Values) window.UpdateSessions(current);
        if (manual || recovered) Status.Text = $"Список обновлён. Сессий: {current.Length}.";
        await RefreshDashboardAsync();
        var details = SessionForDetails;
        if (details is not null) RefreshGitSnapshotAsync(details, requestedApi, epoch);
      }
    } catch (Exception ex) {
      if (api == requestedApi && !closing) {
        MarkServerLoadStale("Связь с сервером потеряна. Нагрузка может быть устаревшей.");
        // Automatic refreshes report only the first failure of an outage; a manual refresh always
        // shows its error.
        if (manual || !refreshFailed) { refreshFailed = true; Status.Text = SafeError(ex); }
        RenderAttention();
      }
    } finally { refreshing = false; }
  }
  async void ReconnectClick(object sender, RoutedEventArgs e) { ServerPopup.IsOpen = false; await ReconnectAsync(); }
  /// <summary>
  /// With no client, reconnecting means connecting the selected profile. Otherwise it force-reopens
  /// the open session so its terminal is rebuilt.
  /// </summary>
  async Task ReconnectAsync() {
    if (api is null) { await ConnectSelectedAsync(); return; }
    if (catalog.Opened is { } selected) await OpenAsync(selected, force: true); else Status.Text = "Выберите сессию в списке.";
  }
  async Task OpenAsync(SessionInfo session, bool force = false) {
    // In go mode the session is shown in the go view instead of the terminal pane.
    if (goMode) { ShowSessionInGo(session); return; }
    SetSelectedPane(TerminalPaneSlot.Primary);
    bool already = catalog.Opened is var opened && opened?.Cli == session.Cli && opened?.SessionId == session.SessionId;
    // A non-forced request for the session already opening or attached only moves focus back to
    // the terminal.
    if (!force && already && (opening || active is not null && bridge is not null)) {
      if (active is not null) RequestTerminalFocus(active, Keyboard.FocusedElement);
      return;
    }
    var capturedApi = api; long epoch = catalog.Generation;
    // A hidden session absent from the catalog is appended first, because catalog.Select only
    // accepts sessions the catalog holds.
    if (hiddenSessions.Any(s => s.Cli == session.Cli && s.SessionId == session.SessionId) &&
        !catalog.Sessions.Any(s => s.Cli == session.Cli && s.SessionId == session.SessionId))
      catalog.Replace(epoch, catalog.Sessions.Append(session).ToArray());
    if (capturedApi is null || !ready || !catalog.Select(epoch, session)) { Status.Text = "Подключитесь к серверу и выберите его сессию."; return; }
    var requestedFocus = Keyboard.FocusedElement;
    // Cancelling before waiting on the lock makes an open already in progress abort, so this
    // request does not queue behind a slow connect.
    tracker.Disconnect(); sessionCancel.Cancel();
    opening = true; await lifecycle.WaitAsync();
    try {
      // Checked again after the lock, because a reconnect or another selection may have happened
      // while this call was waiting.
      if (api != capturedApi || !catalog.Select(epoch, session)) return;
      await DisconnectCoreAsync(false); active = tracker.Open(session.Cli, session.SessionId); PublishFleetActive(); var captured = active;
      // The reset carries the new generation, so the page can tell output from this connection
      // apart from earlier output.
      var current = new TerminalBridge(capturedApi); bridge = current; SetTerminalState(session, TerminalState.Connecting); Post(new { type = "reset", generation = captured.Generation });
      await current.ConnectAsync(captured, cols, rows, sessionCancel.Token);
      // Another open replaced the bridge during the connect, so this one stops without touching
      // the shared state.
      if (bridge != current) return;
      tracker.SetConnected(captured); SetTerminalState(session, TerminalState.Connected); Post(new { type = "connection", connected = true, generation = captured.Generation });
      Status.Text = "Терминал подключён. Ctrl+V вставляет в эту сессию.";
      EndTemporarySidebar();
      RequestTerminalFocus(captured, requestedFocus);
      if (sessionPanelOpen) RefreshSessionPanelAsync();
      ObserveTerminalAsync(current, captured);
    }
    catch (Exception ex) { await DisconnectCoreAsync(false); Status.Text = SafeError(ex); }
    finally { opening = false; lifecycle.Release(); }
  }
  /// <summary>
  /// Transport, cancellation, JSON and timeout failures end the observation silently. Cleanup runs
  /// only if this bridge and context are still current, so an ended old bridge cannot tear down a
  /// newer session.
  /// </summary>
  async Task ObserveTerminalAsync(TerminalBridge current, SessionContext context) {
    try {
      await current.RunAsync((data, token) => WriteOutputAsync(current, data, token), _ => {});
    } catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or JsonException or TimeoutException) {
    } finally {
      if (bridge == current && active == context) {
        // Checked before CancelVoice, which may clear these, so the user can still be told the
        // voice text went to the draft.
        bool hadPendingVoice = voicePasteReceipt is not null || voiceDraft is not null;
        CancelVoice();
        tracker.Disconnect(); active = null; PublishFleetActive(); sessionCancel.Cancel(); Post(new { type = "connection", connected = false });
        voicePasteReceipt = null;
        quickCommandPasteReceipt = null;
        quickCommandPasteName = null;
        SetTerminalState(catalog.Opened, TerminalState.Disconnected);
        Status.Text = "Соединение разорвано. Переподключитесь: Ctrl+Shift+R или меню сервера.";
        if (hadPendingVoice) VoiceStatus.Text = "Соединение разорвано. Текст сохранён в черновике.";
      }
    }
  }
  async Task WriteOutputAsync(TerminalBridge current, byte[] data, CancellationToken token) {
    if (bridge != current) return;
    long sequence = ++outputSequence;
    // Asynchronous continuations keep the code that completes the waiter from running this
    // writer's continuation inline.
    var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    acknowledgements.Add(sequence, waiter);
    try {
      Post(new { type = "output", generation = active?.Generation, sequence, data = Convert.ToBase64String(data) });
      // Each chunk waits up to 15 seconds for its waiter; a timeout or cancellation throws to the
      // caller. The finally block removes the entry either way, so a late acknowledgement finds
      // nothing.
      await waiter.Task.WaitAsync(TimeSpan.FromSeconds(15), token);
    }
    finally {
      acknowledgements.Remove(sequence);
    }
  }
}
