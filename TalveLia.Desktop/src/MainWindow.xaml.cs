/*
 * Handles the main window's attachment intake: clipboard pastes, dropped files, region screenshots
 * and a system-wide screenshot hotkey registered through Win32. Each input either goes straight to
 * a paste or new-session offer, or is put on the pending-attachment queue when an upload, launch
 * or offer is already in progress. ScheduleAttachDrain moves that queue forward one drain at a
 * time on the dispatcher. ShowAttachResult shows every outcome in the notice box and the status
 * lines, and its auto-hide timer is keyed by a token. RegisterCaptureHotkey needs a window handle
 * to exist, and it unregisters any earlier hotkey before it registers a new one.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Windows WM_HOTKEY message number; HotkeyHook compares incoming messages against it.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// The same id must be used for RegisterHotKey, UnregisterHotKey and the check in HotkeyHook,
    /// or the wrong registration is matched or left behind.
    /// </summary>
    private const int CaptureHotkeyId = 42753;
    /// <summary>
    /// Created once, the first time a window handle is available, so the message hook is attached
    /// only once.
    /// </summary>
    private HwndSource? hotkeySource;
    /// <summary>
    /// True only while the OS accepted the registration; it decides whether to unregister and which
    /// scope the tooltip reports.
    /// </summary>
    private bool captureRegistered;
    /// <summary>
    /// Re-entry guard for CaptureRegionAsync, cleared in its finally block.
    /// </summary>
    private bool capturing;
    private string? attachmentProject;
    private string? attentionSignature;
    private bool fleetShowing;
    private bool fleetInitialized;
    private bool fleetOpening;
    private const string FleetOrigin = "https://fleet.talvelia.invalid";
    private SessionInfo gitSession;
    private GitSnapshot gitSnapshot;
    private long gitGeneration;
    private bool gitOpening;
    private GoView? goView;
    private string? goSessionKey;
    private bool goMode;
    private bool firstWorkspaceChoice;
    private bool initialWorkspaceRestored;
    private bool switchingToCode;
    private SessionContext? codeAtGoExit;
    private MonitorWindow? monitorWindow;
    private bool monitorOpening;
    private TerminalBridge? secondaryBridge;
    private SessionContext? secondaryActive;
    private TaskCompletionSource? secondaryReadySignal;
    private bool secondaryReady;
    private bool secondaryInitialized;
    private bool secondaryOpening;
    private bool splitView;
    private bool panesReversed;
    private long secondaryOutputSequence;
    private TerminalPaneSlot selectedPane;
    private const double LoadBarWidth = 28d;
    private const double MinCrumbWidth = 100d;
    private bool serverLoadBusy;
    private bool serverLoadUnsupported;
    private bool serverLoadHasData;
    private bool serverLoadFitQueued;
    private int serverLoadDensity;
    private bool profileChanging;
    private MicrophoneRecorder? recorder;
    private CancellationTokenSource? voiceCancel;
    private VoiceDraft voiceDraft;
    private bool voiceSecondary;
    private bool voiceInserted;
    private TerminalPasteReceipt voicePasteReceipt;
    private TerminalPasteReceipt quickCommandPasteReceipt;
    private string? quickCommandPasteName;
    private bool voiceMouseDown;
    private bool voiceRecordingAtPress;
    private DateTime voicePressStarted;
    private DispatcherTimer? voiceStatusClearTimer;
    private SessionDragPayload sessionDragCandidate;
    private bool suppressSessionClick;
    private string? sidebarActionsDocument;
    private SidebarCleanRequest sidebarCleanRequest;
    private bool updateBusy;
    private bool updateLaunching;
    private UpdateRelease pendingUpdate;
    private string? pendingUpdateJob;
    private string? startupUpdateReceipt;
    private DateTime updateStartupDeadline;
    private bool updateFolderAsked;
    private bool updateOneDriveWarningShown;
    private bool syncingView;
    private bool temporarySidebar;
    private const string ThemeAuthoringUrl = "https://themes.example/themes/";
    private bool workSessionOpen;
    private bool workspaceBusy;
    private bool draggingSession;
    private bool sessionPanelOpen;
    private bool workspaceAvailable;
    private Point dragOrigin;
    private (string Id, DateTime Since) dragHover;
    private bool launchBusy;
    private long detailGeneration;
    private bool hasQuotaData;
    private (long Epoch, string Cli, string Id)? detailTarget;
    private const string LocalOrigin = "https://app.talvelia.invalid";
    private NewYearDecorationOverlay? newYearDecorations;
    private WindowAnimationPreferenceMonitor? animationPreferenceMonitor;
    private readonly SizeChangedEventHandler garlandSizeChangedHandler;
    private readonly RoutedEventHandler garlandLoadedHandler;

    private ApiClient? api;
    private PasteWorkflow? paste;
    private TerminalBridge? bridge;
    private SessionContext? active;
    private TaskCompletionSource? pasteFinished;
    private bool ready;
    private bool clipboardBusy;
    private bool connecting;
    private bool closing;
    private bool shutdownComplete;
    private bool opening;
    private bool refreshing;
    private bool refreshFailed;
    private readonly Func<DateOnly> localDate;
    private long outputSequence;
    /// <summary>
    /// Set before a drain is posted; while it is true, further ScheduleAttachDrain calls return
    /// early, so only one drain is pending.
    /// </summary>
    private bool attachDrainRunning;
    /// <summary>
    /// While this is set, pastes are diverted into the pending queue instead of running directly.
    /// </summary>
    private bool attachOfferBusy;
    private UploadRecoveryState? pendingRecovery;
    private readonly NewYearThemeResolver themeResolver;
    private string? lastAppliedEffectiveTheme;
    private string? lastPostedTerminalBackgroundKey;
    private bool? lastPostedTerminalAnimation;
    private string? loadedCustomThemeId;
    private TelmedexThemePackage? loadedCustomTheme;
    private bool customThemeCacheInitialized;
    private bool customThemesWarmStarted;
    private bool bundledSnowfallInitialized;
    private TelmedexThemePackage? bundledSnowfall;
    private long appearanceVersion;
    private readonly LiveAnimationDecision animationDecision;

    /// <summary>
    /// SetLastError lets the Win32 error code be read after a failed registration.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    /// <summary>
    /// True only outside go mode, with an API client, a paste workflow, a selected context, an open
    /// bridge for that pane, and a tracker that can deliver to that context.
    /// </summary>
    private bool TerminalReady =>
        !goMode && api != null && paste != null && SelectedContext != null
        && (SelectedBridge?.IsOpen ?? false)
        && SelectedTracker.CanDeliver(SelectedContext);

    /// <summary>
    /// Records the selected context together with the catalog generation at capture time, so a
    /// queued item can later be matched to the state it was meant for; null when nothing is
    /// selected.
    /// </summary>
    private AttachTarget? CaptureAttachTarget()
        => SelectedContext != null ? new AttachTarget(SelectedContext, catalog.Generation) : null;

    private void ShowAttachResult(AttachNoticeKind kind, string text)
    {
        // The returned token identifies this notice, so a later auto-hide can tell whether a newer
        // notice has replaced it.
        var (notice, token) = attachNoticeState.Show(new AttachNotice(kind, text));
        AttachNoticeText.Text = text;
        AttachNoticeBox.Visibility = Visibility.Visible;
        AttachNoticeClose.Visibility = Visibility.Visible;
        // Success uses the accent background with an OK border, Error uses the danger brush for
        // both, and every other kind uses neutral panel and line brushes.
        AttachNoticeBox.SetResourceReference(Border.BackgroundProperty, kind == AttachNoticeKind.Success
            ? "AccentSoftBrush"
            : kind == AttachNoticeKind.Error
                ? "DangerBrush"
                : "Panel2Brush");
        AttachNoticeBox.SetResourceReference(Border.BorderBrushProperty, kind == AttachNoticeKind.Success
            ? "OkBrush"
            : kind == AttachNoticeKind.Error
                ? "DangerBrush"
                : "LineBrush");
        AttachNoticeText.SetResourceReference(TextBlock.ForegroundProperty, kind == AttachNoticeKind.Error
            ? "TextBrush"
            : "Text2Brush");
        Status.Text = text;
        Notice.Text = text;
        // Fire-and-forget; the notice is hidden only if the state still reports this token and
        // delay.
        if (notice.AutoHide is { } delay) _ = HideAttachNoticeAfterAsync(token, delay);
    }

    private async Task HideAttachNoticeAfterAsync(long token, TimeSpan delay)
    {
        await Task.Delay(delay);
        await Dispatcher.InvokeAsync(() =>
        {
            // If another notice has been shown during the delay, the token no longer matches and
            // the newer notice stays visible.
            if (!attachNoticeState.ShouldAutoHide(token, delay)) return;
            attachNoticeState.Dismiss();
            AttachNoticeBox.Visibility = Visibility.Collapsed;
            AttachNoticeClose.Visibility = Visibility.Collapsed;
        });
    }

    private void AttachNoticeCloseClick(object sender, RoutedEventArgs e)
    {
        attachNoticeState.Dismiss();
        AttachNoticeBox.Visibility = Visibility.Collapsed;
        AttachNoticeClose.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Starts a new attach cycle; a leftover error box is collapsed, while notices of other kinds
    /// stay on screen until replaced.
    /// </summary>
    private void BeginAttach()
    {
        bool wasError = attachNoticeState.Current?.Kind == AttachNoticeKind.Error;
        attachNoticeState.StartNext();
        if (wasError)
        {
            AttachNoticeBox.Visibility = Visibility.Collapsed;
            AttachNoticeClose.Visibility = Visibility.Collapsed;
        }
    }
    private void QueuePending(PendingAttach item)
    {
        // When the queue is full, nothing is enqueued and the capacity is reported in an error
        // notice.
        if (!pendingAttach.TryEnqueue(item))
        {
            ShowAttachResult(AttachNoticeKind.Error, $"Очередь вложений заполнена ({pendingAttach.Capacity}). Файлы не добавлены.");
            return;
        }
        var queued = pendingAttach.Count;
        var existing = attachNoticeState.Current;
        if (existing?.Kind == AttachNoticeKind.Progress)
        {
            // Strips any earlier queue suffix so repeated queueing does not stack suffixes; e.g.
            // "Загрузка · В очереди: 2" becomes "Загрузка", which is then combined with the new
            // count 3.
            var caption = existing.Text.Split(" · В очереди:", 2, StringSplitOptions.None)[0];
            ShowAttachResult(AttachNoticeKind.Progress, AttachFeedback.CombineWithQueue(caption, queued));
        }
        else ShowAttachResult(AttachNoticeKind.Info, AttachFeedback.QueueText(queued));
        ScheduleAttachDrain();
    }

    // Drives the queue forward from any thread; the drain itself runs on the dispatcher.
    private void ScheduleAttachDrain()
    {
        // Calls from other threads are re-posted to the dispatcher so the flag and count checks
        // below always run on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ScheduleAttachDrain));
            return;
        }
        // No drain starts while one is already running, while the queue is empty, or while the
        // window is closing.
        if (attachDrainRunning || pendingAttach.Count == 0 || closing) return;
        attachDrainRunning = true;
        Dispatcher.BeginInvoke(new Action(DrainAttachQueueOnDispatcher));
    }

    /// <summary>
    /// Being async void, this is the last place drain exceptions can be caught; errors are shown
    /// only if the window is not closing.
    /// </summary>
    private async void DrainAttachQueueOnDispatcher()
    {
        try { await DrainAttachQueueAsync(); }
        catch (Exception ex)
        {
            if (!closing) ShowAttachResult(AttachNoticeKind.Error, SafeError(ex));
        }
    }

    private void ClearAttachQueue()
    {
        // Clear returns how many items were dropped; a notice appears only when at least one was
        // lost.
        var dropped = pendingAttach.Clear();
        if (dropped > 0) ShowAttachResult(AttachNoticeKind.Error, AttachFeedback.QueueCleared(dropped));
    }

    private bool WindowPaste(KeyEventArgs e)
    {
        // Reacts only to a plain Ctrl+V, with Control as the sole modifier and no key auto-repeat.
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control || e.IsRepeat) return false;
        // Either terminal, or a focused text box, password box or editable combo box, handles its
        // own paste, so the window leaves the key unhandled and returns false.
        var handledElsewhere = ReferenceEquals(e.OriginalSource, Terminal) || Terminal.IsKeyboardFocusWithin
            || ReferenceEquals(e.OriginalSource, SecondaryTerminal) || SecondaryTerminal.IsKeyboardFocusWithin;
        if (!handledElsewhere)
            handledElsewhere = Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox { IsEditable: true };
        if (handledElsewhere) return false;
        e.Handled = true;
        _ = RequestPasteAsync();
        return true;
    }

    /// <summary>
    /// Can be called again after the hotkey settings change; it returns silently until the window
    /// has a handle.
    /// </summary>
    private void RegisterCaptureHotkey()
    {
        if (hotkeySource == null)
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;
            hotkeySource = HwndSource.FromHwnd(handle);
            hotkeySource.AddHook(HotkeyHook);
        }
        if (captureRegistered)
        {
            UnregisterHotKey(hotkeySource.Handle, CaptureHotkeyId);
            captureRegistered = false;
        }
        // An empty or unparsable gesture leaves the hotkey unregistered after the old registration
        // has been removed.
        var gesture = settings.Interface.Hotkeys.FirstOrDefault(h => h.Action == "screenshot")?.Gesture ?? "";
        if (!GlobalGesture.TryParse(gesture, out var modifiers, out var key)) return;
        // ModNoRepeat is added so that holding the keys down does not fire repeated captures.
        captureRegistered = RegisterHotKey(hotkeySource.Handle, CaptureHotkeyId, modifiers | GlobalGesture.ModNoRepeat, key);
        // Registration fails when another program already owns the combination; the in-app hotkey
        // still works, which the message explains.
        if (!captureRegistered)
            Status.Text = "Сочетание " + gesture + " для снимка области занято другой программой. Внутри TalveLia оно работает; для всей системы выберите другое в настройках интерфейса.";
        CaptureButton.ToolTip = "Снимок области → новая сессия · " + (gesture == ""
            ? "сочетание отключено"
            : gesture + (captureRegistered ? " (везде в Windows)" : " (только в TalveLia)"));
    }

    /// <summary>
    /// Runs inside the window message loop; the capture is posted via BeginInvoke so the hook
    /// returns at once, and it always returns zero.
    /// </summary>
    private nint HotkeyHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == CaptureHotkeyId)
        {
            handled = true;
            Dispatcher.BeginInvoke(new Action(() => Hotkey("screenshot")));
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Does nothing if the hotkey was never registered or the message hook was never created.
    /// </summary>
    private void UnregisterCaptureHotkey()
    {
        if (hotkeySource != null && captureRegistered)
        {
            UnregisterHotKey(hotkeySource.Handle, CaptureHotkeyId);
            captureRegistered = false;
        }
    }

    private async Task RequestPasteAsync(bool? fromSecondary = null)
    {
        var now = DateTime.UtcNow;
        // Throttles bursts: a second request 250 ms after the first is ignored, while one 450 ms
        // later goes through.
        if (now - lastPasteRequest < TimeSpan.FromMilliseconds(400)) return;
        lastPasteRequest = now;
        // While an upload, launch or attach offer is running, the paste is queued rather than run
        // directly.
        if (clipboardBusy || launchBusy || attachOfferBusy) { await QueueBusyPasteAsync(); return; }
        // Without an explicit pane, the paste goes to whichever pane is currently selected.
        if (fromSecondary ?? SecondarySelected) await PasteSecondaryAsync(false);
        else await PasteAsync(textOnly: false);
    }

    // Reads the clipboard immediately and enqueues the result with the
    // capture-time target.
    private async Task QueueBusyPasteAsync()
    {
        // The target and client are captured before the clipboard await, so a selection change
        // during the read does not redirect the queued item.
        BeginAttach();
        var target = CaptureAttachTarget();
        var client = api!;
        ClipboardContent content;
        try
        {
            content = await ClipboardPaste.ReadAsync(profileCancel!.Token, textOnly: false);
        }
        catch (Exception ex) { ShowAttachResult(AttachNoticeKind.Error, SafeError(ex)); return; }
        try
        {
            // An image on the clipboard takes precedence over files, and it is queued without a
            // target, while files keep the captured target.
            if (content.Png is { } png)
            {
                QueuePending(new PendingAttach(null,
                    [Attachment.FromBytes($"clipboard-{DateTime.Now:yyyyMMdd-HHmmss}.png", png)],
                    "Изображение из буфера", true, null, client));
                return;
            }
            if (content.Files is { Length: > 0 } files)
            {
                QueuePending(new PendingAttach(files, null, "", Screenshot: false, target, client));
                return;
            }
            // Plain text is not queued; the user is asked to wait and paste again.
            ShowAttachResult(AttachNoticeKind.Info,
                "Дождитесь завершения текущей загрузки или запуска, затем вставьте изображение или файлы.");
        }
        catch (ArgumentException ex) { ShowAttachResult(AttachNoticeKind.Error, ex.Message); }
    }

    private async void CaptureClick(object sender, RoutedEventArgs e)
        => await CaptureRegionAsync(true);

    private async Task CaptureRegionAsync(bool hideSelf = false)
    {
        // Ignored while a capture is already running or the window is closing.
        if (capturing || closing)
        {
            return;
        }
        // A disabled window means another TalveLia dialog is open, and capturing over it is refused.
        if (!IsEnabled)
        {
            Status.Text = "Закройте открытое окно TalveLia и повторите снимок.";
            return;
        }
        capturing = true;
        var previousState = WindowState;
        try
        {
            ScreenShot shot;
            RegionCaptureWindow region;
            try
            {
                // Minimizing and then waiting 350 ms keeps this window out of the screenshot.
                if (hideSelf)
                {
                    WindowState = WindowState.Minimized;
                    await Task.Delay(350);
                }
                shot = ScreenCapture.CaptureVirtualScreen();
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or COMException
                                          or InvalidOperationException or ArgumentException or OutOfMemoryException)
            {
                BringToFront(previousState);
                Status.Text = "Не удалось снять экран. Повторите снимок.";
                return;
            }
            region = new RegionCaptureWindow(shot);
            // A selection counts only when the dialog returns true and produced PNG bytes.
            var chosen = region.ShowDialog() == true && region.Png != null;
            // When the window was not hidden, null is passed, so a minimized window comes back as
            // Normal.
            BringToFront(hideSelf ? previousState : null);
            if (!chosen) { Status.Text = "Снимок отменён."; return; }
            // The cropped PNG is offered for a new session and marked as a screenshot.
            await OfferNewSessionAsync([Attachment.FromBytes($"screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png", region.Png!)],
                "Снимок области", screenshot: true);
        }
        finally
        {
            // Cleared on every path, including early returns and exceptions.
            capturing = false;
        }
    }

    // Restores a minimized window and reactivates it regardless of z-order,
    // so the modal card cannot get stuck behind other applications.
    private void BringToFront(WindowState? restore)
    {
        // The window state is changed only when minimized: it returns to Maximized if that was the
        // earlier state and to Normal otherwise, and Show and Activate always run.
        if (WindowState == WindowState.Minimized) WindowState = restore == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        Show();
        Activate();
    }

    private void WindowDragOver(object sender, DragEventArgs e)
    {
        // Respects a child element that has already handled the drag, and offers Copy only for
        // file drops.
        if (e.Handled) return;
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void WindowDrop(object sender, DragEventArgs e)
    {
        if (e.Handled) return;
        // Drops without a non-empty file list are left unhandled.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files) return;
        e.Handled = true;
        await AttachFilesAsync(files);
    }
}
