/*
 * Starts new sessions and creates or edits projects from the sidebar. UpdateLaunchButton reflects
 * LaunchAgent and LaunchTarget on the launch controls, and the agent menu stores the chosen agent
 * in settings. LaunchInProjectAsync asks the server to start a session, polls the session list
 * until it appears, then opens it through OpenStartedSessionAsync. Around each await it captures
 * the client and catalog generation and checks Current afterwards, so a reconnect or list rebuild
 * makes the rest of the work return without touching the UI. The launchBusy flag makes this method
 * refuse a second launch while one is running.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    /// <summary>The selected project a new session goes to; null when none is selected or it is gone.</summary>
    private string? LaunchTarget =>
        selectedProject is not (null or "*") && workspace.Projects.Any(p => p.Id == selectedProject) ? selectedProject : null;

    /// <summary>The remembered agent, or the first launchable one when the server lacks it.</summary>
    private string LaunchAgent =>
        launchAgents.Contains(settings.LastAgent) ? settings.LastAgent : launchAgents.FirstOrDefault() ?? settings.LastAgent;

    private void UpdateLaunchButton()
    {
        var agent = LaunchAgent;
        var target = LaunchTarget;
        // Both buttons are disabled without a connection, while a launch is running, or when the
        // server offers no launchable agents.
        NewSessionButton.IsEnabled = NewSessionAgentButton.IsEnabled = api is not null && !launchBusy && launchAgents.Length > 0;
        NewSessionAgentText.Text = QuotaChip.ShortCli(agent);
        // The brush key is built from the agent name, for example "codex" becomes
        // "CodexSoftBrush". This needs a non-empty agent name.
        NewSessionAgentBadge.SetResourceReference(Border.BackgroundProperty, char.ToUpperInvariant(agent[0]) + agent[1..] + "SoftBrush");
        NewSessionAgentButton.ToolTip = "Агент новой сессии: " + AgentAvailability.LaunchLabel(agent);
        NewSessionTarget.Text = target is null ? "Без проекта" : ProjectTree.Path(workspace.Projects, target);
        NewSessionButton.ToolTip = $"Новая сессия {AgentAvailability.LaunchLabel(agent)} · {NewSessionTarget.Text}";
    }

    private async void NewSessionClick(object sender, RoutedEventArgs e) => await LaunchInProjectAsync(LaunchTarget, LaunchAgent, "");

    private void NewSessionAgentClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = NewSessionAgentButton, Placement = PlacementMode.Bottom };
        foreach (var cli in launchAgents)
        {
            // The checkmark follows LaunchAgent, so a remembered agent the server lacks shows the
            // fallback agent as checked.
            var item = new MenuItem { Header = AgentAvailability.LaunchLabel(cli), IsCheckable = true, IsChecked = cli == LaunchAgent };
            item.Click += (_, _) =>
            {
                settings.LastAgent = cli;
                UpdateLaunchButton();
                // Settings are written only after they were loaded. On IOException the choice
                // stays in memory for this run only.
                try { if (settingsLoaded) SecretStore.SaveSettings(settings); }
                catch (IOException) { Status.Text = "Агент выбран, но не сохранён."; }
            };
            menu.Items.Add(item);
        }
        // With no launchable agents the empty menu is not opened.
        if (menu.Items.Count > 0) menu.IsOpen = true;
    }

    /// <summary>
    /// The menu was built for one client, generation and profile; a click after any of them
    /// changed is dropped. The session starts in the folder's project, in that folder.
    /// </summary>
    private async Task LaunchFolderAsync(ApiClient client, long epoch, string profileId, PinnedFolder folder, string cli)
    {
        // The folder must still belong to the profile that is selected now. Otherwise a click on
        // an old menu could launch in the wrong server's folder.
        if (!Current(client, epoch) || SelectedProfile() is not { } profile || profile.Id != profileId || !folder.ForProfile(profile)) return;
        await LaunchInProjectAsync(folder.ProjectId, cli, "", folder.Cwd);
    }

    /// <summary>
    /// Starts a session (in a project when projectId is set), waits until the server lists it,
    /// then opens it. launchBusy is shared with handoffs, so only one launch runs at a time.
    /// </summary>
    private async Task LaunchInProjectAsync(string? projectId, string cli, string prompt, string? cwd = null)
    {
        // The client, generation and token are captured before the first await. Later checks
        // compare against these values.
        var client = api;
        long epoch = catalog.Generation;
        var ct = profileCancel.Token;
        if (client is null) { Status.Text = "Сначала подключитесь к серверу."; return; }
        if (launchBusy) { Status.Text = "Дождитесь завершения текущего запуска."; return; }
        // The flag is set before any await, so a second click on the UI thread is refused at the
        // check above.
        launchBusy = true;
        UpdateLaunchButton();
        try
        {
            Status.Text = "Запускаем " + cli + "…";
            string? sessionId, error;
            if (projectId is null)
            {
                // Without a project the untyped launch response is read field by field. The
                // server's cli replaces the requested one when present.
                var launch = await client.GoLaunchAsync(cli, prompt, ct);
                (cli, sessionId, error) = (FleetText.String(launch, "cli", cli), FleetText.String(launch, "session_id"), FleetText.String(launch, "error"));
            }
            else
            {
                var launch = await client.LaunchProjectAsync(projectId, cli, prompt, ct, cwd);
                (cli, sessionId, error) = (launch.Cli ?? cli, launch.SessionId, launch.Error);
            }
            if (!Current(client, epoch)) return;
            // An empty session id ends the launch with the server's error, or with a fixed text
            // when the server gave none.
            if (string.IsNullOrWhiteSpace(sessionId)) { Status.Text = "Сессия не запущена: " + (string.IsNullOrWhiteSpace(error) ? "сервер не сообщил её номер." : error); return; }
            // Polls up to 20 times, 1.5 s apart, until the new session appears in the list.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Waits for another refresh to finish, checking every 100 ms, so two refreshes do
                // not run at once.
                while (refreshing) { await Task.Delay(100, ct); if (!Current(client, epoch)) return; }
                await RefreshSessionsAsync(false);
                if (!Current(client, epoch)) return;
                var target = catalog.Sessions.FirstOrDefault(s => s.Cli == cli && s.SessionId == sessionId);
                if (target is not null)
                {
                    // Null means the connection or list changed while opening. The status line is
                    // then left alone.
                    if (await OpenStartedSessionAsync(target, projectId, client, epoch) is { } connected)
                        Status.Text = connected
                            ? "Новая сессия " + cli + " открыта."
                            : "Сессия " + cli + " запущена, но терминал не подключён. Откройте её из списка.";
                    return;
                }
                // Cancelling the profile token makes this delay throw. The catch below shows that
                // error only if the connection is still current.
                await Task.Delay(1500, ct);
                if (!Current(client, epoch)) return;
            }
            // Reached after all 20 polls, roughly 30 seconds of waiting, found no matching
            // session.
            Status.Text = "Сессия запущена, но ещё не появилась в списке. Обновите список позже.";
        }
        catch (Exception error)
        {
            if (Current(client, epoch)) Status.Text = SafeError(error);
        }
        finally
        {
            launchBusy = false;
            // The button is not updated once the window is closing.
            if (!closing) UpdateLaunchButton();
        }
    }

    private async void NewProjectClick(object sender, RoutedEventArgs e) => await EditProjectAsync(null, null);

    /// <summary>Creates (project null) or edits a project; null when cancelled, failed or stale.</summary>
    private async Task<WorkspaceProject?> EditProjectAsync(WorkspaceProject? project, string? parentId)
    {
        var client = api;
        long epoch = catalog.Generation;
        if (client is null) { Status.Text = "Сначала подключитесь к серверу."; return null; }
        var editor = new ProjectEditorWindow(project, parentId, workspace.Projects) { Owner = this };
        // The dialog is modal, so the connection is checked again after it closes.
        if (editor.ShowDialog() != true || editor.Draft is not { } draft || !Current(client, epoch)) return null;
        try
        {
            // A null project id asks the server to create a new project instead of updating one.
            var saved = await client.SaveProjectAsync(project?.Id, draft, profileCancel.Token);
            if (!Current(client, epoch)) return null;
            await RefreshWorkspaceAsync(true);
            Status.Text = project is null ? "Проект создан." : "Проект сохранён.";
            return saved;
        }
        catch (Exception error)
        {
            if (Current(client, epoch)) Status.Text = SafeError(error);
            return null;
        }
    }

    private Task OpenFevmAsync(SessionInfo session)
    {
        // The dialog is modal. Without a connection the call does nothing and returns a completed
        // task.
        if (api is { } client) new FevmWindow(client, session) { Owner = this }.ShowDialog();
        return Task.CompletedTask;
    }
}
