/*
 * Turns projects and sessions into the flat row list for one of three sidebar views: group
 * headers, section headers and session rows. Build keeps the sessions that match the query, either
 * by themselves or by their project's path. It also resolves inherited group colors and prepares
 * shared ordering and session-row helpers, then hands off to Projects, Status or Time. Projects
 * walks the ParentId tree from its roots, counts sessions per branch, hides collapsed subtrees and
 * collects empty branches. It then appends the no-project group and the empty-projects section.
 */
namespace TalveLia.Core;

/// <summary>Сборщик плоской структуры боковой панели: три вида (проекты, статус,
/// время), поиск по сессии и по пути её проекта, раскрытие свёрнутого при поиске.
/// Чистая логика без состояния.</summary>
public static class SidebarBuilder
{
    /// <summary>Синтетический ключ группы сессий без проекта.</summary>
    public const string NoProjectKey = "__none__";

    /// <summary>Ключ подгруппы «проекты без активных сессий».</summary>
    public const string EmptyProjectsKey = "empty-projects";

    /// <summary>Ключи статус-подгрупп паузы и ожидания; их свёрнутость
    /// переключается по ключу.</summary>
    public const string PauseKey = "status:pause";
    /// <summary>
    /// In the status view, toggling these keys expands paused groups while other groups are shown,
    /// and collapses them when only paused groups exist.
    /// </summary>
    public const string StandbyKey = "status:standby";

    /// <summary>Число первых статус-групп, считающихся живыми.</summary>
    private const int LiveGroupCount = 3;

    /// <summary>Клэмп к допустимому виду (неизвестный/null → projects).</summary>
    public static string NormalizeView(string? view) => ViewSettings.SidebarViews.Contains(view ?? "")
        ? view! : "projects";

    /// <summary>Боковая панель для вида, фильтра и свёрнутости: поиском показываются
    /// сессии, совпавшие сами или путём своего проекта; маршрутизация в строки/группы;
    /// цвет проектных групп наследуется от ближайшего предка с цветом; свёрнутая
    /// группа при поиске раскрывается (несохранённо).</summary>
    /// <param name="projectIdOf">id проекта сессии или null.</param>
    public static IReadOnlyList<SidebarNode> Build(
        string view, IReadOnlyList<WorkspaceProject> projects,
        IReadOnlyList<SessionInfo> sessions, Func<SessionInfo, string?> projectIdOf,
        IReadOnlySet<string> collapsedProjects, IReadOnlySet<string> toggledSections,
        string query, DateTimeOffset now)
    {
        // A null or whitespace-only query counts as no search, and every later test uses
        // query.Length == 0.
        query = (query ?? "").Trim();
        // With duplicate project ids the first entry wins, and ResolveColors repeats the same
        // rule.
        var byId = projects.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        // Unknown project ids become null, so such sessions go to the no-project group and get no
        // path or color.
        string? Of(SessionInfo s) => projectIdOf(s) is { } id && byId.ContainsKey(id) ? id : null;
        // With a query such as "api", a session is shown if it matches itself or if its project's
        // path contains "Api" in any case.
        bool Match(SessionInfo s) => query.Length == 0 || s.Matches(query) ||
            (Of(s) is { } id && ProjectTree.Path(projects, id)
                .Contains(query, StringComparison.CurrentCultureIgnoreCase));
        var shown = sessions.Where(Match)
            .Select(s => (s, a: SessionActivity.From(s))).ToList();
        var colors = ResolveColors(projects);
        SidebarSessionNode Node(SessionInfo s, int depth) => Of(s) is { } id
            ? new(s, ProjectTree.Path(projects, id), ProjectTree.ShortPath(projects, id),
                colors.GetValueOrDefault(id), depth, true)
            : new(s, "", "", null, depth, false);
        int Rank(SessionInfo s) => (int)SidebarDisplay.Classify(s);
        // Sorts by status rank, then newest activity first, with missing timestamps last via
        // MinValue, then ordinal session id so ties stay stable.
        IEnumerable<SessionInfo> Ordered(IEnumerable<SessionInfo> items) => items
            .OrderBy(Rank).ThenByDescending(
                s => SidebarDisplay.ActivityTimestamp(s) ?? DateTimeOffset.MinValue)
            .ThenBy(s => s.SessionId, StringComparer.Ordinal);
        bool Toggled(string key) => toggledSections.Contains(key);
        // NormalizeView sends unknown views to "projects", so the default arm covers them.
        return NormalizeView(view) switch {
            "status" => Status(shown.Select(x => x.s), Ordered, Node, Toggled, query),
            "time" => Time(shown.Select(x => x.s), Node, now),
            _ => Projects(projects, shown.Select(x => x.s), Of, Ordered, Node,
                colors, collapsedProjects, Toggled, query)
        };
    }

    /// <summary>Живая сессия — в одной из первых статус-групп.</summary>
    private static bool IsLive(SessionInfo s) => (int)SidebarDisplay.Classify(s) < LiveGroupCount;

    /// <summary>Эффективный цвет группы: свой либо ближайшего предка (защита от цикла
    /// ParentId).</summary>
    private static Dictionary<string, string> ResolveColors(
        IReadOnlyList<WorkspaceProject> projects)
    {
        var byId = projects.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        string? Resolve(string id, HashSet<string> seen)
        {
            // Returns null for an unknown id or a revisit. For example, if A's parent is B and B's
            // parent is A and neither has a color, A→B→A ends in null.
            if (!byId.TryGetValue(id, out var p) || !seen.Add(id)) return null;
            return ProjectTree.IsColor(p.Color) ? p.Color : p.ParentId is { } up ? Resolve(up, seen) : null;
        }
        // Each project starts with a fresh seen set, so one chain's visits don't affect another's.
        return byId.Keys
            .ToDictionary(id => id, id => Resolve(id, new HashSet<string>()));
    }

    private static List<SidebarNode> Projects(
        IReadOnlyList<WorkspaceProject> projects, IEnumerable<SessionInfo> shown,
        Func<SessionInfo, string?> projectOf,
        Func<IEnumerable<SessionInfo>, IEnumerable<SessionInfo>> ordered,
        Func<SessionInfo, int, SidebarSessionNode> node, Dictionary<string, string> colors,
        IReadOnlySet<string> collapsed, Func<string, bool> toggled, string query)
    {
        var rows = new List<SidebarNode>();
        var shownList = shown.ToList();
        // With no projects, Of returns null for every session, so all shown sessions come out flat
        // at depth 0.
        if (projects.Count == 0) { // без сохранённых проектов — плоский полный список
            rows.AddRange(ordered(shownList).Select(s => node(s, 0)));
            return rows;
        }
        // own — привязанные к проекту показанные сессии по id проекта;
        // byParent — дочерние проекты по id родителя ("" — корень).
        var own = shownList.Where(s => projectOf(s) != null).GroupBy(s => projectOf(s)!)
            .ToDictionary(g => g.Key, g => g.ToList());
        // A project whose ParentId is missing from the list is treated as a root under the "" key,
        // and siblings are sorted by name.
        var byParent = projects.GroupBy(p => p.ParentId != null
                && projects.Any(x => x.Id == p.ParentId) ? p.ParentId : "")
            .ToDictionary(g => g.Key, g => g.OrderBy(
                p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray());
        // Branch counts the shown sessions in a project's subtree and is memoized per project. A
        // revisit inside one walk counts 0, which stops ParentId cycles.
        var branchCache = new Dictionary<string, int>();
        int Branch(WorkspaceProject p, HashSet<string> seen)
        {
            if (branchCache.TryGetValue(p.Id, out var cached)) return cached;
            if (!seen.Add(p.Id)) return 0;
            int total = (own.GetValueOrDefault(p.Id)?.Count ?? 0)
                + (byParent.GetValueOrDefault(p.Id) ?? []).Sum(c => Branch(c, seen));
            branchCache[p.Id] = total;
            return total;
        }
        // Shown counts only live sessions in the subtree. It is not cached, and it uses its own
        // seen set to stop cycles.
        int Shown(WorkspaceProject p, HashSet<string> seen)
        {
            if (!seen.Add(p.Id)) return 0;
            return (own.GetValueOrDefault(p.Id) ?? []).Count(IsLive)
                + (byParent.GetValueOrDefault(p.Id) ?? []).Sum(c => Shown(c, seen));
        }
        var visited = new HashSet<string>();
        var empties = new List<WorkspaceProject>();
        void Walk(WorkspaceProject p, int depth, string[] ancestors)
        {
            // visited is shared by Walk, AddEmpty and Absorb, so a project gets at most one row in
            // the tree.
            if (!visited.Add(p.Id)) return; // цикл ParentId — однократно
            var branch = Branch(p, []);
            // A branch with no shown sessions gets no tree row: the project and its unvisited
            // descendants go to the empties section.
            if (branch == 0) { empties.Add(p); AddEmpty(p); return; } // пустая ветвь
            var shownHere = ordered(own.GetValueOrDefault(p.Id) ?? []).ToList();
            var children = byParent.GetValueOrDefault(p.Id) ?? [];
            // expandGroup tells the header whether it has anything beneath it: its own sessions or
            // a child branch with sessions.
            bool expandGroup = shownHere.Count > 0
                || children.Any(c => Branch(c, []) > 0);
            // A search forces the group open without touching collapsedProjects.
            bool expanded = query.Length > 0 || !collapsed.Contains(p.Id);
            var indent = Math.Min(depth, ProjectTree.MaxVisualDepth); // отступ группы не глубже 3
            rows.Add(new SidebarProjectNode(
                p.Id, p.Name, ProjectTree.Path(projects, p.Id), indent, expandGroup, expanded,
                colors.GetValueOrDefault(p.Id), shownHere.Count, branch, Shown(p, []), false, ancestors));
            // chain lists the ids from the root down to this project and is attached to its
            // session rows.
            string[] chain = [.. ancestors, p.Id];
            if (expanded)
                rows.AddRange(shownHere.Select(s => node(s, Math.Min(indent + 1, ProjectTree.MaxVisualDepth + 1)) with { Ancestors = chain }));
            foreach (var c in children)
                if (expanded) Walk(c, depth + 1, chain);
                else Absorb(c);
        }
        void AddEmpty(WorkspaceProject p)
        {
            foreach (var c in byParent.GetValueOrDefault(p.Id) ?? [])
            { if (visited.Add(c.Id)) { empties.Add(c); AddEmpty(c); } }
        }
        void Absorb(WorkspaceProject p) // потомки свёрнутого проекта не показываются
        {
            visited.Add(p.Id);
            foreach (var c in byParent.GetValueOrDefault(p.Id) ?? []) Absorb(c);
        }
        // The tree starts from the roots in name order, and any project not reachable from a root
        // gets no row.
        foreach (var p in byParent.GetValueOrDefault("") ?? []) Walk(p, 0, []);
        var noProject = ordered(shownList.Where(s => projectOf(s) == null)).ToList();
        // This group has a null id, a fixed label and the true flag. Its session rows carry
        // NoProjectKey as their only ancestor.
        if (noProject.Count > 0) // без проекта — последняя корневая группа, свой ключ
        {
            var expanded = query.Length > 0 || !collapsed.Contains(NoProjectKey);
            rows.Add(new SidebarProjectNode(
                null, "Без проекта", "Без проекта", 0, true, expanded, null,
                noProject.Count, noProject.Count, noProject.Count(IsLive), true));
            if (expanded) rows.AddRange(noProject.Select(s => node(s, 1) with { Ancestors = [NoProjectKey] }));
        }
        // Empty projects are listed only when there is no search. The section is collapsed unless
        // its key is toggled, and its rows are flat with zero counts.
        if (query.Length == 0 && empties.Count > 0) // пустые проекты — внизу, без поиска
        {
            var expanded = toggled(EmptyProjectsKey);
            rows.Add(new SidebarSectionNode(
                EmptyProjectsKey, "Без активных сессий", empties.Count,
                SidebarSectionKind.EmptyProjects, true, expanded));
            if (expanded) foreach (var p in empties)
                    rows.Add(new SidebarProjectNode(p.Id, p.Name, ProjectTree.Path(projects, p.Id),
                        0, false, false, colors.GetValueOrDefault(p.Id), 0, 0, 0));
        }
        return rows;
    }

    private static List<SidebarNode> Status(IEnumerable<SessionInfo> shown,
        Func<IEnumerable<SessionInfo>, IEnumerable<SessionInfo>> ordered,
        Func<SessionInfo, int, SidebarSessionNode> node, Func<string, bool> toggled, string query)
    {
        var rows = new List<SidebarNode>();
        // Sessions are sorted before grouping, so each group's list keeps the order from Ordered.
        var groups = ordered(shown).GroupBy(SidebarDisplay.Classify)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Checks whether any group other than pause or standby has sessions. This decides how a
        // paused group's toggle is read.
        bool othersShown = groups.Keys.Any(k => k is not (SidebarStatusGroup.Pause or SidebarStatusGroup.Standby));
        // Groups appear in the enum's value order, and empty groups are skipped.
        foreach (var group in Enum.GetValues<SidebarStatusGroup>())
        {
            if (!groups.TryGetValue(group, out var list) || list.Count == 0) continue;
            bool paused = group is SidebarStatusGroup.Pause or SidebarStatusGroup.Standby;
            var key = group switch {
                SidebarStatusGroup.Pause => PauseKey, SidebarStatusGroup.Standby => StandbyKey,
                _ => "status:" + group.ToString().ToLowerInvariant()
            };
            // Non-paused groups are always open. A paused group opens while searching. Otherwise,
            // with other groups present it opens only when toggled, and with only paused groups it
            // opens unless toggled.
            bool expanded = !paused || query.Length > 0
                || (othersShown ? toggled(key) : !toggled(key));
            // Only paused groups can be collapsed, and only when there is no search.
            rows.Add(new SidebarSectionNode(key, SidebarDisplay.StatusLabel(group), list.Count,
                SidebarSectionKind.StatusGroup, paused && query.Length == 0, expanded,
                group));
            if (expanded) rows.AddRange(list.Select(s => node(s, 0)));
        }
        return rows;
    }

    private static List<SidebarNode> Time(IEnumerable<SessionInfo> shown,
        Func<SessionInfo, int, SidebarSessionNode> node, DateTimeOffset now)
    {
        var rows = new List<SidebarNode>();
        // The time view ignores status rank: newest activity first, then session id.
        var list = shown
            .OrderByDescending(s => SidebarDisplay.ActivityTimestamp(s) ?? DateTimeOffset.MinValue)
            .ThenBy(s => s.SessionId, StringComparer.Ordinal).ToList();
        // "Today" compares local calendar dates. Sessions without a timestamp always go to
        // "Earlier".
        var day = now.ToLocalTime().Date;
        var today = list.Where(s => SidebarDisplay.ActivityTimestamp(s) is { } a
            && a.ToLocalTime().Date == day).ToList();
        var earlier = list.Except(today).ToList();
        if (today.Count > 0)
        {
            // Time buckets cannot be collapsed and always list their sessions.
            rows.Add(new SidebarSectionNode("time:today", "Сегодня", today.Count,
                SidebarSectionKind.TimeBucket, false, true));
            rows.AddRange(today.Select(s => node(s, 0)));
        }
        if (earlier.Count > 0)
        {
            rows.Add(new SidebarSectionNode("time:earlier", "Ранее", earlier.Count,
                SidebarSectionKind.TimeBucket, false, true));
            rows.AddRange(earlier.Select(s => node(s, 0)));
        }
        return rows;
    }
}
