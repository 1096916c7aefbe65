namespace TalveLia.Core;

/// <summary>Read-only controller-safe voice status. Never contains a raw secret or request URL.</summary>
public sealed record VoiceConfigSnapshot(
    bool Configured,
    string State,
    string? Provider,
    string? RawProvider,
    string? BaseUrl,
    string? Model,
    string? Language,
    int? TimeoutSeconds,
    bool HasSecret,
    string? SecretFingerprint,
    string? Source,
    bool? Checked = null,
    bool? Removed = null,
    bool AllowPrivateNetwork = false,
    bool EnvManagedBaseUrl = false)
{
    public static readonly VoiceConfigSnapshot Empty = new(
        false,
        "not_configured",
        null,
        null,
        null,
        null,
        null,
        null,
        false,
        null,
        null);

    /// <summary>
    /// For aplogate, a saved state with source "env" or with no saved base URL is treated as
    /// env-managed, even without the explicit flag.
    /// </summary>
    public bool UsesEnvManagedBaseUrl =>
        EnvManagedBaseUrl ||
        (string.Equals(Provider, "aplogate", StringComparison.Ordinal) &&
         (string.Equals(Source, "env", StringComparison.OrdinalIgnoreCase) ||
          string.IsNullOrWhiteSpace(BaseUrl)));

    public string SecretStatusText(VoiceProviderSpec spec)
    {
        var label = spec.SecretUsesTokenField ? "Токен" : "Ключ";
        // A stored secret is reported only for the provider that is actually configured.
        if (Configured && string.Equals(Provider, spec.Id, StringComparison.Ordinal) && HasSecret)
        {
            return !string.IsNullOrWhiteSpace(SecretFingerprint)
                ? $"{label} сохранён ({SecretFingerprint}). Оставьте поле пустым, чтобы не менять его."
                : $"{label} сохранён (скрыт). Оставьте поле пустым, чтобы не менять его.";
        }
        return $"{label} не задан. {spec.SecretHint}";
    }

    /// <summary>
    /// True when the saved remote provider/model target matches the normalized draft. Language is
    /// deliberately excluded so changing only the ISO-639 language reaches /preferences.
    /// </summary>
    public bool SameProviderAndEndpoint(VoiceProviderDraft normalizedDraft)
    {
        if (!Configured || !string.Equals(Provider, normalizedDraft.Provider, StringComparison.Ordinal))
            return false;
        var draftBaseUrl = (normalizedDraft.BaseUrl ?? "").Trim().TrimEnd('/');
        if (string.Equals(Provider, "aplogate", StringComparison.Ordinal))
        {
            // Do not imply that UI-entered local bytes approximate the already-configured daemon
            // endpoint. Only recognized env-managed saved state can submit an empty endpoint.
            if (UsesEnvManagedBaseUrl) return string.IsNullOrEmpty(draftBaseUrl);
            if (string.IsNullOrEmpty(draftBaseUrl)) return false;
        }
        return SameEndpointUrl(BaseUrl, draftBaseUrl);
    }

    /// <summary>
    /// URL comparison for GUI trust decisions. Only lexical URL normalization is applied: no DNS,
    /// IP canonicalization, or endpoint-specific alias rewriting. Generic mode therefore still
    /// distinguishes literal localhost from IP/private/DNS endpoints.
    /// </summary>
    public static bool SameEndpointUrl(string? leftRaw, string? rightRaw)
    {
        var left = (leftRaw ?? "").Trim().TrimEnd('/');
        var right = (rightRaw ?? "").Trim().TrimEnd('/');
        // Two blank endpoints count as the same target, so a provider with no URL can still match.
        if (left.Length == 0 && right.Length == 0) return true;
        if (left.Length == 0 || right.Length == 0) return false;
        if (Uri.TryCreate(left, UriKind.Absolute, out var leftUri) &&
            Uri.TryCreate(right, UriKind.Absolute, out var rightUri))
        {
            return string.Equals(leftUri.Scheme, rightUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(leftUri.Host, rightUri.Host, StringComparison.OrdinalIgnoreCase) &&
                   leftUri.Port == rightUri.Port &&
                   string.Equals(leftUri.AbsolutePath.TrimEnd('/'), rightUri.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal);
        }
        // When either side is not an absolute URI, only an exact ordinal match of the trimmed text
        // counts.
        return string.Equals(left, right, StringComparison.Ordinal);
    }

    /// <summary>GUI draft from saved state, or registry defaults when unset.</summary>
    public VoiceProviderDraft ToDraft(string? targetProvider = null)
    {
        var target = VoiceProviderCatalog.GetOrDefault(targetProvider ?? Provider);
        // Saved values carry into the draft only when the target is the configured provider.
        // Otherwise catalog defaults are used.
        var savedMatches = Configured && string.Equals(Provider, target.Id, StringComparison.Ordinal);
        var envManaged = savedMatches && UsesEnvManagedBaseUrl;
        return new VoiceProviderDraft(
            target.Id,
            envManaged ? "" : savedMatches && !string.IsNullOrWhiteSpace(BaseUrl) ? BaseUrl : target.DefaultBaseUrl,
            savedMatches && !string.IsNullOrWhiteSpace(Model) ? Model : target.DefaultModel,
            savedMatches ? Language : target.ShowLanguage ? target.DefaultLanguage : null,
            savedMatches ? TimeoutSeconds : (target.ShowTimeout ? target.DefaultTimeoutSeconds : null),
            null,
            false,
            savedMatches && target.SupportsAllowPrivateNetwork && AllowPrivateNetwork);
    }
}
