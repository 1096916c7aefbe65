/*
 * Wraps a SessionInfo with its project, search text, tree depth and display flags. Every label,
 * badge, brush, visibility and indent the list and tree bind to is computed from those values on
 * each read. Nothing is cached, so a new record is needed for changed values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalveLia.Core;

namespace TalveLia.Desktop;

/// <summary>Decorated directory row shared by the top-bar list and sidebar tree.</summary>
public sealed record SessionRow(SessionInfo Info, string Project = "Без проекта", string SearchQuery = "", int Depth = 0, string ProjectShort = "", string? ProjectColor = null, bool ShowProject = false, string Age = "", SidebarGuideList? GuideLines = null)
{
    /// <summary>
    /// Equals the Project default; rows carrying it show no project in the subtitle, dot or hint.
    /// </summary>
    public const string NoProject = "Без проекта";
    public SidebarGuideList Guides => GuideLines ?? SidebarGuideList.Empty;
    public string Cli => Info.Cli;
    public bool Alive => Info.Alive;
    public string Title => string.IsNullOrWhiteSpace(Info.Title) ? "Без названия" : Info.Title;
    public string DisplayTitle => SidebarDisplay.CleanTitle(Info, ProjectShort);
    /// <summary>
    /// Known CLIs get fixed two-letter badges; any other name is cut to its first two characters,
    /// so "gemini" becomes "ge", and names of two characters or fewer stay whole.
    /// </summary>
    public string Badge => Info.Cli switch
    {
        "codex" => "cx", "claude" => "cl", "kimi" => "km",
        "fevm" => "fv", "antigravity" => "ag", "mimo" => "mi",
        _ => Info.Cli.Length > 2 ? Info.Cli[..2] : Info.Cli
    };
    public SessionActivity Activity => SessionActivity.From(Info);
    public SidebarStatusGroup StatusGroup => SidebarDisplay.Classify(Activity);
    public bool IsQuietPause => StatusGroup == SidebarStatusGroup.Pause;
    public bool IsWaiting => StatusGroup == SidebarStatusGroup.Waiting;
    public bool IsError => StatusGroup == SidebarStatusGroup.Error;
    /// <summary>
    /// A quiet pause hides the status symbol; every other group shows it.
    /// </summary>
    public Visibility StatusSymbolVisibility => IsQuietPause ? Visibility.Collapsed : Visibility.Visible;
    public bool CwdMatches => Info.MatchesCwd(SearchQuery);
    public string Subtitle => SidebarDisplay.Subtitle(Info, Activity, Project == NoProject ? null : Project, SearchQuery, ShowProject);
    public Visibility SubtitleVisibility => Subtitle.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Depth 2 gives a left margin of twice ProjectRow.Step.
    /// </summary>
    public Thickness Indent => new(Depth * ProjectRow.Step, 0, 0, 0);
    /// <summary>
    /// A new brush is built on each read when ProjectTree.IsColor accepts ProjectColor; otherwise
    /// the application's Text3Brush resource is used.
    /// </summary>
    public System.Windows.Media.Brush ProjectDot => ProjectTree.IsColor(ProjectColor)
        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(ProjectColor))
        : (System.Windows.Media.Brush)Application.Current.FindResource("Text3Brush");
    public Visibility ProjectDotVisibility => ShowProject && Project != NoProject ? Visibility.Visible : Visibility.Collapsed;
    public string Group => Project;
    /// <summary>
    /// Without a ShortId, the first eight characters of SessionId are used, or the whole id when
    /// shorter.
    /// </summary>
    public string ShortId => Info.ShortId ?? Info.SessionId[..Math.Min(Info.SessionId.Length, 8)];
    /// <summary>
    /// Lines are the title, then CLI and id, then the project if any, then the working directory
    /// only when the search matched it, and last the activity hint.
    /// </summary>
    public string Hint => $"{Title}\n{Info.Cli} · {Info.SessionId}" + (Project == NoProject ? "" : "\n" + Project) + (CwdMatches ? "\n" + Info.Cwd : "") + "\n" + Activity.Hint;
}
