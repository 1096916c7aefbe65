/*
 * Attaches local files to a remote agent session; the files can come from a drop on the terminal
 * web view, the open-file dialog or the clipboard. It reads the files on a worker thread, uploads
 * them through the API client, and then either types the uploaded paths into a captured session or
 * offers to start a new session with them as its prompt. The target session, the client and the
 * catalog generation are captured before awaiting, and they are compared again after each await.
 * If the connection or the session has changed, the work stops instead of delivering to the wrong
 * place. While clipboardBusy, launchBusy or opening is set, requests go to QueuePending instead of
 * running. Each upload path clears its busy flag, completes pasteFinished and calls
 * ScheduleAttachDrain in a finally block.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Keeps only CoreWebView2File objects that have a non-empty Path from the message's additional
    /// objects. For example, dropping two files gives two paths. If nothing usable arrives, the
    /// user is told to drop onto the session list instead.
    /// </summary>
    private async Task DropFromTerminalAsync(CoreWebView2WebMessageReceivedEventArgs args)
    {
        var paths = new List<string>();
        if (args.AdditionalObjects is { } objects)
            foreach (var obj in objects)
                if (obj is CoreWebView2File f && !string.IsNullOrEmpty(f.Path)) paths.Add(f.Path);
        if (paths.Count == 0)
        {
            ShowAttachResult(AttachNoticeKind.Error,
                "Не удалось получить перетащенные файлы. Перетащите их на список сессий.");
            return;
        }
        await AttachFilesAsync(paths);
    }

    /// <summary>
    /// ShowDialog returns bool?, so comparing with true treats both cancel and null as "do
    /// nothing".
    /// </summary>
    private async void AttachClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Прикрепить файлы к сессии",
            Multiselect = true,
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) == true)
            await AttachFilesAsync(dialog.FileNames);
    }

    /// <summary>Determine what is captured NOW — before any await — since a drop separated
    /// from reading the files can land into a different session.</summary>
    private Task AttachFilesAsync(IReadOnlyList<string> paths) =>
        AttachFilesAsync(paths, CaptureAttachTarget(), api);

    /// <summary>
    /// Checks run in a fixed order: busy, then no client, then a changed client, then reading, then
    /// delivery. A busy request is queued with the raw paths and no files, so the files are read
    /// only when the queue is replayed. With a captured target the paths are inserted into that
    /// session; without one, the user is offered a new session titled by the file name, or by the
    /// count when there are several files.
    /// </summary>
    private async Task AttachFilesAsync(IReadOnlyList<string> paths, AttachTarget? target,
        ApiClient? client)
    {
        BeginAttach();
        if (clipboardBusy || launchBusy || opening)
        {
            // Read later — the files might have disappeared, but better than silently dropping them.
            QueuePending(new PendingAttach(paths.ToArray(), null, "", false, target, client));
            return;
        }
        if (client is null)
        {
            ShowAttachResult(AttachNoticeKind.Error, "Сначала подключитесь к серверу.");
            return;
        }
        // The client passed in was captured before any await; if api now points to another client,
        // the connection was switched in between.
        if (!ReferenceEquals(api, client))
        {
            ShowAttachResult(AttachNoticeKind.Error, "Подключение изменилось. Перетащите файлы ещё раз.");
            return;
        }
        IReadOnlyList<Attachment> files;
        try
        {
            // Task.Run keeps disk reads off the UI thread, and exceptions from FromFiles surface
            // at this await.
            files = await Task.Run(() => Attachment.FromFiles(paths));
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // An ArgumentException message is shown as-is, while I/O and access errors get a
            // "could not read file" prefix.
            ShowAttachResult(AttachNoticeKind.Error, ex is ArgumentException ? ex.Message : "Не удалось прочитать файл: " + ex.Message);
            return;
        }
        if (target is not null)
            await InsertAttachmentsAsync(files, null, target, client);
        else if (ReferenceEquals(api, client))
            await OfferNewSessionAsync(files,
                files.Count == 1 ? "Файл " + files[0].Name : $"Файлы ({files.Count})", false);
        else ShowAttachResult(AttachNoticeKind.Error,
            "Подключение изменилось. Перетащите файлы ещё раз.");
    }

    /// <summary>
    /// Uploads first and shows the saved paths, the server and the source session in the panel
    /// before deciding. As a result, the paths stay visible even when insertion is refused. Unlike
    /// AttachFilesAsync, only clipboardBusy and opening cause queueing here.
    /// </summary>
    private async Task InsertAttachmentsAsync(
        IReadOnlyList<Attachment> files,
        string? prefix,
        AttachTarget target,
        ApiClient? client)
    {
        BeginAttach();
        if (clipboardBusy || opening)
        {
            QueuePending(new PendingAttach(null, files, prefix ?? "", false, target, client));
            return;
        }
        if (client is null)
        {
            ShowAttachResult(AttachNoticeKind.Error, "Сначала подключитесь к серверу.");
            return;
        }
        // Setting clipboardBusy makes concurrent attach requests queue.
        // RunContinuationsAsynchronously keeps code awaiting pasteFinished from running inline
        // inside the finally block's TrySetResult.
        clipboardBusy = true;
        pasteFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The session, the server address and the token are captured before the upload await, so
        // the text describes the original target even if the selection moves.
        var captured = target.Session;
        var sourceServer = client.Profile.BaseUri.AbsoluteUri;
        var ct = profileCancel.Token;
        try
        {
            var paths = await UploadAttachmentsAsync(client, files, ct);
            SavedPath.Text = string.Join(" ", paths);
            SavedPathPanel.Visibility = Visibility.Visible;
            SavedSession.Text =
                $"Сервер: {sourceServer} · исходная сессия: {captured.Cli} / {captured.SessionId}";
            // Decide receives the original target, the current selection, the catalog generation,
            // whether the client is still current, and whether the terminal can deliver to the
            // captured session.
            var decision = AttachTarget.Decide(
                target,
                SelectedContext,
                catalog.Generation,
                ReferenceEquals(api, client),
                TerminalReady && SelectedTracker.CanDeliver(captured));
            // Either a refused decision or a cancelled profile token ends the work here; the
            // uploaded files stay on the server.
            if (decision != AttachTargetDecision.Insert || ct.IsCancellationRequested)
            {
                ShowAttachResult(
                    AttachNoticeKind.Error,
                    "Сессия сменилась — пути не вставлены. Файлы сохранены.");
                return;
            }
            try
            {
                // The prefix is null for plain attaches; from OfferNewSessionAsync it carries the
                // task text.
                await client.InsertPathsAsync(captured, paths, ct, prefix);
                var success = AttachFeedback.Success(files.Select(file => file.Name).ToArray());
                ShowAttachResult(success.Kind, success.Text);
                FocusTerminal();
            }
            catch (ApiException ex)
            {
                // An API failure while inserting leaves the paths in the panel for manual copying.
                ShowAttachResult(
                    AttachNoticeKind.Error,
                    ex.Message + " Пути сохранены — скопируйте их вручную.");
            }
        }
        catch (UploadCompletionUnknownException)
        {
            // A request timeout is not cancellation and is not an upload rejection. If
            // the server acknowledged the bytes after the app gave up waiting, retry
            // could duplicate the file. The timeout itself remains bounded.
            ShowAttachResult(
                AttachNoticeKind.Error,
                "Файл мог сохраниться, но сервер не подтвердил загрузку. Проверьте сессию перед повтором.");
        }
        catch (Exception ex)
        {
            // Any other failure, including cancellation from ct, is shown through SafeError.
            ShowAttachResult(AttachNoticeKind.Error, SafeError(ex));
        }
        finally
        {
            // The busy flag is cleared before pasteFinished completes, so waiters never see it
            // still set. The progress bar is hidden, and only then is a drain scheduled.
            clipboardBusy = false;
            pasteFinished?.TrySetResult();
            UploadProgress.Visibility = Visibility.Collapsed;
            ScheduleAttachDrain();
        }
    }

    /// <summary>
    /// Resets the bar to 0 and announces the total byte count together with how many attaches are
    /// queued. It then reports the upload fraction as a percentage; for example, 0.42 becomes 42.
    /// Progress&lt;T&gt; raises its callback on the context it was created on, which here is the UI
    /// thread.
    /// </summary>
    private async Task<IReadOnlyList<string>> UploadAttachmentsAsync(
        ApiClient client,
        IReadOnlyList<Attachment> files,
        CancellationToken ct)
    {
        UploadProgress.Visibility = Visibility.Visible;
        UploadProgress.Value = 0;
        var total = files.Sum(file => file.Size);
        var started = AttachFeedback.Progress(files.Select(file => file.Name).ToArray(), total);
        ShowAttachResult(
            started.Kind,
            AttachFeedback.CombineWithQueue(started.Text, pendingAttach.Count));
        return await AttachmentUpload.UploadAllAsync(
            client,
            files,
            new Progress<double>(value => UploadProgress.Value = value * 100),
            ct);
    }

    /// <summary>Send files or a screenshot as a task for a new session in a project — standalone or started for the selected session.</summary>
    private async Task OfferNewSessionAsync(IReadOnlyList<Attachment> files, string title, bool screenshot)
    {
        BeginAttach();
        // attachOfferBusy stays set for the whole offer, including the dialog, and the outer
        // finally clears it and schedules a drain.
        attachOfferBusy = true;
        try
        {
        // Target, epoch and cancellation are captured at this exact moment; the dialog
        // and uploads may yield, and they're awaits after which the profile can
        // change.
        var client = api;
        var epoch = catalog.Generation;
        var ct = profileCancel.Token;
        if (client is null)
        {
            ShowAttachResult(
                AttachNoticeKind.Error,
                "Подключитесь к серверу, чтобы отправить " + (screenshot ? "снимок" : "файлы") + " в сессию.");
            return;
        }
        // Queued with a null target and the screenshot flag, so the request carries no session
        // choice.
        if (clipboardBusy || launchBusy)
        {
            QueuePending(new PendingAttach(null, files, title, screenshot, null, client));
            return;
        }
        // A workspace refresh may await, so the connection and the generation are checked again
        // afterwards; on a mismatch the method returns without a message.
        if (!workspaceAvailable) await RefreshWorkspaceAsync(true);
        if (!ReferenceEquals(api, client) || epoch != catalog.Generation) return;
        // Capture the current session after every await, immediately before
        // presenting the dialog's options.
        AttachTarget? offeredCurrent = TerminalReady ? CaptureAttachTarget() : null;
        // Labels the offer as "cli · title", falling back to the session id when the catalog has
        // no matching session.
        string? offeredSession = offeredCurrent is null
            ? null
            : offeredCurrent.Session.Cli + " · " +
              (catalog.Sessions.FirstOrDefault(s => s.Cli == offeredCurrent.Session.Cli &&
                  s.SessionId == offeredCurrent.Session.SessionId)?.Title ?? offeredCurrent.Session.SessionId);
        // Uses the sidebar's selected project unless it is null or "*"; in those cases the last
        // project used for attachments is used.
        var preferred = selectedProject is not null and not "*"
            ? selectedProject : attachmentProject;
        var dialog = new SendToSessionWindow(
            title, files,
            workspace.Projects.Where(p => !p.Hidden && !p.Archived), preferred, attachmentCli,
            offeredSession, availableAgents) { Owner = this };
        // Cancelling the dialog or a connection change while it was open ends the offer silently.
        if (dialog.ShowDialog() != true || !ReferenceEquals(api, client) || epoch != catalog.Generation)
            return;
        attachmentCli = dialog.Cli;
        if (dialog.UseCurrent)
        {
            if (offeredCurrent is null) return;
            // Task text lines are trimmed and joined into one prefix; for example, "fix\r\n  this
            // " becomes "fix this". If no current session was offered, nothing is inserted.
            await InsertAttachmentsAsync(files, string.Join(" ",
                dialog.TaskText.Split(new[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
                offeredCurrent, client);
            return;
        }
        // CreateProject opens the project editor, and a null result there stops the offer.
        string? projectId = dialog.CreateProject
            ? (await EditProjectAsync(null, null))?.Id
            : dialog.ProjectId;
        if (projectId is null || !ReferenceEquals(api, client) || epoch != catalog.Generation) return;
        // Remembered as the preferred project for the next dialog.
        attachmentProject = projectId;
        // Upload BEFORE creating the session: a failed paste must not silently start an empty agent.
        clipboardBusy = true;
        pasteFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        IReadOnlyList<string> paths;
        try
        {
            paths = await UploadAttachmentsAsync(client, files, ct);
            SavedPath.Text = string.Join(" ", paths);
            SavedPathPanel.Visibility = Visibility.Visible;
            SavedSession.Text = "Сервер: " + client.Profile.BaseUri.AbsoluteUri +
                " · для новой сессии " + dialog.Cli;
        }
        catch (UploadCompletionUnknownException)
        {
            // No new session is created when completion is unknown: an upload timeout
            // is not proof that the server rejected the request or wrote only part of
            // the file. The files may have been saved; check before retrying.
            ShowAttachResult(
                AttachNoticeKind.Error,
                "Файл мог сохраниться, но сервер не подтвердил загрузку. Сессия не создана.");
            return;
        }
        catch (Exception ex)
        {
            ShowAttachResult(AttachNoticeKind.Error, SafeError(ex) + " Сессия не создана.");
            return;
        }
        finally
        {
            clipboardBusy = false;
            pasteFinished?.TrySetResult();
            UploadProgress.Visibility = Visibility.Collapsed;   // no 100% bar lingering during the launch
            ScheduleAttachDrain();
        }
        // The prompt is built only after a successful upload. A rejection of the task text then
        // still leaves the paths visible.
        string prompt;
        try { prompt = AttachmentPrompt.Build(dialog.TaskText, paths, screenshot); }
        catch (ArgumentException ex)
        {
            // The files are already uploaded — make sure the paths aren't lost.
            ShowAttachResult(AttachNoticeKind.Error,
                ex.Message + " Файлы сохранены — путь в нижней панели.");
            return;
        }
        // Checked again before launching and after, so a success message never appears for a
        // switched connection.
        if (!ReferenceEquals(api, client) || epoch != catalog.Generation) return;
        await LaunchInProjectAsync(projectId, dialog.Cli, prompt);
        if (ReferenceEquals(api, client) && epoch == catalog.Generation)
        {
            var success = AttachFeedback.Success(files.Select(file => file.Name).ToArray());
            ShowAttachResult(success.Kind, success.Text);
        }
        }
        finally
        {
            attachOfferBusy = false;
            ScheduleAttachDrain();
        }
    }

    /// <summary>Send a clipboard image or clipboard files to a session; text needs an open session.</summary>
    private async Task PasteToNewSessionAsync()
    {
        // Captures the target and the token before reading the clipboard, because reading awaits.
        // An image goes to the new-session offer under a name with local time in yyyyMMdd-HHmmss
        // form. A file list goes through AttachFilesAsync with the captured target and client.
        // Anything else only produces a hint.
        BeginAttach();
        var client = api;
        if (client is null)
        {
            ShowAttachResult(AttachNoticeKind.Error, "Сначала подключитесь к серверу.");
            return;
        }
        var target = CaptureAttachTarget();
        var ct = profileCancel.Token;
        ClipboardContent content;
        try { content = await ClipboardPaste.ReadAsync(ct, false); }
        catch (Exception ex) { ShowAttachResult(AttachNoticeKind.Error, SafeError(ex)); return; }
        if (content.Png is { } png)
            await OfferNewSessionAsync(
                [Attachment.FromBytes($"clipboard-{DateTime.Now:yyyyMMdd-HHmmss}.png", png)], "Изображение из буфера", true);
        else if (content.Files is { Length: > 0 } clipFiles)
        {
            await AttachFilesAsync(clipFiles, target, client);
        }
        else ShowAttachResult(AttachNoticeKind.Info,
            "Откройте сессию, чтобы вставить текст. Изображение или файлы из буфера можно отправить и в новую сессию.");
    }

}
