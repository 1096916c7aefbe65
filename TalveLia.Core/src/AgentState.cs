/*
 * Defines the records for agent install and login operations read from server JSON, and the rules
 * the client applies to them. An operation hands out its sign-in link only after the link passes a
 * fixed per-agent host allowlist over HTTPS. AgentCatalogRules checks request ids and turns agent
 * states, operation states, reasons and API errors into Russian labels. AgentRegionSelections
 * keeps the chosen region, and only the kimi agent can store one.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLia.Core;

/// <summary>
/// Fields with an explicit JsonPropertyName bind to snake_case keys. Agent, UserCode, Hint,
/// ExpiresIn and ErrorCode fall back to null when they are absent.
/// </summary>
public sealed record AgentOperation(
    string Id,
    string Action,
    string State,
    [property: JsonPropertyName("authorization_url")] string AuthorizationUrl,
    string Error,
    string? Agent = null,
    [property: JsonPropertyName("user_code")] string? UserCode = null,
    string? Hint = null,
    [property: JsonPropertyName("expires_in")] int? ExpiresIn = null,
    [property: JsonPropertyName("error_code")] string? ErrorCode = null)
{
    /// <summary>
    /// Only these two states count as pending, so any other or unknown state is treated as
    /// finished.
    /// </summary>
    public bool Pending => State is "running" or "awaiting_login";
    /// <summary>
    /// A null Agent is checked against the "claude" host list. A link that fails the check gives
    /// null instead of throwing, so callers never receive an unlisted sign-in site.
    /// </summary>
    public Uri? LoginUri => IsAllowedAuthorizationUrl(Agent ?? "claude", AuthorizationUrl, out var uri) ? uri : null;
    // Redacted from diagnostics: the device user code is a one-time secret.
    public override string ToString() =>
        $"AgentOperation({Id}, {Action}, {State}, agent={Agent ?? "<unknown>"}, authorization_url=<hidden>, user_code=<hidden>)";

    public static bool IsAllowedAuthorizationUrl(string? agent, string? raw, out Uri? uri)
    {
        // Clearing uri first means every false return leaves it null.
        uri = null;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var parsed)) return false;
        // A null or unknown agent gets an empty list, so the host check below always fails for it.
        string[] hosts = agent switch
        {
            "codex" => ["auth.openai.com", "chatgpt.com"],
            "kimi" => ["kimi.com", "www.kimi.com", "kimi.ai", "www.kimi.ai", "auth.kimi.com"],
            "claude" => ["claude.ai", "claude.com", "platform.claude.com", "console.anthropic.com"],
            _ => []
        };
        if (!parsed.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)
            || (parsed.Port != -1 && parsed.Port != 443)
            || !string.IsNullOrEmpty(parsed.UserInfo)
            || !hosts.Contains(parsed.IdnHost, StringComparer.OrdinalIgnoreCase))
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>
    /// Overload for callers that need only the yes or no answer.
    /// </summary>
    public static bool IsAllowedAuthorizationUrl(string? agent, string? raw) => IsAllowedAuthorizationUrl(agent, raw, out _);
}

/// <summary>
/// Operation is null when no operation is current.
/// </summary>
public sealed record CurrentAgentOperation(AgentOperation? Operation);

public static class AgentCatalogRules
{
    public static readonly string[] AgentIds = ["codex", "claude", "kimi"];
    public static readonly string[] Actions = ["install", "login", "check", "disconnect"];
    /// <summary>
    /// Order matters: the first entry is the default region returned by AgentRegionSelections.Get.
    /// </summary>
    public static readonly string[] KimiRegions = ["global", "mainland-cn"];

    public static void ValidateRequestId(string? requestId)
    {
        // Null or empty ids throw, as do ids whose length is outside 16 to 80. Every character
        // must be an ASCII letter, a digit, '-' or '_'. For example, a 15-character id throws.
        if (string.IsNullOrEmpty(requestId) || requestId.Length is < 16 or > 80
            || requestId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
            throw new ArgumentException("Некорректный идентификатор операции.");
    }

    /// <summary>
    /// The checks run in order: installation first, then missing or expired auth, then launch
    /// availability. The reason text appears only when none of the earlier checks decided the
    /// label.
    /// </summary>
    public static string StatusLabel(AgentInfo agent)
    {
        if (!agent.Installed) return "Не установлен";
        if (agent.Auth is "missing" or "expired") return "Требуется вход";
        return agent.LaunchAvailable ? "Готов" : ReasonLabel(agent.Reason);
    }

    public static string OperationLabel(string state) => state switch
    {
        "running" => "Выполняется",
        "awaiting_login" => "Ожидает входа",
        "installed" => "Установлен",
        "ready" => "Готов",
        "failed" => "Ошибка",
        "cancelled" => "Отменено",
        "needs_login" => "Требуется вход",
        "disconnected" => "Отключён",
        _ => "Неизвестное состояние операции"
    };

    /// <summary>
    /// A null or unrecognised reason falls through to the generic "not available" label.
    /// </summary>
    public static string ReasonLabel(string? reason) => reason switch
    {
        "admin_executor_not_configured" => "Управление не настроено администратором",
        "unsupported_platform" => "Платформа не поддерживается",
        "package_not_pinned" => "Пакет не закреплён",
        "not_installed" => "Не установлен",
        "not_configured" => "Не настроен",
        "not_authenticated" => "Вход не выполнен",
        "auth_unknown" => "Не удалось подтвердить вход",
        "invalid_proxy" => "Некорректный прокси",
        "proxy_unsupported" => "Прокси не поддерживается",
        "mirror_unreachable" => "Зеркало недоступно",
        "download_failed" => "Не удалось скачать пакет",
        "package_too_large" => "Пакет слишком большой",
        "package_sha256_mismatch" => "Проверка пакета не пройдена",
        "download_timeout" => "Истёк срок скачивания",
        "unsafe_redirect" => "Недопустимое перенаправление",
        "too_many_redirects" => "Слишком много перенаправлений",
        _ => "Управление недоступно"
    };

    /// <summary>
    /// A 403 status or the "forbidden" code wins over everything, including server detail. The two
    /// named codes come next and prefer server detail. After that the HTTP status decides.
    /// conflictFallback is used only for a 409 that carries no detail.
    /// </summary>
    public static string AgentErrorMessage(ApiException error, string? conflictFallback = null)
    {
        if (error.Status == 403 || error.Code == "forbidden") return "Нет прав управлять агентами на этом сервере";
        if (error.Code == "agent_busy") return error.Detail ?? "Сначала завершите работающие сессии Claude на сервере.";
        if (error.Code == "management_disabled") return error.Detail ?? "Управление агентами отключено на сервере.";
        return error.Status switch
        {
            409 => error.Detail ?? (conflictFallback ?? "Операция уже выполняется"),
            400 or 422 => error.Detail ?? "Некорректный запрос",
            404 => error.Detail ?? "Для управления агентами обновите сервер TalveLia.",
            _ => error.Detail ?? error.Message
        };
    }
}

public sealed class AgentRegionSelections
{
    private readonly Dictionary<string, string> values = new(StringComparer.Ordinal);

    public void Remember(string agentId, string? region)
    {
        // Calls for other agents and regions not in KimiRegions are ignored, so every stored value
        // is always a known Kimi region.
        if (agentId == "kimi" && region is not null && AgentCatalogRules.KimiRegions.Contains(region, StringComparer.Ordinal))
            values[agentId] = region;
    }

    /// <summary>
    /// Any agent with no stored choice, non-kimi agents included, gets the first KimiRegions entry.
    /// </summary>
    public string Get(string agentId) => values.TryGetValue(agentId, out var value) ? value : AgentCatalogRules.KimiRegions[0];
}
