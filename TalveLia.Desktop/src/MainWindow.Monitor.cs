/*
 * Opens the session monitor on request and switches the connected server profile. A monitor
 * request takes its sessions from the message's "sessions" array. Failing that, it focuses an
 * already open monitor, falls back to the profile's saved layout, or finally lets the user choose.
 * Each selected session is looked up in the workspace, with at most one catalog refresh per
 * request; the request is dropped if the client, catalog generation or window state changed during
 * that refresh. Profile switching releases the old connection and saves the new selection before
 * connecting.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using NAudio.Wave;
using Microsoft.Web.WebView2.Core;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    private enum ServerState { Offline, Connecting, Online, Failed }
    private enum TerminalPaneSlot { Primary, Secondary }
    private enum TerminalState { Connecting, Connected, Disconnected }
    private enum VoiceUi { Idle, Recording, Recognizing }

    private async Task HandleMonitorMessageAsync(JsonElement message)
    {
        // Requests that arrive while a monitor is being opened or the window is closing are
        // ignored.
        if (monitorOpening || closing) return;
        // The client and the catalog generation below are captured before any await, so the
        // refresh check can tell whether they were replaced in the meantime.
        var client = api;
        var profile = SelectedProfile();
        if (client is null || profile is null)
        {
            Status.Text = "Подключитесь к серверу перед открытием монитора.";
            return;
        }
        var sessionEpoch = catalog.Generation;
        var explicitSelection = new List<MonitorSessionId>();
        if (message.TryGetProperty("sessions", out var requestedSessions) && requestedSessions.ValueKind == JsonValueKind.Array)
        {
            // More than MonitorSelection.Capacity requested sessions are rejected before any entry is parsed.
            if (requestedSessions.GetArrayLength() > MonitorSelection.Capacity)
            {
                Status.Text = $"В монитор помещается не более {MonitorSelection.Capacity} сессий.";
                return;
            }
            foreach (var requested in requestedSessions.EnumerateArray())
            {
                var cli = FleetText.String(requested, "cli");
                var id = FleetText.String(requested, "sessionId");
                explicitSelection.Add(new MonitorSessionId(cli, id));
            }
        }
        // Recorded before the saved layout fills the selection, so it reflects only whether the
        // message itself named no sessions.
        var restore = explicitSelection.Count == 0;
        try
        {
            // Without explicit sessions, an open monitor is brought forward rather than rebuilt.
            if (explicitSelection.Count == 0 && monitorWindow is not null)
            {
                monitorWindow.Activate();
                return;
            }
            var savedLayout = LoadMonitorLayout(profile.Id);
            if (explicitSelection.Count == 0 && savedLayout is not null)
                explicitSelection.AddRange(savedLayout.Sessions);
            if (explicitSelection.Count == 0)
            {
                await ChooseMonitorSessionsAsync();
                return;
            }
            var selection = MonitorSelection.Validate(explicitSelection);
            var opened = new List<SessionInfo>();
            bool refreshed = false;
            foreach (var selected in selection)
            {
                var restored = WorkspaceFindSession(selected.Cli, selected.SessionId);
                // The flag limits each request to one refresh. If three selected sessions are
                // missing, only the first triggers a refresh and the other two are looked up in
                // the refreshed catalog.
                if (restored is null && !refreshed)
                {
                    refreshed = true;
                    await RefreshSessionsAsync(false);
                    // A refresh from another epoch must not bind the current values.
                    if (client != api || sessionEpoch != catalog.Generation || closing) return;
                    restored = WorkspaceFindSession(selected.Cli, selected.SessionId);
                }
                if (restored is not null) opened.Add(restored);
            }
            if (opened.Count == 0)
            {
                // If a saved layout existed but none of its sessions resolved, and the message
                // sent an empty "sessions" array, the user picks again instead of seeing an error;
                // an absent property leads to the error text.
                if (savedLayout?.Sessions.Count > 0 && message.TryGetProperty("sessions", out var sessions) && sessions.GetArrayLength() == 0)
                {
                    await ChooseMonitorSessionsAsync();
                    return;
                }
                Status.Text = "Выбранные сессии больше недоступны. Обновите список.";
                return;
            }
            // With three selected and two found, the monitor opens with two and reports the
            // skipped ones.
            if (opened.Count != selection.Count) Status.Text = "Недоступные сессии пропущены при восстановлении монитора.";
            await ShowMonitorAsync(opened, savedLayout, restore);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or JsonException)
        {
            Status.Text = ex is ArgumentException ? ex.Message : "Не удалось восстановить раскладку монитора.";
        }
    }
    private async void Profile_Click(object sender, RoutedEventArgs e)
    {
        ServerPopup.IsOpen = false;
        // Clicks are ignored while connecting, during another switch, or while closing; the
        // button's Tag must carry the profile id.
        if (sender is not Button { Tag: string profileId } || connecting || profileChanging || closing) return;
        if (profileId == settings.SelectedId && api is not null) { Status.Text = "Этот сервер уже подключён."; return; }
        // The flag and disabled controls stop a second switch from starting while this one awaits.
        profileChanging = true;
        ProfileControls(false);
        CancelVoice();
        var mustConnect = false;
        try
        {
            await ReleaseConnectionAsync();
            settings.SelectedId = profileId;
            SecretStore.SaveSettings(settings);
            RefreshProfiles();
            mustConnect = true;
        }
        catch (Exception ex) { Status.Text = SafeError(ex); }
        finally { profileChanging = false; ProfileControls(true); }
        // Connecting runs only after the release and save succeeded and after the switch flag is
        // cleared; a failure leaves no new connection attempt.
        if (mustConnect) await ConnectSelectedAsync();
    }
}
