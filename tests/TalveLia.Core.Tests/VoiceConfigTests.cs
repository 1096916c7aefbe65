using System.Text.Json;
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public class VoiceConfigTests
{
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void ParseSnapshotReadsAliasesAndSanitizesFingerprint()
    {
        var s = VoiceConfigContract.ParseSnapshot(J($$"""
            {"configured":true,"provider":"OpenAI","url":"https://w/v1","model":"m","timeout_s":"x",
             "timeout_sec":12.5,"key_fingerprint":" {{new string('f', 40)}} ","source":"db"}
            """));
        Assert.Equal(("configured", "whisper_custom", "OpenAI", "https://w/v1", 12), (s.State, s.Provider, s.RawProvider, s.BaseUrl, s.TimeoutSeconds));
        Assert.Equal((new string('f', 32), true, false), (s.SecretFingerprint, s.HasSecret, s.EnvManagedBaseUrl));
    }

    [Fact]
    public void ParseSnapshotDerivesStateSecretAndEnvManagedGateway()
    {
        var s = VoiceConfigContract.ParseSnapshot(J("""{"provider":"APLOGATE","has_secret":false,"fingerprint":"ab"}"""));
        Assert.Equal(("not_configured", "aplogate", false, true), (s.State, s.Provider, s.HasSecret, s.EnvManagedBaseUrl));
        Assert.Equal("Custom", VoiceConfigContract.NormalizeServerProvider(" Custom "));
        Assert.Null(VoiceConfigContract.NormalizeServerProvider(" "));
        Assert.Throws<InvalidDataException>(() => VoiceConfigContract.ParseSnapshot(J("[]")));
    }

    [Theory]
    [InlineData("aplogate", "", "whisper-1", null, null, "k1", false, true, null,
        """{"provider":"aplogate","model":"whisper-1","api_key":"k1","allow_private_network":true}""")]
    [InlineData("cloudru", "https://c/v1", "", "", 30, null, true, true, false,
        """{"provider":"cloudru","base_url":"https://c/v1","language":"","timeout_s":30,"check":false}""")]
    [InlineData("whisper_custom", "https://w", "whisper-1", "ru", null, null, true, false, true,
        """{"provider":"whisper_custom","base_url":"https://w","model":"whisper-1","language":"ru","api_key":"","check":true}""")]
    [InlineData("aplovoice", "http://asr", "", "ru", 60, "tok", false, true, null,
        """{"provider":"aplovoice","base_url":"http://asr","language":"ru","timeout":60,"token":"tok","allow_private_network":true}""")]
    [InlineData("aplovoice", "http://asr", "", null, null, null, true, false, null,
        """{"provider":"aplovoice","base_url":"http://asr","token":""}""")]
    [InlineData("other", "https://x", "m", "ru", 5, "zz9", false, true, null, """{"provider":"other"}""")]
    public void PayloadCarriesOnlyTheProviderFields(string provider, string url, string model, string? language,
        int? timeout, string? secret, bool clear, bool lan, bool? check, string expected)
    {
        var draft = new VoiceProviderDraft(provider, url, model, language, timeout, secret, clear, lan);
        var payload = check is { } c ? VoiceConfigContract.BuildPutPayload(draft, c) : VoiceConfigContract.BuildTestPayload(draft);
        Assert.Equal(expected, JsonSerializer.Serialize(payload));
        if (secret is not null) Assert.DoesNotContain(secret, draft.ToString());
    }

    [Fact]
    public void TestResponseDropsSecretLookingMessages()
    {
        var failed = VoiceConfigContract.ParseTestResponse(J("""{"ok":false,"checked":true,"message":"bad api_key=sk-123"}"""));
        Assert.Equal((false, "Проверка подключения не пройдена."), (failed.Ok, failed.Message));
        var ok = VoiceConfigContract.ParseTestResponse(J("""{"checked":true,"detail":" fine\n","latency_ms":42}"""));
        Assert.Equal((true, "fine", 42), (ok.Ok, ok.Message, ok.LatencyMs));
        Assert.True(VoiceConfigContract.ParseTestResponse(J("null")).Ok);
    }

    [Fact]
    public void FormatErrorMapsStatusCodeAndSanitizedDetail()
    {
        (Exception, string)[] cases =
        [
            (new ApiException(401, "forbidden"), "Сервер отклонил API-токен профиля."),
            (new ApiException(400, "forbidden"), "Нет прав на изменение настроек голосового ввода на этом сервере (требуются права администратора)."),
            (new ApiException(429, null), "Слишком много запросов настройки голоса. Повторите через минуту."),
            (new ApiException(502, "voice_check_failed", detail: "Bearer abc.def"), "Проверка подключения к провайдеру не пройдена."),
            (new ApiException(400, "invalid_voice_config", detail: "model missing"), "model missing"),
            (new ArgumentException("Укажите URL."), "Укажите URL."),
            (new OperationCanceledException(), "Проверка отменена."),
            (new HttpRequestException(), "Не удалось связаться с сервером. Проверьте подключение и повторите попытку."),
        ];
        foreach (var (error, text) in cases) Assert.Equal(text, VoiceConfigContract.FormatError(error));
    }

    static VoiceConfigSnapshot Saved(string provider, string? url, string? source = "db") =>
        new(true, "configured", provider, provider, url, "m1", "en", null, true, "fp", source, AllowPrivateNetwork: true);

    [Fact]
    public void SameProviderAndEndpointComparesLexicalUrlAndEnvManagedGateway()
    {
        var custom = Saved("whisper_custom", "https://W/v1/");
        Assert.True(custom.SameProviderAndEndpoint(new("whisper_custom", "https://w/v1")));
        Assert.False(custom.SameProviderAndEndpoint(new("whisper_custom", "https://w:8443/v1")));
        Assert.False(custom.SameProviderAndEndpoint(new("aplovoice", "https://w/v1")));
        var envGate = Saved("aplogate", null);
        Assert.True(envGate.SameProviderAndEndpoint(new("aplogate", "")));
        Assert.False(envGate.SameProviderAndEndpoint(new("aplogate", "https://g")));
        Assert.False(Saved("aplogate", "https://g").SameProviderAndEndpoint(new("aplogate", " ")));
        Assert.False(VoiceConfigSnapshot.SameEndpointUrl("not a url", "Not a url"));
    }

    [Fact]
    public void ToDraftKeepsSavedValuesOnlyForTheSavedProvider()
    {
        var saved = Saved("whisper_custom", "https://w/v1");
        Assert.Equal(new VoiceProviderDraft("whisper_custom", "https://w/v1", "m1", "en", null, null, false, true), saved.ToDraft());
        Assert.Equal(new VoiceProviderDraft("aplovoice", "", "", "ru", 60), saved.ToDraft("aplovoice"));
        Assert.Equal("", Saved("aplogate", "https://g", "env").ToDraft().BaseUrl);
        Assert.Equal(VoiceProviderCatalog.DefaultDraft("nope"), VoiceConfigSnapshot.Empty.ToDraft());
    }

    [Fact]
    public void SecretStatusReportsStoredSecretOnlyForConfiguredProvider()
    {
        var saved = Saved("aplovoice", "http://asr");
        Assert.StartsWith("Токен сохранён (fp).", saved.SecretStatusText(VoiceProviderCatalog.TelmedexVoice));
        Assert.StartsWith("Ключ сохранён (скрыт).", (saved with { Provider = "cloudru", SecretFingerprint = " " }).SecretStatusText(VoiceProviderCatalog.CloudRu));
        Assert.StartsWith("Ключ не задан.", saved.SecretStatusText(VoiceProviderCatalog.CloudRu));
    }
}
