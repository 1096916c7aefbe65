/*
 * Translates the management server's rental endpoints into quote and instance models. Each public
 * method awaits one or two calls on the qs client and reads the returned JsonElement through
 * tolerant helpers. These helpers fall back to defaults instead of throwing on missing or mistyped
 * fields. GetQuoteAsync reads the rental config first and asks for a priced quote only when rental
 * is enabled and a profile id exists. Create, upgrade and delete throw before any request unless
 * the user has confirmed. Every method that returns a rental parses it through the public static
 * ParseInstance.
 */
namespace TalveLia.Core;

using System.Text.Json;

/// <summary>
/// Аренда сервера: вызовы к управляющему серверу (/api/v1/onboarding/rental* и
/// /api/v1/onboarding/rental/config). Учётные данные провайдера хранятся только
/// на управляющем сервере; клиенту выдаётся
/// только информация, достаточная для подтверждения заказа.
/// </summary>
public sealed class HttpManagedServerRentalAdapter : IManagedServerRentalAdapter
{
    private readonly ApiClient qs;

    /// <summary>
    /// Создаёт адаптер аренды сервера.
    /// </summary>
    /// <param name="client">Используемый клиент HTTP API.</param>
    public HttpManagedServerRentalAdapter(ApiClient client)
    {
        qs = client;
    }

    /// <summary>
    /// Получает значение, определяющее, настроен ли адаптер для аренды сервера.
    /// </summary>
    public bool IsConfigured => true;

    /// <summary>
    /// Получает короткое описание состояния или способа подключения адаптера.
    /// </summary>
    public string AdapterStatus => "Подключено к /api/v1/onboarding/rental* (Selectel kz-1 / kz-1a, учётные данные провайдера хранятся только на сервере).";

    /// <summary>
    /// Возвращает расчёт стоимости или ориентировочную цену аренды сервера.
    /// </summary>
    /// <param name="ct">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, результатом которой является <see cref="Task"/>.</returns>
    public async Task<ManagedServerQuote> GetQuoteAsync(CancellationToken ct = default)
    {
        // The config is the only request when rental is disabled or no usable profile is offered;
        // see the early return below.
        JsonElement config = await qs.RentalConfigAsync(ct);
        // Only a literal JSON true enables rental; a missing field, false, or the string "true"
        // all leave it off.
        bool enabled = config.TryGetProperty("enabled", out JsonElement en) && en.ValueKind == JsonValueKind.True;
        string defaultRegion = ReadStr(config, "default_region") ?? "kz-1";
        string defaultSegment = ReadStr(config, "default_segment") ?? "kz-1a";
        int? ttlMin = ReadInt(config, "demo_ttl_minutes");
        // Each notice falls back to the built-in text exposed by a quote assembled from fixed
        // defaults, so a config without notices still carries full warnings; the priced quote can
        // override all three notices again further down.
        string stopNotice = ReadStr(config, "stop_billing_notice") ?? new ManagedServerQuote(
            "Алматы (Selectel kz-1 / kz-1a)", "kz-1", "kz-1a", "", "", "Selectel — управляемая ВМ",
            "Минимальная конфигурация (уточняется сервисом аренды)", null, null, true, true, false,
            "https://key.service.example",
            "Модель оплаты Selectel — pay-as-you-go с почасовым списанием. Выключение ВМ НЕ останавливает биллинг: по окончании демо ВМ, диски, публичный IP и сетевые ресурсы удаляются полностью.",
            "Жёсткий spend cap провайдером не заявляется; контроль расходов обеспечивается TTL, квотами активных демо и показом ориентировочной стоимости до создания.",
            "Аренда включает только ВМ и сервер TalveLia. Бесплатных ИИ-агентов в аренде нет: для работы Kimi, Codex, Antigravity и Claude требуются собственный вход, подписка или API-ключ.").StopBillingNotice;
        string spendNotice = ReadStr(config, "spend_cap_notice") ?? new ManagedServerQuote(
            "Алматы (Selectel kz-1 / kz-1a)", "kz-1", "kz-1a", "", "", "Selectel — управляемая ВМ",
            "Минимальная конфигурация (уточняется сервисом аренды)", null, null, true, true, false,
            "https://key.service.example",
            "Модель оплаты Selectel — pay-as-you-go с почасовым списанием. Выключение ВМ НЕ останавливает биллинг: по окончании демо ВМ, диски, публичный IP и сетевые ресурсы удаляются полностью.",
            "Жёсткий spend cap провайдером не заявляется; контроль расходов обеспечивается TTL, квотами активных демо и показом ориентировочной стоимости до создания.",
            "Аренда включает только ВМ и сервер TalveLia. Бесплатных ИИ-агентов в аренде нет: для работы Kimi, Codex, Antigravity и Claude требуются собственный вход, подписка или API-ключ.").SpendCapNotice;
        string agentNotice = ReadStr(config, "agent_billing_notice") ?? new ManagedServerQuote(
            "Алматы (Selectel kz-1 / kz-1a)", "kz-1", "kz-1a", "", "", "Selectel — управляемая ВМ",
            "Минимальная конфигурация (уточняется сервисом аренды)", null, null, true, true, false,
            "https://key.service.example",
            "Модель оплаты Selectel — pay-as-you-go с почасовым списанием. Выключение ВМ НЕ останавливает биллинг: по окончании демо ВМ, диски, публичный IP и сетевые ресурсы удаляются полностью.",
            "Жёсткий spend cap провайдером не заявляется; контроль расходов обеспечивается TTL, квотами активных демо и показом ориентировочной стоимости до создания.",
            "Аренда включает только ВМ и сервер TalveLia. Бесплатных ИИ-агентов в аренде нет: для работы Kimi, Codex, Antigravity и Claude требуются собственный вход, подписка или API-ключ.").AgentNotice;

        // Login counts as required unless the config holds a literal false: a missing or
        // non-boolean value means required, which is the opposite default to the two flags below.
        bool loginReq = !config.TryGetProperty("account_login_required", out JsonElement loginEl) || loginEl.ValueKind != JsonValueKind.False;
        bool bound = config.TryGetProperty("account_bound", out JsonElement boundEl) && boundEl.ValueKind == JsonValueKind.True;
        bool permEnabled = config.TryGetProperty("permanent_upgrade_enabled", out JsonElement permEl) && permEl.ValueKind == JsonValueKind.True;

        // Выбираем конфигурацию: первый доступный профиль.
        string profileId = "";
        string configSummary = "Минимальная конфигурация";
        string? priceQuote = null;
        // Only the first profile is used; with no array, an empty one, or a first profile without
        // a string id, profileId stays empty and the early return follows.
        if (config.TryGetProperty("profiles", out JsonElement profiles)
            && profiles.ValueKind == JsonValueKind.Array
            && profiles.GetArrayLength() > 0)
        {
            JsonElement first = profiles[0];
            profileId = ReadStr(first, "id") ?? "";
            // A label wins over the computed summary, e.g. { vcpus: 2, ram_mb: 4096, disk_gb: 20 }
            // without a label becomes "2 vCPU / 4 ГБ ОЗУ / 20 ГБ SSD".
            configSummary = ReadStr(first, "label") ?? FormatConfig(first);
            priceQuote = FormatHourly(first);
        }

        // Returns a quote built from the config alone with an empty quote id; the TTL becomes null
        // when it is missing or not positive, e.g. demo_ttl_minutes 0 or -5.
        if (!enabled || string.IsNullOrEmpty(profileId))
        {
            return new ManagedServerQuote(
                $"Алматы ({defaultRegion} / {defaultSegment})",
                defaultRegion,
                defaultSegment,
                profileId,
                "",
                "Selectel — управляемая ВМ",
                configSummary,
                priceQuote,
                ttlMin is > 0 ? TimeSpan.FromMinutes(ttlMin.Value) : null,
                permEnabled,
                loginReq, bound,
                "https://key.service.example",
                stopNotice, spendNotice, agentNotice);
        }

        // Quote values win over config values field by field: TTL, price, configuration label,
        // region, segment and each notice fall back to the config-derived value only when the
        // quote lacks that field.
        JsonElement quote = await qs.CreateRentalQuoteAsync(profileId, defaultRegion, defaultSegment, ct);
        string quoteId = ReadStr(quote, "quote_id") ?? "";
        int? resolvedTtl = ReadInt(quote, "demo_ttl_minutes") ?? ttlMin;
        // FormatQuotePrice returns null when there is no hourly cost, so a quote that carries only
        // a total keeps the hourly price taken from the config profile.
        string? resolvedPrice = FormatQuotePrice(quote) ?? priceQuote;
        string resolvedConfig = quote.TryGetProperty("profile", out JsonElement prof) && prof.ValueKind == JsonValueKind.Object
            ? (ReadStr(prof, "label") ?? FormatConfig(prof))
            : configSummary;

        return new ManagedServerQuote(
            $"Алматы ({ReadStr(quote, "region") ?? defaultRegion} / {ReadStr(quote, "segment") ?? defaultSegment})",
            ReadStr(quote, "region") ?? defaultRegion,
            ReadStr(quote, "segment") ?? defaultSegment,
            profileId,
            quoteId,
            "Selectel — управляемая ВМ",
            resolvedConfig,
            resolvedPrice,
            resolvedTtl is > 0 ? TimeSpan.FromMinutes(resolvedTtl.Value) : null,
            permEnabled,
            loginReq, bound,
            "https://key.service.example",
            ReadStr(quote, "stop_billing_notice") ?? stopNotice,
            ReadStr(quote, "spend_cap_notice") ?? spendNotice,
            ReadStr(quote, "agent_billing_notice") ?? agentNotice);
    }

    /// <summary>
    /// Создаёт запись или ресурс и возвращает подтверждённый серверный объект.
    /// </summary>
    /// <param name="confirmation">Подтверждение операции пользователем.</param>
    /// <param name="ct">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, результатом которой является <see cref="Task"/>.</returns>
    public async Task<ManagedServerInstance> CreateAsync(ManagedRentalConfirmation confirmation, CancellationToken ct = default)
    {
        // Throws before any request, so the create call is never sent without a confirmation
        // object marked as confirmed by the user.
        if (confirmation is null || confirmation.ConfirmedByUser is false)
        {
            throw new InvalidOperationException("Создание сервера возможно только после явного подтверждения стоимости, TTL и удаления по истечении срока.");
        }

        JsonElement root = await qs.CreateRentalAsync(confirmation, ct);
        return ParseInstance(root);
    }

    /// <summary>
    /// Возвращает текущий статус аренды сервера.
    /// </summary>
    /// <param name="instanceId">Идентификатор созданного или выбранного арендованного сервера.</param>
    /// <param name="ct">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, результатом которой является <see cref="Task"/>.</returns>
    public async Task<ManagedServerInstance> GetStatusAsync(string instanceId, CancellationToken ct = default)
    {
        JsonElement root = await qs.GetRentalAsync(instanceId, ct);
        return ParseInstance(root);
    }

    /// <summary>
    /// Получает токен владельца арендованного сервера.
    /// </summary>
    public async Task<RentalClaimedToken> ClaimOwnerTokenAsync(string instanceId, CancellationToken ct = default)
    {
        JsonElement root = await qs.ClaimRentalTokenAsync(instanceId, ct);
        return new RentalClaimedToken(
            ReadStr(root, "url") ?? "",
            ReadStr(root, "token") ?? "",
            ReadStr(root, "token_id") ?? "");
    }

    /// <summary>
    /// Переводит аренду сервера в постоянную после явного подтверждения.
    /// </summary>
    /// <param name="instanceId">Идентификатор созданного или выбранного арендованного сервера.</param>
    /// <param name="explicitConfirmation">Подтверждение пользователем.</param>
    /// <param name="ct">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, результатом которой является <see cref="Task"/>.</returns>
    public async Task<ManagedServerInstance> UpgradeToPermanentAsync(string instanceId, bool explicitConfirmation, CancellationToken ct = default)
    {
        if (!explicitConfirmation)
        {
            throw new InvalidOperationException("Переход на постоянную аренду требует явного подтверждения.");
        }

        // Each call generates a fresh 32-hex-digit Guid string, so two calls never send the same
        // value.
        JsonElement root = await qs.UpgradeRentalPermanentAsync(instanceId, Guid.NewGuid().ToString("N"), true, ct);
        return ParseInstance(root);
    }

    /// <summary>
    /// Создаёт запрос на удаление сервера после явного подтверждения.
    /// </summary>
    /// <param name="instanceId">Идентификатор созданного или выбранного арендованного сервера.</param>
    /// <param name="explicitConfirmation">Подтверждение пользователем.</param>
    /// <param name="ct">Токен отмены асинхронной операции.</param>
    /// <returns>Задача, результатом которой является <see cref="Task"/>.</returns>
    public async Task<ManagedServerInstance> RequestDeleteAsync(string instanceId, bool explicitConfirmation, CancellationToken ct = default)
    {
        if (!explicitConfirmation)
        {
            throw new InvalidOperationException("Удаление сервера требует явного подтверждения.");
        }

        JsonElement root = await qs.DeleteRentalAsync(instanceId, ct);
        return ParseInstance(root);
    }

    /// <summary>
    /// Builds the instance shown to the user from one rental payload; missing fields fall back to
    /// an empty id, the demo tier, the default region and segment, and the minimal configuration
    /// label.
    /// </summary>
    public static ManagedServerInstance ParseInstance(JsonElement root)
    {
        string id = ReadStr(root, "rental_id") ?? "";
        ManagedRentalStatus status = ManagedRentalStatusInfo.ParseWireStatus(ReadStr(root, "state"));
        string tier = ReadStr(root, "tier") ?? "demo";
        // Only the tier "permanent", in any letter case, maps to Permanent; an unknown or missing
        // tier is treated as demo.
        ManagedRentalPlanMode mode = string.Equals(tier, "permanent", StringComparison.OrdinalIgnoreCase)
            ? ManagedRentalPlanMode.Permanent
            : ManagedRentalPlanMode.Demo;
        string region = ReadStr(root, "region") ?? "kz-1";
        string segment = ReadStr(root, "segment") ?? "kz-1a";
        string config = root.TryGetProperty("configuration", out JsonElement cfg) && cfg.ValueKind == JsonValueKind.Object
            ? (ReadStr(cfg, "label") ?? FormatConfig(cfg))
            : "Минимальная конфигурация";
        // The price comes only from a pricing object; a pricing value of any other JSON kind
        // yields null rather than an error.
        string? price = root.TryGetProperty("pricing", out JsonElement pricing) && pricing.ValueKind == JsonValueKind.Object
            ? FormatQuotePrice(pricing)
            : null;
        DateTimeOffset? expires = null;
        // expires_at is read as Unix seconds and may be fractional; a string, a missing value or a
        // non-finite number leaves the expiry null.
        if (root.TryGetProperty("expires_at", out JsonElement exp)
            && exp.ValueKind == JsonValueKind.Number
            && exp.TryGetDouble(out double epoch)
            && double.IsFinite(epoch))
        {
            expires = DateTimeOffset.UnixEpoch.AddSeconds(epoch);
        }
        bool tokenClaimable = root.TryGetProperty("owner_token_claimable", out JsonElement claimable)
            && claimable.ValueKind == JsonValueKind.True;
        bool cleanupAlert = root.TryGetProperty("cleanup_alert", out JsonElement alert)
            && alert.ValueKind == JsonValueKind.True;
        return new ManagedServerInstance(
            id,
            status,
            mode,
            $"Алматы ({region} / {segment})",
            config,
            price,
            null,
            expires,
            ReadStr(root, "server_url"),
            ReadStr(root, "error_message"),
            segment,
            ReadStr(root, "install_step"),
            tokenClaimable,
            cleanupAlert);
    }

    /// <summary>
    /// Returns null for a missing property and for any non-string kind, so a numeric value such as
    /// 42 reads as absent.
    /// </summary>
    private static string? ReadStr(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only numbers that fit Int32 exactly are read; 2.5 or 3000000000 give null, which callers
    /// replace with their defaults.
    /// </summary>
    private static int? ReadInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int v)
            ? v
            : null;

    private static double? ReadDouble(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double v) && double.IsFinite(v)
            ? v
            : null;

    /// <summary>
    /// Falls back to the minimal label only when both vCPU and RAM are absent or non-positive; a
    /// disk size alone never triggers the fallback.
    /// </summary>
    private static string FormatConfig(JsonElement obj)
    {
        int vcpus = ReadInt(obj, "vcpus") ?? 0;
        int ramMb = ReadInt(obj, "ram_mb") ?? 0;
        int disk = ReadInt(obj, "disk_gb") ?? 0;
        if (vcpus <= 0 && ramMb <= 0)
        {
            return "Минимальная конфигурация";
        }

        // RAM is shown in whole gigabytes using integer division, floored at 1: 512 MB shows as 1
        // ГБ and 3072 MB as 3 ГБ.
        return $"{vcpus} vCPU / {Math.Max(1, ramMb / 1024)} ГБ ОЗУ / {disk} ГБ SSD";
    }

    private static string? FormatHourly(JsonElement obj)
    {
        // Formats with up to two decimals in invariant culture, so 1.234 becomes "≈ 1.23 RUB/час"
        // and 2 becomes "≈ 2 RUB/час"; RUB is used when the currency is missing.
        double? hourly = ReadDouble(obj, "estimated_hourly_cost");
        if (hourly is null)
        {
            return null;
        }

        string currency = ReadStr(obj, "currency") ?? "RUB";
        return $"≈ {hourly.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {currency}/час";
    }

    private static string? FormatQuotePrice(JsonElement obj)
    {
        double? hourly = ReadDouble(obj, "estimated_hourly_cost");
        double? total = ReadDouble(obj, "estimated_total_cost");
        string currency = ReadStr(obj, "currency") ?? "RUB";
        // With both costs the demo total is appended, e.g. hourly 1.5 and total 36 give "≈ 1.5
        // RUB/час (демо ≈ 36 RUB)"; a total without an hourly cost yields null.
        if (hourly is not null && total is not null)
        {
            return $"≈ {hourly.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {currency}/час (демо ≈ {total.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {currency})";
        }

        return hourly is not null
            ? $"≈ {hourly.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} {currency}/час"
            : null;
    }
}
