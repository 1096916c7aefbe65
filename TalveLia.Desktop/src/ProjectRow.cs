/*
 * Wraps a core sidebar project node as a view row and turns its state into values WPF can show:
 * indentation, font weight, colour brush, icon font, visibility flags, count text and tooltip.
 * Each property is computed again on every read from Node and the record's own fields.
 */
using System.Globalization;
using System.Windows;
using Media = System.Windows.Media;

namespace TalveLia.Desktop;

/// <summary>Строка проекта в дереве боковой панели.</summary>
public sealed record ProjectRow(Core.SidebarProjectNode Node, string Hint, string Icon, bool Bold,
    bool IsTarget, bool IsMuted, SidebarGuideList? GuideLines = null)
{
    /// <summary>Ширина одного уровня вложенности.</summary>
    public const double Step = 14;

    public SidebarGuideList Guides => GuideLines ?? SidebarGuideList.Empty;
    public string? Id => Node.Id;
    /// <summary>
    /// A node with no Id gets the fixed key "__none__", so the row always has a non-null key.
    /// </summary>
    public string Key => Node.Id ?? "__none__";
    public string Name => Node.Name;
    public bool IsNoProject => Node.IsNoProject;
    public bool CanLaunch => Node.Id is not null;

    public int VisualDepth => Node.Depth;
    public bool HasChildren => Node.HasChildren;
    public bool Expanded => Node.Expanded;
    public bool HasActive => Node.Active > 0;
    /// <summary>
    /// True only for a collapsed parent whose branch count exceeds its own count; CountHint then
    /// shows both numbers instead of the session count.
    /// </summary>
    public bool ShowsBranchSum => Node.HasChildren && !Node.Expanded && Node.Branch > Node.Own;

    /// <summary>
    /// For example, depth 2 gives a left margin of 2 × 14 = 28.
    /// </summary>
    public Thickness Indent => new(Node.Depth * Step, 0, 0, 0);
    public FontWeight Weight => Bold ? FontWeights.Bold : FontWeights.Normal;

    /// <summary>
    /// A valid colour string makes a new brush on every read; any other value falls back to the
    /// Text3Brush application resource.
    /// </summary>
    public Media.Brush Mark => Core.ProjectTree.IsColor(Node.Color)
        ? new Media.SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString(Node.Color!)!)
        : (Media.Brush)Application.Current.FindResource("Text3Brush");

    /// <summary>
    /// An empty, whitespace or "◇" icon counts as no icon, and the dot is shown instead.
    /// </summary>
    bool HasIcon => !string.IsNullOrWhiteSpace(Icon) && Icon != "◇";
    public Media.FontFamily IconFont => new(Core.ProjectEditor.IsNativeIcon(Icon) ? "Segoe MDL2 Assets" : "Segoe UI Emoji");
    public Visibility IconVisibility => HasIcon ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DotVisibility => HasIcon ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Hidden rather than Collapsed keeps the toggle's space, so leaf rows line up with parent
    /// rows.
    /// </summary>
    public Visibility ToggleVisibility => Node.HasChildren ? Visibility.Visible : Visibility.Hidden;
    public int Shown => Node.Shown;
    public Visibility CountVisibility => Shown > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Invariant culture makes the digits the same whatever the user's locale.
    /// </summary>
    public string CountText => Shown.ToString(CultureInfo.InvariantCulture);

    public string CountHint => ShowsBranchSum
        ? $"Запущено и в истории в ветке: {Node.Branch}, в самом проекте: {Node.Own}"
        : $"Сессий: {Shown}";
}
