using System.Text.Json;
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public class SidebarTests
{
    static readonly DateTimeOffset Now = new(DateTime.Today.AddHours(12));

    internal static SessionInfo S(string id, string fleet = "{}", DateTimeOffset? at = null, string title = "t",
        bool alive = true, bool hidden = false, bool owned = false, string? window = null, string? cwd = null) =>
        new("codex", id, id, title, alive)
        {
            Fleet = JsonDocument.Parse(fleet).RootElement.Clone(), StartedAt = at, Hidden = hidden,
            Owned = owned, Window = window, Cwd = cwd
        };

    static readonly WorkspaceProject[] Projects =
    [
        new("a", "Alpha", "/a", [], "", Color: "#ff0000"),
        new("b", "Beta", "/a/b", [], "", ParentId: "a"),
        new("c", "Gamma", "/c", [], ""),
    ];
    static readonly SessionInfo Run = S("s1", """{"state":"RUNNING"}""", title: "fix");
    static readonly SessionInfo Wait = S("s2", """{"state":"WAITING_USER"}""");
    static readonly SessionInfo Idle = S("s3", """{"state":"IDLE"}""");
    static readonly Dictionary<string, string> Owner = new() { ["s1"] = "b", ["s3"] = "zzz" };

    static IReadOnlyList<SidebarNode> Build(string view, string query = "", string[]? collapsed = null,
        string[]? toggled = null, IReadOnlyList<WorkspaceProject>? projects = null, params SessionInfo[] sessions) =>
        SidebarBuilder.Build(view, projects ?? Projects, sessions.Length > 0 ? sessions : [Run, Wait, Idle],
            s => Owner.GetValueOrDefault(s.SessionId), new HashSet<string>(collapsed ?? []),
            new HashSet<string>(toggled ?? []), query, Now);

    static string Ids(IEnumerable<SidebarNode> rows) => string.Join(",", rows.Select(r => r switch
    {
        SidebarProjectNode p => "P:" + (p.Id ?? "none"),
        SidebarSessionNode s => s.Session.SessionId,
        SidebarSectionNode x => "X:" + x.Key + (x.Expanded ? "+" : "-"),
        _ => "?"
    }));

    [Fact]
    public void ProjectsViewNestsGroupsInheritsColourAndListsEmptyAndOrphanSessions()
    {
        var rows = Build("bogus");
        Assert.Equal("P:a,P:b,s1,P:none,s2,s3,X:empty-projects-", Ids(rows));
        var beta = (SidebarProjectNode)rows[1];
        Assert.Equal(("Alpha › Beta", 1, "#ff0000", 1), (beta.Path, beta.Depth, beta.Color, beta.Own));
        var alpha = (SidebarProjectNode)rows[0];
        Assert.Equal((0, 1, 1), (alpha.Own, alpha.Branch, alpha.Active));
        var s1 = (SidebarSessionNode)rows[2];
        Assert.Equal((2, "Alpha › Beta"), (s1.Depth, s1.ProjectShortName));
        Assert.Equal(["a", "b"], s1.Chain);
        var none = (SidebarProjectNode)rows[3];
        Assert.Equal((2, 1, true), (none.Own, none.Active, none.IsNoProject));
        Assert.False(((SidebarSessionNode)rows[5]).HasProject); // unknown project id lands in "Без проекта"
    }

    [Fact]
    public void CollapsedProjectShowsBranchCountAndToggledEmptySectionListsProjects()
    {
        var rows = Build("projects", collapsed: ["a", SidebarBuilder.NoProjectKey], toggled: [SidebarBuilder.EmptyProjectsKey]);
        Assert.Equal("P:a,P:none,X:empty-projects+,P:c", Ids(rows));
        Assert.Equal(1, ((SidebarProjectNode)rows[0]).Shown);
    }

    [Fact]
    public void QueryMatchesProjectPathAndForcesExpansionWithoutEmptySection()
    {
        var rows = Build("projects", query: "  BETA ", collapsed: ["a", "b"]);
        Assert.Equal("P:a,P:b,s1", Ids(rows));
        Assert.All(rows.OfType<SidebarProjectNode>(), p => Assert.True(p.Expanded));
    }

    [Fact]
    public void WithoutProjectsListIsFlatByStatusThenNewestActivityThenId()
    {
        var late = S("w-late", """{"state":"WAITING_USER"}""", Now);
        var early = S("w-early", """{"state":"WAITING_USER","last_action_at":"2001-01-01T00:00:00Z"}""", Now);
        var none = S("w-none", """{"state":"WAITING_USER"}""");
        var rows = Build("projects", projects: [], sessions: [Run, none, early, late]);
        Assert.Equal("w-late,w-early,w-none,s1", Ids(rows));
    }

    [Fact]
    public void StatusViewCollapsesPauseAndStandbyOnlyBesideOtherGroups()
    {
        var standby = S("s4", """{"state":"RUNNING","standby":true}""");
        var rows = Build("status", toggled: [SidebarBuilder.PauseKey], sessions: [Idle, Run, standby, Wait]);
        Assert.Equal("X:status:waiting+,s2,X:status:working+,s1,X:status:pause+,s3,X:status:standby-", Ids(rows));
        Assert.Equal("X:status:pause+,s3", Ids(Build("status", sessions: [Idle])));
        Assert.Equal("X:status:working+,s1,X:status:pause+,s3,X:status:standby+,s4",
            Ids(Build("status", query: "s", sessions: [Idle, Run, standby])));
    }

    [Fact]
    public void TimeViewSplitsTodayFromEarlierByLastActionThenStart()
    {
        var today = S("today", $$"""{"last_action_at":"{{Now.AddMinutes(-5):O}}"}""", Now.AddDays(-3));
        var old = S("old", at: Now.AddDays(-2));
        var never = S("never");
        Assert.Equal("X:time:today+,today,X:time:earlier+,old,never", Ids(Build("time", sessions: [never, old, today])));
    }

    [Fact]
    public void OrderForSidebarGroupsByProjectOrderThenNewestStart()
    {
        var t = Now;
        SessionInfo[] all = [S("x1", at: t), S("x2", at: t), S("x3", at: t.AddHours(1)), S("x4", at: t.AddHours(2)), S("x0", at: t)];
        var project = new Dictionary<string, string?> { ["x1"] = "beta", ["x2"] = "Alpha", ["x3"] = "alpha", ["x4"] = "Без проекта", ["x0"] = "beta" };
        string? Of(SessionInfo s) => SessionOrdering.NormalizeProject(project[s.SessionId]);
        Assert.Equal("x3,x2,x0,x1,x4", string.Join(",", SessionOrdering.OrderForSidebar(all, Of).Select(s => s.SessionId)));
        Assert.Equal("x0,x1,x3,x2,x4", string.Join(",", SessionOrdering.OrderForSidebar(all, Of, ["BETA"]).Select(s => s.SessionId)));
    }

    [Theory]
    [InlineData("""{"state":"RUNNING","standby":true}""", SidebarStatusGroup.Standby)]
    [InlineData("""{"state":"RUNNING","requires_user":true}""", SidebarStatusGroup.Waiting)]
    [InlineData("""{"state":"RUNNING","goal":{"source":"goal_tool","status":"complete"}}""", SidebarStatusGroup.Done)]
    [InlineData("""{"state":"RUNNING","goal":{"source":"chat","status":"complete"}}""", SidebarStatusGroup.Working)]
    [InlineData("""{"state":"RUNNING","goal":{"source":"goal_tool","status":"blocked"}}""", SidebarStatusGroup.Pause)]
    [InlineData("""{"state":"RUNNING","source_available":false}""", SidebarStatusGroup.Pause)]
    [InlineData("""{"state":"WAITING_MODEL"}""", SidebarStatusGroup.Working)]
    [InlineData("""{"state":"SUSPECTED_STALLED"}""", SidebarStatusGroup.Error)]
    public void ClassifyFollowsActivityPriority(string fleet, SidebarStatusGroup expected) =>
        Assert.Equal(expected, SidebarDisplay.Classify(S("x", fleet)));

    [Fact]
    public void CleanTitleHidesLaunchIdAndFallsBack()
    {
        Assert.Equal("Новая сессия · app", SidebarDisplay.CleanTitle(S("x", title: "talvelia_workspace_launch_42"), "app"));
        Assert.Equal("Новая сессия", SidebarDisplay.CleanTitle(S("x", title: "  "), ""));
        Assert.Equal("Fix bug", SidebarDisplay.CleanTitle(S("x", title: " Fix bug "), "app"));
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData(30, "сейчас")]
    [InlineData(3599, "59 мин")]
    [InlineData(5400, "1 ч")]
    [InlineData(47 * 3600, "1 д")]
    public void FormatAgeTruncatesEachUnit(int? secondsAgo, string expected) =>
        Assert.Equal(expected, SidebarDisplay.FormatAge(secondsAgo is { } s ? Now.AddSeconds(-s) : null, Now));

    [Fact]
    public void SubtitlePrefersCwdMatchThenJoinsPathAndMicroStatus()
    {
        var wait = S("x", """{"state":"WAITING_USER"}""", cwd: "/srv/Repo");
        Assert.Equal("/srv/Repo", SidebarDisplay.Subtitle(wait, SessionActivity.From(wait), "p", "repo", true));
        Assert.Equal("src › app · ждёт ответа", SidebarDisplay.Subtitle(wait, SessionActivity.From(wait), "src › app", "", true));
        var busy = S("y", $$"""{"state":"RUNNING","action":"{{new string('a', 70)}}"}""");
        Assert.Equal(new string('a', 63) + "…", SidebarDisplay.Subtitle(busy, SessionActivity.From(busy), "p", "", false));
        Assert.Equal("", SidebarDisplay.Subtitle(Idle, SessionActivity.From(Idle), "", "", true));
    }

    [Fact]
    public void AttentionCountsQueuedWaitingThenLiveErrorAndDoneOnly()
    {
        var queued = S("q", """{"state":"WAITING_USER"}""", owned: true, window: "w1");
        var error = S("e", """{"state":"ERROR"}""");
        var done = S("d", """{"goal":{"source":"goal_tool","status":"complete"}}""");
        var hiddenError = S("h", """{"state":"ERROR"}""", hidden: true);
        var deadDone = S("z", """{"goal":{"source":"goal_tool","status":"complete"}}""", alive: false);
        var unqueued = S("u", """{"state":"WAITING_USER"}""");
        Assert.Equal((1, 1, 1), SidebarDisplay.AttentionCounts([queued, error, done, hiddenError, deadDone, unqueued]));
    }
}
