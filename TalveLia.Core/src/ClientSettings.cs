/*
 * Stores connection profiles and client preferences, normalizing each value on assignment so bad
 * or hand-edited input degrades to defaults instead of failing. Upsert validates a profile,
 * inserts or replaces it by id and selects it; Remove deletes a profile with its pinned folders
 * and reselects another. Pinned folders are tied to a profile id and are dropped when that
 * profile's server changes.
 */
using System.Text.Json.Serialization;

namespace TalveLia.Core;

/// <summary>
/// Immutable; Upsert replaces the whole object instead of mutating it.
/// </summary>
public sealed class ConnectionProfile(string id, string name, string server, string token, string preset = "default")
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Server { get; } = server;
    public string Token { get; } = token;
    public string Preset { get; } = preset;
    public override string ToString() => Name;
}

public sealed class ClientSettings
{
    public string? SelectedId { get; set; }
    private string? workspaceMode;

    public string? WorkspaceMode
    {
        get => workspaceMode;
        // Any value other than code or go is stored as null.
        set => workspaceMode = value is "code" or "go" ? value : null;
    }

    public List<ConnectionProfile> Profiles { get; set; } = [];
    private List<PinnedFolder> pinnedFolders = [];

    public List<PinnedFolder> PinnedFolders
    {
        get => pinnedFolders;
        // A null list becomes empty and null entries are removed.
        set => pinnedFolders = (value ?? []).Where(pin => pin is not null).ToList();
    }

    public int MicrophoneDevice { get; set; } = -1;
    public bool VoiceInputEnabled { get; set; } = true;
    public bool VoiceOnboardingCompleted { get; set; }
    [JsonIgnore]
    public bool IsVoiceUiVisible => VoiceInputEnabled && Interface.IsModuleVisible("voice");
    private ViewSettings view = new();

    public ViewSettings View
    {
        get => view;
        // A null value is replaced by default settings before normalizing.
        set => view = (value ?? new ViewSettings()).Normalized();
    }

    private InterfaceSettings interfaceSettings = new();

    public InterfaceSettings Interface
    {
        // Corrupt per-module/name values must not prevent normalized session state from loading.
        get => interfaceSettings;
        set
        {
            var candidate = value ?? new InterfaceSettings();
            // If validation throws, all interface settings reset to defaults instead of keeping
            // partial values.
            try { interfaceSettings = candidate.Validated(); }
            catch (ArgumentException) { interfaceSettings = new InterfaceSettings(); }
        }
    }

    public static readonly string[] Agents = ["codex", "claude", "kimi", "fevm"];
    private string lastAgent = "codex";

    public string LastAgent
    {
        get => lastAgent;
        // mimo and antigravity are accepted though absent from Agents; anything else becomes
        // codex.
        set => lastAgent = Agents.Contains(value) || value == "mimo" || value == "antigravity" ? value : "codex";
    }

    public const int MaxCollapsed = 500;
    private List<string> collapsedProjects = [];

    public List<string> CollapsedProjects
    {
        get => collapsedProjects;
        // Blank or over-200-character ids are dropped, duplicates keep their first position, and
        // only the last 500 entries remain.
        set => collapsedProjects = (value ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id) && id.Length <= 200)
            .Distinct()
            .TakeLast(MaxCollapsed)
            .ToList();
    }

    private string? updateFolder;

    public string? UpdateFolder
    {
        get => updateFolder;
        set => updateFolder = !string.IsNullOrWhiteSpace(value) && value.Length <= 1024
            && !value.Any(char.IsControl) ? value : null;
    }

    private string updateChannel = "stable";

    public string UpdateChannel
    {
        get => updateChannel;
        set => updateChannel = UpdateChannels.Normalize(value);
    }

    public ConnectionProfile Upsert(string? id, string name, string server, string token, string preset = "default")
    {
        // The server is parsed first, and the stored value is the parsed base URI, not the raw
        // input.
        var uri = ServerProfile.Parse(server).BaseUri.AbsoluteUri;
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || name.Any(char.IsControl))
            throw new ArgumentException("Укажите имя профиля до 100 символов.");
        if (string.IsNullOrWhiteSpace(token) || token.Length > 4096 || token.Any(char.IsControl))
            throw new ArgumentException("Укажите API-токен сервера.");
        VoiceDraft.ValidatePreset(preset);
        // A null id creates a new profile with a fresh GUID; the name is trimmed but the token is
        // stored as given.
        var profile = new ConnectionProfile(id ?? Guid.NewGuid().ToString("N"), name.Trim(), uri, token, preset);
        var slot = Profiles.FindIndex(p => p.Id == profile.Id);
        if (slot < 0) Profiles.Add(profile);
        else
        {
            // Changing an existing profile's server drops the pinned folders tied to it.
            if (Profiles[slot].Server != profile.Server)
                PinnedFolders.RemoveAll(pin => pin.ProfileId == profile.Id);
            Profiles[slot] = profile;
        }
        SelectedId = profile.Id;
        return profile;
    }

    public void Remove(string id)
    {
        Profiles.RemoveAll(p => p.Id == id);
        PinnedFolders.RemoveAll(pin => pin.ProfileId == id);
        // Removing the selected profile selects the first remaining one, or null when none are
        // left.
        if (SelectedId == id) SelectedId = Profiles.FirstOrDefault()?.Id;
    }
}
