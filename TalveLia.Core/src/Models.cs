/*
 * Holds the shared models for the core: quick commands, the lifecycle states of a managed server
 * rental, a quote view model and the persisted interface settings. ManagedRentalStatusInfo
 * converts rental states to and from lowercase wire ids and gives each one a Russian UI label.
 * InterfaceSettings.Validated takes a settings object that may be incomplete and builds a fresh,
 * normalized copy. It rejects malformed input with ArgumentException and fills in any missing
 * hotkeys and modules from defaults. InterfaceProfile pairs those settings with ViewSettings.
 */
namespace TalveLia.Core;

using System.Text.Json.Serialization;

/// <summary>Named, user-selected quick action (command or prompt text).</summary>
public sealed class QuickCommand
{
    /// <summary>
    /// InterfaceSettings.Validated trims Name and limits it to 60 characters, and limits Text to
    /// 8192 characters with no control characters.
    /// </summary>
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>Optional managed-server rental state (foundation only; no provider/credential).</summary>
public enum ManagedRentalStatus
{
    /// <summary>
    /// Each member needs an arm in ToWireId and DisplayLabel. A member added without one is sent on
    /// the wire as "error" and shown with the unknown-status label.
    /// </summary>
    Idle,
    Unavailable,
    LoginRequired,
    QuoteReady,
    ApprovalRequired,
    /// <summary>Creating the VM (Selectel start — powered on, billing active).</summary>
    Provisioning,
    /// <summary>Installing/starting the TalveLia server on the new ready host.</summary>
    Installing,
    Ready,
    /// <summary>TTL warning band (still billing).</summary>
    Expiring,
    Expired,
    /// <summary>Demo shutdown: destroying all rental resources (billing stops once truly gone).</summary>
    Deleting,
    /// <summary>Demo resources confirmed removed from the provider.</summary>
    Deleted,
    /// <summary>Teardown/create failed clearly; user can retry.</summary>
    Error
}

public static class ManagedRentalStatusInfo
{
    /// <summary>Stable lowercase identifiers accepted on the wire for lifecycle updates.</summary>
    public static readonly string[] WireLifecycleStatuses =
        ["provisioning", "installing", "ready", "expiring", "deleting", "deleted", "error"];

    /// <summary>
    /// For every declared member this round-trips through ParseWireStatus. The discard arm catches
    /// out-of-range casts such as (ManagedRentalStatus)99.
    /// </summary>
    public static string ToWireId(ManagedRentalStatus status) => status switch
    {
        ManagedRentalStatus.Idle => "idle",
        ManagedRentalStatus.Unavailable => "unavailable",
        ManagedRentalStatus.LoginRequired => "login_required",
        ManagedRentalStatus.QuoteReady => "quote_ready",
        ManagedRentalStatus.ApprovalRequired => "approval_required",
        ManagedRentalStatus.Provisioning => "provisioning",
        ManagedRentalStatus.Installing => "installing",
        ManagedRentalStatus.Ready => "ready",
        ManagedRentalStatus.Expiring => "expiring",
        ManagedRentalStatus.Expired => "expired",
        ManagedRentalStatus.Deleting => "deleting",
        ManagedRentalStatus.Deleted => "deleted",
        ManagedRentalStatus.Error => "error",
        _ => "error"
    };

    /// <summary>
    /// Null becomes empty, and the value is trimmed and lowercased, so " Ready " parses as Ready.
    /// Legacy aliases such as "quote_required" are accepted too. Unknown or empty input returns
    /// Error instead of throwing, so a caller cannot tell bad input from a reported error.
    /// </summary>
    public static ManagedRentalStatus ParseWireStatus(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "idle" => ManagedRentalStatus.Idle,
        "unavailable" => ManagedRentalStatus.Unavailable,
        "login_required" or "account_login_required" => ManagedRentalStatus.LoginRequired,
        "quote_ready" or "quote_required" => ManagedRentalStatus.QuoteReady,
        "approval_required" => ManagedRentalStatus.ApprovalRequired,
        "provisioning" => ManagedRentalStatus.Provisioning,
        "installing" or "installing_talvelia" => ManagedRentalStatus.Installing,
        "ready" => ManagedRentalStatus.Ready,
        "expiring" => ManagedRentalStatus.Expiring,
        "expired" => ManagedRentalStatus.Expired,
        "deleting" => ManagedRentalStatus.Deleting,
        "deleted" => ManagedRentalStatus.Deleted,
        "error" => ManagedRentalStatus.Error,
        _ => ManagedRentalStatus.Error
    };

    /// <summary>
    /// Russian labels for the UI. The discard arm only applies to values outside the enum.
    /// </summary>
    public static string DisplayLabel(ManagedRentalStatus status) => status switch
    {
        ManagedRentalStatus.Idle => "Не запрошен",
        ManagedRentalStatus.Unavailable => "Аренда сейчас недоступна на сервере",
        ManagedRentalStatus.LoginRequired => "Требуется вход через TelmedexKey",
        ManagedRentalStatus.QuoteReady => "Ожидает подтверждения",
        ManagedRentalStatus.ApprovalRequired => "Требуется подтверждение стоимости и TTL",
        ManagedRentalStatus.Provisioning => "Создание ВМ в Алматы… (provisioning)",
        ManagedRentalStatus.Installing => "Установка и запуск TalveLia… (installing)",
        ManagedRentalStatus.Ready => "Сервер готов (ready)",
        ManagedRentalStatus.Expiring => "Демо-срок скоро истечёт (expiring)",
        ManagedRentalStatus.Expired => "Демо-срок истёк (expired)",
        ManagedRentalStatus.Deleting => "Удаление демо-сервера… (deleting)",
        ManagedRentalStatus.Deleted => "Демо-сервер удалён (deleted)",
        ManagedRentalStatus.Error => "Ошибка аренды сервера (error)",
        _ => "Неизвестный статус"
    };
}

/// <summary>
/// Selectel desktop UX quote/scaffold view model. Metadata only: never contains
/// provider endpoints, catalog IDs, OIDC client secrets or API tokens.
/// </summary>
public sealed record ManagedServerQuote(
    string Region = "Алматы (Selectel kz-1 / kz-1a)",
    string RegionCode = "kz-1",
    string Segment = "kz-1a",
    string ProfileId = "",
    string QuoteId = "",
    string ProviderLabel = "Selectel — управляемая ВМ",
    string ConfigSummary = "Минимальная конфигурация (уточняется сервисом аренды)",
    string? PriceQuote = null,
    TimeSpan? DemoTtl = null,
    bool SupportsUpgradeToPermanent = true,
    bool AccountLoginRequired = true,
    bool AccountBound = false,
    string OidcIssuer = "https://auth.example",
    string StopBillingNotice =
        "Модель оплаты Selectel — pay-as-you-go с почасовым списанием. Выключение ВМ НЕ останавливает биллинг: "
        + "по окончании демо ВМ, диски, публичный IP и сетевые ресурсы удаляются полностью.",
    string SpendCapNotice =
        "Жёсткий spend cap провайдером не заявляется; контроль расходов обеспечивается TTL, квотами активных демо "
        + "и показом ориентировочной стоимости до создания.",
    string AgentNotice =
        "Аренда включает только ВМ и сервер TalveLia. Бесплатных ИИ-агентов в аренде нет: для работы Kimi, Codex, "
        + "Antigravity и Claude требуются собственный вход, подписка или API-ключ.")
{
    /// <summary>
    /// Null, empty or whitespace-only PriceQuote falls back to a placeholder message.
    /// </summary>
    public string PriceText => string.IsNullOrWhiteSpace(PriceQuote)
        ? "Цена / квота будет показана после подключения сервиса аренды."
        : PriceQuote;

    /// <summary>
    /// The `is { } ttl` pattern unwraps the nullable. A zero or negative TTL is treated the same as
    /// no TTL.
    /// </summary>
    public string DemoTtlText => DemoTtl is { } ttl && ttl > TimeSpan.Zero
        ? FormatDuration(ttl)
        : "Срок демо (TTL) задаётся администратором сервиса.";

    /// <summary>
    /// Shows at most two units and truncates the smaller one. One day, 5 hours and 30 minutes gives
    /// "1 д 5 ч". Ninety minutes gives "1 ч 30 мин". Thirty seconds rounds up to "1 мин", and 59.2
    /// minutes rounds up to "60 мин".
    /// </summary>
    public static string FormatDuration(TimeSpan span)
    {
        if (span <= TimeSpan.Zero) return "0 мин";
        if (span.TotalDays >= 1) return $"{(int)span.TotalDays} д {span.Hours} ч";
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours} ч {span.Minutes} мин";
        return $"{Math.Max(1, (int)Math.Ceiling(span.TotalMinutes))} мин";
    }
}

/// <summary>Interface customization persisted with the shared settings file.</summary>
public sealed class InterfaceSettings
{
    /// <summary>
    /// Validated compares VoiceDeliveryMode against these two values with exact, case-sensitive
    /// matching.
    /// </summary>
    public const string VoiceDeliveryPreview = "preview";
    public const string VoiceDeliveryImmediate = "immediate";
    public static readonly string[] VoiceDeliveryModes = [VoiceDeliveryPreview, VoiceDeliveryImmediate];
    /// <summary>
    /// By default every known action is bound to its gesture from HotkeyBinding.Defaults.
    /// </summary>
    public List<HotkeyBinding> Hotkeys { get; set; } = HotkeyBinding.Actions.Select(a => new HotkeyBinding
    { Action = a, Gesture = HotkeyBinding.Defaults[a] }).ToList();
    public List<QuickCommand> QuickCommands { get; set; } = [];
    public List<InterfaceModule> Modules { get; set; } = InterfaceModule.Ids.Select(id => new InterfaceModule { Id = id }).ToList();
    public string VoiceDeliveryMode { get; set; } = VoiceDeliveryPreview;

    /// <summary>
    /// A module missing from the list counts as visible. If an id appears more than once, the first
    /// entry wins.
    /// </summary>
    public bool IsModuleVisible(string id) => Modules.FirstOrDefault(module => module.Id == id)?.Visible ?? true;

    /// <summary>
    /// Returns a new object and leaves this one as it is. Any violation throws ArgumentException,
    /// so nothing partly validated is returned.
    /// </summary>
    public InterfaceSettings Validated()
    {
        // Counts are checked before any entry is inspected. There can be no more entries than
        // known actions or modules, and at most 32 quick commands.
        if (Hotkeys is null || QuickCommands is null || Modules is null
            || Hotkeys.Count > HotkeyBinding.Actions.Length
            || QuickCommands.Count > 32
            || Modules.Count > InterfaceModule.Ids.Length
            || !VoiceDeliveryModes.Contains(VoiceDeliveryMode))
            throw new ArgumentException("Некорректный состав настроек интерфейса.");
        var result = new InterfaceSettings
        {
            Hotkeys = [],
            QuickCommands = [],
            Modules = [],
            VoiceDeliveryMode = VoiceDeliveryMode
        };
        // gestures collects normalized, non-empty gestures to find conflicts, and actions finds
        // duplicate bindings.
        var gestures = new HashSet<string>();
        var actions = new HashSet<string>();
        foreach (var h in Hotkeys)
        {
            if (h is null || !HotkeyBinding.Actions.Contains(h.Action) || !actions.Add(h.Action))
                throw new ArgumentException("Неизвестное или повторное действие горячей клавиши.");
            // An empty normalized gesture means the action is unbound. Any number of actions may
            // be unbound, so only non-empty gestures are checked for uniqueness.
            var gesture = HotkeyBinding.NormalizeGesture(h.Gesture);
            if (gesture != "" && !gestures.Add(gesture))
                throw new ArgumentException("Конфликт горячих клавиш: " + gesture);
            result.Hotkeys.Add(new HotkeyBinding { Action = h.Action, Gesture = gesture });
        }
        // An action missing from the input gets its default gesture only if a user binding has not
        // already taken it; otherwise it stays unbound instead of throwing. For example, if the
        // user moved B's default gesture onto A and omitted B, B is saved with "".
        foreach (var action in HotkeyBinding.Actions.Where(a => !actions.Contains(a)))
        {
            var gesture = HotkeyBinding.Defaults[action];
            result.Hotkeys.Add(new HotkeyBinding { Action = action, Gesture = gestures.Add(gesture) ? gesture : "" });
        }
        foreach (var c in QuickCommands)
        {
            // Length is checked on the untrimmed Name, but Name is stored trimmed. Text is stored
            // exactly as given. Newline and tab count as control characters, so Text must be a
            // single line.
            if (c is null || string.IsNullOrWhiteSpace(c.Name) || c.Name.Length > 60 || c.Name.Any(char.IsControl)
                || string.IsNullOrWhiteSpace(c.Text) || c.Text.Length > 8192 || c.Text.Any(char.IsControl))
                throw new ArgumentException("У команды нужны имя до 60 символов и однострочный текст до 8192 символов без управляющих символов.");
            result.QuickCommands.Add(new QuickCommand { Name = c.Name.Trim(), Text = c.Text });
        }
        var modules = new HashSet<string>();
        foreach (var m in Modules)
        {
            // Unknown or repeated module ids are rejected. Visible is copied as given.
            if (m is null || !InterfaceModule.Ids.Contains(m.Id) || !modules.Add(m.Id))
                throw new ArgumentException("Неизвестный или повторный модуль.");
            result.Modules.Add(new InterfaceModule { Id = m.Id, Visible = m.Visible });
        }
        // Each missing module is inserted right after the last present module that comes before it
        // in Ids order, or at the front if there is none, so the user's order is kept. With input
        // [limits, session], the missing "load" goes after session at index 2, giving [limits,
        // session, load]. Modules added this way are visible.
        for (var i = 0; i < InterfaceModule.Ids.Length; i++)
        {
            var id = InterfaceModule.Ids[i];
            if (modules.Contains(id)) continue;
            var insertAt = 0;
            for (var previous = 0; previous < i; previous++)
            {
                var index = result.Modules.FindIndex(module => module.Id == InterfaceModule.Ids[previous]);
                if (index >= 0) insertAt = Math.Max(insertAt, index + 1);
            }
            result.Modules.Insert(insertAt, new InterfaceModule { Id = id });
            modules.Add(id);
        }
        return result;
    }
}

/// <summary>Disableable workspace or inspector block.</summary>
public sealed class InterfaceModule
{
    /// <summary>
    /// Ids for the workspace modules; WorkspaceIds lists them in this order.
    /// </summary>
    public const string WorkSession = "workSession";
    public const string TaskBoard = "taskBoard";
    public const string AgentMap = "agentMap";
    public const string Attention = "attention";
    public const string Go = "go";
    public static readonly string[] WorkspaceIds = { WorkSession, TaskBoard, AgentMap, Attention, Go };
    /// <summary>
    /// The seven inspector ids come first, then the workspace ids. This order is the canonical one
    /// Validated uses to place missing modules.
    /// </summary>
    public static readonly string[] Ids = new[]
    { "session", "load", "limits", "quickCommands", "voice", "notifications", "fleet" }.Concat(WorkspaceIds).ToArray();
    public string Id { get; set; } = "";
    public bool Visible { get; set; } = true;
    /// <summary>
    /// Title is computed and not persisted. An unrecognized Id is returned unchanged as its own
    /// title.
    /// </summary>
    [JsonIgnore]
    public string Title => Id switch
    {
        "session" => "Панель сессии",
        "load" => "Нагрузка сервера (CPU, ОЗУ, диск)",
        "limits" => "Лимиты агентов",
        "quickCommands" => "Быстрые команды",
        "voice" => "Диктовка",
        "notifications" => "Уведомления",
        "fleet" => "Флот",
        InterfaceModule.WorkSession => "Рабочая сессия",
        InterfaceModule.TaskBoard => "Пульт задач",
        InterfaceModule.AgentMap => "Карта агентов",
        InterfaceModule.Attention => "Внимание",
        InterfaceModule.Go => "TalveLia Go",
        _ => Id
    };
}

/// <summary>
/// Both parts start out default-constructed.
/// </summary>
public sealed class InterfaceProfile
{
    public ViewSettings View { get; set; } = new();
    public InterfaceSettings Interface { get; set; } = new();
}
