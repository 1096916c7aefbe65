using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads projects and session metadata. A forced refresh follows a change that a running
    /// request may predate, so it waits for that request and loads again; an unforced one is
    /// skipped while another runs and stays quiet on failure.
    /// </summary>
    private async Task RefreshWorkspaceAsync(bool force)
    {
        var client = api;
        long epoch = catalog.Generation;
        if (client is null || closing || (workspaceBusy && !force)) return;
        while (workspaceBusy) { await Task.Delay(100); if (!Current(client, epoch)) return; }
        workspaceBusy = true;
        try
        {
            var snapshot = await client.WorkspaceAsync(profileCancel.Token);
            if (!Current(client, epoch)) return;
            workspace = snapshot;
            workspaceAvailable = true;
            // Hidden or archived sessions the session list leaves out get stand-in rows, so the
            // archive view can still show and open them.
            hiddenSessions = snapshot.Sessions
                .Where(s => (s.Hidden || s.Archived) && !catalog.Sessions.Any(c => c.Cli == s.Cli && c.SessionId == s.SessionId))
                .Select(s => new SessionInfo(s.Cli, s.SessionId, null!, null!, false) { Hidden = s.Hidden }).ToArray();
            RenderProjects(true);
            PublishTaskBoardSettings();
            UpdatePinnedFoldersButton();
        }
        catch (Exception error)
        {
            if (force && Current(client, epoch)) Status.Text = SafeError(error);
        }
        finally { workspaceBusy = false; }
    }

    /// <summary>
    /// Runs after every session refresh. Notifications and server load follow each list; agents,
    /// quotas and the workspace change slowly and load at most every 30 seconds (callers reset
    /// statusAt to load them at once). Failures keep the last values, so a server without these
    /// routes still connects.
    /// </summary>
    private async Task RefreshDashboardAsync()
    {
        var client = api;
        long epoch = catalog.Generation;
        if (client is null || closing) return;
        notifications.Observe(catalog.Sessions);
        UpdateBell();
        var load = RefreshServerLoadAsync(client, epoch);
        if (DateTime.UtcNow - statusAt >= TimeSpan.FromSeconds(30))
        {
            statusAt = DateTime.UtcNow;
            try
            {
                var status = await client.StatusAsync(profileCancel.Token);
                if (Current(client, epoch)) SetAvailableAgents(status);
            }
            catch (Exception) { }
            if (Current(client, epoch)) await RefreshWorkspaceAsync(false);
        }
        await load;
    }

    /// <summary>
    /// Agents and quotas come from one status answer: QuotaChip.FromStatus keeps only installed,
    /// signed-in CLIs. Launches offer only the agents LastAgent can remember.
    /// </summary>
    private void SetAvailableAgents(JsonElement status)
    {
        var chips = QuotaChip.FromStatus(status);
        availableAgents = chips.Select(chip => chip.Cli).Distinct().ToArray();
        launchAgents = availableAgents.Where(cli => ClientSettings.Agents.Contains(cli) || cli is "mimo" or "antigravity").ToArray();
        var summary = QuotaChip.Summarize(chips);
        hasQuotaData = chips.Length > 0;
        statusQuotaSummary = summary.StatusBarText;
        QuotaSummaryText.Text = summary.ChipText;
        QuotaSummaryText.SetResourceReference(TextBlock.ForegroundProperty,
            summary.Level is LoadLevel.Warning or LoadLevel.Critical ? LevelBrush(summary.Level) : "Text2Brush");
        StatusQuotaText.Text = statusQuotaSummary;
        StatusQuotaText.ToolTip = string.Join("\n\n", chips.Select(chip => chip.Hint));
        QuotaPanel.Children.Clear();
        foreach (var chip in chips)
            QuotaPanel.Children.Add(new TextBlock { Text = chip.Text, ToolTip = chip.Hint, Margin = new Thickness(10, 4, 10, 4) });
        ApplyQuotaVisibility();
        UpdateLaunchButton();
    }

    /// <summary>
    /// Places the quota summary like the server load: in the header or the status bar. The fleet
    /// placement is drawn by the fleet page (PublishFleetConfig).
    /// </summary>
    private void ApplyQuotaVisibility()
    {
        var placement = settings.View.LimitsPlacement;
        var show = hasQuotaData && settings.Interface.IsModuleVisible("limits");
        QuotaSummaryButton.Visibility = show && placement == "header" ? Visibility.Visible : Visibility.Collapsed;
        StatusQuotaText.Visibility = show && placement == "status" ? Visibility.Visible : Visibility.Collapsed;
        if (QuotaSummaryButton.Visibility != Visibility.Visible) QuotaPopup.IsOpen = false;
    }

    /// <summary>Forgets everything loaded from the previous server; callers refilter the list.</summary>
    private void ResetWorkspace()
    {
        ResetFleet();
        ResetServerLoad();
        workspace = new("Нортвинд", [], [], [], null);
        workspaceAvailable = false;
        hiddenSessions = [];
        availableAgents = [];
        launchAgents = [];
        selectedProject = "*";
        statusAt = DateTime.MinValue;
        hasQuotaData = false;
        statusQuotaSummary = "";
        QuotaPanel.Children.Clear();
        ApplyQuotaVisibility();
        notifications.Reset();
        UpdateBell();
        RenderProjects(false);
        UpdatePinnedFoldersButton();
    }

    /// <summary>Projects are rows of the session list; this draws their header and launch target.</summary>
    private void RenderProjects(bool filter)
    {
        WorkspaceGroupTitle.Text = workspace.Group;
        WorkspaceGroupTitle.ToolTip = workspace.DefaultCwd;
        UpdateLaunchButton();
        if (filter) FilterSessions();
    }
}
