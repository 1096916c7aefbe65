namespace TalveLia.Core;

/// <summary>
/// Declarative metadata the server settings screen uses to render the
/// provider-specific form.
/// </summary>
public sealed record VoiceProviderSpec(
    string Id,
    string DisplayName,
    string AudioProcessingNotice,
    bool ShowBaseUrl,
    string BaseUrlLabel,
    string BaseUrlHint,
    string DefaultBaseUrl,
    bool BaseUrlRequired,
    bool ShowModel,
    string ModelLabel,
    string ModelHint,
    string DefaultModel,
    bool ModelRequired,
    bool ShowLanguage,
    string DefaultLanguage,
    bool ShowTimeout,
    int? DefaultTimeoutSeconds,
    bool ShowSecret,
    string SecretLabel,
    string SecretHint,
    bool SecretRequired,
    bool SecretUsesTokenField,
    bool SupportsAllowPrivateNetwork)
{
    /// <summary>
    /// The UI flag mirrors the capability, so turning on private-network support for a provider
    /// also shows its checkbox.
    /// </summary>
    public bool ShowAllowPrivateNetwork => SupportsAllowPrivateNetwork;

    /// <summary>
    /// A list bound directly to specs shows the display name, not the full record.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Provider metadata. Each spec declares exactly what the UI must render —
/// no generic fallback, no free-form provider id.
/// </summary>
public static class VoiceProviderCatalog
{
    /// <summary>
    /// This is the fallback for any null or unknown id in GetOrDefault. Its empty base URL is
    /// allowed because BaseUrlRequired is false, and the hint tells the user that empty means the
    /// server's default address.
    /// </summary>
    public static readonly VoiceProviderSpec TelmedexGate = new(
        Id: "aplogate",
        DisplayName: "TelmedexGate — подписка Telmedex",
        AudioProcessingNotice: "Аудиозаписи отправляются с вашего сервера TalveLia на шлюз TelmedexGate (подписка Telmedex) для распознавания речи.",
        ShowBaseUrl: true,
        BaseUrlLabel: "Base URL",
        BaseUrlHint: "HTTPS-адрес шлюза TelmedexGate; оставьте пустым, чтобы использовать адрес сервера по умолчанию.",
        DefaultBaseUrl: "",
        BaseUrlRequired: false,
        ShowModel: true,
        ModelLabel: "Модель",
        ModelHint: "По умолчанию: whisper-1",
        DefaultModel: "whisper-1",
        ModelRequired: false,
        ShowLanguage: false,
        DefaultLanguage: "",
        ShowTimeout: false,
        DefaultTimeoutSeconds: null,
        ShowSecret: true,
        SecretLabel: "Персональный API-ключ",
        SecretHint: "Хранится на сервере и после сохранения не отображается.",
        SecretRequired: true,
        SecretUsesTokenField: false,
        SupportsAllowPrivateNetwork: true);

    /// <summary>
    /// This is the only provider without private-network support. Its base URL is prefilled and
    /// required, so the default already satisfies the requirement.
    /// </summary>
    public static readonly VoiceProviderSpec CloudRu = new(
        Id: "cloudru",
        DisplayName: "Cloud.ru — собственный API-ключ",
        AudioProcessingNotice: "Аудиозаписи отправляются с вашего сервера TalveLia напрямую в Cloud.ru Foundation Models по вашему API-ключу. Серверы Telmedex в распознавании не участвуют.",
        ShowBaseUrl: true,
        BaseUrlLabel: "Base URL",
        BaseUrlHint: "По умолчанию: https://foundation-models.api.cloud.ru/v1",
        DefaultBaseUrl: "https://foundation-models.api.cloud.ru/v1",
        BaseUrlRequired: true,
        ShowModel: true,
        ModelLabel: "Модель",
        ModelHint: "По умолчанию: openai/whisper-large-v3",
        DefaultModel: "openai/whisper-large-v3",
        ModelRequired: false,
        ShowLanguage: false,
        DefaultLanguage: "",
        ShowTimeout: false,
        DefaultTimeoutSeconds: null,
        ShowSecret: true,
        SecretLabel: "API-ключ Cloud.ru",
        SecretHint: "Собственный API-ключ Cloud.ru; после сохранения показывается только отпечаток.",
        SecretRequired: true,
        SecretUsesTokenField: false,
        SupportsAllowPrivateNetwork: false);

    /// <summary>
    /// The base URL is required but has no default, so a fresh draft for this provider cannot be
    /// saved until the user enters one. The key is optional.
    /// </summary>
    public static readonly VoiceProviderSpec WhisperCustom = new(
        Id: "whisper_custom",
        DisplayName: "Whisper API — собственный сервер",
        AudioProcessingNotice: "Аудиозаписи отправляются с вашего сервера TalveLia на указанный вами OpenAI-совместимый сервер Whisper (/v1/audio/transcriptions). Внешние сервисы Telmedex не используются.",
        ShowBaseUrl: true,
        BaseUrlLabel: "Base URL",
        BaseUrlHint: "Базовый URL OpenAI-совместимого /v1/audio/transcriptions (например, https://host/v1).",
        DefaultBaseUrl: "",
        BaseUrlRequired: true,
        ShowModel: true,
        ModelLabel: "Модель",
        ModelHint: "Имя модели на вашем Whisper-сервере (например, whisper-1).",
        DefaultModel: "whisper-1",
        ModelRequired: true,
        ShowLanguage: true,
        DefaultLanguage: "ru",
        ShowTimeout: false,
        DefaultTimeoutSeconds: null,
        ShowSecret: true,
        SecretLabel: "API-ключ (необязательно)",
        SecretHint: "Может быть пустым, если сервер не требует ключ. После сохранения не отображается.",
        SecretRequired: false,
        SecretUsesTokenField: false,
        SupportsAllowPrivateNetwork: true);

    /// <summary>
    /// This is the only provider that shows a timeout, with a 60-second default, and the only one
    /// whose secret goes in the token field. An empty model means the server picks its own.
    /// </summary>
    public static readonly VoiceProviderSpec TelmedexVoice = new(
        Id: "aplovoice",
        DisplayName: "Собственный сервер распознавания",
        AudioProcessingNotice: "Аудиозаписи обрабатываются на вашем собственном сервере распознавания и не покидают вашу инфраструктуру.",
        ShowBaseUrl: true,
        BaseUrlLabel: "URL сервера",
        BaseUrlHint: "Адрес вашего сервера распознавания (https://… или http://… во внутренней сети при включённом флаге LAN).",
        DefaultBaseUrl: "",
        BaseUrlRequired: true,
        ShowModel: true,
        ModelLabel: "Модель",
        ModelHint: "Необязательно — если пусто, используется модель сервера по умолчанию.",
        DefaultModel: "",
        ModelRequired: false,
        ShowLanguage: true,
        DefaultLanguage: "ru",
        ShowTimeout: true,
        DefaultTimeoutSeconds: 60,
        ShowSecret: true,
        SecretLabel: "Токен (при необходимости)",
        SecretHint: "Оставьте пустым, если сервер не требует токен. После сохранения не отображается.",
        SecretRequired: false,
        SecretUsesTokenField: true,
        SupportsAllowPrivateNetwork: true);

    /// <summary>
    /// Find keeps its own switch over the same ids, so a new provider must be added there as well
    /// as here.
    /// </summary>
    public static readonly VoiceProviderSpec[] All =
    [
        TelmedexGate,
        CloudRu,
        WhisperCustom,
        TelmedexVoice
    ];

    /// <summary>
    /// Ids match exactly and case-sensitively. Null, empty or unknown ids return null.
    /// </summary>
    public static VoiceProviderSpec? Find(string? id)
        => id switch
        {
            "aplogate" => TelmedexGate,
            "cloudru" => CloudRu,
            "whisper_custom" => WhisperCustom,
            "aplovoice" => TelmedexVoice,
            _ => null
        };

    /// <summary>
    /// Null or unknown ids always resolve to TelmedexGate, so callers never get null.
    /// </summary>
    public static VoiceProviderSpec GetOrDefault(string? id)
        => Find(id) ?? TelmedexGate;

    /// <summary>
    /// Builds a fresh draft for the selected provider, filled with that
    /// provider's non-secret defaults. Language and timeout are only set
    /// where the provider shows them; no secret is carried and the
    /// private-network flag starts off.
    /// </summary>
    public static VoiceProviderDraft DefaultDraft(string? providerId)
    {
        // The draft's Provider comes from the resolved spec rather than the argument. An unknown
        // id therefore yields a TelmedexGate draft with the id "aplogate".
        var spec = GetOrDefault(providerId);
        string baseUrl = spec.DefaultBaseUrl;
        string model = spec.DefaultModel;
        // A hidden language stays null, not an empty string, because the draft contract reads null
        // as "not used". For example, TelmedexGate gives null, while WhisperCustom gives "ru".
        string? language = spec.ShowLanguage ? spec.DefaultLanguage : null;
        // Only TelmedexVoice gets a value, 60. Every other provider gets null.
        int? timeout = spec.ShowTimeout ? spec.DefaultTimeoutSeconds : null;
        // A null secret with ClearSecret false means saving the draft keeps whatever secret is
        // already stored.
        return new VoiceProviderDraft(
            Provider: spec.Id,
            BaseUrl: baseUrl,
            Model: model,
            Language: language,
            TimeoutSeconds: timeout,
            Secret: null,
            ClearSecret: false,
            AllowPrivateNetwork: false);
    }
}
