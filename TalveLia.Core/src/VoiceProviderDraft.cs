namespace TalveLia.Core;

/// <summary>
/// Transport shape of one save request for the voice configuration. Every
/// draft carries exactly one provider id.
///
/// Contract:
///   - <see cref="Provider"/> names a catalog provider id
///     (<see cref="VoiceProviderCatalog.TelmedexGate"/>, CloudRu,
///     WhisperCustom or TelmedexVoice).
///   - A null <see cref="Language"/>/<see cref="TimeoutSeconds"/> means
///     that provider does not use that field.
///   - A null <see cref="Secret"/> means "keep the existing secret or leave
///     it empty"; an explicit clear requires <see cref="ClearSecret"/> ==
///     true. The secret is never included in <see cref="ToString"/>.
///   - <see cref="AllowPrivateNetwork"/> defaults to false.
/// </summary>
public sealed record VoiceProviderDraft(
    string Provider,
    string BaseUrl = "",
    string Model = "",
    string? Language = null,
    int? TimeoutSeconds = null,
    string? Secret = null,
    bool ClearSecret = false,
    bool AllowPrivateNetwork = false)
{
    /// <summary>
    /// The secret is never written to the output. Nulls print as "none", and the timeout uses
    /// invariant culture, so 60 always prints as "timeout=60" regardless of server locale.
    /// </summary>
    public override string ToString() =>
        $"VoiceProviderDraft(provider={Provider}, base_url={BaseUrl}, model={Model}, " +
        $"language={Language ?? "none"}, timeout={TimeoutSeconds?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}, " +
        $"allow_private={AllowPrivateNetwork}, secret=<hidden>, clear={ClearSecret})";
}
