using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow
{
    /// <summary>True while the client and catalog generation captured before an await are still the live ones.</summary>
    private bool Current(ApiClient client, long epoch) => ReferenceEquals(client, api) && epoch == catalog.Generation && !closing;

    /// <summary>
    /// Opens a session that was just started or handed off to. "*" is used when the source had no project;
    /// archived rows are switched off so the session shows up in the list. Null when the connection or list
    /// changed meanwhile, else whether its terminal connected.
    /// </summary>
    private async Task<bool?> OpenStartedSessionAsync(SessionInfo target, string? projectId, ApiClient client, long epoch)
    {
        selectedProject = projectId ?? "*";
        ShowArchived.IsChecked = false;
        await RefreshWorkspaceAsync(true);
        if (!Current(client, epoch)) return null;
        await OpenAsync(target, false);
        if (!Current(client, epoch)) return null;
        return TerminalReady && active?.Cli == target.Cli && active.SessionId == target.SessionId;
    }

    /// <summary>A menu item whose action reports its failure in the status line instead of escaping the click.</summary>
    private void AddMenu(ItemsControl menu, string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => { try { await action(); } catch (Exception ex) { Status.Text = SafeError(ex); } };
        menu.Items.Add(item);
    }

    /// <summary>A new glyph per call: one element cannot sit in two menus.</summary>
    private static object MenuIcon(string name) => new TextBlock
    {
        Text = name switch { "Передать" => "\uE8AB", "Дублировать в Telegram" => "\uE724", _ => "\uE8DE" },
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Finds a session among listed and hidden ones, as SessionForDetails does.</summary>
    private SessionInfo? WorkspaceFindSession(string cli, string sessionId)
        => catalog.Sessions.Concat(hiddenSessions).FirstOrDefault(s => s.Cli == cli && s.SessionId == sessionId);

    private void ToggleProject(string id, bool collapsed) { if (SetCollapsed(id, collapsed)) FilterSessions(); }

    // SavePin checks the folder against the selected profile itself and throws when saving fails.
    private void RemovePin(ConnectionProfile profile, PinnedFolder folder)
    {
        try { SavePin(folder, remove: true); } catch (Exception ex) { Status.Text = SafeError(ex); }
    }

    private void ArchiveFilterChanged(object sender, RoutedEventArgs e) => FilterSessions();

    /// <summary>
    /// The project row's menu: a new session per agent (the "no project" row launches without
    /// one), editing, a subproject and collapsing.
    /// </summary>
    private void ProjectContext(ProjectRow row, MouseButtonEventArgs e)
    {
        if (api is null) return;
        SessionList.SelectedItem = row;
        var project = workspace.Projects.FirstOrDefault(p => p.Id == row.Id);
        var menu = new ContextMenu();
        foreach (var cli in launchAgents)
            AddMenu(menu, "Новая сессия · " + AgentAvailability.LaunchLabel(cli), () => LaunchInProjectAsync(row.Id, cli, ""));
        if (project is not null)
        {
            AddMenu(menu, "Изменить проект…", () => EditProjectAsync(project, project.ParentId));
            AddMenu(menu, "Новый подпроект…", () => EditProjectAsync(null, project.Id));
        }
        if (row.HasChildren)
            AddMenu(menu, row.Expanded ? "Свернуть" : "Развернуть", () => { ToggleProject(row.Key, row.Expanded); return Task.CompletedTask; });
        if (menu.Items.Count == 0) return;
        SessionList.ContextMenu = menu; menu.PlacementTarget = SessionList; menu.IsOpen = true; e.Handled = true;
    }
}

/// <summary>One server-load gauge chip built by EnsureLoadChip; Level keeps the last painted level.</summary>
internal sealed class LoadChip(Border box, TextBlock label, Border track, Rectangle fill, TextBlock value)
{
    public Border Box { get; } = box;
    public TextBlock Label { get; } = label;
    public Border Track { get; } = track;
    public Rectangle Fill { get; } = fill;
    public TextBlock Value { get; } = value;
    public LoadLevel Level { get; set; }
}

/// <summary>
/// An attach request queued while other work is busy. Screenshot marks an image that offers a new
/// session with the screenshot prompt. For files with a target, Title is the task text put before
/// their paths.
/// </summary>
internal sealed record PendingAttach(string[]? Paths, IReadOnlyList<Attachment>? Files, string Title, bool Screenshot,
    AttachTarget? Target, ApiClient? Client);

/// <summary>The one pending Save &amp; Clean request; the fleet page's accept or reject completes it.</summary>
internal sealed class SidebarCleanRequest(SessionDragPayload payload, string id)
{
    public SessionDragPayload Payload { get; } = payload;
    public string Id { get; } = id;
    public TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool Sent { get; set; }
}
