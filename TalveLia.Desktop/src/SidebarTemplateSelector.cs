using System.Windows;
using System.Windows.Controls;

namespace TalveLia.Desktop;

/// <summary>Выбирает шаблон строки боковой панели по типу элемента; для сессий — по виду панели.</summary>
public sealed class SidebarTemplateSelector(Func<string, DataTemplate?> find, Func<string> side,
    Func<bool> compact) : DataTemplateSelector
{
    /// <summary>
    /// Any item that is not a project or section row gets a session template. The "rail" side takes
    /// precedence over compact, and find may return null.
    /// </summary>
    public override DataTemplate? SelectTemplate(object? item, DependencyObject container) =>
        item switch
        {
            ProjectRow => find("SidebarProjectTemplate"),
            SidebarSectionRow => find("SidebarSectionTemplate"),
            _ => find(side() == "rail"
                ? "SessionRail" : compact() ? "SessionCompact" : "SessionFull")
        };
}
