using System.Text.Json;
using TalveLia.Core;

namespace TalveLia.Desktop;

/// <summary>Тексты окна рабочей сессии из ответа сервера о сессии.</summary>
internal sealed record WorkSessionContent(string State, string Task, string Activity, string Dialog, string Events, bool CanOpenTerminal)
{
    /// <summary>
    /// Null when the answer is not an object. Empty parts stay empty so the window skips them; the
    /// dialog reads tail_messages before tail, as the session panel does.
    /// </summary>
    public static WorkSessionContent? Read(SessionInfo session, JsonElement details)
    {
        if (details.ValueKind != JsonValueKind.Object) return null;
        var fleet = details.TryGetProperty("fleet", out var value) ? value : session.Fleet;
        var alive = details.TryGetProperty("alive", out var live) && live.ValueKind is JsonValueKind.True or JsonValueKind.False ? live.GetBoolean() : session.Alive;
        var task = FleetText.String(fleet, "task");
        var action = FleetText.String(fleet, "action");
        var dialog = details.TryGetProperty("tail_messages", out var messages) && messages.ValueKind == JsonValueKind.Array
            ? string.Join("\n\n", messages.EnumerateArray().Select(m => FleetText.String(m, "role") + ": " + FleetText.String(m, "text", FleetText.String(m, "content"))))
            : details.TryGetProperty("tail", out var tail) && tail.ValueKind == JsonValueKind.Array ? string.Join("\n", tail.EnumerateArray().Select(x => x.ToString())) : "";
        var events = details.TryGetProperty("events", out var list) && list.ValueKind == JsonValueKind.Array
            ? string.Join("\n", list.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Object
                ? (FleetText.String(e, "at") + " " + FleetText.String(e, "text", FleetText.String(e, "type"))).Trim() : e.ToString()))
            : "";
        return new("Состояние: " + FleetText.Label(FleetText.String(fleet, "state", alive ? "UNKNOWN" : "IDLE")),
            task.Length > 0 ? "Задача: " + task : "", action.Length > 0 ? "Сейчас: " + action : "", dialog, events, alive);
    }
}
