/*
 * Holds the UI view settings and the Git status records read from JSON, with allowed-value tables,
 * presets, normalization and display labels. ViewSettings keeps mutable fields that ApplyPreset
 * writes in groups and DetectPreset reads back. Normalized returns a copy in which every
 * enumerated or numeric field is checked against its table or range. GitSnapshot's label
 * properties build on one another: the count and branch labels feed the compact labels, and the
 * compact labels feed the summaries. Every summary falls back to one fixed text when Available is
 * false.
 */
using System;
using System.Text.Json.Serialization;

namespace TalveLia.Core;

public sealed class ViewSettings
{
    /// <summary>
    /// Only these names, compared by exact ordinal equality, are built-in themes; custom themes
    /// pass through IsCustomTheme instead.
    /// </summary>
    public static readonly string[] Themes = ["dark", "light", "contrast", "red", "fir", "tangerine"];
    public static readonly string[] NewYearThemes = ["fir", "tangerine"];
    public static readonly string[] Sidebars = ["full", "rail", "off"];
    public static readonly string[] SidebarViews = ["projects", "status", "time"];
    public static readonly string[] LoadPlacements = ["status", "header", "off"];
    public static readonly string[] LimitsPlacements = ["header", "fleet", "status", "off"];
    public static readonly string[] ComposerModes = ["full", "compact", "off"];
    public static readonly string[] RightDockTabs = ["fleet", "session"];
    public static readonly string[] WorkspacePresets = ["focus", "work", "operator"];
    public static readonly int[] FontSizes = [12, 14, 16];

    public string Theme { get; set; } = "dark";
    public bool NewYearAuto { get; set; } = true;
    public string NewYearTheme { get; set; } = "fir";
    public bool NewYearDecorations { get; set; } = true;
    public bool NewYearAnimation { get; set; } = true;
    public int FontSize { get; set; } = 14;
    public bool Compact { get; set; }
    public bool FleetVisible { get; set; }
    public double FleetWidth { get; set; } = 420.0;
    public bool TerminalPaneVisible { get; set; }
    public double TerminalPaneWidth { get; set; } = 520.0;
    public string Sidebar { get; set; } = "full";
    public string SidebarView { get; set; } = "projects";
    public bool StatusBar { get; set; } = true;
    public double SidebarWidth { get; set; } = 240.0;
    public string LoadPlacement { get; set; } = "status";
    public string LimitsPlacement { get; set; } = "header";
    public string ComposerMode { get; set; } = "full";
    public string RightDockTab { get; set; } = "fleet";
    public bool FleetCompact { get; set; }

    /// <summary>
    /// Writes only Sidebar, FleetVisible and ComposerMode; an unknown preset name leaves the object
    /// unchanged. Each case matches one DetectPreset branch exactly, so after ApplyPreset("focus")
    /// DetectPreset returns "focus".
    /// </summary>
    public void ApplyPreset(string preset)
    {
        switch (preset)
        {
            case "focus":
                Sidebar = "rail";
                FleetVisible = false;
                ComposerMode = "compact";
                break;
            case "work":
                Sidebar = "full";
                FleetVisible = false;
                ComposerMode = "full";
                break;
            case "operator":
                Sidebar = "full";
                FleetVisible = true;
                ComposerMode = "full";
                break;
        }
    }

    /// <summary>
    /// Looks only at the three fields presets write; any other combination, such as Sidebar "off",
    /// gives "custom".
    /// </summary>
    public string DetectPreset()
    {
        var sidebarFull = Sidebar == "full";
        var sidebarRail = Sidebar == "rail";
        var fleet = FleetVisible;
        var composerFull = ComposerMode == "full";
        var composerCompact = ComposerMode == "compact";

        if (sidebarRail && !fleet && composerCompact) return "focus";
        if (sidebarFull && !fleet && composerFull) return "work";
        if (sidebarFull && fleet && composerFull) return "operator";
        return "custom";
    }

    /// <summary>
    /// Accepts "custom:" plus 1 to 40 lowercase letters, digits or hyphens: "custom:my-theme"
    /// passes, while "custom:" and "custom:My" fail. \z rejects a trailing newline that $ would
    /// allow, and NonBacktracking keeps the match time linear in the input length.
    /// </summary>
    public static bool IsCustomTheme(string? theme) =>
        theme != null && System.Text.RegularExpressions.Regex.IsMatch(theme, "^custom:[a-z0-9-]{1,40}\\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking);

    public static bool IsKnownTheme(string? theme) => Array.Exists(Themes, t => t == theme) || IsCustomTheme(theme);

    /// <summary>
    /// A null or unrecognized Theme falls back to "dark".
    /// </summary>
    public string NormalizedTheme => IsKnownTheme(Theme) ? Theme : "dark";

    /// <summary>
    /// Builds a new instance and leaves this one unchanged. A string not in its table takes its
    /// default. Widths are clamped, and NaN or infinity takes the default: FleetWidth 1000 becomes
    /// 900, 100 becomes 280, NaN becomes 420. FontSize 13 becomes 14.
    /// </summary>
    public ViewSettings Normalized() => new ViewSettings
    {
        Theme = NormalizedTheme,
        NewYearAuto = NewYearAuto,
        NewYearTheme = Array.Exists(NewYearThemes, t => t == NewYearTheme) ? NewYearTheme : "fir",
        NewYearDecorations = NewYearDecorations,
        NewYearAnimation = NewYearAnimation,
        FontSize = Array.Exists(FontSizes, f => f == FontSize) ? FontSize : 14,
        Compact = Compact,
        FleetVisible = FleetVisible,
        FleetWidth = double.IsFinite(FleetWidth) ? Math.Clamp(FleetWidth, 280.0, 900.0) : 420.0,
        TerminalPaneVisible = TerminalPaneVisible,
        TerminalPaneWidth = double.IsFinite(TerminalPaneWidth) ? Math.Clamp(TerminalPaneWidth, 280.0, 1200.0) : 520.0,
        Sidebar = Array.Exists(Sidebars, s => s == Sidebar) ? Sidebar : "full",
        SidebarView = Array.Exists(SidebarViews, s => s == SidebarView) ? SidebarView : "projects",
        StatusBar = StatusBar,
        SidebarWidth = double.IsFinite(SidebarWidth) ? Math.Clamp(SidebarWidth, 160.0, 600.0) : 240.0,
        LoadPlacement = Array.Exists(LoadPlacements, s => s == LoadPlacement) ? LoadPlacement : "status",
        LimitsPlacement = Array.Exists(LimitsPlacements, s => s == LimitsPlacement) ? LimitsPlacement : "header",
        ComposerMode = Array.Exists(ComposerModes, s => s == ComposerMode) ? ComposerMode : "full",
        RightDockTab = Array.Exists(RightDockTabs, s => s == RightDockTab) ? RightDockTab : "fleet",
        FleetCompact = FleetCompact,
    };
}

/// <summary>
/// The two status codes are bound to the JSON names "index" and "worktree".
/// </summary>
public sealed record GitChange(
    string Path,
    [property: JsonPropertyName("index")] string IndexStatus,
    [property: JsonPropertyName("worktree")] string WorktreeStatus,
    string Kind)
{
    /// <summary>
    /// Builds a two-character code with the index status first and the worktree status second, as
    /// in git porcelain output. An empty part becomes a space, so "M" and "" give "M ". An
    /// untracked file returns "??" without reading the codes.
    /// </summary>
    public string Status
    {
        get
        {
            if (Kind == "untracked") return "??";
            var idx = IndexStatus.Length == 0 ? " " : IndexStatus;
            var wt = WorktreeStatus.Length == 0 ? " " : WorktreeStatus;
            return idx + wt;
        }
    }
}

public sealed record GitChangeCounts(int Staged, int Unstaged, int Untracked, int Total);

public sealed record GitSnapshot(
    bool Available,
    string Reason,
    string Cwd,
    string Root,
    [property: JsonPropertyName("git_dir")] string GitDir,
    string Branch,
    bool Detached,
    string Head,
    GitChangeCounts Counts,
    GitChange[] Files,
    string Diff,
    [property: JsonPropertyName("diff_truncated")] bool DiffTruncated,
    [property: JsonPropertyName("files_truncated")] bool FilesTruncated = false)
{
    /// <summary>
    /// With Available false, every label property returns the unavailable text before it reads any
    /// null field, and AvailabilityHint gives the missing-directory message.
    /// </summary>
    public static GitSnapshot Empty => new(false, "missing_cwd", null!, null!, null!, null!, false, null!,
        new GitChangeCounts(0, 0, 0, 0), [], null!, false);

    /// <summary>
    /// A detached head shows the head value, or "?" when that value is null.
    /// </summary>
    public string BranchLabel => Available
        ? (Detached ? "detached @ " + (Head ?? "?") : (Branch ?? "(без ветки)"))
        : "Git недоступен";

    /// <summary>
    /// Uses the invariant culture, so no digit grouping is added. The "≥" prefix marks a truncated
    /// file list whose total is only a lower bound.
    /// </summary>
    public string CountLabel => (FilesTruncated ? "≥" : "") + Counts.Total.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Integer division floors, so a truncated total of 2500 gives "2k+". Totals below 1000 reuse
    /// CountLabel.
    /// </summary>
    public string CompactCountLabel => Counts.Total < 1000 ? CountLabel : $"{Counts.Total / 1000}k" + (FilesTruncated ? "+" : "");

    /// <summary>
    /// 23 characters plus the ellipsis keep the result at 24 characters or fewer.
    /// </summary>
    public string CompactBranchLabel => BranchLabel.Length <= 24 ? BranchLabel : BranchLabel[..23] + "…";

    /// <summary>
    /// The clean wording appears only when the total is zero and the list is not truncated.
    /// </summary>
    public string SummaryLabel => Available
        ? (Counts.Total == 0 && !FilesTruncated ? "⎇ " + BranchLabel + " · чисто" : $"⎇ {BranchLabel} · {CountLabel} изм.")
        : "Git недоступен";

    public string CompactSummaryLabel => Available
        ? (Counts.Total == 0 && !FilesTruncated ? "⎇ " + CompactBranchLabel + " · чисто" : "⎇ " + CompactBranchLabel + " · " + CompactCountLabel)
        : "Git недоступен";

    /// <summary>
    /// Any reason other than the two listed ones, including an empty one, gets the generic access
    /// message.
    /// </summary>
    public string AvailabilityHint => Reason switch
    {
        "not_git" => "Рабочая папка не является Git-репозиторием.",
        "missing_cwd" => "У сессии не указан рабочий каталог.",
        _ => "Не удалось получить сведения о Git. Проверьте доступ к рабочей папке.",
    };
}
