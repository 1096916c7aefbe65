using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow
{
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) => _ = HandleTerminalWebMessageAsync(e, false);

    private Task HandleSecondaryWebMessageAsync(CoreWebView2WebMessageReceivedEventArgs e) => HandleTerminalWebMessageAsync(e, true);

    /// <summary>
    /// Both panes load the same page, so one handler serves them; the flag picks the pane's own
    /// state. Messages from any other document or over 2,200,000 JSON characters are ignored, as in
    /// the monitor panel.
    /// </summary>
    private async Task HandleTerminalWebMessageAsync(CoreWebView2WebMessageReceivedEventArgs e, bool secondary)
    {
        if (closing || e.Source != LocalOrigin + "/index.html" || e.WebMessageAsJson.Length > 2_200_000) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson);
            JsonElement message = document.RootElement;
            if (!message.TryGetProperty("type", out JsonElement type)) return;
            switch (type.GetString())
            {
                case "ready":
                    // Everything posted before "ready" was dropped, so the page gets the current look
                    // and hotkeys now. A waiting OpenAdjacentAsync resumes through the signal.
                    if (secondary) { secondaryReady = true; secondaryReadySignal?.TrySetResult(); PostSecondaryHotkeys(); }
                    else { ready = true; PostHotkeys(); }
                    PostAppearance(true);
                    break;
                case "ack":
                    if (message.TryGetProperty("sequence", out JsonElement sequence) && sequence.TryGetInt64(out long value)
                        && (secondary ? secondaryAcknowledgements : acknowledgements).Remove(value, out TaskCompletionSource? waiter))
                        waiter.TrySetResult();
                    break;
                case "input":
                    await (secondary ? HandleSecondaryInputAsync(message) : HandleInputAsync(message));
                    break;
                case "resize":
                    if (message.TryGetProperty("cols", out JsonElement colsElement) && colsElement.TryGetInt32(out int newCols)
                        && message.TryGetProperty("rows", out JsonElement rowsElement) && rowsElement.TryGetInt32(out int newRows))
                    {
                        // Clamped to 20–500 × 5–100; the clamped size is also used for the next connect.
                        if (secondary) { secondaryCols = Math.Clamp(newCols, 20, 500); secondaryRows = Math.Clamp(newRows, 5, 100); secondaryBridge?.QueueResize(secondaryCols, secondaryRows); }
                        else { cols = Math.Clamp(newCols, 20, 500); rows = Math.Clamp(newRows, 5, 100); bridge?.QueueResize(cols, rows); }
                    }
                    break;
                case "paste":
                    // Ctrl+V in the page: the clipboard is read here, so images and files can be attached.
                    if (secondary ? IsCurrentSecondaryGeneration(message) : IsCurrentGeneration(message)) await RequestPasteAsync(secondary);
                    break;
                case "pasted":
                    // Sent after the last input chunk of a pasteText that carried a requestId; the
                    // matching receipt decides whether Enter follows.
                    if (message.TryGetProperty("requestId", out JsonElement request) && request.GetString() is { } requestId
                        && message.TryGetProperty("generation", out JsonElement generation) && generation.TryGetInt64(out long pasted))
                    {
                        VoicePasteAcknowledged(requestId, pasted, secondary);
                        QuickCommandPasteAcknowledged(requestId, pasted, secondary);
                    }
                    break;
                case "hotkey":
                    if (message.TryGetProperty("action", out JsonElement action)) Hotkey(action.GetString());
                    break;
                case "copy":
                    CopyTerminalSelection(message);
                    break;
                case "copyTooLarge":
                    Status.Text = "Фрагмент слишком большой для копирования.";
                    break;
                case "openUrl":
                    OpenUrl(message);
                    break;
                case "dropFiles":
                    // The files belong to the pane they were dropped on, not to the one selected before.
                    SetSelectedPane(secondary ? TerminalPaneSlot.Secondary : TerminalPaneSlot.Primary);
                    await DropFromTerminalAsync(e);
                    break;
                case "dropEmpty":
                    ShowAttachResult(AttachNoticeKind.Error, "Не удалось получить файлы из перетаскивания. Попробуйте ещё раз или кнопку «📎 Файлы».");
                    break;
                case "dropUnsupported":
                    ShowAttachResult(AttachNoticeKind.Error, "Эта версия WebView2 не передаёт перетащенные файлы. Перетащите их на список сессий или обновите WebView2 Runtime.");
                    break;
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            Status.Text = "Некорректное сообщение терминала.";
        }
    }

    /// <summary>
    /// Primary-pane twin of HandleSecondaryInputAsync: 21,848 base64 characters decode to at most
    /// 16,386 bytes; chunks tagged with a requestId are recorded on the pending paste receipt.
    /// </summary>
    private async Task HandleInputAsync(JsonElement root)
    {
        if (bridge?.IsOpen != true || active is null || !tracker.CanDeliver(active) || !IsCurrentGeneration(root)) return;
        if (!root.TryGetProperty("data", out JsonElement data) || data.GetString() is not { Length: <= 21848 } encoded) return;
        bool queued = bridge.QueueInput(Convert.FromBase64String(encoded));
        if (root.TryGetProperty("requestId", out JsonElement request) && request.GetString() is { } requestId)
        {
            if (requestId == quickCommandPasteReceipt?.RequestId) quickCommandPasteReceipt.RecordInput(queued);
            if (requestId == voicePasteReceipt?.RequestId) voicePasteReceipt.RecordInput(queued);
        }
        // A full queue ends the session rather than dropping keystrokes; only this pane is cut off.
        if (!queued)
        {
            sessionCancel.Cancel();
            await lifecycle.WaitAsync();
            try { await DisconnectCoreAsync(false); }
            finally { lifecycle.Release(); }
            Status.Text = "Ввод приостановлен: очередь переполнена. Переподключитесь: Ctrl+Shift+R или меню сервера.";
        }
    }
}
