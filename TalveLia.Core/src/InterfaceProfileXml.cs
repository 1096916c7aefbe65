/*
 * Converts an interface profile to and from a small XML document with a root <interface
 * version="1"> element and optional view, voice, hotkeys, commands and modules sections. Export
 * writes values that have already been normalized and validated. Import is strict: it caps the
 * input size, refuses DTDs, and runs Check on every element so that unknown names, stray text or
 * repeated singleton sections fail. Sections that are absent keep the defaults of a new
 * InterfaceProfile. The interface part is validated again once all sections are read.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace TalveLia.Core;

public static class InterfaceProfileXml
{
    /// <summary>
    /// Writes lowercase "true"/"false". bool.Parse on import reads these back, but it would reject
    /// XML's other boolean forms "1" and "0".
    /// </summary>
    static string Bool(bool value) => value ? "true" : "false";
    public static string Export(InterfaceProfile profile)
    {
        // The output reflects the normalized view and the validated interface settings, not the
        // raw values held in the profile.
        ViewSettings view = profile.View.Normalized(); var iface = profile.Interface.Validated();
        return new XDocument(new XElement("interface",
            new XAttribute("version", "1"),
            new XElement("view", new object[]{new XAttribute("theme", view.Theme), new XAttribute("newYearAuto", Bool(view.NewYearAuto)), new XAttribute("newYearTheme", view.NewYearTheme), new XAttribute("newYearDecorations", Bool(view.NewYearDecorations)), new XAttribute("newYearAnimation", Bool(view.NewYearAnimation)), new XAttribute("fontSize", view.FontSize),
                new XAttribute("sidebar", view.Sidebar), new XAttribute("sidebarView", view.SidebarView), new XAttribute("sidebarWidth", view.SidebarWidth.ToString(CultureInfo.InvariantCulture)), new XAttribute("fleetWidth", view.FleetWidth.ToString(CultureInfo.InvariantCulture)), new XAttribute("fleetVisible", Bool(view.FleetVisible)), new XAttribute("terminalPaneWidth", view.TerminalPaneWidth.ToString(CultureInfo.InvariantCulture)), new XAttribute("terminalPaneVisible", Bool(view.TerminalPaneVisible)), new XAttribute("compact", Bool(view.Compact)), new XAttribute("statusBar", Bool(view.StatusBar)),
                new XAttribute("loadPlacement", view.LoadPlacement), new XAttribute("limitsPlacement", view.LimitsPlacement), new XAttribute("composerMode", view.ComposerMode), new XAttribute("rightDockTab", view.RightDockTab), new XAttribute("fleetCompact", Bool(view.FleetCompact))}),
            new XElement("voice", new XAttribute("deliveryMode", iface.VoiceDeliveryMode)),
            new XElement("hotkeys", iface.Hotkeys.Select(h => new XElement("hotkey", new XAttribute("action", h.Action), new XAttribute("gesture", h.Gesture)))),
            new XElement("commands", iface.QuickCommands.Select(c => new XElement("command", new XAttribute("name", c.Name), new XAttribute("text", c.Text)))),
            new XElement("modules", iface.Modules.Select(m => new XElement("module", new XAttribute("id", m.Id), new XAttribute("visible", Bool(m.Visible)))))))
            .ToString();
    }
    public static InterfaceProfile Import(string xml)
    {
        // xml.Length counts UTF-16 characters, so the limit is 262144 characters. Oversized input
        // is rejected before any parsing, and the reader setting enforces the same cap again.
        if (xml.Length > 256 * 1024) throw new ArgumentException("XML-профиль превышает 256 КБ.");
        using var text = new StringReader(xml);
        using XmlReader reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 256 * 1024 });
        XElement root = XDocument.Load(reader).Root ?? throw new ArgumentException("Пустой XML.");
        Check(root, "interface", ["version"], ["view", "voice", "hotkeys", "commands", "modules"]);
        // A missing version attribute casts to null and fails here, just as any value other than
        // "1" does.
        if ((string?)root.Attribute("version") != "1") throw new ArgumentException("Неизвестная версия XML-профиля.");
        var profile = new InterfaceProfile();
        if (root.Element("view") is { } view)
        {
            Check(view, "view", ["theme", "newYearAuto", "newYearTheme", "newYearDecorations", "newYearAnimation", "fontSize", "sidebar", "sidebarView", "sidebarWidth", "fleetWidth", "fleetVisible", "terminalPaneWidth", "terminalPaneVisible", "compact", "statusBar", "loadPlacement", "limitsPlacement", "composerMode", "rightDockTab", "fleetCompact"], []);
            // Starting from a default ViewSettings means an omitted attribute keeps its default.
            // Each string attribute falls back through ??, and each parsed attribute is assigned
            // only when present.
            var result = new ViewSettings();
            result.Theme = (string?)view.Attribute("theme") ?? result.Theme;
            result.NewYearTheme = (string?)view.Attribute("newYearTheme") ?? result.NewYearTheme;
            result.Sidebar = (string?)view.Attribute("sidebar") ?? result.Sidebar;
            result.SidebarView = (string?)view.Attribute("sidebarView") ?? result.SidebarView;
            result.LoadPlacement = (string?)view.Attribute("loadPlacement") ?? result.LoadPlacement;
            result.LimitsPlacement = (string?)view.Attribute("limitsPlacement") ?? result.LimitsPlacement;
            result.ComposerMode = (string?)view.Attribute("composerMode") ?? result.ComposerMode;
            result.RightDockTab = (string?)view.Attribute("rightDockTab") ?? result.RightDockTab;
            // bool.Parse accepts "true"/"false" in any letter case but throws FormatException on
            // forms like "1" or "yes". int.Parse and double.Parse below throw the same way, so a
            // malformed value surfaces as a FormatException rather than an ArgumentException.
            if (view.Attribute("newYearAuto") is { } auto) result.NewYearAuto = bool.Parse(auto.Value);
            if (view.Attribute("newYearDecorations") is { } decorations) result.NewYearDecorations = bool.Parse(decorations.Value);
            if (view.Attribute("newYearAnimation") is { } animation) result.NewYearAnimation = bool.Parse(animation.Value);
            if (view.Attribute("fontSize") is { } f) result.FontSize = int.Parse(f.Value, CultureInfo.InvariantCulture);
            if (view.Attribute("sidebarWidth") is { } s) result.SidebarWidth = double.Parse(s.Value, CultureInfo.InvariantCulture);
            if (view.Attribute("fleetWidth") is { } fw) result.FleetWidth = double.Parse(fw.Value, CultureInfo.InvariantCulture);
            if (view.Attribute("fleetVisible") is { } fv) result.FleetVisible = bool.Parse(fv.Value);
            if (view.Attribute("terminalPaneWidth") is { } tw) result.TerminalPaneWidth = double.Parse(tw.Value, CultureInfo.InvariantCulture);
            if (view.Attribute("terminalPaneVisible") is { } tv) result.TerminalPaneVisible = bool.Parse(tv.Value);
            if (view.Attribute("compact") is { } compact) result.Compact = bool.Parse(compact.Value);
            if (view.Attribute("statusBar") is { } status) result.StatusBar = bool.Parse(status.Value);
            if (view.Attribute("fleetCompact") is { } fleetCompact) result.FleetCompact = bool.Parse(fleetCompact.Value);
            // double.Parse accepts "NaN" and "Infinity", so the IsFinite checks are needed before
            // the range tests. For example, sidebarWidth="NaN" parses but is rejected here.
            // Allowed ranges are 160–600 for the sidebar, 280–900 for the fleet and 280–1200 for
            // the terminal pane, with both ends inclusive.
            if (!ViewSettings.Sidebars.Contains(result.Sidebar) || !ViewSettings.SidebarViews.Contains(result.SidebarView) || !ViewSettings.FontSizes.Contains(result.FontSize) || !ViewSettings.LoadPlacements.Contains(result.LoadPlacement) || !ViewSettings.LimitsPlacements.Contains(result.LimitsPlacement) || !ViewSettings.ComposerModes.Contains(result.ComposerMode) || !ViewSettings.RightDockTabs.Contains(result.RightDockTab) || !double.IsFinite(result.SidebarWidth) || result.SidebarWidth is < 160 or > 600 || !double.IsFinite(result.FleetWidth) || result.FleetWidth is < 280 or > 900 || !double.IsFinite(result.TerminalPaneWidth) || result.TerminalPaneWidth is < 280 or > 1200) throw new ArgumentException("Недопустимые параметры вида.");
            profile.View = result.Normalized();
        }
        if (root.Element("voice") is { } voice)
        {
            Check(voice, "voice", ["deliveryMode"], []);
            profile.Interface.VoiceDeliveryMode = Required(voice, "deliveryMode");
        }
        if (root.Element("hotkeys") is { } hotkeys)
        {
            // Passing unique=false lets the same child name repeat, since this section is a list.
            // Each child is still checked on its own.
            Check(hotkeys, "hotkeys", [], ["hotkey"], false);
            // The collection expression runs the Select immediately, so every hotkey is checked
            // during import, and one bad entry aborts the whole import.
            profile.Interface.Hotkeys = [.. hotkeys.Elements().Select(h =>
            {
                Check(h, "hotkey", ["action", "gesture"], []);
                return new HotkeyBinding { Action = Required(h, "action"), Gesture = Required(h, "gesture") };
            })];
        }
        if (root.Element("commands") is { } commands)
        {
            Check(commands, "commands", [], ["command"], false);
            profile.Interface.QuickCommands = [.. commands.Elements().Select(c =>
            {
                Check(c, "command", ["name", "text"], []);
                return new QuickCommand { Name = Required(c, "name"), Text = Required(c, "text") };
            })];
        }
        if (root.Element("modules") is { } modules)
        {
            Check(modules, "modules", [], ["module"], false);
            profile.Interface.Modules = [.. modules.Elements().Select(m =>
            {
                Check(m, "module", ["id", "visible"], []);
                // The visible attribute is required and goes through bool.Parse, so "True" is
                // accepted but "1" throws.
                return new InterfaceModule { Id = Required(m, "id"), Visible = bool.Parse(Required(m, "visible")) };
            })];
        }
        // Validation runs once over the combined settings, including the defaults of sections that
        // were absent.
        profile.Interface = profile.Interface.Validated();
        return profile;
    }
    /// <summary>
    /// Throws only when the attribute is missing. A present but empty attribute returns "", which
    /// is left to later validation.
    /// </summary>
    static string Required(XElement e, string a) => (string?)e.Attribute(a) ?? throw new ArgumentException($"Нет атрибута {a}.");
    static void Check(XElement e, string name, string[] attributes, string[] children, bool unique = true)
    {
        // An element is rejected if its name differs, if it has an attribute or child outside the
        // allowed lists, if it contains non-whitespace text, or, when unique is set, if any child
        // name repeats. Whitespace-only text is allowed so that indented XML still passes. Names
        // are compared as full strings, so a namespaced element or attribute never matches a plain
        // name.
        if (e.Name != name || e.Attributes().Any(a => !attributes.Contains(a.Name.ToString())) || e.Elements().Any(c => !children.Contains(c.Name.ToString())) || e.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value)) || unique && e.Elements().GroupBy(c => c.Name).Any(g => g.Count() > 1)) throw new ArgumentException($"Недопустимый элемент XML: {e.Name}.");
    }
}
