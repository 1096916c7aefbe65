/*
 * Maps a session to a display record of symbol, label, hint and color by checking, in order,
 * standby, waiting on the user, goal-tool status, source availability and finally the fleet state
 * string. There are two notions of working: Working is true when From yields "●", while fleet
 * working tests the raw state against FleetWorkingStates. The count helpers apply one of these
 * predicates across a sequence.
 */
using System;
using System.Collections.Frozen;

namespace TalveLia.Core;

/// <summary>Explicit activity capability/state of a session.</summary>
public sealed record SessionActivity(string Symbol, string Label, string Hint, string Color)
{
    /// <summary>
    /// Ordinal matching, so the state must match case exactly. WAITING_MODEL, WAITING_AGENT and
    /// WORKING count here even though From does not give them "●".
    /// </summary>
    public static readonly FrozenSet<string> FleetWorkingStates = FrozenSet.Create(
        StringComparer.Ordinal,
        "RUNNING", "THINKING", "TOOL_RUNNING", "WAITING_MODEL", "WAITING_AGENT", "WORKING");

    /// <summary>
    /// Of the values From builds, only THINKING, RUNNING and TOOL_RUNNING reach "●".
    /// </summary>
    public bool Working => Symbol == "●";

    /// <summary>
    /// Runs the full From, so standby, user-wait and goal rules override a running state.
    /// </summary>
    public static bool IsWorking(SessionInfo session) => From(session).Working;

    public static int WorkingCount(System.Collections.Generic.IEnumerable<SessionInfo> sessions) =>
        System.Linq.Enumerable.Count(sessions, IsWorking);

    public static bool IsFleetWorking(SessionInfo session) => FleetWorkingStates.Contains(FleetText.State(session));

    public static int FleetWorkingCount(System.Collections.Generic.IEnumerable<SessionInfo> sessions) =>
        System.Linq.Enumerable.Count(sessions, IsFleetWorking);

    /// <summary>
    /// Only a JSON literal true counts. A string "true", a number or a non-object element such as a
    /// default JsonElement gives false without throwing.
    /// </summary>
    private static bool IsTrue(System.Text.Json.JsonElement value, string key) =>
        value.ValueKind == System.Text.Json.JsonValueKind.Object &&
        value.TryGetProperty(key, out var property) &&
        property.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// Any one of the three sources is enough: the session flag, display_state exactly "STANDBY",
    /// or a literal true standby.
    /// </summary>
    public static bool IsStandby(SessionInfo session) =>
        session.Standby || FleetText.String(session.Fleet, "display_state", "") == "STANDBY" || IsTrue(session.Fleet, "standby");

    public static SessionActivity From(SessionInfo session)
    {
        var fleet = session.Fleet;
        var state = FleetText.State(session);
        // Make takes color before explanation, unlike the record's Hint-then-Color order. Every
        // branch gets the not-running suffix when Alive is false.
        SessionActivity Make(string symbol, string label, string color, string explanation) =>
            new(symbol, label, explanation + (session.Alive ? "" : " · Процесс не запущен"), color);

        if (IsStandby(session))
            return Make("○", "Ожидание", "#77AFE9", "В режиме ожидания; выйдет автоматически при отправке сообщения или начале работы");
        if (state == "WAITING_USER" || IsTrue(fleet, "requires_user"))
            return Make("?", "Ждёт ответа", "#F2B85B", "Требуется ответ или действие пользователя");
        // False only when fleet is an object whose source_available is literal false. A missing
        // property or a non-object fleet counts as available.
        var sourceAvailable = fleet.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !fleet.TryGetProperty("source_available", out var available) ||
            available.ValueKind != System.Text.Json.JsonValueKind.False;
        var goal = fleet.ValueKind == System.Text.Json.JsonValueKind.Object && fleet.TryGetProperty("goal", out var value) ? value : default;
        // Goal status is read only from an available source whose goal.source is "goal_tool".
        // Otherwise it is empty and the goal branches are skipped.
        var goalStatus = sourceAvailable && FleetText.String(goal, "source", "") == "goal_tool"
            ? FleetText.String(goal, "status", "")
            : "";
        if (goalStatus == "complete") return Make("✓", "Цель достигнута", "#70CD9B", "Успешный результат инструмента цели подтвердил завершение");
        // Reached only if the status is not "complete". "blocked" alone gets its own hint.
        if (goalStatus is "paused" or "blocked" or "budget_limited" or "usage_limited")
            return Make("Ⅱ", "На паузе", "#F2B85B", goalStatus == "blocked" ? "Цель заблокирована; требуется изменение условий" : "Продолжение цели приостановлено");
        // With the source unavailable and no goal-tool status, the fleet state is ignored
        // entirely.
        if (!sourceAvailable)
            return Make("·", "Нет данных", "#8C96A6", "Источник состояния недоступен; завершение цели не подтверждено");
        // RUNNING, TOOL_RUNNING and ERROR use the fleet's action text as the hint, with a fixed
        // fallback. Any other or empty state falls to the default.
        return state switch
        {
            "THINKING" => Make("●", "Думает", "#77AFE9", "Агент обдумывает следующий шаг"),
            "RUNNING" or "TOOL_RUNNING" => Make("●", "Работает", "#70CD9B", FleetText.String(fleet, "action", "Агент выполняет задачу")),
            "WAITING_MODEL" => Make("◷", "Ждёт модель", "#77AFE9", "Выполнение продолжается: ожидается модель"),
            "WAITING_AGENT" => Make("◷", "Ждёт агентов", "#77AFE9", "Выполнение продолжается: ожидаются агенты"),
            "COMPLETED" => Make("Ⅱ", "Ход завершён", "#8C96A6", "Агент закончил ход; достижение цели не подтверждено"),
            "IDLE" => Make("Ⅱ", "Ожидает", "#8C96A6", "Активная работа не наблюдается; достижение цели не подтверждено"),
            "ERROR" => Make("!", "Ошибка", "#EF8890", FleetText.String(fleet, "action", "Ошибка агента")),
            "SUSPECTED_STALLED" => Make("!", "Возможно зависла", "#F2B85B", "Давно нет обновлений; проверьте терминал"),
            _ => Make("·", "Нет данных", "#8C96A6", "Состояние работы и достижение цели не подтверждены")
        };
    }
}
