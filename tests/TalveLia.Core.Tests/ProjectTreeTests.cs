/*
 * Tests ProjectTree over a small fixed forest. Build is checked for row order, depth, colour
 * inheritance, live counts and collapse, and a long parent chain is checked against MaxDepth.
 * Path, ShortPath and InBranch are checked as they walk parent links, including a two-node cycle.
 */
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public class ProjectTreeTests
{
    /// <summary>
    /// Only id, name, parent and colour vary; the path is "/" plus the id and the remaining
    /// arguments are fixed.
    /// </summary>
    static WorkspaceProject P(string id, string name, string? parent = null, string? color = null) =>
        new(id, name, "/" + id, [], "", ParentId: parent, Color: color);

    /// <summary>
    /// r1 has a valid colour, its child c1 has an invalid one and g1 sits under c1. o points to a
    /// parent that does not exist, and r2 is a second root with no colour.
    /// </summary>
    static readonly WorkspaceProject[] Tree =
    [
        P("r1", "Root", color: "#00ff00"), P("c1", "Kid", "r1", "bad"), P("g1", "Grand", "c1"),
        P("o", "Orphan", "missing"), P("r2", "another"),
    ];
    /// <summary>
    /// Live counts by id; r1 and r2 have none.
    /// </summary>
    static readonly Dictionary<string, int> Live = new() { ["c1"] = 1, ["g1"] = 3, ["o"] = 5 };

    [Fact]
    public void BuildWalksRootsByNameInheritsValidColourAndSkipsOrphans()
    {
        var rows = ProjectTree.Build(Tree, new HashSet<string>(), Live);
        // r2 ("another") comes before r1 ("Root"), so root ordering by name is not by raw code
        // unit; the orphan o gets no row.
        Assert.Equal("r2,r1,c1,g1", string.Join(",", rows.Select(r => r.Project.Id)));
        var kid = rows[2];
        // Kid's "bad" colour is replaced by Root's. BranchLive 4 is its own 1 plus g1's 3.
        Assert.Equal((1, "#00ff00", "Root › Kid", 1, 4), (kid.Depth, kid.Color, kid.Path, kid.OwnLive, kid.BranchLive));
        Assert.Equal(["r1", "c1"], rows[3].Ancestors);
        // r2 has neither a colour of its own nor a parent to inherit one from.
        Assert.Null(rows[0].Color);
    }

    [Fact]
    public void CollapsedRowKeepsBranchSumAndHidesChildren()
    {
        var rows = ProjectTree.Build(Tree, new HashSet<string> { "c1" }, Live);
        Assert.Equal("r2,r1,c1", string.Join(",", rows.Select(r => r.Project.Id)));
        // Collapsed c1 hides g1 but shows the branch sum 4 and flags it; expanded r1 shows only
        // its own 0.
        Assert.Equal((4, true), (rows[2].ShownLive, rows[2].ShowsBranchSum));
        Assert.Equal((0, false), (rows[1].ShownLive, rows[1].ShowsBranchSum));
    }

    [Fact]
    public void DeepChainStopsAtMaxDepthAndIndentStopsGrowing()
    {
        // Twelve projects, each the parent of the next.
        var chain = Enumerable.Range(0, 12).Select(i => P("p" + i, "n" + i, i == 0 ? null : "p" + (i - 1))).ToArray();
        var rows = ProjectTree.Build(chain, new HashSet<string>(), new Dictionary<string, int>());
        // Rows stop at depth MaxDepth, giving depths 0 through MaxDepth.
        Assert.Equal(ProjectTree.MaxDepth + 1, rows.Count);
        // The indent is capped at MaxVisualDepth even though Depth keeps growing.
        Assert.Equal(ProjectTree.MaxVisualDepth, rows[^1].VisualDepth);
    }

    [Fact]
    public void PathShortPathAndInBranchClimbParents()
    {
        Assert.Equal("Root › Kid › Grand", ProjectTree.Path(Tree, "g1"));
        // An unknown id yields an empty path rather than an exception.
        Assert.Equal("", ProjectTree.Path(Tree, "nope"));
        Assert.Equal("Kid › Grand", ProjectTree.ShortPath(Tree, "g1"));
        // The orphan's missing parent is skipped, leaving only its own name.
        Assert.Equal("Orphan", ProjectTree.ShortPath(Tree, "o"));
        Assert.True(ProjectTree.InBranch(Tree, "g1", "r1"));
        // A project counts as inside its own branch.
        Assert.True(ProjectTree.InBranch(Tree, "r1", "r1"));
        Assert.False(ProjectTree.InBranch(Tree, "r2", "r1"));
        WorkspaceProject[] loop = [P("x", "X", "y"), P("y", "Y", "x")];
        // With the x–y cycle the climb still ends, and the path lists each node once.
        Assert.False(ProjectTree.InBranch(loop, "x", "z"));
        Assert.Equal("Y › X", ProjectTree.Path(loop, "x"));
    }
}
