/*
 * Reads string fields from fleet JSON with fallbacks and maps session state codes to Russian
 * display labels.
 */
using System.Text.Json;

namespace TalveLia.Core;

public static class FleetText
{
    /// <summary>
    /// Returns fallback unless e is an object whose key holds a JSON string; missing, null or
    /// non-string values all fall back.
    /// </summary>
    public static string String(JsonElement e, string key, string fallback = "")
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Without a state field, a live session reads as UNKNOWN and a dead one as IDLE.
    /// </summary>
    public static string State(SessionInfo s) => String(s.Fleet, "state", s.Alive ? "UNKNOWN" : "IDLE");

    public static string Label(string state) => state switch
    {
        "THINKING" => "Думает",
        "RUNNING" => "Работает",
        "TOOL_RUNNING" => "Выполняет команду",
        "WAITING_MODEL" => "Ждёт модель",
        "WAITING_AGENT" => "Ждёт агентов",
        "WAITING_USER" => "Ждёт ответа",
        "COMPLETED" => "Ход завершён",
        "ERROR" => "Ошибка",
        "SUSPECTED_STALLED" => "Возможно зависла",
        "IDLE" => "Ожидает",
        _ => "Нет данных"
    };
}
