/*
 * Checks the sidebar logic: SidebarBuilder.Build's projects, status and time views under collapse,
 * toggle and query state, and SessionOrdering.OrderForSidebar. SidebarDisplay is covered for
 * classification, titles, ages, subtitles and attention counts. Sessions are built from short
 * fleet JSON snippets, and a fixed project set plus an ownership map supply the grouping. Now is
 * noon today, so time-based cases land clearly on either side of the day boundary.
 */
using System.Text.Json;
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public class SidebarTests
{
    /// <summary>
    /// At noon, five minutes earlier is still today, while whole days back fall earlier.
    /// </summary>
    static readonly DateTimeOffset Now = new(DateTime.Today.AddHours(12));

    /// <summary>
    /// Single quotes in the fleet snippet become double quotes, and Clone keeps the element usable
    /// apart from its document. Owned sessions also get a window.
    /// </summary>
    static SessionInfo S(string id, string fleet = "{}", DateTimeOffset? at = null, string title = "t",
        bool alive = true, bool hidden = false, bool owned = false, string? cwd = null) =>
        new("codex", id, id, title, alive)
        {
            Fleet = JsonDocument.Parse(fleet.Replace('\'', '"')).RootElement.Clone(), StartedAt = at, Hidden = hidden,
            Owned = owned, Window = owned ? "w" : null, Cwd = cwd
        };

    /// <summary>
    /// Beta is Alpha's child and can inherit its colour; Gamma has no sessions.
    /// </summary>
    static readonly WorkspaceProject[] Projects =
        [new("a", "Alpha", "/a", [], "", Color: "#ff0000"), new("b", "Beta", "/b", [], "", ParentId: "a"), new("c", "Gamma", "/c", [], "")];
    static readonly SessionInfo Run = S("s1", "{'state':'RUNNING'}"), Wait = S("s2", "{'state':'WAITING_USER'}"), Idle = S("s3", "{'state':'IDLE'}");
    /// <summary>
    /// s1 belongs to Beta, and s3 points to a project id that does not exist; s2 has no entry.
    /// </summary>
    static readonly Dictionary<string, string> Owner = new() { ["s1"] = "b", ["s3"] = "unknown" };

    /// <summary>
    /// With no sessions passed, the default three are used; collapsed and toggled keys become sets.
    /// </summary>
    static List<SidebarNode> Build(string view, string query = "", string[]? collapsed = null, string[]? toggled = null,
        WorkspaceProject[]? projects = null, params SessionInfo[] sessions) =>
        [.. SidebarBuilder.Build(view, projects ?? Projects, sessions.Length > 0 ? sessions : [Run, Wait, Idle],
            s => Owner.GetValueOrDefault(s.SessionId), new HashSet<string>(collapsed ?? []), new HashSet<string>(toggled ?? []), query, Now)];

    /// <summary>
    /// Encodes rows as P:id (none for the no-project group), the session id, or a section key with
    /// + for expanded and - for collapsed.
    /// </summary>
    static string Ids(IEnumerable<SidebarNode> rows) => string.Join(",", rows.Select(r => r switch
    {
        SidebarProjectNode p => "P:" + (p.Id ?? "none"),
        SidebarSessionNode s => s.Session.SessionId,
        SidebarSectionNode x => x.Key + (x.Expanded ? "+" : "-"),
        _ => "?"
    }));

    [Fact]
    public void ProjectsViewNestsGroupsInheritsColourAndListsEmptyAndOrphanSessions()
    {
        // An unknown view name falls back to the projects view.
        var rows = Build("bogus");
        // s3's unknown project puts it beside s2 under the no-project group, and Gamma goes into
        // the collapsed empty-projects section.
        Assert.Equal("P:a,P:b,s1,P:none,s2,s3,empty-projects-", Ids(rows));
        var (a, b, s1, none) = ((SidebarProjectNode)rows[0], (SidebarProjectNode)rows[1], (SidebarSessionNode)rows[2], (SidebarProjectNode)rows[3]);
        // Alpha owns no session itself but counts s1 through Beta.
        Assert.Equal((0, 1, 1), (a.Own, a.Branch, a.Active));
        Assert.Equal(("Alpha › Beta", 1, "#ff0000"), (b.Path, b.Depth, b.Color));
        Assert.Equal((2, "#ff0000"), (s1.Depth, s1.ProjectColor));
        Assert.Equal(["a", "b"], s1.Chain);
        Assert.Equal((2, 1), (none.Own, none.Active));
    }

    [Fact]
    public void CollapseToggleAndQueryChangeWhatIsShown()
    {
        var rows = Build("projects", collapsed: ["a", SidebarBuilder.NoProjectKey], toggled: [SidebarBuilder.EmptyProjectsKey]);
        // Collapsing Alpha hides Beta and s1, and collapsing the no-project group hides its
        // sessions. Toggling the empty-projects section expands it to show Gamma.
        Assert.Equal("P:a,P:none,empty-projects+,P:c", Ids(rows));
        Assert.Equal(1, ((SidebarProjectNode)rows[0]).Shown);
        // The query matches Beta's path only and expands collapsed groups without saving it.
        Assert.Equal("P:a,P:b,s1", Ids(Build("projects", query: " BETA ", collapsed: ["a", "b"])));
    }

    [Fact]
    public void OrderIsStatusThenNewestActivityThenId()
    {
        // Started at Now, with no last action.
        var late = S("w2", "{'state':'WAITING_USER'}", Now);
        // Also started at Now, but with a last action years back, which outranks its start time.
        var early = S("w3", "{'state':'WAITING_USER','last_action_at':'2001-01-01T00:00:00Z'}", Now);
        var none = S("w1", "{'state':'WAITING_USER'}");
        // Among waiting sessions, newest activity wins and one with no times comes last; the
        // running s1 follows all of them.
        Assert.Equal("w2,w3,w1,s1", Ids(Build("projects", projects: [], sessions: [Run, none, early, late])));
    }

    [Fact]
    public void StatusViewCollapsesPauseAndStandbyOnlyBesideOtherGroups()
    {
        // Standby is collapsed by default, and pause is expanded here only because it was toggled.
        var standby = S("s4", "{'state':'RUNNING','standby':true}");
        Assert.Equal("status:waiting+,s2,status:working+,s1,status:pause+,s3,status:standby-",
            Ids(Build("status", toggled: [SidebarBuilder.PauseKey], sessions: [Idle, Run, standby, Wait])));
        // With pause as the only group, it shows expanded without a toggle.
        Assert.Equal("status:pause+,s3", Ids(Build("status", sessions: [Idle])));
        Assert.Equal("status:working+,s1,status:pause+,s3", Ids(Build("status", query: "s", sessions: [Idle, Run])));
    }

    [Fact]
    public void TimeViewSplitsTodayFromEarlierByLastActionThenStart()
    {
        // Started three days ago but with a last action five minutes ago, so it counts as today.
        var today = S("today", $$"""{"last_action_at":"{{Now.AddMinutes(-5):O}}"}""", Now.AddDays(-3));
        // "old" (started two days ago) and "never" (no times) both go to earlier, the dated one
        // first.
        Assert.Equal("time:today+,today,time:earlier+,old,never", Ids(Build("time", sessions: [S("never"), S("old", at: Now.AddDays(-2)), today])));
    }

    [Fact]
    public void OrderForSidebarGroupsByProjectOrderThenNewestStart()
    {
        SessionInfo[] all = [S("x1", at: Now), S("x2", at: Now), S("x3", at: Now.AddHours(1)), S("x4", at: Now.AddHours(2)), S("x0", at: Now)];
        // "Alpha" and "alpha" should fall into one group, and "Без проекта" lands last in both
        // orders.
        var project = new Dictionary<string, string> { ["x1"] = "beta", ["x2"] = "Alpha", ["x3"] = "alpha", ["x4"] = "Без проекта", ["x0"] = "beta" };
        string? Of(SessionInfo s) => SessionOrdering.NormalizeProject(project[s.SessionId]);
        // Within a group the newest start comes first, and x0 precedes x1 on equal times.
        Assert.Equal("x3,x2,x0,x1,x4", string.Join(",", SessionOrdering.OrderForSidebar(all, Of).Select(s => s.SessionId)));
        // The preferred list puts beta ahead of alpha, matched regardless of case.
        Assert.Equal("x0,x1,x3,x2,x4", string.Join(",", SessionOrdering.OrderForSidebar(all, Of, ["BETA"]).Select(s => s.SessionId)));
    }

    /// <summary>
    /// The rows give the order: standby beats state and requires_user means Waiting. A completed
    /// goal counts as Done only from goal_tool, while a blocked goal or an unavailable source means
    /// Pause.
    /// </summary>
    [Theory]
    [InlineData("'state':'RUNNING','standby':true", SidebarStatusGroup.Standby)]
    [InlineData("'state':'RUNNING','requires_user':true", SidebarStatusGroup.Waiting)]
    [InlineData("'state':'RUNNING','goal':{'source':'goal_tool','status':'complete'}", SidebarStatusGroup.Done)]
    [InlineData("'state':'RUNNING','goal':{'source':'chat','status':'complete'}", SidebarStatusGroup.Working)]
    [InlineData("'state':'RUNNING','goal':{'source':'goal_tool','status':'blocked'}", SidebarStatusGroup.Pause)]
    [InlineData("'state':'RUNNING','source_available':false", SidebarStatusGroup.Pause)]
    [InlineData("'state':'WAITING_MODEL'", SidebarStatusGroup.Working)]
    [InlineData("'state':'SUSPECTED_STALLED'", SidebarStatusGroup.Error)]
    public void ClassifyFollowsActivityPriority(string fleet, SidebarStatusGroup expected) =>
        Assert.Equal(expected, SidebarDisplay.Classify(S("x", "{" + fleet + "}")));

    [Fact]
    public void TitleAgeAndSubtitleText()
    {
        // A launch placeholder title becomes "Новая сессия" with the given name appended, and a
        // blank title with no name gets no suffix.
        Assert.Equal("Новая сессия · app", SidebarDisplay.CleanTitle(S("x", title: "talvelia_workspace_launch_42"), "app"));
        Assert.Equal("Новая сессия", SidebarDisplay.CleanTitle(S("x", title: " "), ""));
        // 3599 s rounds down to 59 min, 5400 s to 1 h and 47 h to 1 d; a null time gives an empty
        // string.
        Assert.Equal("59 мин|1 ч|1 д|", string.Join("|", new int?[] { 3599, 5400, 47 * 3600, null }
            .Select(s => SidebarDisplay.FormatAge(s is { } v ? Now.AddSeconds(-v) : null, Now))));
        var wait = S("x", "{'state':'WAITING_USER'}", cwd: "/srv/Repo");
        Assert.Equal("/srv/Repo", SidebarDisplay.Subtitle(wait, SessionActivity.From(wait), "p", "repo", true));
        Assert.Equal("p › q · ждёт ответа", SidebarDisplay.Subtitle(wait, SessionActivity.From(wait), "p › q", "", true));
        var busy = S("y", $$"""{"state":"RUNNING","action":"{{new string('a', 70)}}"}""");
        // A 70-character action is cut to 63 characters plus an ellipsis.
        Assert.Equal(new string('a', 63) + "…", SidebarDisplay.Subtitle(busy, SessionActivity.From(busy), "p", "", false));
        Assert.Equal("", SidebarDisplay.Subtitle(Idle, SessionActivity.From(Idle), "", "", true));
    }

    [Fact]
    public void AttentionCountsQueuedWaitingThenLiveErrorAndDoneOnly()
    {
        const string error = "{'state':'ERROR'}", done = "{'goal':{'source':'goal_tool','status':'complete'}}";
        // The hidden h and the non-alive z drop out, leaving one error and one done; of the two
        // waiting sessions only one is counted.
        Assert.Equal((1, 1, 1), SidebarDisplay.AttentionCounts([S("q", "{'state':'WAITING_USER'}", owned: true),
            S("e", error), S("d", done), S("h", error, hidden: true), S("z", done, alive: false), Wait]));
    }
}
