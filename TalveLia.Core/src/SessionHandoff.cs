using System.Text.Json.Serialization;

namespace TalveLia.Core;

public sealed record TelegramMirrorStatus(
    string Status,
    [property: JsonPropertyName("request_id")] string RequestId,
    [property: JsonPropertyName("topic_name")] string TopicName,
    string Error);

public static class SessionHandoff
{
    /// <summary>
    /// The CLI must appear in ClientSettings.Agents with exact, case-sensitive spelling. A null,
    /// blank or launch-* session id makes the session ineligible.
    /// </summary>
    public static bool CanTransfer(SessionInfo source)
    {
        return ClientSettings.Agents.Contains(source.Cli, StringComparer.Ordinal)
            && !string.IsNullOrWhiteSpace(source.SessionId)
            // launch-* ids point to UI bootstrap records, not real agent session ids.
            && !source.SessionId.StartsWith("launch-", StringComparison.Ordinal);
    }

    public static bool CanMirrorToTelegram(SessionInfo source)
    {
        // Mirroring is fixed to exactly "claude" and "codex" and does not follow
        // ClientSettings.Agents.
        return source.Cli is "claude" or "codex"
            && !string.IsNullOrWhiteSpace(source.SessionId)
            // Do not bind a topic to a launch-* ghost id.
            && !source.SessionId.StartsWith("launch-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Terminal open requires a real, verified target id. Returns null unless
    /// the operation matches the handoff and target CLI, is `verified`, and
    /// carries a session id that is not a launch-* placeholder.
    /// </summary>
    public static string? VerifiedTargetId(HandoffStatus operation, string handoffId, string targetCli)
    {
        // All three comparisons are ordinal and case-sensitive. Any mismatch yields null before
        // the session id is looked at.
        if (operation.HandoffId != handoffId
            || operation.Cli != targetCli
            || operation.Status != "verified")
        {
            return null;
        }
        var targetId = operation.SessionId;
        if (string.IsNullOrWhiteSpace(targetId)
            || targetId.StartsWith("launch-", StringComparison.Ordinal))
        {
            return null;
        }
        return targetId;
    }
}
