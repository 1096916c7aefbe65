using System.Windows;

namespace TalveLia.Desktop;

/// <summary>
/// Одна вертикальная линия дерева проектов. <see cref="Active"/> означает, что через неё идёт
/// выделенная строка, поэтому линию следует выделить.
/// </summary>
public sealed record SidebarGuide(double X, string Ancestor, bool Active);

/// <summary>
/// Неизменяемый список линий дерева со структурным равенством: два списка с одинаковыми линиями
/// считаются равными и дают одинаковый хеш.
/// </summary>
public sealed class SidebarGuideList : IReadOnlyList<SidebarGuide>, IEquatable<SidebarGuideList>
{
    public static readonly SidebarGuideList Empty = new([]);

    SidebarGuide[] Items { get; }

    /// <summary>
    /// The array is kept as given, not copied; changing it afterwards would change equality and
    /// hash.
    /// </summary>
    public SidebarGuideList(SidebarGuide[] items) => Items = items;

    /// <summary>
    /// No ancestors means no guide lines, so the shared Empty list is returned without calling
    /// Compute.
    /// </summary>
    public static SidebarGuideList From(IReadOnlyList<string> ancestors, string? target,
        IReadOnlyList<Core.WorkspaceProject> projects) => ancestors.Count == 0 ? Empty
        : new SidebarGuideList(Core.SidebarGuides.Compute(ancestors, target, projects, ProjectRow.Step)
            .Select(g => new SidebarGuide(g.X, g.Id, g.Active)).ToArray());

    public int Count => Items.Length;
    public SidebarGuide this[int index] => Items[index];
    public IEnumerator<SidebarGuide> GetEnumerator() => ((IEnumerable<SidebarGuide>)Items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();

    /// <summary>
    /// Guides are compared element by element and in order, using record equality. This lets
    /// ProjectRow records with equal guide lines compare equal, so the row is not redrawn.
    /// </summary>
    public bool Equals(SidebarGuideList? other) => other is not null && Items.SequenceEqual(other.Items);
    public override bool Equals(object? obj) => obj is SidebarGuideList other && Equals(other);

    /// <summary>
    /// Items are hashed in order, matching Equals, so equal lists give equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in Items) hash.Add(item);
        return hash.ToHashCode();
    }
}
