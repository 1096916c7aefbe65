/*
 * Hosts one terminal session in a WebView2 page served from a local folder, and relays data
 * between a TerminalBridge connection and that page as JSON web messages. StartAsync and
 * ReconnectAsync run under the lifecycle semaphore. They wait for the page's "ready" message, then
 * OpenCoreAsync opens a tracker context and a bridge. ObserveAsync then pumps server output to the
 * page as base64 "output" messages, each awaiting a matching "ack". Page messages (input, resize,
 * paste, copy, links) arrive in OnWebMessage and are checked against the active context's
 * generation, so a stale page state cannot reach a newer connection. Header mouse handling turns
 * press-and-move into drag callbacks for the host, and removal cancels the lifetime, tears down
 * the connection and disposes the view once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TalveLia.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TalveLia.Desktop;

public sealed class MonitorTerminalPanel : UserControl
{
    /// <summary>
    /// The only scheme and authority the resource filter lets through; it is compared with
    /// Uri.GetLeftPart(UriPartial.Authority), which yields scheme and host with no trailing slash.
    /// </summary>
    private const string Origin = "https://app.talvelia.invalid";
    private readonly SessionInfo session;
    private readonly ApiClient api;
    /// <summary>
    /// Linked to the profile token, so cancelling the profile also cancels this panel's waits and
    /// connections.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly SessionTracker tracker = new();
    /// <summary>
    /// Serializes StartAsync, ReconnectAsync and disposal, so only one of them opens or tears down
    /// the connection at a time.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    /// <summary>
    /// Maps an output sequence number to the waiter for its "ack". WriteOutputAsync adds entries,
    /// "ack" messages complete them, and DisconnectCoreAsync cancels whatever is left.
    /// </summary>
    private readonly Dictionary<long, TaskCompletionSource> acknowledgements = [];
    private readonly Grid root = new();
    private readonly WebView2 view = new()
    {
        DefaultBackgroundColor = Themes.TerminalBackground("dark", null)
    };
    private readonly TextBlock stateText = new() { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
    private readonly Ellipse stateDot = new()
    {
        Width = 7,
        Height = 7,
        Margin = new Thickness(0, 0, 7, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly Button reconnectButton = new() { Content = "↻", Width = 28, Height = 24,
        Margin = new Thickness(2, 0, 0, 0),
        ToolTip = "Переподключить только эту панель" };
    private readonly Button closeButton = new() { Content = "×", Width = 28, Height = 24,
        Margin = new Thickness(2, 0, 0, 0),
        ToolTip = "Убрать панель; серверная сессия продолжит работать" };
    private TerminalBridge? bridge;
    private SessionContext? active;
    /// <summary>
    /// Replaced after every disconnect with a fresh source linked to lifetime, so a cancelled
    /// connection does not poison the next one.
    /// </summary>
    private CancellationTokenSource connectionCancel;
    /// <summary>
    /// Completed by the page's "ready" message; a new instance is created before a reload or after
    /// a process failure, so waiters wait for the new page rather than the old one.
    /// </summary>
    private TaskCompletionSource readySignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Caches the single disposal task so repeated DisposeAsync or RemoveAsync calls share one
    /// teardown.
    /// </summary>
    private Task? disposal;
    private bool initialized;
    private bool ready;
    /// <summary>
    /// Set before awaiting the semaphore, so reconnect requests arriving while one is queued are
    /// dropped instead of stacking up.
    /// </summary>
    private bool opening;
    private bool pasteBusy;
    private bool removed;
    /// <summary>
    /// Last background sent to the page, as "themeId:image" or "none"; an unchanged key lets
    /// ApplyAppearanceAsync skip re-encoding the image.
    /// </summary>
    private string? lastBackgroundKey;
    private bool? lastBackgroundAnimation;
    /// <summary>
    /// Bumped by each ApplyAppearance call; an async run whose version is no longer current
    /// discards its encoded images.
    /// </summary>
    private long appearanceVersion;
    /// <summary>
    /// Terminal size used for the next connect; updated from the page's "resize" messages within
    /// the clamped range.
    /// </summary>
    private int cols = 80;
    private int rows = 24;
    /// <summary>
    /// Grows across reconnects and is never reset, so an "ack" for an old sequence can never match
    /// a new waiter.
    /// </summary>
    private long outputSequence;
    private DateTime lastUrlOpened = DateTime.MinValue;
    private readonly Border header;
    /// <summary>
    /// Header drag state: a press sets headerPressed, and moving past the system drag distance
    /// turns it into headerDragging.
    /// </summary>
    private Point headerPressPoint;
    private bool headerPressed;
    private bool headerDragging;

    /// <summary>
    /// FindResource throws when a key is missing, so the IconButton and PanelBrush resources must
    /// be resolvable when the panel is constructed.
    /// </summary>
    public MonitorTerminalPanel(SessionInfo session, ApiClient api, CancellationToken profileToken)
    {
        this.session = session;
        this.api = api;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(profileToken);
        // Linked to lifetime, so disposing the panel also aborts a connect in progress.
        connectionCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        reconnectButton.Style = (Style)FindResource("IconButton");
        closeButton.Style = (Style)FindResource("IconButton");
        closeButton.SetValue(AutomationProperties.NameProperty, $"Убрать {session.Cli} {session.SessionId}");
        MonitorId = new MonitorSessionId(session.Cli, session.SessionId);
        // Row 0 is the fixed 34-pixel header; row 1 gives the rest of the height to the web view.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        header = new Border
        {
            Background = (Brush)FindResource("PanelBrush"),
            Padding = new Thickness(9, 0, 4, 0),
            AllowDrop = false
        };
        var headerContent = new DockPanel();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        buttons.Children.Add(reconnectButton);
        buttons.Children.Add(closeButton);
        headerContent.Children.Add(buttons);
        var title = new DockPanel();
        title.Children.Add(stateDot);
        // SessionRow is used here only to produce the header title and its hint text.
        var row = new SessionRow(session, "Без проекта", "", 0);
        title.Children.Add(new TextBlock
        {
            Text = row.Title,
            ToolTip = row.Hint,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        title.Children.Add(stateText);
        stateText.Margin = new Thickness(8, 0, 0, 0);
        headerContent.Children.Add(title);
        header.Child = headerContent;
        header.MouseLeftButtonDown += HeaderMouseDown;
        header.MouseMove += HeaderMouseMove;
        header.MouseLeftButtonUp += HeaderMouseUp;
        // If capture is lost mid-drag, for example to another window, the drag is reported as
        // cancelled and both flags reset; a lost capture outside a drag is ignored.
        header.LostMouseCapture += (_, _) =>
        {
            if (!headerDragging)
                return;
            headerDragging = false;
            headerPressed = false;
            DragCancelled?.Invoke(this);
        };
        // Runs in addition to HeaderMouseDown, so a double click also records a press before
        // raising HeaderDoubleClicked.
        header.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2)
                HeaderDoubleClicked?.Invoke(this);
        };
        root.Children.Add(header);
        Grid.SetRow(view, 1);
        root.Children.Add(view);
        Content = root;
        // ReconnectAsync catches its own failures, so this async lambda does not let exceptions
        // escape into the dispatcher.
        reconnectButton.Click += async (_, _) => await ReconnectAsync();
        closeButton.Click += async (_, _) =>
        {
            if (CloseRequested is not null)
                await CloseRequested(this);
        };
        // Focusing the web view tells the host which panel is active and asks the page to focus
        // its terminal.
        view.GotFocus += (_, _) =>
        {
            FocusRequested?.Invoke(this);
            PostFocus();
        };
        SetState("Ожидание", "Text3Brush");
    }
    public MonitorSessionId MonitorId { get; }
    public SessionInfo Session => session;
    public bool Removed => removed;


    public Func<MonitorTerminalPanel, Task>? CloseRequested { get; set; }
    public Action<string>? StatusChanged { get; set; }
    public Action<MonitorTerminalPanel>? HeaderDoubleClicked { get; set; }
    public Action<MonitorTerminalPanel>? DragRequested { get; set; }
    public Action<MonitorTerminalPanel, Point>? DragMoved { get; set; }
    public Action<MonitorTerminalPanel, Point>? DragCompleted { get; set; }
    public Action<MonitorTerminalPanel>? DragCancelled { get; set; }
    public Action<MonitorTerminalPanel>? FocusRequested { get; set; }

    /// <summary>
    /// Stores the press point relative to the header, so HeaderMouseMove can measure the distance
    /// moved from it.
    /// </summary>
    private void HeaderMouseDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        headerPressPoint = e.GetPosition(header);
        headerPressed = true;
        FocusRequested?.Invoke(this);
    }

    /// <summary>
    /// Once dragging, every move is reported in screen coordinates. Before that, a drag starts only
    /// while the press is held and the pointer has moved at least the system minimum drag distance
    /// on either axis; smaller moves are ignored.
    /// </summary>
    private void HeaderMouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        if (headerDragging)
        {
            DragMoved?.Invoke(this, header.PointToScreen(e.GetPosition(header)));
            return;
        }
        if (!headerPressed || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;
        var point = e.GetPosition(header);
        if (Math.Abs(point.X - headerPressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(point.Y - headerPressPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        headerPressed = false;
        headerDragging = true;
        // Capturing the mouse keeps move and up events coming to the header even when the pointer
        // leaves it.
        header.CaptureMouse();
        DragRequested?.Invoke(this);
        DragMoved?.Invoke(this, header.PointToScreen(point));
    }

    private void HeaderMouseUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        headerPressed = false;
        if (!headerDragging)
            return;
        var point = header.PointToScreen(e.GetPosition(header));
        // headerDragging is cleared before releasing capture, so the LostMouseCapture handler that
        // the release triggers returns early and does not also report a cancel.
        headerDragging = false;
        header.ReleaseMouseCapture();
        DragCompleted?.Invoke(this, point);
    }

    /// <summary>
    /// Inserts the text through the page as "pasteText" tagged with the current generation, without
    /// pressing Enter. It does nothing for empty text or when no live, deliverable connection
    /// exists.
    /// </summary>
    public async Task SendTextAsync(string text)
    {
        if (string.IsNullOrEmpty(text) || active is null || bridge?.IsOpen != true || !tracker.CanDeliver(active))
            return;
        Post(new { type = "pasteText", text, generation = active.Generation });
        StatusChanged?.Invoke("Диктовка подготовлена в активной сессии. Enter отправляется вручную.");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Waits for the page, then connects, then sends appearance, all under the lifecycle lock. Any
    /// failure disconnects and shows an error state with a filtered message.
    /// </summary>
    public async Task StartAsync(CoreWebView2Environment environment, string theme, int fontSize,
        TelmedexThemePackage? custom = null, bool decorations = true, bool animate = false)
    {
        await lifecycle.WaitAsync();
        try
        {
            // The page must be ready first, because Post drops every message sent before "ready"
            // arrives.
            await EnsureReadyAsync(environment);
            await OpenCoreAsync();
            ApplyAppearance(theme, fontSize, custom, decorations, animate);
        }
        catch (Exception exception)
        {
            await DisconnectCoreAsync();
            SetState("Ошибка", "DangerBrush");
            StatusChanged?.Invoke($"{session.Cli} / {session.SessionId}: {SafeError(exception)}");
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// On the first call, creates and locks down the web view and navigates to the bundled page;
    /// later calls only wait. The wait ends with "ready", a TimeoutException after 30 seconds, or
    /// cancellation of lifetime, and a timeout or cancellation reaches the caller's catch.
    /// </summary>
    private async Task EnsureReadyAsync(CoreWebView2Environment environment)
    {
        if (!initialized)
        {
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            // Serves the TerminalView folder beside the executable under the virtual host name
            // used by Origin.
            core.SetVirtualHostNameToFolderMapping("app.talvelia.invalid",
                System.IO.Path.Combine(AppContext.BaseDirectory, "TerminalView"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            // Only the bundled index page may load; links are not followed in place and instead
            // arrive as "openUrl" messages.
            core.NavigationStarting += (_, args) =>
                args.Cancel = args.Uri != "https://app.talvelia.invalid/index.html";
            core.FrameNavigationStarting += (_, args) => args.Cancel = true;
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.PermissionRequested += (_, args) =>
                args.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, args) => args.Cancel = true;
            // Every request is filtered, and one whose origin differs from Origin gets an empty
            // 403 response instead of reaching the network.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, args) =>
            {
                if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri)
                    || uri.GetLeftPart(UriPartial.Authority) != Origin)
                    args.Response = core.Environment.CreateWebResourceResponse(
                        Stream.Null, 403, "Forbidden", "");
            };
            core.WebMessageReceived += OnWebMessage;
            // Marks the page not ready and replaces the signal before reconnecting with a reload,
            // so the reconnect waits for the reloaded page's "ready".
            core.ProcessFailed += (_, _) =>
            {
                ready = false;
                readySignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _ = ReconnectAsync(true);
            };
            initialized = true;
            core.Navigate("https://app.talvelia.invalid/index.html");
        }
        if (!ready)
            await readySignal.Task.WaitAsync(TimeSpan.FromSeconds(30), lifetime.Token);
    }

    /// <summary>
    /// Sets opening and disables the button before taking the lock, then reloads if asked, waits
    /// for readiness if needed, and reopens the connection. Errors end in a disconnected error
    /// state.
    /// </summary>
    private async Task ReconnectAsync(bool reload = false)
    {
        if (removed || opening || lifetime.IsCancellationRequested)
            return;
        opening = true;
        reconnectButton.IsEnabled = false;
        await lifecycle.WaitAsync();
        try
        {
            if (reload && initialized)
            {
                // A fresh signal is created before Reload, so a later wait targets the reloaded
                // page's "ready" rather than the one already received.
                readySignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
                view.CoreWebView2.Reload();
            }
            if (!initialized || !ready)
            {
                // Creates an environment with a user data folder under SecretStore.DataDirectory;
                // once the view is initialized, EnsureReadyAsync does not use it and only waits.
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, System.IO.Path.Combine(SecretStore.DataDirectory, "WebView2"));
                await EnsureReadyAsync(environment);
            }
            await OpenCoreAsync();
        }
        catch (Exception exception)
        {
            await DisconnectCoreAsync();
            SetState("Ошибка", "DangerBrush");
            StatusChanged?.Invoke(SafeError(exception));
        }
        finally
        {
            opening = false;
            reconnectButton.IsEnabled = true;
            lifecycle.Release();
        }
    }

    /// <summary>
    /// Tears down any previous connection, opens a new tracker context and bridge, and clears the
    /// page for that generation before connecting at the current size. If a disconnect, a newer
    /// open or removal replaced the bridge during the connect, the method returns without marking
    /// this connection live.
    /// </summary>
    private async Task OpenCoreAsync()
    {
        await DisconnectCoreAsync();
        var captured = active = tracker.Open(session.Cli, session.SessionId);
        var current = bridge = new TerminalBridge(api);
        SetState("Подключение…", "WaitBrush");
        Post(new { type = "reset", generation = captured.Generation });
        await current.ConnectAsync(captured, cols, rows, connectionCancel.Token);
        if (!ReferenceEquals(bridge, current) || removed)
            return;
        tracker.SetConnected(captured);
        SetState("Подключено", "OkBrush");
        Post(new { type = "connection", connected = true, generation = captured.Generation });
        Post(new { type = "hotkeys", bindings = Array.Empty<object>() });
        StatusChanged?.Invoke($"Подключено: {session.Cli} / {session.SessionId}");
        // Observation runs in the background; its finally block clears state when this connection
        // ends.
        _ = ObserveAsync(current, captured);
        FocusTerminal();
    }

    /// <summary>
    /// Runs the bridge's receive loop, feeding each chunk through WriteOutputAsync. The listed
    /// exception types are treated as the connection ending normally.
    /// </summary>
    private async Task ObserveAsync(TerminalBridge current, SessionContext context)
    {
        try
        {
            await current.RunAsync((data, ct) => WriteOutputAsync(current, context, data, ct), _ => { });
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException
            or IOException or JsonException or TimeoutException)
        {
        }
        finally
        {
            var owner = false;
            // State is cleared only while this bridge and context are still current; if a newer
            // open or a disconnect has already replaced them, nothing is cleared or disposed here.
            if (ReferenceEquals(bridge, current) && active == context)
            {
                tracker.Disconnect();
                active = null;
                bridge = null;
                Post(new { type = "connection", connected = false, generation = context.Generation });
                if (!removed)
                    SetState("Отключено", "Text3Brush");
                owner = true;
            }
            if (owner)
                await current.DisposeAsync();
        }
    }

    /// <summary>
    /// Drops output from a bridge or context that is no longer current. Otherwise it sends the
    /// chunk as base64 and completes only when the page acknowledges its sequence, after 15 seconds
    /// with a TimeoutException, or on cancellation.
    /// </summary>
    private async Task WriteOutputAsync(TerminalBridge current, SessionContext context,
        byte[] data, CancellationToken ct)
    {
        if (!ReferenceEquals(bridge, current) || active != context)
            return;
        // For example, the first chunk ever gets sequence 1 and the next gets 2, even if a
        // reconnect happened in between.
        var sequence = ++outputSequence;
        var ack = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        acknowledgements.Add(sequence, ack);
        try
        {
            Post(new
            {
                type = "output",
                generation = context.Generation,
                sequence,
                data = Convert.ToBase64String(data)
            });
            // If Post dropped the message because the page was not ready, no "ack" can come and
            // this wait ends by timeout.
            await ack.Task.WaitAsync(TimeSpan.FromSeconds(15), ct);
        }
        finally { acknowledgements.Remove(sequence); }
    }

    /// <summary>
    /// Ignores messages after removal, from any page other than the bundled index, or larger than
    /// 2,200,000 JSON characters. Malformed fields of the caught types produce one generic status
    /// message instead of an exception.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (removed || args.Source != "https://app.talvelia.invalid/index.html"
            || args.WebMessageAsJson.Length > 2_200_000)
            return;
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var message = document.RootElement;
            if (!message.TryGetProperty("type", out var type))
                return;
            switch (type.GetString())
            {
                // Releases waiters in EnsureReadyAsync and sends the (empty) hotkey list to the
                // freshly loaded page.
                case "ready":
                    ready = true;
                    readySignal.TrySetResult();
                    Post(new { type = "hotkeys", bindings = Array.Empty<object>() });
                    break;
                // Remove both finds and removes the waiter, so an unknown or repeated sequence is
                // ignored.
                case "ack":
                    if (message.TryGetProperty("sequence", out var sequenceElement)
                        && sequenceElement.TryGetInt64(out var sequence)
                        && acknowledgements.Remove(sequence, out var waiter))
                        waiter.TrySetResult();
                    break;
                case "input":
                    await HandleInputAsync(message);
                    break;
                case "resize":
                    if (message.TryGetProperty("cols", out var colsElement)
                        && message.TryGetProperty("rows", out var rowsElement)
                        && colsElement.TryGetInt32(out var newCols)
                        && rowsElement.TryGetInt32(out var newRows))
                    {
                        // Clamped to 20–500 columns and 5–100 rows; for example, 10×300 becomes
                        // 20×100. The values are kept even with no bridge, so the next connect
                        // uses them.
                        cols = Math.Clamp(newCols, 20, 500);
                        rows = Math.Clamp(newRows, 5, 100);
                        bridge?.QueueResize(cols, rows);
                    }
                    break;
                // Paste is honoured only for the page's current generation, so a request from
                // before a reset is ignored.
                case "paste":
                    if (IsCurrentGeneration(message))
                        await PasteTextAsync();
                    break;
                case "copy":
                    CopySelection(message);
                    break;
                case "copyTooLarge":
                    StatusChanged?.Invoke("Выделение слишком большое для буфера (>1 МиБ).");
                    break;
                case "openUrl":
                    OpenUrl(message);
                    break;
                case "dropFiles":
                case "dropEmpty":
                case "dropUnsupported":
                    StatusChanged?.Invoke("В окно монитора можно вставлять только текст; файлы прикрепляются в основном окне.");
                    break;
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException
            or InvalidOperationException or KeyNotFoundException)
        {
            StatusChanged?.Invoke("Некорректное сообщение терминальной панели.");
        }
    }

    /// <summary>
    /// False when there is no active context, or when "generation" is missing, not an integer, or
    /// from another connection.
    /// </summary>
    private bool IsCurrentGeneration(JsonElement root) =>
        active is not null && root.TryGetProperty("generation", out var generation)
        && generation.TryGetInt64(out var value) && value == active.Generation;

    /// <summary>
    /// Forwards keystrokes only for a live, deliverable connection whose generation matches.
    /// Invalid base64 throws a FormatException, and a non-string "data" throws an
    /// InvalidOperationException; OnWebMessage catches both.
    /// </summary>
    private async Task HandleInputAsync(JsonElement root)
    {
        if (bridge?.IsOpen != true || active is null || !tracker.CanDeliver(active) || !IsCurrentGeneration(root))
            return;
        // The limit of 21,848 base64 characters decodes to at most 21,848 / 4 × 3 = 16,386 bytes
        // per message.
        if (!root.TryGetProperty("data", out var data) || data.GetString() is not { Length: <= 21_848 } encoded)
            return;
        var bytes = Convert.FromBase64String(encoded);
        // A false result means the bridge's input queue is full; the panel then reconnects rather
        // than lose keystrokes silently.
        if (!bridge.QueueInput(bytes))
        {
            StatusChanged?.Invoke("Очередь ввода переполнена. Панель отключена; переподключите её.");
            await ReconnectAsync();
        }
    }

    /// <summary>
    /// pasteBusy blocks overlapping pastes. The active context is captured before the clipboard
    /// read, and delivery is re-checked afterwards, so text is not sent to a connection opened
    /// during the read.
    /// </summary>
    private async Task PasteTextAsync()
    {
        if (pasteBusy || active is null || bridge?.IsOpen != true || !tracker.CanDeliver(active))
            return;
        pasteBusy = true;
        var captured = active;
        try
        {
            var content = await ClipboardPaste.ReadAsync(lifetime.Token);
            if (active != captured || !tracker.CanDeliver(captured))
                return;
            if (!string.IsNullOrEmpty(content.Text))
            {
                Post(new { type = "pasteText", text = content.Text, generation = captured.Generation });
                StatusChanged?.Invoke("Текст вставлен. Enter отправляется вручную.");
            }
            else
                StatusChanged?.Invoke("Буфер обмена не содержит текста.");
        }
        catch (Exception exception) { StatusChanged?.Invoke(SafeError(exception)); }
        finally { pasteBusy = false; }
    }

    private void CopySelection(JsonElement root)
    {
        // Accepts at most 1,048,576 characters; longer or non-string selections are ignored here.
        if (!root.TryGetProperty("text", out var text) || text.GetString() is not { Length: <= 1_048_576 } copied)
            return;
        try
        {
            System.Windows.Clipboard.SetText(copied);
            StatusChanged?.Invoke("Скопировано.");
        }
        catch (ExternalException) { StatusChanged?.Invoke("Буфер обмена занят. Повторите копирование."); }
    }

    /// <summary>
    /// Opens a link only after UrlGuard normalizes it, and at most once per 500 ms; for example,
    /// requests at 0, 300 and 600 ms open the first and third. UseShellExecute hands the URI to the
    /// system's default handler.
    /// </summary>
    private void OpenUrl(JsonElement root)
    {
        if (!root.TryGetProperty("url", out var element)
            || !UrlGuard.TryNormalize(element.GetString(), out var uri))
            return;
        var now = DateTime.UtcNow;
        if (now - lastUrlOpened < TimeSpan.FromMilliseconds(500)) return;
        lastUrlOpened = now;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        { StatusChanged?.Invoke("Не удалось открыть ссылку."); }
    }

    /// <summary>
    /// Bumps the version synchronously, so a later call always supersedes this one, then applies
    /// the appearance in the background.
    /// </summary>
    public void ApplyAppearance(string theme, int fontSize, TelmedexThemePackage? custom = null,
        bool decorations = true, bool animate = false)
    {
        var version = ++appearanceVersion;
        _ = ApplyAppearanceAsync(theme, fontSize, custom, decorations, animate, version);
    }

    /// <summary>
    /// Takes one of three paths. If the background key changed, it encodes animated and static
    /// images at the view's size and sends them. If only the animation flag changed, it sends just
    /// that flag. Otherwise it sends theme and font alone. Any failure falls back to the default
    /// dark theme with no image.
    /// </summary>
    private async Task ApplyAppearanceAsync(string theme, int fontSize, TelmedexThemePackage? custom,
        bool decorations, bool animate, long version)
    {
        if (removed)
            return;
        try
        {
            view.DefaultBackgroundColor = Themes.TerminalBackground(theme, custom);
            var background = custom?.Definition.Decorations.TerminalBackground;
            // The key is "none" whenever there is no custom package, decorations are off, or the
            // package has no terminal background.
            var backgroundKey = custom is not null && decorations && background is not null
                ? $"{custom.Definition.Id}:{background.Image}"
                : "none";
            object? backgroundPayload = null;
            if (backgroundKey != lastBackgroundKey)
            {
                if (background is not null && custom is not null && decorations)
                {
                    var animatedTask = ThemeImageData.ToDataUrlAsync(
                        custom, background, DisplayWidth(view.ActualWidth),
                        DisplayHeight(view.ActualHeight), animate: true);
                    var staticTask = ThemeImageData.ToDataUrlAsync(
                        custom, background, DisplayWidth(view.ActualWidth),
                        DisplayHeight(view.ActualHeight), animate: false);
                    // Continuation stays on the UI thread because the fields and the web view
                    // touched below belong to it.
                    await Task.WhenAll(animatedTask, staticTask).ConfigureAwait(true);
                    // A newer ApplyAppearance started while encoding; returning without updating
                    // lastBackgroundKey lets that newer run decide what to send.
                    if (version != appearanceVersion)
                        return;
                    backgroundPayload = new
                    {
                        animatedDataUrl = animatedTask.Result,
                        staticDataUrl = staticTask.Result,
                        animate,
                        opacity = background.Opacity,
                        fit = background.Fit
                    };
                }
                // When the key changes to "none", backgroundPayload stays null, so the page
                // receives an explicit null background.
                lastBackgroundKey = backgroundKey;
                lastBackgroundAnimation = animate;
                Post(new
                {
                    type = "appearance",
                    fontSize,
                    theme = Themes.Terminal(theme, custom),
                    minimumContrastRatio = Themes.TerminalContrast(theme, custom),
                    terminalBackground = backgroundPayload
                });
            }
            else if (lastBackgroundAnimation is { } previousAnimation && previousAnimation != animate)
            {
                lastBackgroundAnimation = animate;
                Post(new
                {
                    type = "appearance",
                    fontSize,
                    theme = Themes.Terminal(theme, custom),
                    minimumContrastRatio = Themes.TerminalContrast(theme, custom),
                    terminalBackground = new { animate }
                });
            }
            else
                Post(new { type = "appearance", fontSize,
                    theme = Themes.Terminal(theme, custom),
                    minimumContrastRatio = Themes.TerminalContrast(theme, custom) });
        }
        catch (Exception)
        {
            // A failed preview applies no image and never uses inherited styling.
            lastBackgroundKey = "none";
            // Clearing the flag keeps the next call out of the animation-only branch until a full
            // appearance message has been sent again.
            lastBackgroundAnimation = null;
            Post(new { type = "appearance", fontSize,
                theme = Themes.Terminal("dark", null),
                minimumContrastRatio = 1.0,
                terminalBackground = (object?)null });
        }
    }


    /// <summary>
    /// A width of zero or less, as before layout, becomes 1024; the result is clamped to 320–2048,
    /// so 150.4 rounds to 150 and becomes 320.
    /// </summary>
    private static int DisplayWidth(double value) =>
        Math.Clamp((int)Math.Round(value > 0 ? value : 1024), 320, 2048);

    /// <summary>
    /// A height of zero or less becomes 768; the result is clamped to 200–2048.
    /// </summary>
    private static int DisplayHeight(double value) =>
        Math.Clamp((int)Math.Round(value > 0 ? value : 768), 200, 2048);

    public void FocusTerminal()
    {
        if (removed)
            return;
        view.Focus();
        PostFocus();
    }

    /// <summary>
    /// Sent only with a live connection, tagged with its generation so the page can ignore it after
    /// a reset.
    /// </summary>
    private void PostFocus()
    {
        if (active is not null && bridge?.IsOpen == true)
            Post(new { type = "focus", generation = active.Generation });
    }


    /// <summary>
    /// Messages are dropped silently before initialization, before the page's "ready", and after
    /// removal. Send failures of the two caught types, such as a view already torn down, are
    /// ignored.
    /// </summary>
    private void Post(object message)
    {
        if (!ready || removed || !initialized)
            return;
        try { view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message)); }
        catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// Clears active and bridge before anything awaits, so ObserveAsync and WriteOutputAsync see
    /// themselves as stale. It cancels the token and every pending ack waiter so blocked output
    /// writes end, disposes the old bridge, and then installs a fresh linked token source for the
    /// next open.
    /// </summary>
    private async Task DisconnectCoreAsync()
    {
        tracker.Disconnect();
        active = null;
        connectionCancel.Cancel();
        var current = bridge;
        bridge = null;
        // Sent without a generation, unlike the per-connection messages.
        Post(new { type = "connection", connected = false });
        foreach (var waiter in acknowledgements.Values) waiter.TrySetCanceled();
        acknowledgements.Clear();
        if (current is not null)
            await current.DisposeAsync();
        connectionCancel.Dispose();
        // During disposal, lifetime is already cancelled, so this new source starts out cancelled.
        connectionCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        if (!removed)
            SetState("Отключено", "Text3Brush");
    }

    /// <summary>
    /// Marks the panel removed before disposal, so UI updates and posts stop at once.
    /// </summary>
    public Task RemoveAsync()
    {
        removed = true;
        return DisposeAsync();
    }

    /// <summary>
    /// Only the first call starts DisposeCoreAsync; later calls return the same task.
    /// </summary>
    public Task DisposeAsync() => disposal ??= DisposeCoreAsync();

    /// <summary>
    /// Cancels both tokens before waiting for the lock, so a start or reconnect that holds it
    /// aborts and releases sooner. It then disconnects and disposes the view, and finally disposes
    /// the semaphore and token sources even if teardown throws.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        removed = true;
        lifetime.Cancel();
        connectionCancel.Cancel();
        await lifecycle.WaitAsync();
        try
        {
            await DisconnectCoreAsync();
            view.Dispose();
        }
        finally
        {
            lifecycle.Release();
            lifecycle.Dispose();
            connectionCancel.Dispose();
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Uses resource references, so the label and dot follow theme changes. The label always uses
    /// Text2Brush; only the dot takes the given brush.
    /// </summary>
    private void SetState(string text, string brush)
    {
        stateText.Text = text;
        stateText.SetResourceReference(Control.ForegroundProperty, "Text2Brush");
        stateDot.SetResourceReference(Shape.FillProperty, brush);
        reconnectButton.SetValue(AutomationProperties.NameProperty,
            $"Переподключить {session.Cli} {session.SessionId}");
    }

    /// <summary>
    /// Only ApiException and ArgumentException show their own message; other failures, including a
    /// TimeoutException from the ready wait, map to fixed texts. An exception matching more than
    /// one arm takes the first.
    /// </summary>
    private static string SafeError(Exception ex) => ex switch
    {
        ApiException => ex.Message,
        ArgumentException => ex.Message,
        ExternalException => "Буфер обмена занят. Повторите вставку.",
        OperationCanceledException => "Операция отменена.",
        _ => "Панель не подключена. Проверьте сеть, сертификат и WebView2."
    };
}
