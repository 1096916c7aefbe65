/*
 * Builds the sidebar attention panel: live sessions that need the user, grouped by project as
 * buttons that open the session. Waiting sessions come first in AttentionQueue order, followed by
 * error and done sessions. While there is no client, or after a failed refresh, every list is
 * empty. RenderAttention rebuilds its controls only when a JSON signature of the shown content
 * changes. The "next" button, ShowAttentionQueue and the row buttons all end in
 * OpenWaitingSessionAsync, which looks the session up again before opening it.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TalveLia.Core;

namespace TalveLia.Desktop;

public partial class MainWindow
{
    private SessionInfo[] WaitingSessions()
    {
        // No waiting status until the real list is loaded: the synthetic "new" sessions alone
        // must not make the button light up or announce a queue that doesn't exist.
        return api is null || refreshFailed
            ? []
            : AttentionQueue.Ordered(catalog.Sessions.Where(Live).Select(WithWorkspaceFlags));
    }

    /// <summary>
    /// Waiting sessions keep their queue order. The remaining live sessions classified as Error or
    /// Done follow, with keys already in the waiting list excluded. They are sorted by the numeric
    /// Classify value, then by most recent activity, where a missing timestamp counts as MinValue
    /// and so sorts last. The session id, compared ordinally, breaks ties so the order stays stable
    /// between renders.
    /// </summary>
    private SessionInfo[] AttentionSessions()
    {
        if (api is null || refreshFailed) return [];
        var waiting = WaitingSessions();
        var taken = waiting.Select(KeyOf).ToHashSet();
        var attention = catalog.Sessions
            .Where(Live)
            .Select(WithWorkspaceFlags)
            .Where(session => !taken.Contains(KeyOf(session)))
            .Where(session => SidebarDisplay.Classify(session)
                is SidebarStatusGroup.Error or SidebarStatusGroup.Done)
            .OrderBy(session => (int)SidebarDisplay.Classify(session))
            .ThenByDescending(session =>
                SidebarDisplay.ActivityTimestamp(session) ?? DateTimeOffset.MinValue)
            .ThenBy(session => session.SessionId, StringComparer.Ordinal)
            .ToArray();
        var ordered = new List<SessionInfo>(waiting.Length + attention.Length);
        ordered.AddRange(waiting);
        ordered.AddRange(attention);
        return ordered.ToArray();
    }

    /// <summary>
    /// An empty string when the session has no project id.
    /// </summary>
    private string ShortProjectName(SessionInfo session) =>
        Meta(session)?.ProjectId is { Length: > 0 } projectId
            ? ProjectTree.ShortPath(workspace.Projects, projectId)
            : "";

    private void RenderAttention()
    {
        // The panel may still be null early on, and a hidden module skips all work.
        if (AttentionPanel is null || !settings.Interface.IsModuleVisible("attention")) return;
        var connected = api is not null && !refreshFailed;
        var attentionSessions = AttentionSessions();
        var waiting = WaitingSessions();
        // The pill counts are computed over every live session separately from the list; they are
        // all zero while disconnected.
        var (waitingCount, errorCount, doneCount) = connected
            ? SidebarDisplay.AttentionCounts(catalog.Sessions.Where(Live).Select(WithWorkspaceFlags))
            : (0, 0, 0);
        void Pill(Border pill, TextBlock text, string symbol, int count)
        {
            pill.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            text.Text = $"{symbol} {count}";
        }
        Pill(AttentionWaitingPill, AttentionWaitingText, "?", waitingCount);
        Pill(AttentionErrorPill, AttentionErrorText, "!", errorCount);
        Pill(AttentionDonePill, AttentionDoneText, "✓", doneCount);
        // An expanded panel stays visible even when empty, so the empty-state message can be seen.
        AttentionPanel.Visibility = attentionSessions.Length > 0 || AttentionPanel.IsExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;
        var current = SelectedContext;
        // Enabled only when AttentionQueue finds a waiting session to move to from the current
        // selection.
        AttentionNext.IsEnabled = AttentionQueue.Next(waiting, current?.Cli, current?.SessionId) is not null;
        // Sessions without a project id share the null-keyed group.
        var groups = attentionSessions.GroupBy(session => Meta(session)?.ProjectId).ToArray();
        // The signature covers only what the rows display. An unchanged signature skips the
        // rebuild, so the buttons are not recreated on every refresh.
        var signature = JsonSerializer.Serialize(new
        {
            Connected = connected,
            Rows = groups.Select(group => new
            {
                group.Key,
                Name = ProjectName(group.First()),
                Sessions = group.Select(session => new
                {
                    session.Cli,
                    session.SessionId,
                    Title = SidebarDisplay.CleanTitle(session, ShortProjectName(session)),
                    State = (int)SidebarDisplay.Classify(session),
                })
            })
        });
        if (attentionSignature == signature) return;
        attentionSignature = signature;
        AttentionItems.Children.Clear();
        foreach (var group in groups)
        {
            AttentionItems.Children.Add(new TextBlock
            {
                Text = $"{ProjectName(group.First())} · {group.Count()}",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 5, 0, 4),
            });
            foreach (var session in group)
            {
                var row = new SessionRow(session, ProjectName(session), "", 0, ShortProjectName(session));
                var content = new DockPanel();
                var badge = new ContentPresenter
                {
                    Content = row,
                    ContentTemplate = (DataTemplate)FindResource("SessionBadge"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0),
                };
                // DockPanel fills its remaining space with the last child, so the title added last
                // takes the width between the badge and the status and trims with an ellipsis.
                DockPanel.SetDock(badge, Dock.Left);
                var activity = new TextBlock
                {
                    Text = row.Activity.Symbol,
                    Style = (Style)FindResource("SessionStatus"),
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                };
                DockPanel.SetDock(activity, Dock.Right);
                content.Children.Add(badge);
                content.Children.Add(activity);
                content.Children.Add(new TextBlock
                {
                    Text = row.DisplayTitle,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                var button = new Button
                {
                    Content = content,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 0, 0, 3),
                    ToolTip = row.Hint,
                };
                // Only cli and id go to the handler, which looks the session up again, so a stale
                // button cannot open a session that has dropped out of the list.
                button.Click += async (_, _) => await OpenWaitingSessionAsync(session.Cli, session.SessionId);
                AttentionItems.Children.Add(button);
            }
        }
        if (attentionSessions.Length == 0)
        {
            AttentionItems.Children.Add(new TextBlock
            {
                Text = !connected
                    ? "Список недоступен. Проверьте подключение."
                    : "Сейчас никому не нужно внимание.",
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    /// <summary>
    /// Visibility depends on IsExpanded, so collapsing an empty panel has to re-render to hide it.
    /// </summary>
    private void AttentionCollapsed(object sender, RoutedEventArgs e) => RenderAttention();

    /// <summary>Expand the attention menu and move focus into it.</summary>
    private void ShowAttentionQueue()
    {
        if (!settings.Interface.IsModuleVisible("attention")) return;
        // The sidebar may be collapsed; show it temporarily so the expanded menu is visible.
        if (settings.View.Sidebar != "full" && !temporarySidebar)
        {
            temporarySidebar = true;
            ApplyView();
        }
        RenderAttention();
        // Visibility is forced here because RenderAttention hides the panel when the list is empty
        // and the panel is not yet expanded.
        AttentionPanel.Visibility = Visibility.Visible;
        AttentionPanel.IsExpanded = true;
        AttentionPanel.BringIntoView();
        AttentionNext.Focus();
    }

    private async void AttentionNextClick(object sender, RoutedEventArgs e)
    {
        var current = SelectedContext;
        var target = AttentionQueue.Next(WaitingSessions(), current?.Cli, current?.SessionId);
        if (target is not null)
            await OpenWaitingSessionAsync(target.Cli, target.SessionId);
    }

    /// <summary>
    /// The visibility, closing and opening checks come first; the session then has to still be
    /// listed, otherwise the panel is only re-rendered. A session already shown in an open
    /// secondary pane is selected there instead of being opened again. The final render updates the
    /// "next" state for the new selection.
    /// </summary>
    private async Task OpenWaitingSessionAsync(string cli, string id)
    {
        // A stale attention button must never reopen a session whose module was hidden
        // after the button was rendered.
        if (!settings.Interface.IsModuleVisible("attention") || closing || opening) return;
        var session = AttentionSessions().FirstOrDefault(candidate =>
            candidate.Cli == cli && candidate.SessionId == id);
        if (session is null) { RenderAttention(); return; }   // concurrently closed/filtered out
        if (secondaryActive?.Cli == cli && secondaryActive.SessionId == id &&
            secondaryBridge is { IsOpen: true })
        {
            SelectSecondaryPane();
        }
        else await OpenAsync(session, false);
        RenderAttention();
    }

}
