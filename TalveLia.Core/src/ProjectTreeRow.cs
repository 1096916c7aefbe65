namespace TalveLia.Core;

/// <summary>
/// A collapsed parent with OwnLive 1 and BranchLive 4 shows "Σ 4". When expanded, it shows 1.
/// </summary>
public sealed record ProjectTreeRow(
    WorkspaceProject Project,
    int Depth,
    int VisualDepth,
    bool HasChildren,
    bool Expanded,
    string[] Ancestors,
    string Path,
    string Color,
    int OwnLive,
    int BranchLive)
{
    /// <summary>Свёрнутый родитель считает вкладки всего своего поддерева; открытый — только свои.</summary>
    public int ShownLive => HasChildren && !Expanded ? BranchLive : OwnLive;

    /// <summary>Свёрнутый родитель с вкладками в потомках показывает «Σ n» вместо «n».</summary>
    public bool ShowsBranchSum => HasChildren && !Expanded && BranchLive > OwnLive;
}
