/*
 * Holds the roster and the opened session behind a generation counter. Reset clears both and
 * returns a new generation. Replace and Select act only when the caller's generation still
 * matches, so results begun before a Reset are dropped.
 */
namespace TalveLia.Core;

/// <summary>Ownership of session roster data and current detail generation.</summary>
public sealed class SessionCatalog
{
    public SessionInfo[] Sessions { get; private set; } = [];
    public long Generation { get; private set; }
    public SessionInfo? Opened { get; private set; }
    public long Reset()
    {
        Sessions = [];
        Opened = null;
        return ++Generation;
    }
    public bool Replace(long generation, SessionInfo[] sessions)
    {
        if (generation != Generation) return false;
        Sessions = sessions;
        return true;
    }
    public bool Select(long generation, SessionInfo session)
    {
        // Fails on an empty roster. Opened keeps the passed instance, not the roster entry.
        if (generation != Generation || !Sessions.Any(s => s.Cli == session.Cli && s.SessionId == session.SessionId)) return false;
        Opened = session;
        return true;
    }
}
