/*
 * Checks how VoiceConfigContract maps between server JSON and the client's voice-provider models:
 * parsing saved snapshots, building save and test payloads per provider, turning test responses
 * and exceptions into user messages, and comparing a saved configuration with a draft. Several
 * cases put secret-looking text into inputs and assert that it never reaches output. J clones the
 * root element so it stays usable after the JsonDocument that owns it is gone.
 */
using System.Text.Json;
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public class VoiceConfigTests
{
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void ParseSnapshotReadsAliasesAndDerivesMissingFields()
    {
        var s = VoiceConfigContract.ParseSnapshot(J($$"""
            {"configured":true,"provider":"OpenAI","url":"https://w/v1","timeout_s":"x","timeout_sec":12.5,"key_fingerprint":" {{new string('f', 40)}} "}
            """));
        // OpenAI maps to whisper_custom; the non-numeric timeout_s is skipped and timeout_sec 12.5
        // truncates to 12.
        Assert.Equal(("configured", "whisper_custom", "https://w/v1", 12), (s.State, s.Provider, s.BaseUrl, s.TimeoutSeconds));
        // The fingerprint is trimmed and cut from 40 to 32 characters, and its presence alone sets
        // HasSecret.
        Assert.Equal((new string('f', 32), true, false), (s.SecretFingerprint, s.HasSecret, s.EnvManagedBaseUrl));
        var gate = VoiceConfigContract.ParseSnapshot(J("""{"provider":"APLOGATE","has_secret":false,"fingerprint":"ab"}"""));
        // Without a configured flag the state is not_configured; an explicit has_secret false wins
        // over the fingerprint, and aplogate reports its base URL as environment-managed.
        Assert.Equal(("not_configured", "aplogate", false, true), (gate.State, gate.Provider, gate.HasSecret, gate.EnvManagedBaseUrl));
        // Server provider names are trimmed but keep their case.
        Assert.Equal("Custom", VoiceConfigContract.NormalizeServerProvider(" Custom "));
        // A JSON root that is not an object is rejected.
        Assert.Throws<InvalidDataException>(() => VoiceConfigContract.ParseSnapshot(J("[]")));
    }

    /// <summary>
    /// Arguments are provider, URL, model, language, timeout, secret, clear flag, private-network
    /// flag, then check: null builds a test payload, otherwise a save payload. Only fields that
    /// provider uses appear. aplovoice sends timeout and token, whisper_custom with clear sends an
    /// empty api_key, and an unknown provider sends only its name.
    /// </summary>
    [Theory]
    [InlineData("aplogate", "", "whisper-1", null, null, "k1", false, true, null,
        """{"provider":"aplogate","model":"whisper-1","api_key":"k1","allow_private_network":true}""")]
    [InlineData("cloudru", "https://c/v1", "", "", 30, null, true, true, false,
        """{"provider":"cloudru","base_url":"https://c/v1","language":"","timeout_s":30,"check":false}""")]
    [InlineData("whisper_custom", "https://w", "whisper-1", "ru", null, null, true, false, true,
        """{"provider":"whisper_custom","base_url":"https://w","model":"whisper-1","language":"ru","api_key":"","check":true}""")]
    [InlineData("aplovoice", "http://asr", "", "ru", 60, "tok", false, true, null,
        """{"provider":"aplovoice","base_url":"http://asr","language":"ru","timeout":60,"token":"tok","allow_private_network":true}""")]
    [InlineData("other", "https://x", "m", "ru", 5, "zz9", false, true, null, """{"provider":"other"}""")]
    public void PayloadCarriesOnlyTheProviderFields(string provider, string url, string model, string? language,
        int? timeout, string? secret, bool clear, bool lan, bool? check, string expected)
    {
        var draft = new VoiceProviderDraft(provider, url, model, language, timeout, secret, clear, lan);
        var payload = check is { } c ? VoiceConfigContract.BuildPutPayload(draft, c) : VoiceConfigContract.BuildTestPayload(draft);
        Assert.Equal(expected, JsonSerializer.Serialize(payload));
        // The draft's text form must not expose the secret.
        if (secret is not null) Assert.DoesNotContain(secret, draft.ToString());
    }

    [Fact]
    public void CheckResultsAndErrorsNeverEchoSecrets()
    {
        var failed = VoiceConfigContract.ParseTestResponse(J("""{"ok":false,"checked":true,"message":"bad api_key=sk-123"}"""));
        // Server failure text is replaced by a fixed message, so a key in it is never shown.
        Assert.Equal((false, "Проверка подключения не пройдена."), (failed.Ok, failed.Message));
        var ok = VoiceConfigContract.ParseTestResponse(J("""{"detail":" fine\n","latency_ms":42}"""));
        // Without an ok field the result counts as success, and detail, trimmed, stands in for the
        // message.
        Assert.Equal((true, "fine", 42), (ok.Ok, ok.Message, ok.LatencyMs));
        string F(Exception e) => VoiceConfigContract.FormatError(e);
        // 401 maps to the token message whatever the error code; 400 with "forbidden" maps to a
        // permissions message.
        Assert.Equal("Сервер отклонил API-токен профиля.", F(new ApiException(401, "forbidden")));
        Assert.StartsWith("Нет прав", F(new ApiException(400, "forbidden")));
        // A failed provider check drops its detail, while invalid_voice_config passes its detail
        // through.
        Assert.Equal("Проверка подключения к провайдеру не пройдена.", F(new ApiException(502, "voice_check_failed", detail: "Bearer abc.def")));
        Assert.Equal("model missing", F(new ApiException(400, "invalid_voice_config", detail: "model missing")));
        Assert.Equal("Укажите URL.", F(new ArgumentException("Укажите URL.")));
        Assert.StartsWith("Не удалось связаться", F(new HttpRequestException()));
    }

    /// <summary>
    /// The saved record has source "db" by default; "env" marks an environment-managed URL.
    /// </summary>
    static VoiceConfigSnapshot Saved(string provider, string? url, string? source = "db") =>
        new(true, "configured", provider, provider, url, "m1", "en", null, true, "fp", source, AllowPrivateNetwork: true);

    [Fact]
    public void SameProviderAndEndpointComparesLexicalUrlAndEnvManagedGateway()
    {
        var custom = Saved("whisper_custom", "https://W/v1/");
        // Host case and a trailing slash are ignored, but a different port or provider is a
        // different endpoint.
        Assert.True(custom.SameProviderAndEndpoint(new("whisper_custom", "https://w/v1")));
        Assert.False(custom.SameProviderAndEndpoint(new("whisper_custom", "https://w:8443/v1")));
        Assert.False(custom.SameProviderAndEndpoint(new("aplovoice", "https://w/v1")));
        // For aplogate a saved null URL matches only a blank draft URL, and a saved URL never
        // matches a blank one.
        Assert.True(Saved("aplogate", null).SameProviderAndEndpoint(new("aplogate", "")));
        Assert.False(Saved("aplogate", null).SameProviderAndEndpoint(new("aplogate", "https://g")));
        Assert.False(Saved("aplogate", "https://g").SameProviderAndEndpoint(new("aplogate", " ")));
    }

    [Fact]
    public void DraftAndSecretTextUseSavedValuesOnlyForTheSavedProvider()
    {
        var saved = Saved("whisper_custom", "https://w/v1");
        // For its own provider the draft copies URL, model and language, leaves timeout and secret
        // null, and takes the private-network flag from the saved record.
        Assert.Equal(new VoiceProviderDraft("whisper_custom", "https://w/v1", "m1", "en", null, null, false, true), saved.ToDraft());
        // Another provider gets defaults instead: empty URL and model, "ru" and 60.
        Assert.Equal(new VoiceProviderDraft("aplovoice", "", "", "ru", 60), saved.ToDraft("aplovoice"));
        // An environment-managed URL is not copied into the draft.
        Assert.Equal("", Saved("aplogate", "https://g", "env").ToDraft().BaseUrl);
        // The key fingerprint is shown only for the saved provider; another provider reports no
        // token.
        Assert.StartsWith("Ключ сохранён (fp).", saved.SecretStatusText(VoiceProviderCatalog.WhisperCustom));
        Assert.StartsWith("Токен не задан.", saved.SecretStatusText(VoiceProviderCatalog.TelmedexVoice));
    }
}
