/*
 * Selects owned, live, visible, non-standby sessions with a window whose fleet state reads
 * WAITING_USER, orders them longest-waiting first, and steps to the session after a given one,
 * wrapping around.
 */
namespace TalveLia.Core;

public static class AttentionQueue
{
    public static bool IsWaiting(SessionInfo session)
        => session.Owned && session.Alive && !session.Hidden && !SessionActivity.IsStandby(session)
            && !string.IsNullOrWhiteSpace(session.Window)
            && FleetText.String(session.Fleet, "display_state",
                FleetText.String(session.Fleet, "state", "")) == "WAITING_USER";

    public static SessionInfo? Next(SessionInfo[] ordered, string cli, string id)
    {
        if (ordered.Length == 0) return null;
        var index = Array.FindIndex(ordered, session => session.Cli == cli && session.SessionId == id);
        // If the session is not found, index is -1 and the first session is returned.
        if (index == 0 && ordered.Length == 1) return null;
        return ordered[(index + 1) % ordered.Length];
    }

    /// <summary>Longest-waiting first; ties ordered by CLI and session id.</summary>
    public static SessionInfo[] Ordered(IEnumerable<SessionInfo> sessions) => sessions
        .Where(static session => IsWaiting(session))
        .OrderBy(static session => DateTimeOffset.TryParse(FleetText.String(session.Fleet, "last_action_at", ""),
            out var at) ? at : session.StartedAt ?? DateTimeOffset.MaxValue)
        .ThenBy(static session => session.Cli, StringComparer.Ordinal)
        .ThenBy(static session => session.SessionId, StringComparer.Ordinal)
        .ToArray();
}
