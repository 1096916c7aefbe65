/*
 * Translates between the server's voice-provider settings and client types. ParseSnapshot reads
 * the settings response, trying several alternative key names per field. BuildPutPayload and
 * BuildTestPayload turn a validated draft into provider-specific JSON fields, and
 * ParseTestResponse reads the check result. Server messages pass through SanitizeMessage, which
 * drops any text matching SecretLeakRegex, before they reach FormatError or the check result.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalveLia.Core;

public static class VoiceConfigContract
{
    public const string ConfigEndpoint = "voice/config";
    public const string TestEndpoint = "voice/config/check";
    /// <summary>
    /// Matches bearer tokens, "sk-" keys, and key, token, secret, password or authorization values
    /// written with ":" or "=". NonBacktracking keeps matching linear in the message length.
    /// </summary>
    private static readonly Regex SecretLeakRegex = new(
        "(?i)(bearer\\s+[^\\s\"',}\\]]+|sk-[A-Za-z0-9_-]+|[\"']?(?:api[_-]?key|access[_-]?token|token|secret|password|authorization)[\"']?\\s*[:=]\\s*(?:\"[^\"]*\"|'[^']*'|bearer\\s+[^\\s\"',}\\]]+|[^\\s,}\\]]+))",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// A known id comes back lowercased, so " CloudRu " becomes "cloudru". "openai" and
    /// "own_server" map to WhisperCustom. Any other value is returned trimmed with its original
    /// case, and baseUrl is not read.
    /// </summary>
    public static string? NormalizeServerProvider(string? raw, string? baseUrl = null)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var normalized = raw.Trim().ToLowerInvariant();
        if (VoiceProviderIds.IsKnown(normalized)) return normalized;
        if (normalized is "openai" or "own_server") return VoiceProviderIds.WhisperCustom;
        return raw.Trim();
    }

    public static VoiceConfigSnapshot ParseSnapshot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Некорректный ответ настроек голосового ввода.");
        // A missing or non-boolean "configured" is false, and it also decides the default state
        // text.
        var configured = ReadBool(root, "configured") ?? false;
        var rawState = ReadString(root, "state") ?? (configured ? "configured" : "not_configured");
        var rawProvider = ReadString(root, "provider");
        var rawBaseUrl = ReadString(root, "base_url") ?? ReadString(root, "url");
        var provider = NormalizeServerProvider(rawProvider, rawBaseUrl);
        var model = ReadString(root, "model");
        var language = ReadString(root, "language");
        // The first key holding a usable number wins, in the order written.
        var timeout = ReadInt(root, "timeout") ?? ReadInt(root, "timeout_s") ?? ReadInt(root, "timeout_sec") ?? ReadInt(root, "timeout_seconds");
        var fingerprint = SanitizeFingerprint(
            ReadString(root, "fingerprint") ?? ReadString(root, "key_fingerprint") ?? ReadString(root, "secret_fingerprint") ??
            ReadString(root, "api_key_fingerprint") ?? ReadString(root, "token_fingerprint"));
        // With no explicit flag, a non-empty sanitized fingerprint implies a secret is stored.
        var hasSecret = ReadBool(root, "has_secret") ?? ReadBool(root, "has_api_key") ?? ReadBool(root, "has_token") ??
            ReadBool(root, "api_key_set") ?? ReadBool(root, "token_set") ?? ReadBool(root, "secret_set") ?? !string.IsNullOrWhiteSpace(fingerprint);
        var source = ReadString(root, "source");
        var checkedSnapshot = ReadBool(root, "checked");
        var removed = ReadBool(root, "removed");
        var allowPrivate = ReadBool(root, "allow_private_network") ?? false;
        // If the server omits the flag, the URL counts as env-managed only for TelmedexGate, and
        // only when the source is env or no URL was sent.
        var envManaged = ReadBool(root, "env_managed_url") ?? (string.Equals(provider, VoiceProviderIds.TelmedexGate, StringComparison.Ordinal) &&
            (string.Equals(source, "env", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(rawBaseUrl)));
        return new VoiceConfigSnapshot(configured, rawState, provider, rawProvider, rawBaseUrl, model, language,
            timeout, hasSecret, fingerprint, source, checkedSnapshot, removed, allowPrivate, envManaged);
    }

    public static Dictionary<string, object?> BuildPutPayload(VoiceProviderDraft validated, bool check)
    {
        var payload = BuildProviderPayload(validated);
        payload["check"] = check;
        return payload;
    }

    public static Dictionary<string, object?> BuildTestPayload(VoiceProviderDraft validated) => BuildProviderPayload(validated);

    /// <summary>
    /// Only the provider key is sent for an unknown provider. TelmedexVoice names its fields
    /// "timeout" and "token", while the others use "timeout_s" and "api_key". Fields marked with
    /// "!" are written unconditionally and rely on the draft being validated.
    /// </summary>
    private static Dictionary<string, object?> BuildProviderPayload(VoiceProviderDraft validated)
    {
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal) { ["provider"] = validated.Provider };
        switch (validated.Provider)
        {
            case VoiceProviderIds.TelmedexGate:
                if (!string.IsNullOrEmpty(validated.BaseUrl)) payload["base_url"] = validated.BaseUrl;
                if (!string.IsNullOrEmpty(validated.Model)) payload["model"] = validated.Model;
                // The language is sent whenever it is non-null, even when empty.
                if (validated.Language is not null) payload["language"] = validated.Language;
                if (validated.TimeoutSeconds is { } timeout) payload["timeout_s"] = timeout;
                if (!string.IsNullOrEmpty(validated.Secret)) payload["api_key"] = validated.Secret;
                if (validated.AllowPrivateNetwork) payload["allow_private_network"] = true;
                break;
            case VoiceProviderIds.CloudRu:
                payload["base_url"] = validated.BaseUrl!;
                if (!string.IsNullOrEmpty(validated.Model)) payload["model"] = validated.Model;
                if (validated.Language is not null) payload["language"] = validated.Language;
                if (validated.TimeoutSeconds is { } cloudTimeout) payload["timeout_s"] = cloudTimeout;
                if (!string.IsNullOrEmpty(validated.Secret)) payload["api_key"] = validated.Secret;
                break;
            case VoiceProviderIds.WhisperCustom:
                payload["base_url"] = validated.BaseUrl!;
                payload["model"] = validated.Model!;
                if (validated.Language is not null) payload["language"] = validated.Language;
                if (validated.TimeoutSeconds is { } customTimeout) payload["timeout_s"] = customTimeout;
                if (!string.IsNullOrEmpty(validated.Secret)) payload["api_key"] = validated.Secret;
                else if (validated.ClearSecret) payload["api_key"] = "";
                if (validated.AllowPrivateNetwork) payload["allow_private_network"] = true;
                break;
            case VoiceProviderIds.TelmedexVoice:
                payload["base_url"] = validated.BaseUrl!;
                if (!string.IsNullOrEmpty(validated.Model)) payload["model"] = validated.Model;
                if (validated.Language is not null) payload["language"] = validated.Language;
                if (validated.TimeoutSeconds is { } telmedexTimeout) payload["timeout"] = telmedexTimeout;
                if (!string.IsNullOrEmpty(validated.Secret)) payload["token"] = validated.Secret;
                else if (validated.ClearSecret) payload["token"] = "";
                if (validated.AllowPrivateNetwork) payload["allow_private_network"] = true;
                break;
        }
        return payload;
    }

    public static VoiceConnectionCheckResult ParseTestResponse(JsonElement root)
    {
        // A non-object body, such as an empty JSON value, counts as a passed check.
        if (root.ValueKind != JsonValueKind.Object)
            return new VoiceConnectionCheckResult(true, "Подключение к провайдеру подтверждено.", null, false, null);
        // "ok" takes precedence over "checked", and the default is a pass.
        var passed = ReadBool(root, "ok") ?? ReadBool(root, "checked") ?? true;
        var latency = ReadInt(root, "latency_ms");
        var message = SanitizeMessage(ReadString(root, "message") ?? ReadString(root, "detail"));
        if (string.IsNullOrWhiteSpace(message))
            message = passed ? "Подключение к провайдеру подтверждено." : "Проверка подключения не пройдена.";
        return new VoiceConnectionCheckResult(passed, message, null, false, latency);
    }

    /// <summary>
    /// Arms are tried top to bottom. An ApiException with status 404 and code "voice_check_failed"
    /// gets the 404 text, and 403 or code "forbidden" both give the permissions text.
    /// </summary>
    public static string FormatError(Exception ex) => ex switch
    {
        ApiException { Status: 401 } => "Сервер отклонил API-токен профиля.",
        ApiException apiException when apiException.Status == 403 || apiException.Code == "forbidden" =>
            "Нет прав на изменение настроек голосового ввода на этом сервере (требуются права администратора).",
        ApiException { Status: 404 } => "Выбранный сервер не поддерживает настройку провайдера голосового ввода. Обновите сервер TalveLia.",
        ApiException { Status: 429 } => "Слишком много запросов настройки голоса. Повторите через минуту.",
        ApiException { Code: "voice_check_failed" } apiException => SanitizeMessage(apiException.Detail) ?? "Проверка подключения к провайдеру не пройдена.",
        ApiException { Code: "invalid_voice_config" } apiException => SanitizeMessage(apiException.Detail) ?? "Проверьте параметры выбранного провайдера голосового ввода.",
        ApiException apiException => SanitizeMessage(apiException.Detail) ?? apiException.Message,
        ArgumentException argumentException => argumentException.Message,
        OperationCanceledException => "Проверка отменена.",
        _ => "Не удалось связаться с сервером. Проверьте подключение и повторите попытку.",
    };

    private static string? ReadString(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static bool? ReadBool(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
    /// <summary>
    /// Whole numbers pass through TryGetInt32. Fractional values in range are rounded with
    /// Math.Round's default to-even rule, so 12.6 gives 13 and 2.5 gives 2. Out-of-range or
    /// non-number values give null.
    /// </summary>
    private static int? ReadInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return null;
        if (value.TryGetInt32(out var integer)) return integer;
        if (value.TryGetDouble(out var number) && double.IsFinite(number) && number is >= 0 and <= int.MaxValue)
            return (int)Math.Round(number);
        return null;
    }
    private static string? SanitizeFingerprint(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var clean = new string(raw.Trim().Where(c => !char.IsControl(c)).ToArray());
        if (clean.Length == 0) return null;
        // Control characters are removed rather than replaced, and the result is cut to 32
        // characters.
        return clean.Length > 32 ? clean[..32] : clean;
    }
    private static string? SanitizeMessage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var clean = new string(raw.Trim().Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        // A message that looks like it carries a credential is discarded whole. Callers then fall
        // back to their own text.
        if (SecretLeakRegex.IsMatch(clean)) return null;
        return clean.Length > 512 ? clean[..512] : clean;
    }
}
