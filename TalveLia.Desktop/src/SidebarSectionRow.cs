/*
 * Describes a sidebar section header for display: the title in upper case using Russian casing
 * rules, an accent name picked from the status group, and a chevron and tooltip that appear only
 * for collapsible sections.
 */
using System.Globalization;
using System.Windows;

namespace TalveLia.Desktop;

/// <summary>Заголовок раздела боковой панели.</summary>
public sealed record SidebarSectionRow(
    string Key, string Title, int Count, bool Collapsible, bool Expanded,
    Core.SidebarStatusGroup? Group, Core.SidebarSectionKind Kind)
{
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public string TitleUpper => Title.ToUpper(Ru);
    /// <summary>
    /// A null group or any group not listed gives an empty accent.
    /// </summary>
    public string Accent => Group switch
    {
        Core.SidebarStatusGroup.Waiting => "wait",
        Core.SidebarStatusGroup.Error => "danger",
        Core.SidebarStatusGroup.Working => "ok",
        Core.SidebarStatusGroup.Standby => "standby",
        _ => ""
    };
    public Visibility ChevronVisibility => Collapsible ? Visibility.Visible : Visibility.Collapsed;
    public string? Hint => Collapsible ? "Свернуть или раскрыть" : null;
}
