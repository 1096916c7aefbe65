namespace TalveLia.Core;

public sealed record ProjectParentChoice(string? Id, string Label, string Hint);

public sealed record ProjectDraft(
    string Name,
    string Cwd,
    string[] ObsidianRefs,
    string Context,
    string? ParentId,
    bool Bold,
    string? Color,
    string? Icon,
    bool CreateDirectory);

/// <summary>
/// Чистая схема модалки «Править проект». Контекст проекта по умолчанию —
/// ровно «Скоуп: &lt;имя&gt;\nЛокальная карта: /home/staging/web/talveliainal/workspaces/README.md»;
/// выбор родителя исключает сам проект при правке и его же потомков.
/// </summary>
public static class ProjectEditor
{
    public const string DefaultContextMap = "/home/staging/web/talveliainal/workspaces/README.md";

    /// <summary>
    /// Matches the "Проект" glyph in Icons.
    /// </summary>
    public const string DefaultIcon = "\uE8B7";

    public static string DefaultContext(string name)
    {
        // A blank or whitespace-only name falls back to the default name. "  Web " gives "Скоуп:
        // Web" followed by the map line.
        var trimmed = string.IsNullOrWhiteSpace(name) ? "Новый проект" : name.Trim();
        return $"Скоуп: {trimmed}\nЛокальная карта: {DefaultContextMap}";
    }

    /// <summary>
    /// Варианты родителя проекта: «Без родителя — верхний уровень», затем проекты по
    /// дереву с отступами; при правке исключаются сам проект и его потомки.
    /// </summary>
    public static IReadOnlyList<ProjectParentChoice> ParentChoices(IReadOnlyList<WorkspaceProject> projects, string? editingId = null)
    {
        var excluded = new HashSet<string>();
        if (editingId is not null)
        {
            excluded.Add(editingId);
            // Repeat passes until nothing new is added, because a child may come before its parent
            // in the list. The set only grows, so the loop ends.
            bool grew;
            do
            {
                grew = false;
                foreach (var project in projects)
                {
                    // A project already in the set makes Add return false, so a cycle in the
                    // parent links cannot keep the loop running.
                    if (project.ParentId is not null && excluded.Contains(project.ParentId) && excluded.Add(project.Id))
                    {
                        grew = true;
                    }
                }
            }
            while (grew);
        }
        // Excluded projects are removed before the tree is built, so they never appear as rows.
        var rows = ProjectTree.Build(projects.Where(p => !excluded.Contains(p.Id)).ToArray(), new HashSet<string>(), new Dictionary<string, int>());
        // The null-id choice for the top level always comes first, even when there are no
        // projects.
        var choices = new List<ProjectParentChoice>
        {
            new(null, "Без родителя — верхний уровень", "Проект появится на верхнем уровне боковой панели")
        };
        choices.AddRange(rows.Select(row => new ProjectParentChoice(
            row.Project.Id,
            new string('\u00A0', row.VisualDepth * 3) + (row.Depth > 0 ? "└ " : "") + row.Project.Name,
            $"{row.Path}\n{row.Project.Cwd}")));
        return choices;
    }

    /// <summary>
    /// Стандартные значки Fluent (Segoe MDL2 Assets) для палитры правки проекта: глиф выбирается
    /// кликом, иконка сохраняется как сам символ.
    /// </summary>
    public static readonly IReadOnlyList<ProjectIcon> Icons =
    [
        new("", "Без значка"),
        new("\uE8B7", "Проект"),
        new("\uE943", "Код"),
        new("\uE774", "Сеть"),
        new("\uE753", "Облако"),
        new("\uE9F3", "Данные"),
        new("\uE80F", "Офис"),
        new("\uE8EA", "Мобильный"),
        new("\uE7C3", "Магазин"),
        new("\uE8BD", "Диалог"),
        new("\uE82D", "Документы"),
        new("\uE716", "Команда"),
        new("\uE713", "Настройки"),
        new("\uE734", "Важное"),
    ];

    public static readonly IReadOnlyList<ProjectColor> Colors =
    [
        new(null, "Без цвета"),
        new("#4FD1B5", "Бирюзовый"),
        new("#60A5FA", "Синий"),
        new("#A59BFF", "Фиолетовый"),
        new("#F0A060", "Оранжевый"),
        new("#F472B6", "Розовый"),
        new("#3FCF8E", "Зелёный"),
        new("#E5C04B", "Жёлтый"),
        new("#FF858B", "Красный"),
        new("#9AA9BC", "Серый"),
    ];

    /// <summary>
    /// Значок проекта — один символ из приватной зоны PUA (нативные глифы Fluent):
    /// строки с латинскими буквами считаются старым текстовым бейджем и не показываются.
    /// </summary>
    public static bool IsNativeIcon(string? icon) =>
        icon is { Length: 1 } && icon[0] >= '\uE000' && icon[0] <= '\uF8FF';
}
