// Адаптер будущего сервиса аренды серверов (TelmedexKey control-plane).
// ЯВНО заявленное состояние: НЕ настроен; никаких заглушек «как будто
// подключено» и никаких фиктивных ссылок — каждый вызов честно
// отвечает IsConfigured=false и реальной реализации не выполняет.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalveLia.Core;

/// <summary>Сервер аренды (только метаданные и токен владельца).</summary>
public sealed record ManagedServerInstance(
    string InstanceId,
    ManagedRentalStatus Status,
    ManagedRentalPlanMode PlanMode,
    string Region,
    string ConfigSummary,
    string? PriceQuote = null,
    TimeSpan? AdminTtl = null,
    DateTimeOffset? ExpiresAtUtc = null,
    string? ServerUrl = null,
    string? ErrorMessage = null,
    string Segment = "kz-1a",
    string? InstallStep = null,
    bool OwnerTokenClaimable = false,
    bool CleanupAlert = false)
{
    /// <summary>Оставшееся время Demo TTL (для Permanent — <see langword="null"/>).</summary>
    public TimeSpan? Remaining(DateTimeOffset nowUtc)
    {
        // Returns null for a Permanent plan or when no expiry is set; callers treat null as "no
        // countdown", not as zero.
        if (this.PlanMode == ManagedRentalPlanMode.Permanent || this.ExpiresAtUtc is null)
        {
            return null;
        }
        // Example: expiry 12:00 and now 11:30 gives 30 min; now 12:10 gives minus 10 min, which
        // the next line clamps to zero, so the result is never negative.
        var left = this.ExpiresAtUtc.Value - nowUtc;
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    /// <summary>
    /// Человекочитаемый обратный отсчёт (Demo TTL).
    /// </summary>
    public string FormatCountdown(DateTimeOffset nowUtc)
    {
        // Order matters: the Permanent check comes first, so a permanent instance shows its fixed
        // label even if it carries an expiry or an AdminTtl.
        if (this.PlanMode == ManagedRentalPlanMode.Permanent)
        {
            return "Постоянная аренда";
        }
        if (this.ExpiresAtUtc is null)
        {
            // With no expiry yet but a TTL set, the full configured duration is shown instead of a
            // live countdown.
            if (this.AdminTtl is not null)
            {
                return "Демо-срок: " + ManagedServerQuote.FormatDuration(this.AdminTtl.Value);
            }
            return "Срок демо задаётся администратором";
        }
        // Remaining cannot be null here, because Permanent and a missing expiry were handled
        // above; the fallback only keeps the type non-nullable.
        var left = this.Remaining(nowUtc) ?? TimeSpan.Zero;
        if (left <= TimeSpan.Zero)
        {
            return "Срок демо истёк";
        }
        // The cast truncates whole days, and Hours is the remainder within the day. Example: 1 day
        // 2 h 5 min 40 s gives "Осталось 1 д 2 ч 5 мин", with seconds dropped at this scale.
        if (left.TotalDays >= 1)
        {
            return $"Осталось {(int)left.TotalDays} д {left.Hours} ч {left.Minutes} мин";
        }
        // Example: 3 h 4 min 5 s has TotalHours 3.07, giving "Осталось 3 ч 4 мин 5 с"; under one
        // hour only minutes and seconds remain.
        if (left.TotalHours >= 1)
        {
            return $"Осталось {(int)left.TotalHours} ч {left.Minutes} мин {left.Seconds} с";
        }
        return $"Осталось {left.Minutes} мин {left.Seconds} с";
    }

    /// <summary>
    /// Status is printed as its wire id rather than the enum name, and the URL, error and token
    /// fields are left out of the text.
    /// </summary>
    public override string ToString() =>
        $"ManagedServerInstance(id={this.InstanceId}, status={ManagedRentalStatusInfo.ToWireId(this.Status)}, plan={this.PlanMode}, region={this.Region})";
}

/// <summary>Разовый owner-токен (сырое значение только для secret-store).</summary>
public sealed record RentalClaimedToken(
    string Url,
    string Token,
    string TokenId)
{
    // Сырой токен исключён из ToString, чтобы не попадать в telemetry/лог.
    public override string ToString() => $"RentalClaimedToken(url={this.Url}, token=<hidden>, token_id={this.TokenId})";
}

/// <summary>
/// Carries the user's consent flags together with the parameters of the rental request.
/// </summary>
public sealed record ManagedRentalConfirmation(
    bool ConfirmCostAndTtl,
    bool ConfirmDeleteOnExpiry,
    ManagedRentalPlanMode RequestedMode,
    string Region,
    string ConfigSummary,
    string QuoteId = "",
    string RequestId = "",
    string Company = "Мой демо-сервер",
    string HttpsMode = "sslip")
{
    /// <summary>
    /// Both flags must be true; if either is false the request counts as unconfirmed and
    /// CreateAsync rejects it.
    /// </summary>
    public bool ConfirmedByUser => this.ConfirmCostAndTtl && this.ConfirmDeleteOnExpiry;
}

/// <summary>
/// Reports itself as not configured, returns a fixed quote and throws InvalidOperationException
/// from every other operation.
/// </summary>
public sealed class PendingManagedServerRentalAdapter : IManagedServerRentalAdapter
{
    /// <summary>
    /// Constant false, so callers can check this before calling any method that throws.
    /// </summary>
    public bool IsConfigured => false;
    public string AdapterStatus =>
        "Адаптер аренды Selectel (Алматы kz-1 / kz-1a) ожидает подключения control-plane (TelmedexKey). Реальное создание и удаление ВМ не выполняются.";

    /// <summary>
    /// Completed synchronously with fixed text. Price and TTL are null because no real values are
    /// available, so the UI has to handle both as missing.
    /// </summary>
    public Task<ManagedServerQuote> GetQuoteAsync(CancellationToken ct = default) =>
        Task.FromResult(new ManagedServerQuote(
            Region: "Алматы (Selectel kz-1 / kz-1a)",
            RegionCode: "kz-1",
            Segment: "kz-1a",
            ProviderLabel: "Selectel — управляемая ВМ",
            ConfigSummary: "Минимальная конфигурация (уточняется сервисом аренды)",
            PriceQuote: null,
            DemoTtl: null,
            StopBillingNotice: "Модель оплаты Selectel — pay-as-you-go с почасовым списанием. Выключение ВМ НЕ останавливает биллинг: по окончании демо ВМ, диски, публичный IP и сетевые ресурсы удаляются полностью.",
            SpendCapNotice: "Жёсткий spend cap провайдером не заявляется; контроль расходов обеспечивается TTL, квотами активных демо и показом ориентировочной стоимости до создания.",
            AgentNotice: "Аренда включает только ВМ и сервер TalveLia. Бесплатных ИИ-агентов в аренде нет: для работы Kimi, Codex, Antigravity и Claude требуются собственный вход, подписка или API-ключ."));

    public Task<ManagedServerInstance> CreateAsync(ManagedRentalConfirmation confirmation, CancellationToken ct = default)
    {
        // Consent is checked first, so a null or unconfirmed request gets its own message before
        // the generic not-connected error.
        if (confirmation is null || !confirmation.ConfirmedByUser)
        {
            throw new InvalidOperationException(
                "Создание сервера возможно только после явного подтверждения стоимости, TTL и удаления по истечении срока.");
        }
        throw new InvalidOperationException(
            "Сервис аренды серверов ещё не подключён в этой сборке. Реальные запросы создания не выполняются.");
    }

    /// <summary>
    /// The throw happens at call time rather than inside a returned Task, so it surfaces at the
    /// call itself and not only when the task is awaited.
    /// </summary>
    public Task<ManagedServerInstance> GetStatusAsync(string instanceId, CancellationToken ct = default) =>
        throw new InvalidOperationException("Сервис аренды серверов ещё не подключён в этой сборке.");

    public Task<RentalClaimedToken> ClaimOwnerTokenAsync(string instanceId, CancellationToken ct = default) =>
        throw new InvalidOperationException("Сервис аренды серверов ещё не подключён в этой сборке.");

    public Task<ManagedServerInstance> UpgradeToPermanentAsync(string instanceId, bool explicitConfirmation, CancellationToken ct = default)
    {
        // As in CreateAsync, a missing confirmation is reported before the not-connected error.
        if (!explicitConfirmation)
        {
            throw new InvalidOperationException("Переход на постоянную аренду требует явного подтверждения.");
        }
        throw new InvalidOperationException("Сервис аренды серверов ещё не подключён в этой сборке.");
    }

    public Task<ManagedServerInstance> RequestDeleteAsync(string instanceId, bool explicitConfirmation, CancellationToken ct = default)
    {
        // Deletion follows the same order: the confirmation is checked first, and even a confirmed
        // request then throws.
        if (!explicitConfirmation)
        {
            throw new InvalidOperationException("Удаление сервера требует явного подтверждения.");
        }
        throw new InvalidOperationException("Сервис аренды серверов ещё не подключён в этой сборке.");
    }
}
