namespace TalveLia.Core;

/// <summary>Generation for one selected session, immune to late output after switching.</summary>
public sealed record SessionContext(string Cli, string SessionId, long Generation);

/// <summary>Thread-safe fencing for session resume output.</summary>
public sealed class SessionTracker
{
    private readonly object sync = new();
    private long generation;
    private SessionContext? current;
    private bool connected;

    public SessionContext Open(string cli, string id)
    {
        ServerProfile.Segment(cli); ServerProfile.Segment(id);
        // A fresh generation per Open means an older context for the same cli and id never equals
        // the current one. It stays undeliverable until SetConnected.
        lock (sync) { connected = false; return current = new(cli, id, ++generation); }
    }

    /// <summary>Mark context connected only when it is still current.</summary>
    public void SetConnected(SessionContext context) { lock (sync) { if (current == context) connected = true; } }

    /// <summary>
    /// Clearing current makes every outstanding context fail CanDeliver.
    /// </summary>
    public void Disconnect() { lock (sync) { generation++; current = null; connected = false; } }

    /// <summary>Whether output captured for this context may affect the UI.</summary>
    public bool CanDeliver(SessionContext context) { lock (sync) return connected && current == context; }
}
