namespace TalveLia.Core;

/// <summary>
/// Дерево проектов: вложенность по <see cref="WorkspaceProject.ParentId"/>, путь
/// для поиска, агрегация «в подпроектах» атомы. Отделено от UI, чтобы инвариант
/// (нет циклов, порядок, агрегация, цвет по умолчанию) тестировался без WPF.
/// </summary>
public static class ProjectTree
{
    /// <summary>После какой глубины отступ перестаёт расти.</summary>
    public const int MaxVisualDepth = 3;

    /// <summary>Жёсткий потолок на случай файла с патологически длинной цепью.</summary>
    public const int MaxDepth = 8;

    /// <summary>Разделитель пути: нулевая ширина не нужна, а в поиске не совпадает
    /// ни с какой осмысленной подстрокой.</summary>
    public const string PathSeparator = " › ";

    /// <summary>Плоский список строк дерева в порядке обхода: корни по имени,
    /// детей — сразу под родителем.</summary>
    /// <param name="collapsed">
    /// Строки, у которых не показываются дети. Агрегат свёрнутого считается:
    /// «+N» под поддеревом значит «внутри есть атомы», иначе человек не
    /// разворачивает.
    /// </param>
    /// <param name="liveByProject">
    /// Активные атомы поимённо:
    /// учитывается и несохранённый проект — без этого дерево расходилось с плоской
    /// строкой бейджа.
    /// </param>
    public static IReadOnlyList<ProjectTreeRow> Build(
        IReadOnlyList<WorkspaceProject> projects, IReadOnlySet<string> collapsed,
        IReadOnlyDictionary<string, int> liveByProject)
    {
        var live = liveByProject;
        // Roots are grouped under the empty key. A project whose ParentId names no existing
        // project is never reached from the roots and gets no row.
        var byParent = projects.GroupBy(p => p.ParentId ?? "")
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray());
        var rows = new List<ProjectTreeRow>();
        // Считается один раз на проект: вложенные обходы иначе давали квадрат —
        // пересобирается на каждом изменении «живых».
        var branch = new Dictionary<string, int>();
        // The subtree total is the project's own live count plus all descendants, collapsed ones
        // included. It is memoised in branch, so each project is summed once per build.
        static int BranchTotal(WorkspaceProject p, IReadOnlyDictionary<string, int> live,
            Dictionary<string, WorkspaceProject[]> byParent, Dictionary<string, int> branch, HashSet<string> seen)
        {
            if (branch.TryGetValue(p.Id, out var cached)) return cached;
            // A project met again within one sum is part of a cycle and adds 0 instead of
            // recursing forever.
            if (!seen.Add(p.Id)) return 0;
            var total = live.GetValueOrDefault(p.Id);
            foreach (var child in byParent.GetValueOrDefault(p.Id) ?? [])
                total += BranchTotal(child, live, byParent, branch, seen);   // seen обрывает цикл
            return branch[p.Id] = total;
        }
        void Walk(string parent, int depth, string[] ancestors, string? path, string? inherited, HashSet<string> seen)
        {
            // Rows exist only for depths 0 through MaxDepth, nine levels in all. Deeper projects
            // are dropped without notice.
            if (depth > MaxDepth) return;
            foreach (var project in byParent.GetValueOrDefault(parent) ?? [])
            {
                // seen is shared by the whole walk, so each project yields at most one row.
                if (!seen.Add(project.Id)) continue;   // цикл в файле не даёт бесконечного обхода
                var hasChildren = byParent.ContainsKey(project.Id);
                var expanded = !collapsed.Contains(project.Id);
                var fullPath = path is null ? project.Name : path + PathSeparator + project.Name;
                // A colour that fails IsColor falls back to the nearest ancestor's valid colour. A
                // root without one gets null.
                var color = IsColor(project.Color) ? project.Color! : inherited;
                // The indent stops growing at MaxVisualDepth, so depth 5 is drawn at 3.
                rows.Add(new(project, depth, Math.Min(depth, MaxVisualDepth), hasChildren, expanded, ancestors,
                    fullPath, color, live.GetValueOrDefault(project.Id),
                    BranchTotal(project, live, byParent, branch, [])));
                // A collapsed row is still added with its branch total; only its children are
                // skipped.
                if (hasChildren && expanded)
                    Walk(project.Id, depth + 1, [.. ancestors, project.Id], fullPath, color, seen);
            }
        }
        Walk("", 0, [], null, null, []);
        return rows;
    }

    /// <summary>Путь проекта сверху вниз («родитель › ребёнок») — дочерний проект
    /// находим поиском по части цепочки.</summary>
    public static string Path(IReadOnlyList<WorkspaceProject> projects, string id)
    {
        var names = new List<string>();
        var seen = new HashSet<string>();
        // The climb stops at a missing parent, at a repeated id or after MaxDepth + 1 names. An
        // unknown id yields an empty path.
        while (id is not null && seen.Add(id) && names.Count <= MaxDepth)
        {
            var project = projects.FirstOrDefault(p => p.Id == id);
            if (project is null) break;
            // The chain is read bottom-up, so inserting at the front gives "A › B" for B under A.
            names.Insert(0, project.Name);
            id = project.ParentId;
        }
        return string.Join(PathSeparator, names);
    }

    /// <summary>Два последних сегмента пути — короткая подпись в свёрнутом разделе.</summary>
    public static string ShortPath(IReadOnlyList<WorkspaceProject> projects, string id)
    {
        var project = projects.FirstOrDefault(p => p.Id == id);
        if (project is null) return "";
        // Only one parent is looked up. If that parent is missing, the result is just the
        // project's own name.
        var parent = project.ParentId is null ? null : projects.FirstOrDefault(p => p.Id == project.ParentId);
        return parent is null ? project.Name : parent.Name + PathSeparator + project.Name;
    }

    /// <summary>Лежит ли проект в ветке корня. Идёт цепочкой родителей реальных
    /// проектов; цикл завершается у второго вхождения.</summary>
    public static bool InBranch(IReadOnlyList<WorkspaceProject> projects, string? project, string root)
    {
        var seen = new HashSet<string>();
        while (project is not null && seen.Add(project))
        {
            // The root counts as lying in its own branch. A null or unknown project ends the climb
            // with false.
            if (project == root) return true;
            project = projects.FirstOrDefault(p => p.Id == project)?.ParentId;
        }
        return false;
    }

    /// <summary>Цвет принимается только строгим вида <c>#rrggbb</c>.</summary>
    public static bool IsColor(string? value)
        => value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
}
