/*
 * Runs a second terminal pane in a WebView2 control beside the primary one.
 * EnsureSecondaryTerminalAsync builds the locked-down web view once, and OpenAdjacentAsync waits
 * for the page's ready signal before calling OpenSecondaryAsync. OpenSecondaryAsync holds the
 * secondaryLifecycle semaphore while it tears down the old connection, gets a new SessionContext
 * from secondaryTracker and connects a TerminalBridge. ObserveSecondaryTerminalAsync then pushes
 * output chunks to the page, and each chunk waits for an acknowledgement keyed by sequence. Page
 * input and pastes go back only when their generation matches the current context. The remaining
 * helpers place the grid columns, move focus and save layout and pinned-folder settings through
 * SecretStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TalveLia.Core;
using Microsoft.Web.WebView2.Core;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    private async Task EnsureSecondaryTerminalAsync()
    {
        // The flag is set only after every handler is attached, so later calls reuse the existing
        // web view.
        if (secondaryInitialized) return;
        // The browser profile lives in a WebView2 folder under SecretStore.DataDirectory, next to
        // the app's other stored data.
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(SecretStore.DataDirectory, "WebView2"));
        await SecondaryTerminal.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = SecondaryTerminal.CoreWebView2!;
        // The page and its scripts are served from the TerminalView folder beside the executable
        // through this virtual host name.
        core.SetVirtualHostNameToFolderMapping("app.talvelia.invalid", Path.Combine(AppContext.BaseDirectory, "TerminalView"), CoreWebView2HostResourceAccessKind.DenyCors);
        // With these settings the page has no dev tools, context menu, host objects, status bar,
        // zoom, autofill or browser shortcut keys.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // A top-level navigation goes ahead only when the URI exactly equals LocalOrigin +
        // "/index.html".
        core.NavigationStarting += (_, args) => args.Cancel = args.Uri != LocalOrigin + "/index.html";
        // Navigation in any frame is always cancelled.
        core.FrameNavigationStarting += (_, args) => args.Cancel = true;
        // Marking the request handled without supplying a window stops popups from opening.
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, args) => args.Cancel = true;
        // The "*" filter routes every request of every resource context through the handler below.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) =>
        {
            // A request whose scheme, host and port differ from LocalOrigin gets an empty 403
            // response; a same-origin request gets no response here and is served from the folder
            // mapping.
            if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out Uri? request) || request.GetLeftPart(UriPartial.Authority) != LocalOrigin)
            {
                args.Response = core.Environment.CreateWebResourceResponse(Stream.Null, 403, "Forbidden", "");
            }
        };
        core.WebMessageReceived += OnSecondaryWebMessage;
        core.ProcessFailed += (_, args) =>
        {
            // Marks the page as gone and faults any caller still waiting on the ready signal, such
            // as the 30 second wait in OpenAdjacentAsync.
            secondaryReady = false;
            secondaryReadySignal?.TrySetException(new InvalidOperationException("Терминальный движок второй панели остановлен."));
            // A closed browser process can't reload; the page comes back from any other failure.
            if (args.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // The reloaded page needs a fresh, uncompleted signal to report readiness again.
                secondaryReadySignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                core.Reload();
            }
            // The page's terminal state is lost, so the session connection is dropped without
            // awaiting the handler.
            _ = DisconnectSecondaryAsync();
            Status.Text = "Вторая терминальная панель остановлена. Переподключите её.";
        };
        secondaryInitialized = true;
        // The signal exists before Navigate runs, so a ready message from the page always finds
        // one to complete.
        secondaryReadySignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        SecondaryTerminal.Visibility = Visibility.Visible;
        core.Navigate(LocalOrigin + "/index.html");
    }

    private void PostSecondary(object message)
    {
        // Messages are dropped silently until the page is ready or once the window is closing;
        // each object is sent as serialized JSON.
        if (secondaryReady && !closing) SecondaryTerminal.CoreWebView2!.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    /// <summary>
    /// Discards the task so the WebView2 event returns at once while the message is handled
    /// asynchronously.
    /// </summary>
    private void OnSecondaryWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs args) => _ = HandleSecondaryWebMessageAsync(args);

    /// <summary>
    /// A page message counts only if it carries a numeric "generation" equal to the current
    /// context's Generation. For example, once the context is at 5, a late message tagged 4 from an
    /// earlier connection is ignored.
    /// </summary>
    private bool IsCurrentSecondaryGeneration(JsonElement root) => secondaryActive is not null && root.TryGetProperty("generation", out JsonElement element) && element.TryGetInt64(out long generation) && generation == secondaryActive.Generation;

    private async Task HandleSecondaryInputAsync(JsonElement root)
    {
        // Input is accepted only while the bridge is open, the tracker can still deliver to the
        // context and the message belongs to the current generation.
        if (secondaryBridge?.IsOpen != true || secondaryActive is null || !secondaryTracker.CanDeliver(secondaryActive) || !IsCurrentSecondaryGeneration(root)) return;
        // The base64 text may be at most 21848 characters, which decodes to at most 16386 bytes
        // (21848 / 4 × 3).
        if (!root.TryGetProperty("data", out JsonElement data) || data.GetString() is not { Length: <= 21848 } encoded) return;
        byte[] input = Convert.FromBase64String(encoded);
        bool queued = secondaryBridge.QueueInput(input);
        // Quick command and voice paste receipts are matched by requestId and record whether their
        // input was queued.
        if (root.TryGetProperty("requestId", out JsonElement request) && request.GetString() is { } requestId)
        {
            if (requestId == quickCommandPasteReceipt?.RequestId) quickCommandPasteReceipt.RecordInput(queued);
            if (requestId == voicePasteReceipt?.RequestId) voicePasteReceipt.RecordInput(queued);
        }
        // When the bridge does not accept the input, the whole connection is dropped and the user
        // must reconnect.
        if (!queued)
        {
            await DisconnectSecondaryAsync();
            Status.Text = "Ввод второй панели приостановлен: очередь переполнена. Переподключите её.";
        }
    }

    private async Task PasteSecondaryAsync(bool textOnly = false)
    {
        // A paste needs a connected, ready and deliverable secondary session.
        if (api is null || secondaryActive is null || secondaryBridge?.IsOpen != true || !secondaryReady || !secondaryTracker.CanDeliver(secondaryActive))
        {
            Status.Text = "Для вставки откройте подключённую вторую панель.";
            return;
        }
        try
        {
            // The client, bridge, context and catalog epoch are captured before the clipboard
            // read, because any of them can change during the await.
            SessionContext captured = secondaryActive;
            ApiClient client = api;
            TerminalBridge connection = secondaryBridge;
            long requestEpoch = catalog.Generation;
            ClipboardContent content = await ClipboardPaste.ReadAsync(profileCancel.Token, textOnly);
            // After the read, the paste is abandoned silently if the server client or bridge was
            // replaced, the context can no longer receive input, or the secondary pane is no
            // longer selected.
            if (!ReferenceEquals(client, api) || !ReferenceEquals(connection, secondaryBridge) || !secondaryTracker.CanDeliver(captured) || !SecondarySelected) return;
            // Text wins over files, and files win over an image. Text is handed to the page as a
            // paste, and Enter is not sent.
            if (!string.IsNullOrEmpty(content.Text))
            {
                PostSecondary(new { type = "pasteText", text = content.Text, generation = captured.Generation });
                Status.Text = "Текст вставлен во вторую панель. Enter отправляется вручную.";
            }
            else if (content.Files is { Length: > 0 } files)
            {
                // Files are uploaded for the captured context and epoch, so they attach to the
                // session that was current when the paste began.
                await AttachFilesAsync(files, new AttachTarget(captured, requestEpoch), client);
            }
            else if (content.Png is not null)
            {
                // A clipboard image becomes one PNG attachment whose name is built from the local
                // time down to the second.
                await InsertAttachmentsAsync([Attachment.FromBytes($"clipboard-{DateTime.Now:yyyyMMdd-HHmmss}.png", content.Png)], null, new AttachTarget(captured, requestEpoch), client);
            }
            else
            {
                Status.Text = textOnly ? "Буфер обмена не содержит текста." : "Буфер обмена пуст или не содержит текста.";
            }
        }
        catch (Exception ex)
        {
            Status.Text = SafeError(ex);
        }
    }

    // ---------- действие «Открыть рядом» ----------

    private async Task OpenAdjacentAsync(SessionInfo session)
    {
        // The second pane can open only with a ready server connection while the window is not
        // closing.
        if (api is null || !ready || closing)
        {
            Status.Text = "Подключитесь к серверу перед открытием второй панели.";
            return;
        }
        // A session counts as the same one when both Cli and SessionId match the primary pane's
        // session.
        if (active is not null && active.Cli == session.Cli && active.SessionId == session.SessionId)
        {
            Status.Text = "Эта сессия уже открыта в основной панели.";
            return;
        }
        try
        {
            await EnsureSecondaryTerminalAsync();
            // Waits up to 30 seconds for the page; a timeout, or a signal faulted by
            // ProcessFailed, ends up in the status text below.
            if (!secondaryReady && secondaryReadySignal is not null) await secondaryReadySignal.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // Split view is switched on, selected and saved before connecting, so the pane is
            // visible while it shows Connecting.
            splitView = true;
            settings.View.TerminalPaneVisible = true;
            SetSelectedPane(TerminalPaneSlot.Secondary);
            ApplyTerminalPaneLayout();
            SaveTerminalPaneSettings();
            await OpenSecondaryAsync(session);
        }
        catch (Exception exception)
        {
            Status.Text = SafeError(exception);
        }
    }

    private async Task OpenSecondaryAsync(SessionInfo session, bool force = false)
    {
        bool sameSession = secondaryActive is not null && secondaryActive.Cli == session.Cli && secondaryActive.SessionId == session.SessionId;
        // When this session already has a bridge, the pane is only focused, unless force requests
        // a fresh connection.
        if (!force && sameSession && secondaryBridge is not null)
        {
            SelectSecondaryPane();
            return;
        }
        ApiClient? capturedApi = api;
        // The method returns without any message while there is no client or the page has not
        // reported ready.
        if (capturedApi is null || !secondaryReady) return;
        // While this flag is set, DisconnectSecondaryAsync cancels secondarySessionCancel before
        // waiting, so an in-flight ConnectAsync can stop and release the semaphore.
        secondaryOpening = true;
        // The semaphore lets only one open or disconnect run at a time.
        await secondaryLifecycle.WaitAsync();
        try
        {
            // Teardown also swaps secondarySessionCancel for a fresh source, and the ConnectAsync
            // call below uses that new token.
            await DisconnectSecondaryCoreAsync();
            // The new context's Generation tags every message this connection sends to the page.
            secondaryActive = secondaryTracker.Open(session.Cli, session.SessionId);
            SessionContext captured = secondaryActive;
            TerminalBridge current = new(capturedApi);
            secondaryBridge = current;
            ApplyTerminalPaneLayout();
            SetSecondaryState(session, TerminalState.Connecting);
            if (SecondarySelected && sessionPanelOpen) _ = RefreshSessionPanelAsync();
            // The page is told to clear its terminal for the new generation before any output
            // arrives.
            PostSecondary(new { type = "reset", generation = captured.Generation });

            await current.ConnectAsync(captured, secondaryCols, secondaryRows, secondarySessionCancel.Token);
            // If secondaryBridge no longer points at this bridge, a newer connection replaced it
            // and this one does nothing more.
            if (!ReferenceEquals(secondaryBridge, current)) return;
            secondaryTracker.SetConnected(captured);
            SetSecondaryState(session, TerminalState.Connected);
            PostSecondary(new { type = "connection", connected = true, generation = captured.Generation });
            Status.Text = "Вторая терминальная панель подключена.";
            SelectSecondaryPane();
            // The output loop runs without being awaited, so the semaphore is released as soon as
            // the connection is up.
            _ = ObserveSecondaryTerminalAsync(current, captured);
        }
        catch (Exception exception)
        {
            // Any failure during open leaves the pane disconnected with cleared state, and the
            // error is shown.
            await DisconnectSecondaryCoreAsync();
            Status.Text = SafeError(exception);
        }
        finally
        {
            secondaryOpening = false;
            secondaryLifecycle.Release();
        }
    }

    private async Task ObserveSecondaryTerminalAsync(TerminalBridge current, SessionContext context)
    {
        try
        {
            // Each output chunk goes through WriteSecondaryOutputAsync; the second callback
            // ignores its argument.
            await current.RunAsync((data, ct) => WriteSecondaryOutputAsync(current, data, ct), _ => { });
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or IOException or JsonException or TimeoutException)
        {
        }
        finally
        {
            // Cleanup happens only if this bridge and context are still current; after a reopen,
            // the newer connection must not be cleared.
            if (ReferenceEquals(secondaryBridge, current) && secondaryActive == context)
            {
                secondaryTracker.Disconnect();
                secondaryActive = null;
                secondaryBridge = null;
                PostSecondary(new { type = "connection", connected = false, generation = context.Generation });
                SetSecondaryState(null, TerminalState.Disconnected);
                // The status line changes only when the secondary pane is the selected one.
                if (SecondarySelected) Status.Text = "Соединение второй панели разорвано. Откройте её заново через «Открыть рядом».";
                ApplyTerminalPaneLayout();
            }
        }
    }

    private async Task WriteSecondaryOutputAsync(TerminalBridge current, byte[] data, CancellationToken cancellationToken)
    {
        // Output from a bridge that has been replaced is dropped.
        if (!ReferenceEquals(secondaryBridge, current)) return;
        // The sequence counter is never reset here, so sequence numbers keep increasing across
        // connections.
        long sequence = ++secondaryOutputSequence;
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the message is posted, so an acknowledgement that comes
        // back at once still finds it.
        secondaryAcknowledgements.Add(sequence, completion);
        try
        {
            PostSecondary(new { type = "output", generation = secondaryActive?.Generation, sequence, data = Convert.ToBase64String(data) });
            // The task completes when the acknowledgement for this sequence arrives. If none comes
            // within 15 seconds, it throws TimeoutException, one of the types that quietly end the
            // output loop.
            await completion.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
        }
        finally { secondaryAcknowledgements.Remove(sequence); }
    }

    private async Task DisconnectSecondaryCoreAsync()
    {
        // References are cleared before anything is awaited, so a racing output callback or
        // observe loop sees a mismatch and backs off.
        secondaryTracker.Disconnect();
        TerminalBridge? stale = secondaryBridge;
        secondaryBridge = null;
        secondaryActive = null;
        secondarySessionCancel.Cancel();
        PostSecondary(new { type = "connection", connected = false });
        // Cancelling the waiting acknowledgements releases output writes that would otherwise
        // block for up to 15 seconds.
        foreach (TaskCompletionSource completion in secondaryAcknowledgements.Values) completion.TrySetCanceled();
        secondaryAcknowledgements.Clear();
        if (stale is not null) await stale.DisposeAsync();
        // A fresh token source is created for the next connection, because the old one stays
        // cancelled.
        secondarySessionCancel.Dispose();
        secondarySessionCancel = new CancellationTokenSource();
        SetSecondaryState(null, TerminalState.Disconnected);
    }

    private async Task DisconnectSecondaryAsync()
    {
        // Cancelling first lets a pending ConnectAsync fail and release the semaphore this call
        // waits for.
        if (secondaryOpening) secondarySessionCancel.Cancel();
        await secondaryLifecycle.WaitAsync();
        try { await DisconnectSecondaryCoreAsync(); }
        finally { secondaryLifecycle.Release(); }
    }

    private void SetSecondaryState(SessionInfo? session, TerminalState state)
    {
        // The row gets placeholder project values and is used only for its Title and Hint.
        SessionRow? row = session is null ? null : new SessionRow(session, "Без проекта", "", 0, "");
        SecondaryPaneTitle.Text = row?.Title ?? "Вторая сессия";
        SecondaryPaneTitle.ToolTip = row?.Hint;
        // With no session the text reads not connected; with a known session that has dropped it
        // reads disconnected.
        SecondaryPaneState.Text = state switch { TerminalState.Connecting => "Подключение…", TerminalState.Connected => "Подключено", _ => row is null ? "Не подключено" : "Отключено" };
        // A resource reference is used instead of a fixed brush, so a theme change recolours the
        // dot.
        SecondaryStateDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, state switch { TerminalState.Connecting => "WaitBrush", TerminalState.Connected => "OkBrush", _ => "Text3Brush" });
        SecondaryTerminalPane.SetValue(System.Windows.Automation.AutomationProperties.NameProperty, row is null ? "Вторая терминальная панель" : "Вторая терминальная панель: " + row.Title);
        // The git view follows the session of the secondary pane only while that pane is selected.
        if (SecondarySelected) SetGitSession(session);
    }

    private void RestorePaneAfterDialog(TerminalPaneSlot slot, SessionContext? target, long epoch)
    {
        // Focus is restored only to the pane whose session is still the one that was current
        // before the dialog opened.
        if (target is null) return;
        void Restore()
        {
            // A closed window, a changed catalog generation or no server client means the old pane
            // no longer applies.
            if (closing || epoch != catalog.Generation || api is null) return;
            SessionContext? expected = slot == TerminalPaneSlot.Primary ? active : secondaryActive;
            if (expected != target) return;
            SetSelectedPane(slot);
            if (slot == TerminalPaneSlot.Primary)
            {
                Terminal.Focus();
                Post(new { type = "focus", generation = active?.Generation });
            }
            else
            {
                SecondaryTerminal.Focus();
                PostSecondary(new { type = "focus", generation = secondaryActive?.Generation });
            }
        }
        // Runs now and again at Input priority, so focus is set again if the closing dialog moves
        // it afterwards.
        Restore();
        Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)Restore);
    }

    private void SelectPrimaryPane()
    {
        SetSelectedPane(TerminalPaneSlot.Primary);
        // No active session shows Disconnected, an open bridge shows Connected, and anything else
        // shows Connecting.
        SetTerminalState(catalog.Opened, active is null ? TerminalState.Disconnected : bridge?.IsOpen == true ? TerminalState.Connected : TerminalState.Connecting);
        // Focus is deferred through the dispatcher so it runs after pending layout work, and only
        // if the terminal is visible.
        Dispatcher.BeginInvoke(() =>
        {
            if (Terminal.Visibility == Visibility.Visible)
            {
                Terminal.Focus();
                Post(new { type = "focus", generation = active?.Generation });
            }
        });
    }

    private void SelectSecondaryPane()
    {
        SetSelectedPane(TerminalPaneSlot.Secondary);
        Dispatcher.BeginInvoke(() =>
        {
            // The secondary web view gets focus only while it is visible and its session is
            // connected.
            if (SecondaryTerminal.Visibility == Visibility.Visible
                && secondaryActive is not null
                && secondaryBridge?.IsOpen == true)
            {
                SecondaryTerminal.Focus();
                PostSecondary(new { type = "focus", generation = secondaryActive.Generation });
            }
        });
    }

    /// <summary>
    /// Clicking into either web view makes that pane the selected one.
    /// </summary>
    private void PrimaryTerminalGotFocus(object sender, RoutedEventArgs e) => SetSelectedPane(TerminalPaneSlot.Primary);

    private void SecondaryTerminalGotFocus(object sender, RoutedEventArgs e) => SetSelectedPane(TerminalPaneSlot.Secondary);

    private void TogglePaneLayoutClick(object sender, RoutedEventArgs e)
    {
        // Split view can be toggled only once a secondary session exists.
        if (secondaryActive is null)
        {
            Status.Text = "Выберите сессию в списке и откройте её через «Открыть рядом».";
            return;
        }
        splitView = !splitView;
        settings.View.TerminalPaneVisible = splitView;
        // Leaving split view also undoes any swap and moves focus to the primary pane.
        if (!splitView)
        {
            panesReversed = false;
            SelectPrimaryPane();
        }
        ApplyTerminalPaneLayout();
        SaveTerminalPaneSettings();
    }

    private void CloseSecondaryViewClick(object sender, RoutedEventArgs e)
    {
        splitView = false;
        panesReversed = false;
        settings.View.TerminalPaneVisible = false;
        SelectPrimaryPane();
        ApplyTerminalPaneLayout();
        SaveTerminalPaneSettings();
        // Only the view is hidden; no disconnect is made, so the secondary connection stays open.
        Status.Text = "Вторая панель скрыта. Серверная сессия продолжает работать.";
    }

    private void PromoteSecondaryClick(object sender, RoutedEventArgs e)
    {
        if (secondaryActive is null) return;
        // Swapping only exchanges the grid columns of the two panes; both sessions stay connected.
        panesReversed = !panesReversed;
        ApplyTerminalPaneLayout();
        SelectSecondaryPane();
        Status.Text = panesReversed ? "Вторая сессия перемещена в левую панель." : "Вторая сессия перемещена в правую панель.";
    }

    private void TerminalPaneResized(object sender, DragCompletedEventArgs e)
    {
        // The width after a drag is stored clamped to 280–1200.
        settings.View.TerminalPaneWidth = Math.Clamp(SecondaryTerminalColumn.ActualWidth, 280, 1200);
        ApplyTerminalPaneLayout();
        SaveTerminalPaneSettings();
    }

    private void ApplyTerminalPaneLayout()
    {
        // Layout is skipped until the named XAML elements exist.
        if (TerminalSurfaceGrid is null) return;
        bool showSecondary = splitView && secondaryActive is not null;
        // Worked example: a 1600 wide grid with a 300 wide session panel allows 1300, so the
        // stored width is clamped to 280–1020 and a stored 1200 becomes 1020. A 400 wide grid
        // gives 520, and the range collapses to exactly 280.
        double maximumSecondaryWidth = Math.Max(520, TerminalSurfaceGrid.ActualWidth - (SessionPanelColumn.Width.Value > 0 ? SessionPanelColumn.Width.Value : 0));
        double configuredWidth = Math.Clamp(settings.View.TerminalPaneWidth, 280, Math.Max(280, maximumSecondaryWidth - 280));
        SecondaryTerminalColumn.Width = new GridLength(showSecondary ? configuredWidth : 0);
        TerminalPaneSplitterColumn.Width = new GridLength(showSecondary ? 5 : 0);
        TerminalPaneSplitter.Visibility = showSecondary ? Visibility.Visible : Visibility.Collapsed;
        SecondaryTerminalPane.Visibility = showSecondary ? Visibility.Visible : Visibility.Collapsed;
        PaneLayoutButton.Visibility = secondaryActive is null ? Visibility.Collapsed : Visibility.Visible;
        PaneLayoutButton.Content = showSecondary ? "1 панель" : "2 панели";
        PaneLayoutButton.ToolTip = showSecondary ? "Скрыть вторую панель, не закрывая серверную сессию" : "Показать вторую панель";
        // Panes sit in columns 0 and 2 with the splitter between them in column 1, and a swap
        // exchanges the pane columns.
        PrimaryTerminalPane.SetValue(Grid.ColumnProperty, panesReversed ? 2 : 0);
        SecondaryTerminalPane.SetValue(Grid.ColumnProperty, panesReversed ? 0 : 2);
        TerminalPaneSplitter.SetValue(Grid.ColumnProperty, 1);
    }

    private void SaveTerminalPaneSettings()
    {
        // Nothing is written before settings have been loaded. An IOException leaves the layout
        // applied on screen.
        try { if (settingsLoaded) SecretStore.SaveSettings(settings); }
        catch (IOException) { Status.Text = "Раскладка панелей применена, но не сохранена."; }
    }

    /// <summary>
    /// The page gets the current hotkey list, and the voice gesture is blanked while the voice UI
    /// is hidden.
    /// </summary>
    private void PostSecondaryHotkeys() => PostSecondary(new
    {
        type = "hotkeys",
        bindings = settings.Interface.Hotkeys
            .Select(h => new { action = h.Action, gesture = h.Action == "voice" && !settings.IsVoiceUiVisible ? "" : h.Gesture })
    });

    private void UpdatePinnedFoldersButton()
    {
        ConnectionProfile? profile = SelectedProfile();
        // The button shows only while connected and when at least one pinned folder belongs to the
        // selected profile.
        bool visible = api is not null && profile is not null && settings.PinnedFolders.Any(p => p.ForProfile(profile));
        PinnedFoldersButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddPinAction(System.Windows.Controls.ContextMenu menu, SessionInfo session)
    {
        ConnectionProfile? profile = SelectedProfile();
        // No pin action is offered unless the selected profile's server matches the connected
        // client's base URI.
        if (profile is null || profile.Server != api?.Profile.BaseUri.AbsoluteUri) return;
        WorkspaceProject? project = workspace.Projects.FirstOrDefault(p => p.Id == Meta(session)?.ProjectId);
        PinnedFolder? folder = PinnedFolder.FromSession(profile, project, session);
        // Sessions that give no pinnable folder get no menu item.
        if (folder is null) return;
        bool pinned = settings.PinnedFolders.Any(p => p.SameLocation(folder));
        AddMenu(menu, pinned ? "Открепить рабочую папку" : "Закрепить рабочую папку", () => { SavePin(folder, pinned); return Task.CompletedTask; });
    }

    private void SavePin(PinnedFolder folder, bool remove)
    {
        if (!settingsLoaded || SelectedProfile() is not { } profile || !folder.ForProfile(profile)) return;
        // Any entry at the same location is removed first, so re-pinning replaces an entry instead
        // of adding a duplicate.
        List<PinnedFolder> snapshot = settings.PinnedFolders;
        settings.PinnedFolders = settings.PinnedFolders.Where(p => !p.SameLocation(folder)).ToList();
        if (!remove) settings.PinnedFolders.Add(folder);
        // If saving fails, the previous list is restored and the exception is passed on to the
        // caller.
        try { SecretStore.SaveSettings(settings); } catch { settings.PinnedFolders = snapshot; throw; }
        UpdatePinnedFoldersButton();
        Status.Text = remove ? "Рабочая папка откреплена." : "Папка добавлена в закреплённые рабочие папки.";
    }
}
