namespace TalveLia.Core;

/// <summary>
/// Чистая модель UX/состояний аренды, отделённая от фактического вызова
/// провайдера. Позволяет проверить явное подтверждение TTL/стоимости,
/// идемпотентность повторного создания и отсутствие скрытого перехода на
/// постоянный тариф.
/// </summary>
public sealed class ManagedRentalStateMachine
{
    /// <summary>
    /// These three fields together identify the pending create. The key is reused only while the
    /// quote id and the mode stay the same.
    /// </summary>
    private string? pendingRequestId;
    private string? pendingQuoteId;
    private ManagedRentalPlanMode? pendingMode;

    /// <summary>
    /// Получает ориентировочный расчёт стоимости, загруженный до создания сервера.
    /// </summary>
    public ManagedServerQuote? Quote { get; private set; }

    /// <summary>
    /// Получает текущий серверный экземпляр аренды или <see langword="null"/>, если сервер ещё не создан.
    /// </summary>
    public ManagedServerInstance? Instance { get; private set; }

    /// <summary>
    /// Получает текущее состояние жизненного цикла, отображаемое в интерфейсе.
    /// </summary>
    public ManagedRentalStatus Status { get; private set; }

    /// <summary>
    /// Получает текст последней ошибки аренды, если операция завершилась неуспешно.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Получает идентификатор запроса, ожидающего подтверждения создания сервера.
    /// </summary>
    public string? PendingRequestId => pendingRequestId;

    /// <summary>
    /// Применяет загруженный расчёт стоимости и сбрасывает незавершённый запрос на создание.
    /// </summary>
    /// <param name="quote">Расчёт стоимости аренды, отображаемый пользователю до создания сервера.</param>
    public void SetQuote(ManagedServerQuote quote)
    {
        ArgumentNullException.ThrowIfNull(quote);
        // A quote with a different id drops the pending key, so the next create gets a fresh one.
        // Reapplying the same quote keeps the key, and two empty quote ids count as the same.
        if (!string.Equals(Quote?.QuoteId, quote.QuoteId, StringComparison.Ordinal))
        {
            pendingRequestId = null;
            pendingQuoteId = null;
            pendingMode = null;
        }
        Quote = quote;
        LastError = null;
        // Only the pre-creation and error states move to QuoteReady. A quote refresh during
        // provisioning or while running keeps the current status.
        if (Status is ManagedRentalStatus.Idle or ManagedRentalStatus.QuoteReady or ManagedRentalStatus.Error)
        {
            Status = ManagedRentalStatus.QuoteReady;
        }
    }

    /// <summary>
    /// Формирует подтверждение создания сервера и заполняет требуемые пользователем флаги согласия.
    /// Идентификатор запроса сохраняется локально до ответа сервера, чтобы повторное
    /// подтверждение не вызывало случайного создания второго сервера.
    /// </summary>
    /// <param name="confirmCostAndTtl">Подтверждение ориентировочной стоимости и TTL.</param>
    /// <param name="confirmDeleteOnExpiry">Подтверждение удаления сервера после окончания TTL.</param>
    /// <param name="mode">Режим аренды.</param>
    public ManagedRentalConfirmation BeginCreate(
        bool confirmCostAndTtl,
        bool confirmDeleteOnExpiry,
        ManagedRentalPlanMode mode = ManagedRentalPlanMode.Demo)
    {
        if (confirmCostAndTtl is false || confirmDeleteOnExpiry is false)
        {
            throw new InvalidOperationException("Для создания сервера необходимы оба явных подтверждения: стоимость/TTL и удаление по истечении срока.");
        }
        if (Quote is null)
        {
            throw new InvalidOperationException("Сначала загрузите параметры и условия аренды.");
        }

        // A repeated confirm for the same quote and mode reuses the key, so a retry after a lost
        // response sends the same key. A changed quote id or mode gets a new key.
        if (string.IsNullOrEmpty(pendingRequestId)
            || !string.Equals(pendingQuoteId, Quote.QuoteId, StringComparison.Ordinal)
            || pendingMode != mode)
        {
            pendingRequestId = Guid.NewGuid().ToString("N");
            pendingQuoteId = Quote.QuoteId;
            pendingMode = mode;
        }

        LastError = null;
        // Status becomes Provisioning before any server call. The outcome has to come back through
        // ApplyInstanceUpdate or Fail.
        Status = ManagedRentalStatus.Provisioning;
        // Both delete flags are sent as true because both confirmations were checked above.
        return new ManagedRentalConfirmation(
            ConfirmCostAndTtl: true,
            ConfirmDeleteOnExpiry: true,
            RequestedMode: mode,
            Region: Quote.Region,
            ConfigSummary: Quote.ConfigSummary,
            QuoteId: Quote.QuoteId,
            RequestId: pendingRequestId,
            Company: "Мой демо-сервер",
            HttpsMode: "sslip");
    }

    /// <summary>
    /// Применяет обновлённое состояние серверного экземпляра и сбрасывает локально ожидающий запрос после успешного ответа.
    /// </summary>
    /// <param name="next">Обновлённое состояние экземпляра аренды, полученное от сервера.</param>
    public void ApplyInstanceUpdate(ManagedServerInstance next)
    {
        Instance = next ?? throw new ArgumentNullException(nameof(next));
        Status = next.Status;
        LastError = next.Status == ManagedRentalStatus.Error ? next.ErrorMessage : null;
        // The pending key is cleared only when the server returned an instance id and no error. An
        // error response keeps the key, so a retry reuses it.
        if (!string.IsNullOrWhiteSpace(next.InstanceId)
            && next.Status != ManagedRentalStatus.Error)
        {
            pendingRequestId = null;
            pendingQuoteId = null;
            pendingMode = null;
        }
    }

    /// <summary>
    /// Гарантирует, что переход с демо на постоянную аренду возможен только
    /// после отдельного явного подтверждения и только для работающего демо-сервера.
    /// </summary>
    /// <param name="explicitUserConfirmation">Явное подтверждение постоянной аренды.</param>
    public void RequireUpgradeConfirmation(bool explicitUserConfirmation)
    {
        if (!explicitUserConfirmation)
        {
            throw new InvalidOperationException("Переход на постоянную аренду требует явного подтверждения.");
        }

        if (Instance is null || Status is not (ManagedRentalStatus.Ready or ManagedRentalStatus.Expiring))
        {
            throw new InvalidOperationException("Переход на постоянную аренду доступен только для работающего демо-сервера.");
        }

        if (Instance.PlanMode == ManagedRentalPlanMode.Permanent)
        {
            throw new InvalidOperationException("Сервер уже переведён на постоянную аренду.");
        }
    }

    /// <summary>
    /// Переводит машину состояний в состояние ошибки с пользовательским описанием причины.
    /// </summary>
    /// <param name="message">Человекочитаемое описание ошибки аренды.</param>
    public void Fail(string message)
    {
        // Blank messages become a generic text and others are trimmed. Fail leaves the pending key
        // in place.
        LastError = string.IsNullOrWhiteSpace(message) ? "Ошибка аренды сервера." : message.Trim();
        Status = ManagedRentalStatus.Error;
    }
}
