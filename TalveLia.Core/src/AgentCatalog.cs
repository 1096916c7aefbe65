/*
 * Immutable records that map a catalog's JSON shape through System.Text.Json, with snake_case
 * names attached per property; every constructor parameter has a default, so a partial payload
 * still binds.
 */
using System.Text.Json.Serialization;

namespace TalveLia.Core;

public sealed record ProviderProfile(
    bool Configured = false,
    string Mode = "",
    [property: JsonPropertyName("secret_value_exposed")] bool SecretValueExposed = false,
    [property: JsonPropertyName("decision_required")] bool DecisionRequired = false);

public sealed record OperatorAccess(
    [property: JsonPropertyName("separate_talvelia_logins")] bool SeparateTalveLiaLogins = false,
    [property: JsonPropertyName("provider_credential_shared_to_clients")] bool ProviderCredentialSharedToClients = false);

/// <summary>
/// The `null!` defaults only silence nullability warnings, so a payload missing these keys leaves
/// them null despite their non-nullable types.
/// </summary>
public sealed record AgentCatalog(
    [property: JsonPropertyName("generated_at")] string GeneratedAt = "",
    [property: JsonPropertyName("provider_profile")] ProviderProfile ProviderProfile = null!,
    [property: JsonPropertyName("operator_access")] OperatorAccess OperatorAccess = null!,
    AgentInfo[] Agents = null!);
