/*
 * Defines the records for a workspace snapshot of projects, sessions and launches, with snake_case
 * JSON names on the multiword fields, and a parser that maps a POST path to a CLI, session id and
 * action.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Net.WebSockets;
using System.Text.RegularExpressions;

namespace TalveLia.Core;

public sealed record WorkspaceProject(string Id, string Name, string Cwd, [property: JsonPropertyName("obsidian_refs")] string[] ObsidianRefs, string Context, bool Hidden = false, bool Archived = false, [property: JsonPropertyName("parent_id")] string? ParentId = null, bool Bold = false, string? Color = null, string? Icon = null);
public sealed record WorkspaceSession(string Cli, [property: JsonPropertyName("session_id")] string SessionId, [property: JsonPropertyName("project_id")] string ProjectId, bool Hidden, bool Archived, bool Standby = false);
public sealed record WorkspaceLaunch([property: JsonPropertyName("launch_id")] string LaunchId, [property: JsonPropertyName("project_id")] string ProjectId, string Cli, string Status, [property: JsonPropertyName("session_id")] string? SessionId, string? Window, string? Error);
public sealed record WorkspaceSnapshot(string Group, WorkspaceProject[] Projects, WorkspaceSession[] Sessions, WorkspaceLaunch[] Launches, [property: JsonPropertyName("default_cwd")] string? DefaultCwd = null);
public readonly record struct FleetPostRoute(string Cli, string Id, string Action)
{
    public static bool TryParse(string path, out FleetPostRoute route)
    {
        // Callers get a default route whenever parsing fails.
        route = default;
        // The id must be 1 to 200 letters, digits, underscores or hyphens, and the \z anchor
        // rejects a trailing newline that $ would allow.
        var match = Regex.Match(path, "^(?<prefix>sessions|workspace/sessions)/(?<cli>codex|claude|kimi|fevm)/(?<id>[A-Za-z0-9_-]{1,200})/(?<action>input|state)\\z");
        if (!match.Success) return false;
        var prefix = match.Groups["prefix"].Value;
        var action = match.Groups["action"].Value;
        // Each prefix pairs with one action: "sessions" only with input, and "workspace/sessions"
        // only with state, so "sessions/codex/abc/state" fails.
        if ((prefix == "sessions") != (action == "input")) return false;
        route = new(match.Groups["cli"].Value, match.Groups["id"].Value, action);
        return true;
    }
}
