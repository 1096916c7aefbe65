namespace TalveLia.Core;

/// <summary>
/// Guide-вертикали сайдбара. Только ПРЕДКИ — чьи диалоги свёрнуты внутри:
/// их сворачивает счётчик диалогов группы, которой диалог принадлежит,
/// и эти счётчики (штабы + папки) — общий язык всего сайдбара.
/// Диалог НЕ гайд: группа под ним сворачивается чипом в его ряду (который
/// он сам и продолжает), вертикаль в ряду свернувшейся просто незачем —
/// она лишний визуальный шум. Именно такой она и получалась, когда L
/// выводился из узла списка: её рисовал собственный ряд диалога.
/// </summary>
public static class SidebarGuides
{
    /// <summary>Шаг отступа сайдбара, px.</summary>
    public const double Step = 14;

    /// <summary>Каждый предок — (x вертикали, её id, активен ли). Активна вертикаль,
    /// в ветви которой лежит выбранный объект.
    /// Предок на уровне 3+ делит вычисленный x с предыдущими — на одном x остаётся
    /// последний из них.</summary>
    public static IReadOnlyList<(double X, string Id, bool Active)> Compute(
        IReadOnlyList<string> ancestors, string? activeTarget,
        IReadOnlyList<WorkspaceProject> projects, double step = Step) =>
        ancestors.Select((a, k) => (Math.Min(k, 3) * step + 5, a,
            activeTarget != null && ProjectTree.InBranch(projects, activeTarget, a)))
            .GroupBy(g => g.Item1).Select(g => g.Last()).ToArray();
}
