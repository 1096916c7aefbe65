namespace TalveLia.Core;

/// <summary>A project row of the sidebar tree.</summary>
public sealed record SidebarProjectNode(string Id, string Name, string Path, int Depth, bool HasChildren, bool Expanded, string Color, int Own, int Branch, int Active, bool IsNoProject = false, string[]? Ancestors = null) : SidebarNode
{
	/// <summary>Per-item ancestor chain; empty when no ancestors were given.</summary>
	public string[] Chain => Ancestors ?? [];

	/// <summary>The count the row actually shows.</summary>
	public int Shown => HasChildren && !Expanded ? Branch : Own;
}

/// <summary>A session row of the sidebar tree.</summary>
public sealed record SidebarSessionNode(SessionInfo Session, string ProjectPath, string ProjectShortName, string ProjectColor, int Depth, bool HasProject, string[]? Ancestors = null) : SidebarNode
{
	/// <summary>Per-item ancestor chain (see the project node); empty when no ancestors were given.</summary>
	public string[] Chain => Ancestors ?? [];
}

/// <summary>A section header row of the sidebar tree.</summary>
public sealed record SidebarSectionNode(string Key, string Title, int Count, SidebarSectionKind Kind, bool Collapsible, bool Expanded, SidebarStatusGroup? Group = null) : SidebarNode;
