/*
 * Handles JSON messages that the embedded fleet dashboard page posts to the window, dispatching on
 * the message's "type" field. Before any await, the handler captures the API client and the
 * catalog generation. After each await it checks that the client, the generation and the closing
 * flag are unchanged, so results that belong to a replaced connection or catalog are dropped.
 * Session commands look up the session locally and refresh the server list at most once if it is
 * missing. "request" messages carry a numeric id and a page GUID, and both are echoed back in a
 * "response" message with status 200 or an error status.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using TalveLia.Core;
using Microsoft.Web.WebView2.Core;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;
#pragma warning disable CS8604

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    private async void FleetView_WebMessageReceived(
        object? sender,
        CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages are ignored while the window is closing, while the fleet view is hidden, when
        // they come from any page other than the expected dashboard document, or when the JSON is
        // longer than 100000 characters.
        if (closing || !fleetShowing ||
            args.Source != "https://fleet.talvelia.invalid/index.html" ||
            args.WebMessageAsJson.Length > 100000)
            return;

        // These are snapshots used for the staleness checks after each await; comparing the client
        // by reference detects a reconnect even if the new client looks identical.
        ApiClient? client = api;
        var generation = catalog.Generation;
        // These are declared outside the try so the catch block can echo the id and page; if
        // parsing fails early they stay 0 and empty.
        long requestId = 0;
        var page = "";
        JsonElement data = default;
        string? type = null;

        try
        {
            // The document is disposed when the try block ends, so data must not be read after
            // that point; the catch block uses only the already-extracted strings.
            using var message = JsonDocument.Parse(args.WebMessageAsJson);
            data = message.RootElement;
            type = FleetText.String(data, "type");
            if (type == "sidebarActionsReady")
            {
                var id = FleetText.String(data, "documentId");
                // A documentId that is not a GUID is dropped silently; a valid one is remembered
                // before the pending sidebar clean is dispatched.
                if (!Guid.TryParse(id, out _)) return;
                sidebarActionsDocument = id;
                DispatchSidebarSaveClean();
                return;
            }
            if (type is "sidebarActionAccepted" or "sidebarActionRejected")
            {
                // The field is read once into a local. The pending request completes only if its
                // id matches and its payload is still the current drag. TrySetResult makes
                // repeated or late replies harmless, and the result is true only for an accepted
                // action.
                SidebarCleanRequest? request = sidebarCleanRequest;
                if (request is not null &&
                    request.Id == FleetText.String(data, "requestId") &&
                    CurrentDrag(request.Payload))
                    request.Completion.TrySetResult(type == "sidebarActionAccepted");
                return;
            }
            if (type == "fleetReady")
            {
                // The page signals it has loaded, so the host pushes its current mode, active
                // state, visibility flags and configuration to it.
                PublishFleetMode();
                PublishFleetActive();
                PublishWorkSessionVisibility();
                PublishAttentionVisibility();
                PublishFleetConfig();
                return;
            }
            if (type == "taskBoardReady")
            {
                PublishTaskBoardSettings();
                return;
            }
            if (type == "showAttention")
            {
                ShowAttentionQueue();
                return;
            }
            if (type == "dropEmpty")
            {
                ShowAttachResult(
                    AttachNoticeKind.Error,
                    "Не удалось получить файлы из перетаскивания. Попробуйте ещё раз или кнопку «📎 Файлы».");
                return;
            }
            if (type == "dropUnsupported")
            {
                ShowAttachResult(
                    AttachNoticeKind.Error,
                    "Эта версия WebView2 не передаёт перетащенные файлы. " +
                        "Перетащите их на список сессий или обновите WebView2 Runtime.");
                return;
            }
            if (type == "dropFiles")
            {
                // Dropped files need a connection, so without a client the user only sees a
                // failure notice.
                if (client is null)
                {
                    ShowAttachResult(AttachNoticeKind.Error,
                        "Сначала подключитесь к серверу.");
                    return;
                }
                await DropFromFleetAsync(args, data, client, generation);
                return;
            }
            // Every message type below needs a connected client and is ignored without one, with
            // no reply to the page.
            if (client is null) return;
            if (type == "handoffSession")
            {
                var cli = FleetText.String(data, "cli");
                var sid = FleetText.String(data, "sessionId");
                var targetCli = FleetText.String(data, "targetCli");
                // This is built from the raw message fields rather than the looked-up session, so
                // the finally block can clear the page's handoff state even when the lookup fails.
                var handedSession = new SessionInfo(cli, sid, null, null, false);
                try
                {
                    var source = WorkspaceFindSession(cli, sid);
                    if (source is null)
                    {
                        // The refresh awaits, so the connection may have changed in the meantime;
                        // the staleness check guards the second lookup.
                        await RefreshSessionsAsync();
                        if (!ReferenceEquals(client, api) || generation != catalog.Generation ||
                            closing) return;
                        source = WorkspaceFindSession(cli, sid);
                    }
                    // The handoff is refused if the session cannot be transferred, the target
                    // agent is not in ClientSettings.Agents, or the target is the same agent as
                    // the source.
                    if (source is null || !SessionHandoff.CanTransfer(source) ||
                        !ClientSettings.Agents.Contains(targetCli) || cli == targetCli)
                    {
                        Status.Text =
                            "Не удалось определить сессию или целевого агента. Обновите список.";
                        if (source is not null) PublishHandoffState(source, false);
                        return;
                    }
                    await HandoffSessionAsync(source, targetCli);
                }
                finally
                {
                    // Runs after success, refusal or an exception, so the page's handoff indicator
                    // is always reset unless the connection has gone stale.
                    if (ReferenceEquals(client, api) &&
                        generation == catalog.Generation && !closing)
                        PublishHandoffState(handedSession, false);
                }
                return;
            }
            if (type == "mirrorSession")
            {
                var cli = FleetText.String(data, "cli");
                var sid = FleetText.String(data, "sessionId");
                var source = WorkspaceFindSession(cli, sid);
                if (source is null)
                {
                    await RefreshSessionsAsync();
                    if (!ReferenceEquals(client, api) || generation != catalog.Generation ||
                        closing) return;
                    source = WorkspaceFindSession(cli, sid);
                }
                // Mirroring is allowed only for sessions that SessionHandoff.CanMirrorToTelegram
                // accepts.
                if (source is null || !SessionHandoff.CanMirrorToTelegram(source))
                {
                    Status.Text =
                        "Не удалось определить сессию для дублирования. Обновите список.";
                    return;
                }
                await MirrorSessionToTelegramAsync(source);
                return;
            }
            if (type == "openMonitor")
            {
                await HandleMonitorMessageAsync(data);
                return;
            }
            // Both open commands share the same lookup and differ only in which opener is called.
            if (type is "openSession" or "openWorkSession")
            {
                var cli = FleetText.String(data, "cli");
                var sid = FleetText.String(data, "sessionId");
                var session = WorkspaceFindSession(cli, sid);
                if (session is null)
                {
                    await RefreshSessionsAsync();
                    if (!ReferenceEquals(client, api) || generation != catalog.Generation ||
                        closing) return;
                    session = WorkspaceFindSession(cli, sid);
                }
                if (session is null)
                    Status.Text = "Этой сессии нет в списке сервера. Обновите список (F5).";
                else if (type == "openWorkSession")
                    await OpenWorkSessionAsync(session);
                else await OpenAsync(session);
                return;
            }
            if (type == "openAdjacent")
            {
                var cli = FleetText.String(data, "cli");
                var sid = FleetText.String(data, "sessionId");
                var session = WorkspaceFindSession(cli, sid);
                if (session is null)
                {
                    await RefreshSessionsAsync();
                    if (!ReferenceEquals(client, api) || generation != catalog.Generation ||
                        closing) return;
                    session = WorkspaceFindSession(cli, sid);
                }
                if (session is not null) await OpenAdjacentAsync(session);
                else Status.Text = "Этой сессии нет в списке сервера. Обновите список (F5).";
                return;
            }
            // Only "request" messages with an integer id go further; anything else is dropped
            // without a response.
            if (type != "request" || !data.TryGetProperty("id", out JsonElement idValue) ||
                !idValue.TryGetInt64(out requestId))
                return;
            page = FleetText.String(data, "page");
            // A page that is not a GUID returns without replying, because the response could not
            // be routed back.
            if (!Guid.TryParse(page, out _)) return;
            var relative = FleetText.String(data, "path");
            var method = FleetText.String(data, "method");
            // Paths outside "/api/v1/" throw, and the catch block turns that into a status 400
            // response.
            if (!relative.StartsWith("/api/v1/", StringComparison.Ordinal))
                throw new ArgumentException();
            // Eight characters are stripped, so "/api/v1/sessions" becomes "sessions" before it is
            // forwarded.
            relative = relative[8..];

            JsonElement response;
            if (method == "GET")
                response = await client.FleetReadAsync(relative, profileCancel.Token);
            else
            {
                // Only POST is accepted besides GET, and the path must parse as a FleetPostRoute,
                // otherwise the request is answered with 400.
                if (method != "POST" || !FleetPostRoute.TryParse(relative, out var route))
                    throw new ArgumentException();
                if (route.Action == "state")
                {
                    JsonDocument bodyDocument;
                    // The body arrives as a JSON string inside the message; a malformed body is
                    // reported the same way as any other invalid argument.
                    try { bodyDocument = JsonDocument.Parse(FleetText.String(data, "body")); }
                    catch (JsonException) { throw new ArgumentException(); }
                    using (bodyDocument)
                    {
                        JsonElement body = bodyDocument.RootElement;
                        // A state change requires an object with boolean "hidden" and "archived";
                        // missing or non-boolean values are rejected.
                        if (body.ValueKind != JsonValueKind.Object ||
                            !body.TryGetProperty("hidden", out JsonElement hidden) ||
                            hidden.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                            !body.TryGetProperty("archived", out JsonElement archived) ||
                            archived.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                            throw new ArgumentException();
                        // "standby" is optional: it is absent or non-boolean gives null, and null
                        // is passed through to FleetStateAsync as is.
                        bool? standby = body.TryGetProperty("standby", out JsonElement standbyValue) &&
                            standbyValue.ValueKind is JsonValueKind.True or JsonValueKind.False
                            ? standbyValue.GetBoolean()
                            : null;
                        response = await client.FleetStateAsync(route.Cli, route.Id,
                            hidden.GetBoolean(), archived.GetBoolean(), profileCancel.Token,
                            standby);
                        // The local workspace and session lists are refreshed only when standby
                        // was sent. Neither refresh is awaited, so the response is posted without
                        // waiting for them.
                        if (standby.HasValue && ReferenceEquals(client, api) &&
                            generation == catalog.Generation && !closing)
                        {
                            RefreshWorkspaceAsync(true);
                            RefreshSessionsAsync();
                        }
                    }
                }
                else
                {
                    // Every non-state route is treated as text input and needs a session that is
                    // known locally.
                    SessionInfo? info = WorkspaceFindSession(route.Cli, route.Id);
                    if (info is null)
                    {
                        await RefreshSessionsAsync();
                        // A stale connection ends the request here without any response to the
                        // page.
                        if (!ReferenceEquals(client, api) || generation != catalog.Generation || closing)
                            return;
                        info = WorkspaceFindSession(route.Cli, route.Id);
                    }
                    if (info is null) throw new ArgumentException();
                    using var inputBody = JsonDocument.Parse(FleetText.String(data, "body"));
                    var text = FleetText.String(inputBody.RootElement, "text");
                    // Input text must be between 1 and 65536 characters, for example 64 * 1024 =
                    // 65536; empty text is rejected.
                    if (text.Length < 1 || text.Length > 64 * 1024)
                        throw new ArgumentException();
                    NoteUpdateActivity();
                    response = await client.FleetInputAsync(
                        info.Cli, info.SessionId, text, profileCancel.Token);
                }
            }

            // The page matches this reply to its pending call through the echoed id and page.
            if (ReferenceEquals(client, api) && generation == catalog.Generation && !closing)
                FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(
                    new { type = "response", id = requestId, page,
                        status = 200, data = response }));
        }
        catch (Exception ex)
        {
            // Failures while handling drops appear in the attachment notice instead of as a page
            // response.
            if (type == "dropFiles" || type == "dropEmpty" || type == "dropUnsupported")
            {
                ShowAttachResult(
                    AttachNoticeKind.Error, "Не удалось прикрепить файлы: " + SafeError(ex));
                return;
            }
            // Errors are posted only while the connection is current and the fleet view is
            // initialized; otherwise the exception is swallowed.
            if (ReferenceEquals(client, api) && generation == catalog.Generation &&
                !closing && fleetInitialized)
            {
                // Server errors pass through their own status and code; every other failure,
                // including invalid input, becomes status 400 with a generic connection message.
                if (ex is ApiException apiEx)
                {
                    FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                    {
                        type = "response",
                        id = requestId,
                        page,
                        status = apiEx.Status,
                        error = new { code = apiEx.Code }
                    }));
                }
                else
                    FleetView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
                    {
                        type = "response",
                        id = requestId,
                        page,
                        status = 400,
                        error = "Запрос не выполнен. Проверьте подключение."
                    }));
                return;
            }
        }
    }

}
