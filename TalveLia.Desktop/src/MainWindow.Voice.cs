/*
 * Turns a microphone press into a recording with a live timer and waveform, then sends the audio
 * for transcription and keeps the text as a draft bound to its source session. Delivering a draft
 * posts a pasteText message carrying a new request id and the session generation, and Enter is
 * queued only when a matching acknowledgment arrives and that session is still current.
 * Quick-command pastes go through the same receipt check. Other handlers drag a session row onto a
 * Save & Clean target in the fleet web view, publish task-board data, defer terminal focus, and
 * check a startup update receipt before starting the update timers.
 */
#nullable enable
using System;
using System.Threading;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Acts only on a left-button release that follows a registered press. DecideRelease weighs
    /// whether recording was already running at press time against how long the button was held.
    /// Only its StopAndRecognize result, with a live recorder, calls MicClick again to stop and
    /// recognize.
    /// </summary>
    private void MicMouseUp(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left
            || !voiceMouseDown)
            return;
        voiceMouseDown = false;
        TalveLia.Core.VoicePressAction action = TalveLia.Core.VoicePressBehavior.DecideRelease(voiceRecordingAtPress, (System.DateTime.UtcNow - voicePressStarted));
        voiceRecordingAtPress = false;
        // voiceMouseDown is already false here, so the LostMouseCapture event that
        // ReleaseMouseCapture raises reaches HandleLostVoiceCapture and returns at once, and the
        // release is not decided twice.
        if (System.Windows.Input.Mouse.Captured == MicButton) MicButton.ReleaseMouseCapture();
        if (action == TalveLia.Core.VoicePressAction.StopAndRecognize && recorder != null) MicClick(this, new System.Windows.RoutedEventArgs());
        e.Handled = true;
    }
    private void MicLostMouseCapture(
        object sender,
        System.Windows.Input.MouseEventArgs e)
    {
        HandleLostVoiceCapture();
    }
    /// <summary>
    /// Treats a lost capture or window deactivation during a press as a release at that moment. It
    /// does nothing when no press is pending, which makes repeated calls harmless.
    /// </summary>
    private void HandleLostVoiceCapture()
    {
        if (!voiceMouseDown) return;
        // The decision is taken before the flags are cleared because it reads
        // voiceRecordingAtPress.
        TalveLia.Core.VoicePressAction action = TalveLia.Core.VoicePressBehavior.DecideRelease(voiceRecordingAtPress, (System.DateTime.UtcNow - voicePressStarted));
        voiceMouseDown = false;
        voiceRecordingAtPress = false;
        if (action == TalveLia.Core.VoicePressAction.StopAndRecognize && recorder != null) MicClick(this, new System.Windows.RoutedEventArgs());
    }
    private void WindowDeactivated(
        object? sender,
        System.EventArgs e)
    {
        // sender may be null for this event; the null-forgiving operator only silences the
        // compiler warning when passing it on to ClosePopups.
        ClosePopups(sender!, e);
        HandleLostVoiceCapture();
        RefreshAnimationAppearance();
    }
    private void VoiceTick(object? sender, System.EventArgs e)
    {
        // Copying the field to a local keeps one recorder instance for the whole tick. With no
        // recorder the tick returns and changes nothing.
        MicrophoneRecorder? current = recorder;
        if (current == null) return;
        // The display is capped at 60 seconds. For example, 59.9 s of elapsed time truncates to 59
        // and recording continues, while 60.3 s shows 60 and calls Stop on the recorder.
        int seconds = Math.Min(60, (int)current.Elapsed.TotalSeconds);
        RecordingTime.Text = $"Идёт запись · {seconds} из 60 с";
        // ReadWaveform refills voiceWaveform in place, and its boolean result alone decides
        // whether the quiet-signal warning is shown.
        bool quiet = current.ReadWaveform(voiceWaveform);
        DrawVoiceWaveform();
        RecordingQuietWarning.Visibility = quiet ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (seconds >= 60) current.Stop();
    }
    /// <summary>
    /// Draws a single closed, filled outline: left to right along each slot's High value, then back
    /// right to left along its Low value. Y keeps the sign, caps the magnitude at 1 and takes a
    /// square root, so quiet sounds stand out, and it leaves 2 units of margin. With a canvas
    /// height of 40 the center is 20, a sample of 0.25 maps to 20 - 0.5*18 = 11, and -1 maps to 38.
    /// </summary>
    private void DrawVoiceWaveform()
    {
        double center = RecordingWaveformCanvas.Height / 2;
        double Y(double sample) => center - Math.CopySign(Math.Sqrt(Math.Min(1, Math.Abs(sample))), sample) * (center - 2);
        // Dividing by length minus one puts index 0 at x = 0 and the last index exactly at the
        // canvas width.
        double step = RecordingWaveformCanvas.Width / (voiceWaveform.Length - 1);
        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(new(0, Y(voiceWaveform[0].High)), true, true);
            for (int i = 1; i < voiceWaveform.Length; i++) context.LineTo(new(i * step, Y(voiceWaveform[i].High)), false, false);
            for (int i = voiceWaveform.Length - 1; i >= 0; i--) context.LineTo(new(i * step, Y(voiceWaveform[i].Low)), false, false);
        }
        // Freezing makes the geometry immutable before it is assigned, so WPF does not need to
        // track it for changes.
        geometry.Freeze();
        RecordingWaveformPath.Data = geometry;
    }
    /// <summary>
    /// Waits for the recorder's finished audio, then stops the clock and detaches the recorder. The
    /// cancellation token is checked again after each await, so a cancel during recording or
    /// transcription ends in the cancelled status. A result with no speech or blank text leaves any
    /// earlier draft as it was. Otherwise a VoiceDraft records the server, the session context and
    /// the text, and in "immediate" delivery mode it is sent with Enter right away.
    /// </summary>
    private async System.Threading.Tasks.Task RecognizeRecordingAsync(
        MicrophoneRecorder current,
        TalveLia.Core.ApiClient client,
        string server,
        TalveLia.Core.SessionContext context,
        string preset,
        System.Threading.CancellationTokenSource cancellation)
    {
        byte[]? audio = null;
        try
        {
            audio = await current.Completion; voiceClock.Stop(); recorder = null; current.Dispose();
            cancellation.Token.ThrowIfCancellationRequested();
            SetVoiceUi(VoiceUi.Recognizing);
            VoiceStatus.Text = "Распознавание через выбранный сервер…";
            TalveLia.Core.VoiceTranscript transcript = await client.TranscribeAsync(audio, preset, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // Returning here still runs the finally block, which puts the voice UI back to Idle.
            if (transcript.NoSpeech || string.IsNullOrWhiteSpace(transcript.Text)) { VoiceStatus.Text = "Речь не обнаружена. Попробуйте ещё раз."; return; }
            // A new draft resets voiceInserted and re-enables both buttons, so it can be delivered
            // exactly once.
            voiceDraft = new TalveLia.Core.VoiceDraft(server, context, transcript.Text); voiceInserted = false; InsertVoiceButton.IsEnabled = true; SendVoiceButton.IsEnabled = true;
            VoicePreview.Text = voiceDraft.Text; VoiceTarget.Text = $"Исходная сессия: {context.Cli} / {context.SessionId} · {server}"; VoicePreviewPanel.Visibility = Visibility.Visible;
            if (settings.Interface.VoiceDeliveryMode == "immediate") { DeliverVoice(true); } else { VoiceStatus.Text = "Проверьте текст: отправьте его или вставьте без Enter."; }
        }
        catch (OperationCanceledException)
        {
            // Status text is not written while the window is closing.
            if (!closing) VoiceStatus.Text = "Диктовка отменена.";
        }
        catch (Exception ex)
        {
            if (!closing) VoiceStatus.Text = VoiceError(ex);
        }
        finally
        {
            // The recorded bytes are zeroed on every exit path once they have been received.
            if (audio != null) Array.Clear(audio);
            voiceClock.Stop();
            // Fields are cleared only while they still point at this run's objects. A newer
            // recording or cancellation source started in the meantime is left alone.
            if (recorder == current) recorder = null;
            current.Dispose();
            if (voiceCancel == cancellation) voiceCancel = null;
            cancellation.Dispose();
            SetVoiceUi(VoiceUi.Idle);
        }
    }
    /// <summary>
    /// Clears the press flags before releasing capture, so the resulting lost-capture handler does
    /// nothing. Cancelling voiceCancel makes a pending RecognizeRecordingAsync throw at its next
    /// token check once the recorder's Completion finishes.
    /// </summary>
    private void CancelVoice()
    {
        voiceMouseDown = false;
        voiceRecordingAtPress = false;
        if (System.Windows.Input.Mouse.Captured == MicButton)
            MicButton.ReleaseMouseCapture();
        voiceCancel?.Cancel();
        voiceClock.Stop();
        recorder?.Stop();
        RecordingSignalPanel.Visibility = System.Windows.Visibility.Collapsed;
    }
    private void CancelVoiceClick(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        CancelVoice();
    }
    /// <summary>
    /// Every call restarts the shared 3-second timer, so the newest message stays up for the full
    /// interval. Empty text stops the timer without starting it again. The timer is created on
    /// first use.
    /// </summary>
    private void SetTransientVoiceStatus(string text)
    {
        VoiceStatus.Text = text;
        voiceStatusClearTimer ??= CreateVoiceStatusClearTimer();
        voiceStatusClearTimer.Stop();
        if (!string.IsNullOrEmpty(text)) voiceStatusClearTimer.Start();
    }
    private System.Windows.Threading.DispatcherTimer CreateVoiceStatusClearTimer()
    {
        System.Windows.Threading.DispatcherTimer timer = new()
        {
            Interval = System.TimeSpan.FromSeconds(3)
        };
        // The timer fires only once per start. It clears the status only when no recording or
        // recognition is in progress, so a message from an active voice run is not wiped.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (recorder == null && voiceCancel == null) VoiceStatus.Text = "";
        };
        return timer;
    }
    private void DiscardVoiceClick(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        // Discarding re-enables both buttons, so the next draft starts out deliverable. The
        // confirmation message then clears itself after 3 seconds.
        voiceDraft = null; voiceInserted = false;
        InsertVoiceButton.IsEnabled = true; SendVoiceButton.IsEnabled = true;
        VoicePreview.Clear(); VoicePreviewPanel.Visibility = Visibility.Collapsed;
        SetTransientVoiceStatus("Диктовка убрана.");
    }
    private void CopyVoiceClick(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        // Clipboard.SetText throws ExternalException when another process holds the clipboard. The
        // text stays in the preview so the user can copy it again.
        try { Clipboard.SetText(VoicePreview.Text); }
        catch (ExternalException) { VoiceStatus.Text = "Буфер обмена занят. Повторите копирование."; }
    }
    private void InsertVoiceClick(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        DeliverVoice(false);
    }
    private void SendVoiceClick(
        object sender,
        System.Windows.RoutedEventArgs e)
    {
        DeliverVoice(true);
    }
    /// <summary>
    /// Delivers the draft once. The draft must exist and belong to the same pane (primary or
    /// secondary) as the current selection, and the selected bridge must be open and ready.
    /// CanInsert must also accept the current server URI, context and tracker. If any check fails,
    /// the text stays in the preview for manual copying.
    /// </summary>
    private void DeliverVoice(bool submit)
    {
        if (voiceInserted) return;
        if (voiceDraft == null || api == null || voiceSecondary != SecondarySelected
            || SelectedBridge?.IsOpen != true || !SelectedReady
            || !voiceDraft.CanInsert(api.Profile.BaseUri.AbsoluteUri, SelectedContext, SelectedTracker))
        {
            VoiceStatus.Text = "Исходная сессия изменилась или отключена. Текст сохранён: скопируйте его для ручной вставки.";
            return;
        }
        try
        {
            // The preview text may have been edited, so it is cleaned again here. If nothing
            // remains after cleaning, nothing is sent and the buttons stay enabled.
            string text = TalveLia.Core.VoiceDraft.Clean(VoicePreview.Text);
            if (text.Length == 0) return;
            // The draft is marked delivered and the buttons disabled before posting, so a double
            // click cannot paste twice. Only ClearVoiceDraft or Discard turn them back on.
            voiceInserted = true; InsertVoiceButton.IsEnabled = false; SendVoiceButton.IsEnabled = false;
            // The receipt stores a 32-hex-digit request id, the session generation and whether
            // Enter should follow. An acknowledgment must match the id and the generation.
            voicePasteReceipt = new TalveLia.Core.TerminalPasteReceipt(Guid.NewGuid().ToString("N"), voiceDraft.Session.Generation, submit);
            var payload = new
            {
                type = "pasteText",
                text,
                generation = voiceDraft.Session.Generation,
                requestId = voicePasteReceipt.RequestId
            };
            if (voiceSecondary) PostSecondary(payload);
            else Post(payload);
            VoiceStatus.Text = submit ? "Текст передаётся в терминал…" : "Текст передаётся в черновик…";
            FocusTerminal();
            // The expiry timer is not awaited. It uses the cancellation token of the pane the
            // paste went to, so ending that session cancels the timer silently.
            _ = ExpireVoicePasteAsync(
                voicePasteReceipt,
                (voiceSecondary ? secondarySessionCancel : sessionCancel).Token);
        }
        catch (ArgumentException ex)
        {
            VoiceStatus.Text = ex.Message;
        }
    }
    /// <summary>
    /// After 10 seconds, if the same receipt is still pending (checked by reference), it is dropped
    /// and an unconfirmed paste is reported. A late acknowledgment then finds no receipt and is
    /// ignored. voiceInserted stays true, so this draft cannot be pasted again until it is
    /// discarded.
    /// </summary>
    private async System.Threading.Tasks.Task ExpireVoicePasteAsync(
        TalveLia.Core.TerminalPasteReceipt receipt,
        CancellationToken ct)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(
                TimeSpan.FromSeconds(10),
                ct);
            if (voicePasteReceipt != receipt) return;
            voicePasteReceipt = null;
            VoiceStatus.Text =
                "Подтверждение вставки не получено. Enter не отправлен; " +
                "проверьте черновик терминала. Автоматического повтора не будет.";
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Same 10-second expiry as the voice paste, for quick commands. It also clears the pending
    /// command name and reports it by name.
    /// </summary>
    private async System.Threading.Tasks.Task ExpireQuickCommandPasteAsync(
        TalveLia.Core.TerminalPasteReceipt receipt,
        string name,
        CancellationToken ct)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(
                TimeSpan.FromSeconds(10),
                ct);
            if (quickCommandPasteReceipt != receipt) return;
            quickCommandPasteReceipt = null;
            quickCommandPasteName = null;
            Status.Text = $"Команда «{name}» не подтверждена за 10 с. " +
                "Enter не отправлен; автоматического повтора не будет.";
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Ignores any acknowledgment whose id, generation or pane differs from the pending receipt.
    /// The receipt is cleared before anything else, so one acknowledgment acts only once. Complete
    /// returns whether Enter was requested, and Accepted then decides whether the paste counts.
    /// </summary>
    private void VoicePasteAcknowledged(
        string requestId,
        long generation,
        bool secondary = false)
    {
        TalveLia.Core.TerminalPasteReceipt? receipt = voicePasteReceipt;
        if (receipt == null || receipt.RequestId != requestId
            || receipt.Generation != generation
            || secondary != voiceSecondary)
            return;
        voicePasteReceipt = null;
        bool send = receipt.Complete(requestId, generation);
        if (!receipt.Accepted)
        {
            VoiceStatus.Text = "Вставка не подтверждена. Проверьте черновик терминала; автоматического повтора не будет.";
            return;
        }
        // The session is checked again at acknowledgment time: the pane's active context must
        // still have the same generation, its tracker must allow delivery and its bridge must be
        // open. Otherwise no Enter is sent and the draft stays in the preview.
        TalveLia.Core.SessionContext? current = secondary ? secondaryActive : active;
        TalveLia.Core.TerminalBridge? delivery = secondary ? secondaryBridge : bridge;
        if (current == null || current.Generation != generation
            || !(secondary ? secondaryTracker : tracker).CanDeliver(current)
            || delivery?.IsOpen != true)
        {
            VoiceStatus.Text = "Сессия изменилась. Черновик сохранён для ручной вставки.";
            return;
        }
        if (send)
        {
            // Byte 13 is a carriage return, which the terminal receives as Enter. The draft is
            // cleared only if the byte was queued.
            if (delivery.QueueInput([13]))
                ClearVoiceDraft("Отправлено.");
            else
                VoiceStatus.Text = "Enter не передан. Проверьте черновик терминала; автоматического повтора не будет.";
        }
        else
        {
            ClearVoiceDraft("Вставлено в терминал. Enter — вручную.");
        }
    }
    /// <summary>
    /// Resets every piece of draft state so a new dictation starts clean, then shows the given
    /// status for 3 seconds.
    /// </summary>
    private void ClearVoiceDraft(string status)
    {
        voiceDraft = null;
        voiceInserted = false;
        voicePasteReceipt = null;
        InsertVoiceButton.IsEnabled = true;
        SendVoiceButton.IsEnabled = true;
        VoicePreview.Clear();
        VoiceTarget.Text = "";
        VoicePreviewPanel.Visibility = Visibility.Collapsed;
        SetTransientVoiceStatus(status);
    }
    /// <summary>
    /// Same matching as the voice acknowledgment, but without the pane check. The command name is
    /// captured and cleared along with the receipt. When no Enter was requested, or queuing it
    /// failed, the status is the same "inserted, Enter not sent" message.
    /// </summary>
    private void QuickCommandPasteAcknowledged(
        string requestId,
        long generation,
        bool secondary = false)
    {
        TalveLia.Core.TerminalPasteReceipt? receipt = quickCommandPasteReceipt;
        if (receipt == null || receipt.RequestId != requestId
            || receipt.Generation != generation)
            return;
        quickCommandPasteReceipt = null;
        string name = quickCommandPasteName ?? "";
        quickCommandPasteName = null;
        bool send = receipt.Complete(requestId, generation);
        if (!receipt.Accepted)
        {
            Status.Text = $"Команда «{name}» не подтверждена. Enter не отправлен; автоматического повтора не будет.";
            return;
        }
        TalveLia.Core.SessionContext? current = secondary ? secondaryActive : active;
        TalveLia.Core.SessionTracker currentTracker =
            secondary ? secondaryTracker : tracker;
        TalveLia.Core.TerminalBridge? delivery = secondary ? secondaryBridge : bridge;
        if (current == null || current.Generation != generation
            || !currentTracker.CanDeliver(current)
            || delivery?.IsOpen != true)
        {
            Status.Text = $"Команда «{name}» не отправлена: сессия изменилась.";
            return;
        }
        if (send && delivery.QueueInput([13]))
            Status.Text = $"Команда «{name}» отправлена.";
        else
            Status.Text = $"Команда «{name}» вставлена, но Enter не передан. Проверьте терминал; автоматического повтора не будет.";
    }
    /// <summary>
    /// Maps known API failures to fixed messages: status 404, then the error codes checked in
    /// order. API errors with other codes fall through. Messages from InvalidOperationException and
    /// IOException are shown as they are, and everything else goes through SafeError.
    /// </summary>
    internal static string VoiceError(Exception ex)
    {
        if (ex is TalveLia.Core.ApiException apiError)
        {
            if (apiError.Status == 404) return "Выбранный сервер не поддерживает голосовой ввод. Обратитесь к администратору.";
            if (apiError.Code == "voice_not_configured") return "Голосовой ввод не настроен на выбранном сервере. Откройте «Настройки» → «Голосовой ввод» или обратитесь к администратору.";
            if (apiError.Code is "voice_check_failed" or "invalid_voice_config") return TalveLia.Core.VoiceConfigContract.FormatError(ex);
            if (apiError.Code == "voice_unavailable") return "Сервис распознавания недоступен. Запишите фразу ещё раз позже.";
        }
        if (ex is InvalidOperationException || ex is IOException) return ex.Message;
        return SafeError(ex);
    }
    /// <summary>
    /// A drag payload is current only while the window is not closing, it was made with the same
    /// api client instance, and the catalog generation has not changed since the drag began. A
    /// refresh or profile switch therefore invalidates it.
    /// </summary>
    private bool CurrentDrag(SessionDragPayload payload)
        => !closing && payload.Client == api && payload.Epoch == catalog.Generation;
    /// <summary>
    /// Records where the press started and finds the list item under it. A session row becomes a
    /// drag candidate only when an api client exists. Presses on other item kinds are swallowed, so
    /// the list does not act on them, unless InsideButton reports the element inside a button of
    /// that item.
    /// </summary>
    private void SessionDragStart(
        object sender,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        dragOrigin = e.GetPosition(SessionList);
        suppressSessionClick = false;
        sessionDragCandidate = null;
        if (e.OriginalSource is not System.Windows.DependencyObject element) return;
        ListBoxItem? item = System.Windows.Controls.ItemsControl.ContainerFromElement(SessionList, element) as ListBoxItem;
        if (item == null) return;
        if (item.DataContext is SessionRow row)
        {
            if (api != null) sessionDragCandidate = new SessionDragPayload(row.Info, catalog.Generation, api);
        }
        else if (!InsideButton(element, item))
        {
            e.Handled = true;
        }
    }
    private void SessionDragMove(
        object sender,
        System.Windows.Input.MouseEventArgs e)
    {
        // A drag starts only once: the left button must still be down, and the candidate must
        // exist and still be current.
        if (draggingSession || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed
            || sessionDragCandidate is not { } payload || !CurrentDrag(payload)) return;
        System.Windows.Point now = e.GetPosition(SessionList);
        // The pointer must move at least the system minimum drag distance on either axis, or the
        // press stays an ordinary click.
        if (Math.Abs(now.X - dragOrigin.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(now.Y - dragOrigin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // The candidate is cleared and suppressSessionClick is set, so this press is treated as a
        // drag from here on.
        suppressSessionClick = true;
        draggingSession = true;
        sessionDragCandidate = null;
        e.Handled = true;
        // Centers a popup assumed to be 240 wide and places it 112 above the bottom edge, never
        // closer than 8 to the top-left. For example, a 1000 by 700 body gives offsets of 380 and
        // 588.
        SidebarSaveCleanPopup.HorizontalOffset = Math.Max(
            8,
            (BodyGrid.ActualWidth - 240) / 2);
        SidebarSaveCleanPopup.VerticalOffset = Math.Max(8, BodyGrid.ActualHeight - 112);
        SidebarSaveCleanPopup.IsOpen = true;
        try
        {
            System.Windows.DataObject data = new("TalveLia.Session", payload);
            // DoDragDrop runs until the drop completes or is cancelled. The finally block then
            // hides the popup and restores the target brush whatever the outcome.
            System.Windows.DragDrop.DoDragDrop(
                SessionList,
                data,
                System.Windows.DragDropEffects.Move);
        }
        finally
        {
            SidebarSaveCleanPopup.IsOpen = false;
            SidebarSaveCleanTarget.SetResourceReference(
                System.Windows.Controls.Border.BackgroundProperty,
                "PanelBrush");
            draggingSession = false;
        }
    }
    private void SidebarCleanDragOver(
        object sender,
        DragEventArgs e)
    {
        // Accepts only a session payload that is still current, and highlights the target while it
        // is valid.
        bool valid = e.Data.GetData("TalveLia.Session") is SessionDragPayload payload && CurrentDrag(payload);
        e.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        if (valid) SidebarSaveCleanTarget.SetResourceReference(
            Border.BackgroundProperty,
            "Panel2Brush");
    }
    private void SidebarCleanDragLeave(
        object sender,
        DragEventArgs e)
    {
        SidebarSaveCleanTarget.SetResourceReference(
            Border.BackgroundProperty,
            "PanelBrush");
    }
    /// <summary>
    /// The effect stays None unless the payload is valid and current. The save-and-clean work is
    /// queued through the dispatcher rather than run inside the drop handler, and Unwrap awaits the
    /// inner task.
    /// </summary>
    private async void SidebarCleanDrop(
        object sender,
        DragEventArgs e)
    {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (e.Data.GetData("TalveLia.Session") is not SessionDragPayload payload || !CurrentDrag(payload)) return;
        e.Effects = DragDropEffects.Move;
        SidebarSaveCleanPopup.IsOpen = false;
        await Dispatcher.InvokeAsync(() => SidebarSaveCleanAsync(payload)).Task.Unwrap();
    }
    /// <summary>
    /// Allows one Save &amp; Clean at a time and requires the fleet module to be visible. It opens
    /// the fleet panel if it is neither showing nor opening, then tries to send the request. It
    /// waits up to 20 seconds or until profileCancel fires. A false result or a timeout is reported
    /// only if the drag is still current. Cancellation, including TrySetCanceled from
    /// CancelSidebarSaveClean, ends silently.
    /// </summary>
    private async System.Threading.Tasks.Task SidebarSaveCleanAsync(SessionDragPayload payload)
    {
        if (!CurrentDrag(payload)) return;
        if (sidebarCleanRequest != null)
        {
            ShowAttachResult(TalveLia.Core.AttachNoticeKind.Error, "Предыдущий Save & Clean ещё передаётся. Дождитесь результата.");
            return;
        }
        if (!settings.Interface.Modules.Any(module => module.Id == "fleet" && module.Visible))
        {
            ShowAttachResult(TalveLia.Core.AttachNoticeKind.Error, "Включите панель флота в настройках интерфейса для Save & Clean.");
            return;
        }
        SidebarCleanRequest request = new(payload, Guid.NewGuid().ToString());
        sidebarCleanRequest = request;
        try
        {
            if (!fleetShowing && !fleetOpening) FleetClick(this, new System.Windows.RoutedEventArgs());
            // If the fleet document is not ready yet, this returns without sending and Sent stays
            // false, so a later call can still send the request.
            DispatchSidebarSaveClean();
            bool delivered = await request.Completion.Task.WaitAsync(TimeSpan.FromSeconds(20), profileCancel.Token);
            if (CurrentDrag(payload) && !delivered)
                ShowAttachResult(TalveLia.Core.AttachNoticeKind.Error, "Сессия недоступна для Save & Clean. Обновите список.");
        }
        catch (TimeoutException)
        {
            if (CurrentDrag(payload)) ShowAttachResult(TalveLia.Core.AttachNoticeKind.Error, "Save & Clean не подтверждён. Проверьте флот перед повторной попыткой.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (CurrentDrag(payload)) ShowAttachResult(TalveLia.Core.AttachNoticeKind.Error, SafeError(ex)); }
        finally { if (sidebarCleanRequest == request) sidebarCleanRequest = null; }
    }
    /// <summary>
    /// Posts the request to the fleet web view at most once, guarded by Sent. It needs a known
    /// fleet document id, a visible fleet panel and a payload that is still current.
    /// </summary>
    private void DispatchSidebarSaveClean()
    {
        if (sidebarCleanRequest is not { Sent: false } request || sidebarActionsDocument == null
            || !fleetShowing || !CurrentDrag(request.Payload)) return;
        request.Sent = true;
        FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "sidebarSaveClean",
            documentId = sidebarActionsDocument,
            requestId = request.Id,
            cli = request.Payload.Session.Cli,
            sessionId = request.Payload.Session.SessionId
        }));
    }
    /// <summary>
    /// Forgets the fleet document id and cancels any pending completion, so the awaiting
    /// SidebarSaveCleanAsync stops quietly.
    /// </summary>
    private void CancelSidebarSaveClean()
    {
        sidebarActionsDocument = null;
        sidebarCleanRequest?.Completion.TrySetCanceled();
        SidebarSaveCleanPopup.IsOpen = false;
    }
    /// <summary>
    /// Sends the task-board state to the fleet view. When the board is disabled, the project list
    /// is empty. Otherwise each visible, unarchived session with a project becomes
    /// ["cli:sessionId", project name]. The name is null when the project id is missing from the
    /// projects.
    /// </summary>
    private void PublishTaskBoardSettings()
    {
        if (!fleetInitialized || closing) return;
        bool enabled = settings.Interface.IsModuleVisible("taskBoard");
        var projectNames = workspace.Projects.ToDictionary(project => project.Id, project => project.Name);
        string[][] tasks = enabled
            ? workspace.Sessions.Where(session => !session.Hidden && !session.Archived && session.ProjectId != null)
                .Select(session => new[] { $"{session.Cli}:{session.SessionId}", projectNames.GetValueOrDefault(session.ProjectId!) })
                .ToArray()
            : [];
        // InvalidOperationException and COMException from the web view are ignored, so a view that
        // is unavailable simply misses this update.
        try
        {
            FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "taskBoardSettings",
                visible = enabled,
                projects = tasks
            }));
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// Runs at Input priority after pending input is handled, and checks everything again at that
    /// point. Focus moves only if the terminal already holds it or focus is still on expectedFocus,
    /// so a user who moved elsewhere meanwhile is not pulled back. It then posts a focus message
    /// for that context's generation.
    /// </summary>
    private void RequestTerminalFocus(SessionContext context, IInputElement? expectedFocus)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (closing || goMode || !IsActive || !IsEnabled || !ready || active != context
                || !tracker.CanDeliver(context) || bridge?.IsOpen != true
                || Terminal.Visibility != Visibility.Visible) return;
            if (!Terminal.IsKeyboardFocusWithin && Keyboard.FocusedElement != expectedFocus) return;
            Terminal.Focus();
            Post(new { type = "focus", generation = context.Generation });
        }));
    }
    private static string UpdatesRoot
        => Path.Combine(SecretStore.DataDirectory, "updates");
    /// <summary>
    /// The trailing separator is trimmed so the path compares equal to other normalized folder
    /// paths.
    /// </summary>
    private static string LaunchFolder
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            AppContext.BaseDirectory));
    private void NoteUpdateActivity() => lastUpdateActivity = DateTime.UtcNow;

    /// <summary>
    /// Sets the window icon, ignoring an IOException. Any key or mouse press stamps
    /// lastUpdateActivity. If the process was started with an update acknowledgment argument, the
    /// receipt is checked before the timers start.
    /// </summary>
    private void InitializeUpdates()
    {
        try
        {
            Icon = BitmapFrame.Create(new Uri(
                "pack://application:,,,/TalveLia;component/Assets/talvelia.ico"));
        }
        catch (IOException) { }
        PreviewKeyDown += (_, _) => NoteUpdateActivity();
        PreviewMouseDown += (_, _) => NoteUpdateActivity();
        string[] args = Environment.GetCommandLineArgs();
        // Exactly three arguments are required: the executable path, the flag and the receipt
        // path.
        if (args.Length == 3 && args[1] == "--talvelia-update-ack")
        {
            try
            {
                string receipt = Path.GetFullPath(args[2]);
                string directory = Path.GetDirectoryName(receipt)!;
                string currentRoot = Path.GetFullPath(
                    AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
                // appsRoot is the parent of this install folder. With an install folder named
                // TalveLia under Apps, a receipt in Apps/.talvelia-update-abc/ready satisfies
                // fileUpdate.
                string appsRoot = Directory.GetParent(currentRoot)!.FullName;
                // The receipt must be in a ".talvelia-update-" folder next to this install folder,
                // or directly inside the updates root.
                bool fileUpdate =
                    Path.GetFileName(directory).StartsWith(
                        ".talvelia-update-", StringComparison.Ordinal)
                    && string.Equals(Path.GetDirectoryName(directory), appsRoot,
                        StringComparison.OrdinalIgnoreCase);
                // Holds when the receipt's folder sits directly under the updates root, meaning
                // the receipt file is one level below it.
                bool packageInstallScript = string.Equals(
                    Path.GetDirectoryName(directory),
                    Path.GetFullPath(UpdatesRoot),
                    StringComparison.OrdinalIgnoreCase);
                if (Path.GetFileName(receipt) == "ready"
                    && (fileUpdate || packageInstallScript))
                {
                    // job.json beside the receipt must name this install folder as its target and
                    // a version whose first three parts match this assembly. For example, "2.4.1"
                    // matches 2.4.1.0. A two-part version makes ToString(3) throw
                    // ArgumentException, which the catch below absorbs.
                    using var job = JsonDocument.Parse(File.ReadAllText(
                        Path.Combine(directory, "job.json")));
                    string target = Path.GetFullPath(job.RootElement
                            .GetProperty("target").GetString()!)
                        .TrimEnd(Path.DirectorySeparatorChar);
                    Version targetVersion = Version.Parse(
                        job.RootElement.GetProperty("version").GetString()!);
                    Version currentVersion = typeof(MainWindow).Assembly
                        .GetName().Version!;
                    if (string.Equals(target, currentRoot,
                            StringComparison.OrdinalIgnoreCase)
                        && targetVersion.ToString(3)
                            == currentVersion.ToString(3))
                        startupUpdateReceipt = receipt;
                }
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException or ArgumentException
                or JsonException or InvalidOperationException
                or KeyNotFoundException or FormatException) { }
        }
        if (startupUpdateReceipt != null)
        {
            // The receipt is acknowledged once immediately and then on every startup-clock tick,
            // with an 85-second deadline.
            updateStartupDeadline = DateTime.UtcNow.AddSeconds(85);
            updateStartupClock.Tick += (_, _) => AcknowledgeUpdateStartup();
            updateStartupClock.Start();
            AcknowledgeUpdateStartup();
        }
        // Each tick is skipped while closing. When a check is due and an update job is already
        // prepared, no new check runs: unless a launch is under way, the banner steps through
        // check-started, new-result and ready. Otherwise a fresh check runs. A prepared job is
        // offered for applying on every tick.
        updateClock.Tick += async (_, _) =>
        {
            if (closing) return;
            DateTime now = DateTime.UtcNow;
            if (TalveLia.Core.UpdatePolicy.ShouldCheck(now, lastUpdateCheck))
            {
                if (pendingUpdateJob != null && pendingUpdate != null)
                {
                    lastUpdateCheck = now;
                    if (updateBanner.State != UpdateBannerKind.Launching)
                    {
                        updateBanner.OnCheckStarted();
                        RefreshUpdateBanner();
                        updateBanner.OnNewCheckResult(true);
                        RefreshUpdateBanner();
                        updateBanner.Ready(pendingUpdate.Version);
                        RefreshUpdateBanner();
                    }
                }
                else await CheckUpdatesAsync(false);
            }
            if (pendingUpdateJob != null) TryApplyUpdate(false);
        };
        updateClock.Start();
        // Closing stops both clocks and disposes the update client.
        Closed += (_, _) =>
        {
            updateClock.Stop();
            updateStartupClock.Stop();
            updateClient.Dispose();
        };
        ReportLastUpdate();
        // The first check starts right away without being awaited, instead of waiting for the
        // first clock tick.
        _ = CheckUpdatesAsync(false);
    }
}
