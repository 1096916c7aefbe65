/*
 * Sorts sessions for the sidebar by group rank, then project name, then newest start, then session
 * id, and returns a new array. The project for each session comes from the caller's selector.
 */
namespace TalveLia.Core;

/// <summary>Pure session sidebar grouping and opening-order rules.</summary>
public static class SessionOrdering
{
    /// <summary>Null, empty, or "Без проекта" are presented as ungrouped.</summary>
    public static string? NormalizeProject(string? project) => string.IsNullOrWhiteSpace(project) || string.Equals(project, "Без проекта", StringComparison.CurrentCultureIgnoreCase) ? null : project;
    /// <summary>Sort with an immutable (case-insensitive project, newest opening, session) key.</summary>
    public static SessionInfo[] OrderForSidebar(IEnumerable<SessionInfo> sessions, Func<SessionInfo, string?> project, IReadOnlyList<string>? projectOrder = null)
    {
        // Calls the selector once per session, so it is not re-run during comparisons.
        var materialized = sessions.Select(s => new SidebarSession(s, project(s))).ToArray();
        // Duplicate names in projectOrder that differ only by case make ToDictionary throw.
        var ranks = projectOrder?.Select((name, index) => (name, index)).ToDictionary(x => x.name, x => x.index, StringComparer.CurrentCultureIgnoreCase);
        // With no order, named projects rank 0 and ungrouped ones 1. With order ["B","A"], B ranks
        // 0, A 1, an unlisted C 2, and null int.MaxValue.
        static int GroupRank(string? project, Dictionary<string, int>? ranks) => ranks is null ? project is null ? 1 : 0 : project is null ? int.MaxValue : ranks.TryGetValue(project, out var rank) ? rank : ranks.Count;
        return materialized
            .OrderBy(x => GroupRank(x.Project, ranks))
            .ThenBy(x => x.Project ?? "", StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(x => x.Session.StartedAt ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.Session.SessionId, StringComparer.Ordinal)
            .Select(x => x.Session)
            .ToArray();
    }
    private sealed record SidebarSession(SessionInfo Session, string? Project);
}
