/*
 * Tracks open monitor windows by window id, plus one active window id. Open adds or replaces a
 * window and makes it active. Activate and Close act only when the id exists and belongs to the
 * given profile; otherwise they return false and change nothing.
 */
namespace TalveLia.Desktop;

public sealed record MonitorWindowState(string ProfileId, string WindowId, string LastLayoutName = "");

public sealed class MonitorWindowRegistry
{
    readonly Dictionary<string, MonitorWindowState> windows = new(StringComparer.Ordinal);
    public string ActiveWindowId { get; private set; }
    public IReadOnlyCollection<MonitorWindowState> Windows => windows.Values;

    public MonitorWindowState Open(string profileId, string windowId = null)
    {
        if (string.IsNullOrWhiteSpace(profileId)) throw new ArgumentException("Профиль монитора не указан.", nameof(profileId));
        // A blank id gets a new GUID in "N" format (32 hex digits). An existing id is overwritten
        // with a fresh state, which resets LastLayoutName.
        var id = string.IsNullOrWhiteSpace(windowId) ? Guid.NewGuid().ToString("N") : windowId;
        var state = new MonitorWindowState(profileId, id);
        windows[id] = state;
        ActiveWindowId = id;
        return state;
    }

    public bool Activate(string profileId, string windowId)
    {
        // A null windowId makes TryGetValue throw ArgumentNullException.
        if (!windows.TryGetValue(windowId, out var state) || state.ProfileId != profileId) return false;
        ActiveWindowId = windowId;
        return true;
    }

    public bool Close(string profileId, string windowId)
    {
        if (!windows.TryGetValue(windowId, out var state) || state.ProfileId != profileId) return false;
        windows.Remove(windowId);
        // Closing the active window makes active the last window of the same profile in the
        // dictionary's enumeration order, or null if none remain.
        if (ActiveWindowId == windowId) ActiveWindowId = windows.Values.LastOrDefault(w => w.ProfileId == profileId)?.WindowId;
        return true;
    }
}
