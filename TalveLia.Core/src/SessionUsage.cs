/*
 * Formats a context-usage measurement from a detail JSON object as a percentage with token counts.
 * Also declares the handoff response records, whose snake_case JSON names are bound through
 * JsonPropertyName.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLia.Core;

/// <summary>Presentation of a normalized context-window measurement.</summary>
public static class SessionContextUsage
{
    /// <summary>Represent a known measurement; otherwise keep the absence explicit.</summary>
    public static string Display(JsonElement detail)
    {
        // Any missing or non-object level, a non-Int64 value, negative used tokens or a limit of
        // zero or less gives "нет данных". This rules out division by zero.
        if (detail.ValueKind != JsonValueKind.Object ||
            !detail.TryGetProperty("context_usage", out var usage) ||
            usage.ValueKind != JsonValueKind.Object ||
            !usage.TryGetProperty("used_tokens", out var used) ||
            used.ValueKind != JsonValueKind.Number ||
            !used.TryGetInt64(out var usedTokens) || usedTokens < 0 ||
            !usage.TryGetProperty("limit_tokens", out var limit) ||
            limit.ValueKind != JsonValueKind.Number ||
            !limit.TryGetInt64(out var limitTokens) || limitTokens <= 0) return "нет данных";
        // Uses decimal arithmetic. For example, 50000 of 200000 gives "25", usage above the limit
        // shows over 100%, and the separator follows the current culture.
        var percent = (100m * usedTokens / limitTokens).ToString("0.#", CultureInfo.CurrentCulture);
        return $"{percent}% ({usedTokens:N0} из {limitTokens:N0} токенов)";
    }
}

/// <summary>Protocol response reporting the resulting managed window.</summary>
public sealed record HandoffReceipt(string Window, [property: JsonPropertyName("handoff_id")] string HandoffId);
/// <summary>Initial status returned by an async resume.</summary>
public sealed record HandoffStatus([property: JsonPropertyName("handoff_id")] string HandoffId, string Cli, string Status, [property: JsonPropertyName("session_id")] string? SessionId, string? Error);
