/*
 * An exception that carries an HTTP status, an optional server error code, an optional NextIndex
 * and optional server detail text. Helpers turn a status and code pair into a Russian user
 * message, falling back to a message by status alone. Server detail is cleaned to a single bounded
 * line.
 */
namespace TalveLia.Core;

public sealed class ApiException : Exception
{
    public int Status { get; }
    public string? Code { get; }
    public int? NextIndex { get; }
    public string? Detail { get; }

    public ApiException(int status, string? code, int? nextIndex = null, string? detail = null) : base(MessageFor(status, code))
    {
        Status = status;
        Code = code;
        NextIndex = nextIndex;
        Detail = NormalizeDetail(detail);
    }

    private static string? NormalizeDetail(string? value)
    {
        // Null or whitespace-only detail becomes null, so "?? fallback" chains in callers pick
        // their default text.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        if (text.Length > 1024) text = text[..1024];
        // The text is cut to 1024 characters and control characters become spaces. For example, "
        // bad\nreq " becomes "bad req".
        return string.Concat(text.Select(c => char.IsControl(c) ? ' ' : c));
    }

    /// <summary>
    /// Only exact (status, code) pairs match here. A known code under another status, such as 409
    /// with workspace_name_invalid, falls through to the status message.
    /// </summary>
    private static string MessageFor(int status, string? code) => (status, code) switch
    {
        (400, "workspace_directory_missing") => "Рабочий каталог отсутствует на сервере. Проверьте путь в настройках проекта или включите создание каталога.",
        (400, "workspace_directory_invalid") => "Укажите абсолютный путь к каталогу на сервере.",
        (400, "workspace_directory_traversal") => "Для создания каталога укажите путь без компонентов «.» и «..».",
        (400, "workspace_directory_outside_parent") => "Каталог подпроекта должен находиться внутри каталога родительского проекта.",
        (400, "workspace_directory_create_failed") => "Не удалось создать каталог. Проверьте права доступа и отсутствие символических ссылок в пути.",
        (400, "workspace_parent_missing") or (400, "workspace_parent_invalid") => "Родительский проект не найден. Обновите список и выберите родителя заново.",
        (400, "workspace_parent_cycle") => "Нельзя выбрать сам проект или его подпроект в качестве родителя.",
        (400, "workspace_depth_exceeded") => "Допускается не более 8 уровней вложенности проектов.",
        (400, "workspace_has_children") => "Сначала перенесите или удалите подпроекты. Папки на сервере сохранятся.",
        (400, "workspace_launch_pending") => "Дождитесь завершения запуска сессии проекта.",
        (400, "workspace_project_limit") => "Достигнут предел: 200 проектов.",
        (400, "workspace_name_invalid") => "Укажите название проекта от 1 до 200 символов без управляющих символов.",
        (400, "workspace_context_required") => "Добавьте краткий скоуп и локальную карту в контекст проекта. Для новых проектов контекст заполняется автоматически.",
        (400, "workspace_color_invalid") => "Укажите цвет в формате #RRGGBB.",
        (400, "workspace_icon_invalid") => "Значок проекта должен содержать не более 32 символов.",
        (409, "handoff_polling_unavailable") => "Для передачи с подтверждением обновите сервер TalveLia. Новая сессия не создавалась.",
        (409, "telegram_mirror_unavailable") => "Для дублирования сессии в Telegram обновите сервер TalveLia.",
        _ => MessageForStatus(status)
    };

    /// <summary>
    /// 401 and 403 share the token message. Unlisted statuses show their number, so 500 gives
    /// "Ошибка сервера (HTTP 500).".
    /// </summary>
    private static string MessageForStatus(int status) => status switch
    {
        401 or 403 => "Сервер отклонил токен.",
        404 => "Сессия или загрузка не найдена.",
        409 => "Состояние сессии или загрузки изменилось.",
        413 => "Превышен допустимый размер.",
        429 => "Достигнут лимит запросов. Повторите позже.",
        507 => "На сервере недостаточно места.",
        _ => $"Ошибка сервера (HTTP {status})."
    };
}
