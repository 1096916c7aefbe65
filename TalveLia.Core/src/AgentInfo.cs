using System.Text.Json.Serialization;

namespace TalveLia.Core;

/// <summary>
/// One entry of <c>GET agents</c>. Single-word fields follow the serializer options; Name defaults
/// to empty because cards read its length unchecked.
/// </summary>
public sealed record AgentInfo(
    string Id,
    string Name = "",
    bool Installed = false,
    string? Auth = null,
    [property: JsonPropertyName("launch_available")] bool LaunchAvailable = false,
    string? Reason = null,
    string? Version = null,
    AgentManagement? Management = null);

/// <summary>
/// Which server-side management actions the agent allows. Enabled is false when the server has no
/// management executor, and BlockedReason then says why.
/// </summary>
public sealed record AgentManagement(
    bool Install,
    bool Login,
    bool Check,
    bool Disable,
    [property: JsonPropertyName("pinned_version")] string? PinnedVersion,
    bool Enabled,
    [property: JsonPropertyName("blocked_reason")] string? BlockedReason,
    [property: JsonPropertyName("login_hint")] string? LoginHint,
    string? Executor);
