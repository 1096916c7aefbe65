/*
 * Pastes clipboard content into the active terminal session, recovers image uploads whose outcome
 * is unknown, disconnects sessions, shuts the window down and opens the session results dialog.
 * PasteAsync captures the session, client, catalog generation and cancellation tokens before its
 * first await. It then sends clipboard files to attachment, PNG data to the paste workflow and
 * text to the web view through Post. Paste and recovery share the clipboardBusy flag and the
 * pasteFinished completion source, so neither starts while the other runs, and OnClosing can await
 * whichever is in progress. An upload whose completion is unknown stays in pendingRecovery and in
 * RecoveryStore until RecoverClick resolves it or ForgetRecoveryClick discards it.
 */
using TalveLia.Core;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Windows.Threading;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    private async Task PasteAsync(bool textOnly = false)
    {
        // A text-only paste refuses while a clipboard, launch or attach-offer operation is running
        // and says so in the status bar. A normal paste ignores a repeat only while a clipboard
        // operation is busy, and it does so silently.
        if (textOnly)
        {
            if (clipboardBusy || launchBusy || attachOfferBusy)
            {
                Status.Text = "Дождитесь завершения текущей операции и повторите вставку.";
                return;
            }
        }
        else if (clipboardBusy)
            return;
        // With no connected, deliverable session, a full paste falls back to
        // PasteToNewSessionAsync, while a text-only paste just returns.
        if (api is null || paste is null || active is null || bridge?.IsOpen != true || !tracker.CanDeliver(active))
        {
            if (!textOnly)
                await PasteToNewSessionAsync();
            return;
        }
        string[]? attachmentFiles = null;
        clipboardBusy = true;
        // RunContinuationsAsynchronously keeps code awaiting WaitForPasteAsync from running inline
        // inside the TrySetResult call in finally.
        pasteFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // These values are snapshots, so a session, client or profile switch during the awaits
        // below does not redirect this paste. The file attach target is built from sourceSession
        // and sourceEpoch.
        var sourceSession = active;
        var client = api;
        var sourceEpoch = catalog.Generation;
        var sourceServer = client.Profile.BaseUri.AbsoluteUri;
        var workflow = paste;
        var sessionToken = sessionCancel.Token;
        var profileToken = profileCancel.Token;
        try
        {
            var content = await ClipboardPaste.ReadAsync(profileToken, textOnly);
            // Files are only remembered here and attached after finally has cleared clipboardBusy
            // and completed pasteFinished. Unlike images and text, they skip the deliverability
            // re-check below.
            if (content.Files is { Length: > 0 } files)
            {
                attachmentFiles = files;
            }
            else if (!tracker.CanDeliver(sourceSession) || sessionToken.IsCancellationRequested || SecondarySelected)
            {
                // After the clipboard read, image and text pastes are dropped with no status
                // message if the session can no longer receive, its token was cancelled, or a
                // secondary pane is selected.
                return;
            }
            else if (content.Png is { } png)
            {
                // A new image upload is refused while an earlier upload's result is unresolved, so
                // its recovery data is never overwritten.
                if (pendingRecovery is not null)
                {
                    Status.Text = "Сначала восстановите путь предыдущей загрузки.";
                    ShowRecovery();
                    return;
                }
                UploadProgress.Visibility = Visibility.Visible;
                UploadProgress.Value = 0;
                // For example, a 150000-byte PNG gives 150000 / 1024 = 146.48, shown as 146.5 KiB.
                Status.Text = $"Загрузка PNG · {png.Length / 1024.0:F1} КиБ…";
                // Reported fractions are scaled by 100, so 0.25 sets the bar to 25.
                var progress = new Progress<double>(value => UploadProgress.Value = value * 100);
                var uploaded = await workflow.PasteImageAsync(png, sourceSession, progress, sessionToken);
                SavedPath.Text = uploaded.Path;
                SavedPathPanel.Visibility = Visibility.Visible;
                SavedSession.Text = $"Сервер: {sourceServer} · исходная сессия: {uploaded.Session.Cli} / {uploaded.Session.SessionId}";
                Status.Text = uploaded.Message;
            }
            else if (!string.IsNullOrEmpty(content.Text))
            {
                // The text is posted together with the source session's generation. Only the text
                // is inserted, and no Enter is sent.
                Post(new { type = "pasteText", text = content.Text, generation = sourceSession.Generation });
                Status.Text = "Текст вставлен. Enter отправляется вручную.";
            }
            else
            {
                Status.Text = textOnly ? "Буфер обмена не содержит текста." : "Буфер обмена пуст или не содержит текста, изображения или файлов.";
            }
        }
        catch (UploadCompletionUnknownException unknown)
        {
            // The file may exist on the server, so the server URI, session and completion data are
            // kept in memory and written through RecoveryStore. If the disk write fails, only the
            // in-memory copy remains, which is why the user is told to keep the window open.
            pendingRecovery = new UploadRecoveryState(sourceServer, sourceSession, unknown.Recovery);
            ShowRecovery();
            try { RecoveryStore.Save(pendingRecovery); }
            catch (IOException) { Status.Text += " Не удалось сохранить сведения на диск; оставьте окно открытым."; }
        }
        catch (Exception ex)
        {
            Status.Text = SafeError(ex);
        }
        finally
        {
            // This runs on every exit, including the early returns, so the busy flag and the paste
            // wait are always released.
            clipboardBusy = false;
            pasteFinished?.TrySetResult();
            UploadProgress.Visibility = Visibility.Collapsed;
        }
        if (attachmentFiles is not null)
            await AttachFilesAsync(attachmentFiles, new AttachTarget(sourceSession, sourceEpoch), client);
    }
    /// <summary>
    /// Returns a completed task if no paste or recovery has started yet. Otherwise it returns the
    /// most recent one's task.
    /// </summary>
    private Task WaitForPasteAsync() => pasteFinished?.Task ?? Task.CompletedTask;
    private void ShowRecovery()
    {
        if (pendingRecovery is null) return;
        SavedPathPanel.Visibility = RecoverButton.Visibility = ForgetRecoveryButton.Visibility = Visibility.Visible;
        SavedPath.Text = "";
        // Shows the server, the session and the upload id that RecoverAsync will be asked to
        // resolve.
        SavedSession.Text = $"Восстановление: {pendingRecovery.Server} · {pendingRecovery.Session.Cli} / {pendingRecovery.Session.SessionId} · upload {pendingRecovery.Completion.UploadId}";
        Status.Text = "Файл мог сохраниться. Нажмите «Восстановить путь» после подключения к исходному серверу. Вставка автоматически не повторяется.";
    }
    private async void RecoverClick(object sender, RoutedEventArgs e)
    {
        if (clipboardBusy || pendingRecovery is null) return;
        var recovery = pendingRecovery;
        var client = api;
        // Recovery runs only against the server where the upload started, compared as absolute URI
        // strings.
        if (client is null || client.Profile.BaseUri.AbsoluteUri != recovery.Server)
        {
            Status.Text = "Для восстановления подключитесь к исходному серверу: " + recovery.Server;
            return;
        }
        clipboardBusy = true;
        pasteFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var path = await new ImageUpload(client).RecoverAsync(recovery.Completion, profileCancel.Token);
            SavedPath.Text = path;
            SavedSession.Text = $"Сервер: {recovery.Server} · исходная сессия: {recovery.Session.Cli} / {recovery.Session.SessionId}";
            pendingRecovery = null;
            RecoveryStore.Delete();
            RecoverButton.Visibility = ForgetRecoveryButton.Visibility = Visibility.Collapsed;
            Status.Text = "Путь восстановлен. Проверьте исходную сессию и при необходимости вставьте его вручную.";
        }
        catch (Exception ex) { Status.Text = SafeError(ex) + " Сведения для восстановления сохранены."; }
        finally { clipboardBusy = false; pasteFinished?.TrySetResult(); }
    }
    private void ForgetRecoveryClick(object sender, RoutedEventArgs e)
    {
        if (clipboardBusy) return;
        try
        {
            // The disk copy is deleted first. If that throws IOException, pendingRecovery is kept,
            // so memory and disk still agree.
            RecoveryStore.Delete();
            pendingRecovery = null;
            RecoverButton.Visibility = ForgetRecoveryButton.Visibility = Visibility.Collapsed;
            SavedSession.Text = "";
            Status.Text = "Сведения о загрузке удалены. Можно вставить новое изображение.";
        }
        catch (IOException)
        {
            Status.Text = "Не удалось удалить сведения о загрузке.";
        }
    }
    /// <summary>
    /// Clears the session state, then cancels sessionCancel so in-flight session work stops. The
    /// bridge is detached before it is disposed. Pending acknowledgements are cancelled so their
    /// waiters finish. Finally a fresh CancellationTokenSource replaces the disposed one for the
    /// next connection.
    /// </summary>
    private async Task DisconnectCoreAsync(bool clearAttachQueue = true)
    {
        if (clearAttachQueue) ClearAttachQueue();
        CancelVoice();
        voicePasteReceipt = null;
        quickCommandPasteReceipt = null;
        quickCommandPasteName = null;
        tracker.Disconnect();
        active = null;
        PublishFleetActive();
        sessionCancel.Cancel();
        var old = bridge;
        bridge = null;
        Post(new { type = "connection", connected = false });
        SetTerminalState(catalog.Opened, TerminalState.Disconnected);
        foreach (var pending in acknowledgements.Values) pending.TrySetCanceled();
        acknowledgements.Clear();
        if (old is not null) await old.DisposeAsync();
        sessionCancel.Dispose();
        sessionCancel = new();
    }
    /// <summary>
    /// The tracker disconnect and cancellation happen before waiting on the lifecycle semaphore, so
    /// in-flight session work sees cancellation while this call is still waiting.
    /// </summary>
    private async Task DisconnectAsync()
    {
        tracker.Disconnect();
        sessionCancel.Cancel();
        await CloseMonitorAsync();
        await lifecycle.WaitAsync();
        try
        {
            await DisconnectCoreAsync();
            await DisconnectSecondaryAsync();
        }
        finally { lifecycle.Release(); }
    }
    private async void DisconnectClick(object sender, RoutedEventArgs e)
    {
        ServerPopup.IsOpen = false;
        await DisconnectAsync();
        Status.Text = "Терминал отключён. Серверная сессия сохраняется.";
    }
    /// <summary>
    /// While a recovery is pending, the panel stays visible so the recovery buttons remain
    /// reachable.
    /// </summary>
    private void HidePathClick(object sender, RoutedEventArgs e) { if (pendingRecovery is null) SavedPathPanel.Visibility = Visibility.Collapsed; }
    private void CopyPathClick(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(SavedPath.Text); }
        catch (ExternalException) { Status.Text = "Буфер обмена занят. Повторите копирование."; }
    }
    /// <summary>
    /// Only API and argument exceptions show their own message. Every other exception type maps to
    /// fixed text.
    /// </summary>
    private static string SafeError(Exception ex) => ex switch
    {
        ApiException error => error.Message,
        ArgumentException error => error.Message,
        ExternalException => "Буфер обмена занят. Повторите Ctrl+V.",
        OperationCanceledException => "Операция отменена. Подключитесь повторно при необходимости.",
        System.Security.Cryptography.CryptographicException => "Не удалось сохранить секрет текущего пользователя.",
        _ => "Операция не завершена. Проверьте сеть, HTTPS-сертификат и доступность сервера."
    };
    /// <summary>
    /// The first close request is cancelled and runs an async shutdown. The closing flag turns
    /// repeated requests into no-ops. finally sets shutdownComplete and posts Close, so the second
    /// pass returns early and the window really closes, even if the shutdown threw.
    /// </summary>
    private async void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (shutdownComplete) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        ResetGoView();
        try
        {
            refreshTimer.Stop();
            UnregisterCaptureHotkey();
            ClosePopups(null, EventArgs.Empty);
            GarlandCanvas.SizeChanged -= garlandSizeChangedHandler;
            GarlandCanvas.Loaded -= garlandLoadedHandler;
            animationPreferenceMonitor?.Dispose(); animationPreferenceMonitor = null;
            newYearDecorations?.Dispose(); newYearDecorations = null;
            // Cancelling the profile token first stops clipboard reads and recovery, and
            // WaitForPasteAsync then waits for their finally blocks.
            profileCancel.Cancel();
            await DisconnectAsync();
            await WaitForPasteAsync();
            await voiceWork!;
            api?.Dispose();
            FleetView.Dispose();
            Terminal.Dispose();
            SecondaryTerminal.Dispose();
        }
        finally
        {
            shutdownComplete = true;
            Dispatcher.BeginInvoke(Close);
        }
    }
    private void OpenSessionResultsClick(object? sender, RoutedEventArgs e)
    {
        if (SessionForDetails is { } selected) _ = ShowSessionResults(selected);
        else Status.Text = "Сначала выберите сессию.";
    }
    private Task ShowSessionResults(SessionInfo session)
    {
        if (api is null || closing) return Task.CompletedTask;
        // ShowDialog blocks until the results window closes. The pane is restored only if the
        // selected context still matches the shown session, and the captured epoch is passed
        // along.
        var sourcePane = selectedPane;
        var sourceContext = SelectedContext;
        var sourceEpoch = catalog.Generation;
        var window = new SessionResultsWindow(api, session, profileCancel.Token) { Owner = this };
        window.ShowDialog();
        if (sourceContext?.Cli == session.Cli && sourceContext.SessionId == session.SessionId) RestorePaneAfterDialog(sourcePane, sourceContext, sourceEpoch);
        return Task.CompletedTask;
    }
}
