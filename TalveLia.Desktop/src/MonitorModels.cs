/*
 * Holds the fixed grid presets, the monitor display record and the stored monitor window layout,
 * and turns a stored layout into a bounded, consistent one. MonitorLayout.Normalized is the entry
 * point. It checks that the layout belongs to the profile, then resolves the grid through
 * MonitorGridPreset.Normalize. It rebuilds the slots with NormalizeSlots and cleans the named
 * layouts and the split tree. When the tree is not a plain grid, it hides every slot the tree's
 * leaves do not reach.
 */
using System.Text.Json.Serialization;
using System.Windows;

namespace TalveLia.Desktop;

public readonly record struct MonitorPreset(string Name, int Rows, int Columns);

public static class MonitorGridPreset
{
    /// <summary>
    /// Order matters: Normalize falls back to All[3], the "3x2" preset. Names read columns by rows,
    /// so "2x1" has 1 row and 2 columns.
    /// </summary>
    public static readonly MonitorPreset[] All =
    [
        new("1x1", 1, 1),
        new("2x1", 1, 2),
        new("2x2", 2, 2),
        new("3x2", 2, 3),
        new("3x3", 3, 3)
    ];

    /// <summary>
    /// Tries the aliases "1x2" and "2x3" first, then a case-insensitive name match, then an exact
    /// rows/columns match, and finally "3x2". For example, ("2X2", 0, 0) gives 2x2, (null, 3, 3)
    /// gives 3x3 and ("bad", 4, 4) gives 3x2.
    /// </summary>
    public static MonitorPreset Normalize(string? name, int rows, int columns)
    {
        if (string.Equals(name, "1x2", StringComparison.OrdinalIgnoreCase)) name = "2x1";
        if (string.Equals(name, "2x3", StringComparison.OrdinalIgnoreCase)) name = "3x2";
        var match = All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        // A default struct from FirstOrDefault has a null Name, so an empty name here means
        // nothing matched.
        if (!string.IsNullOrEmpty(match.Name)) return match;
        var byShape = All.FirstOrDefault(p => p.Rows == rows && p.Columns == columns);
        return string.IsNullOrEmpty(byShape.Name) ? All[3] : byShape;
    }

    /// <summary>
    /// The preset is always set, falling back to 3x2. The method returns true only when the given
    /// name is one of the five canonical names, so "1x2" yields 2x1 but returns false.
    /// </summary>
    public static bool TryGet(string? name, out MonitorPreset preset)
    {
        preset = Normalize(name, 0, 0);
        return All.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}


public sealed record MonitorDisplayInfo(
    string Id,
    double WorkLeft,
    double WorkTop,
    double WorkWidth,
    double WorkHeight,
    double DpiX = 96,
    double DpiY = 96,
    bool IsPrimary = false)
{
    /// <summary>
    /// Requires a non-blank id, all six numbers finite, a positive work area and at least 48 DPI on
    /// both axes.
    /// </summary>
    internal bool IsValid =>
        !string.IsNullOrWhiteSpace(Id)
        && new[] { WorkLeft, WorkTop, WorkWidth, WorkHeight, DpiX, DpiY }.All(double.IsFinite)
        && WorkWidth > 0
        && WorkHeight > 0
        && DpiX >= 48
        && DpiY >= 48;
}

public sealed class MonitorLayout
{
    public string ProfileId { get; set; } = "";
    public List<MonitorSessionId> Sessions { get; set; } = [];
    public double Left { get; set; }
    public double Top { get; set; }
    public double Width { get; set; } = 1200;
    public double Height { get; set; } = 760;
    public bool Maximized { get; set; }
    public string MonitorId { get; set; } = "";
    public double DpiX { get; set; } = 96;
    public double DpiY { get; set; } = 96;
    public string WindowId { get; set; } = "default";
    public string LayoutId { get; set; } = "default";
    public string ActiveLayoutName { get; set; } = "";
    public string Grid { get; set; } = "3x2";
    public int Rows { get; set; } = 2;
    public int Columns { get; set; } = 3;
    public List<MonitorSlotState> Slots { get; set; } = [];
    public MonitorLayoutTree Tree { get; set; } = new();
    public List<NamedMonitorLayout> NamedLayouts { get; set; } = [];
    public bool RotationEnabled { get; set; }
    public int RotationIntervalSeconds { get; set; } = 20;

    public MonitorLayout Normalized(string profileId)
    {
        // The profile id is compared ordinally, so ids that differ only in case are rejected.
        if (!string.Equals(ProfileId, profileId, StringComparison.Ordinal))
            throw new ArgumentException("Раскладка принадлежит другому профилю.");
        var preset = MonitorGridPreset.Normalize(Grid, Rows, Columns);
        var slots = (Slots ?? []).Where(s => s != null).Select(s => s.Clone()).ToList();
        // With no stored slots, the flat Sessions list becomes slots in its own order.
        if (slots.Count == 0)
        {
            slots = (Sessions ?? []).Select((s, i) => new MonitorSlotState { Index = i, Session = s }).ToList();
        }
        slots = NormalizeSlots(slots, preset.Rows * preset.Columns);

        // Drops layouts whose name is blank after cleaning. For names equal ignoring case it keeps
        // the first, then keeps at most the last 50.
        var named = (NamedLayouts ?? []).Where(n => n != null).Select(n => NormalizeNamed(n)).Where(n => n.Name.Length > 0)
            .GroupBy(n => n.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).TakeLast(50).ToList();
        var tree = NormalizeTree(Tree, slots.Count);
        // For a split tree, visibility comes from the tree's leaf slots and overrides the
        // grid-based Hidden flags set by NormalizeSlots.
        if (tree.Orientation != "grid")
        {
            var visible = TreeSlots(tree);
            foreach (var slot in slots) slot.Hidden = !visible.Contains(slot.Index);
        }
        return new MonitorLayout
        {
            ProfileId = profileId,
            WindowId = ValidId(WindowId, "default"),
            LayoutId = ValidId(LayoutId, "default"),
            ActiveLayoutName = ValidId(ActiveLayoutName, ""),
            Grid = preset.Name,
            Rows = preset.Rows,
            Columns = preset.Columns,
            Slots = slots,
            Sessions = slots.Where(s => s.Session != null).Select(s => s.Session!).ToList(),
            Tree = tree,
            NamedLayouts = named,
            RotationEnabled = RotationEnabled,
            RotationIntervalSeconds = Math.Clamp(RotationIntervalSeconds, 5, 3600),
            Left = FiniteOr(Left, 0),
            Top = FiniteOr(Top, 0),
            Width = double.IsFinite(Width) ? Math.Clamp(Width, 320, 16384) : 1200,
            Height = double.IsFinite(Height) ? Math.Clamp(Height, 240, 16384) : 760,
            MonitorId = (MonitorId ?? "").Length <= 256 ? MonitorId ?? "" : "",
            DpiX = ValidDpi(DpiX) ? DpiX : 96,
            DpiY = ValidDpi(DpiY) ? DpiY : 96,
            Maximized = Maximized
        };
    }
    /// <summary>
    /// Orders slots by Index and renumbers them 0..n-1, capped at MonitorSelection.MaxSlots. It
    /// clears invalid or repeated sessions, keeping the first occurrence, and pads with empty slots
    /// up to visibleCount. Slots at or beyond visibleCount are hidden. Example: indexes 5 and 2
    /// with visibleCount 4 become slots 0 and 1, plus empty slots 2 and 3.
    /// </summary>
    private static List<MonitorSlotState> NormalizeSlots(IEnumerable<MonitorSlotState> source, int visibleCount)
    {
        var slots = new List<MonitorSlotState>();
        var used = new HashSet<MonitorSessionId>();
        foreach (var candidate in source.OrderBy(s => s.Index))
        {
            if (slots.Count >= MonitorSelection.MaxSlots) break;
            var s = candidate.Clone();
            s.Index = slots.Count;
            s.Width = FiniteSize(s.Width);
            s.Height = FiniteSize(s.Height);
            s.SplitOrientation = s.SplitOrientation is "horizontal" or "vertical" ? s.SplitOrientation : "none";
            s.SplitRatio = double.IsFinite(s.SplitRatio) ? Math.Clamp(s.SplitRatio, 0.1, 0.9) : 0.5;
            // The duplicate check uses the HashSet, so it depends on MonitorSessionId equality.
            if (s.Session != null && (!MonitorSelection.IsValid(s.Session) || !used.Add(s.Session))) s.Session = null;
            s.Hidden = s.Index >= visibleCount;
            slots.Add(s);
        }
        while (slots.Count < visibleCount && slots.Count < MonitorSelection.MaxSlots) slots.Add(new MonitorSlotState { Index = slots.Count });
        return slots;
    }
    private static NamedMonitorLayout NormalizeNamed(NamedMonitorLayout value)
    {
        var preset = MonitorGridPreset.Normalize(value.Grid, value.Rows, value.Columns);
        var slots = NormalizeSlots(value.Slots ?? [], preset.Rows * preset.Columns);
        // Named trees are bounded by MaxSlots rather than by the named layout's own slot count.
        var tree = NormalizeTree(value.Tree, MonitorSelection.MaxSlots);
        if (tree.Orientation != "grid")
        {
            var visible = TreeSlots(tree);
            foreach (var slot in slots) slot.Hidden = !visible.Contains(slot.Index);
        }
        return new NamedMonitorLayout { Name = ValidId(value.Name, ""), Grid = preset.Name, Rows = preset.Rows, Columns = preset.Columns, Slots = slots, Tree = tree };
    }
    /// <summary>
    /// Only leaf nodes count; a Slot on a node that has children is ignored.
    /// </summary>
    private static HashSet<int> TreeSlots(MonitorLayoutTree tree)
    {
        var result = new HashSet<int>();
        void Visit(MonitorLayoutTree node)
        {
            if (node.Slot is { } slot && node.Children.Count == 0) result.Add(slot);
            foreach (var child in node.Children) Visit(child);
        }
        Visit(tree);
        return result;
    }
    /// <summary>
    /// Works recursively and keeps at most 16 children per node. An unknown orientation becomes
    /// "grid", ratios are clamped to 0.1..0.9 (NaN gives 0.5), and a slot outside 0..slotCount-1 is
    /// cleared. With slotCount 0, only slot 0 survives.
    /// </summary>
    private static MonitorLayoutTree NormalizeTree(MonitorLayoutTree? tree, int slotCount)
    {
        tree ??= new();
        var result = tree.Clone();
        result.Orientation = result.Orientation is "horizontal" or "vertical" or "grid" ? result.Orientation : "grid";
        result.Ratio = double.IsFinite(result.Ratio) ? Math.Clamp(result.Ratio, 0.1, 0.9) : 0.5;
        result.Children ??= [];
        result.Children = result.Children.Take(16).Select(c => NormalizeTree(c, slotCount)).ToList();
        if (result.Slot is { } s && (s < 0 || s >= Math.Max(slotCount, 1))) result.Slot = null;
        return result;
    }
    /// <summary>
    /// Returns the fallback for a blank value, one longer than max, or one with any control
    /// character.
    /// </summary>
    private static string ValidId(string? value, string fallback, int max = 128)
        => string.IsNullOrWhiteSpace(value) || value.Length > max || !value.All(c => !char.IsControl(c)) ? fallback : value;
    private static double FiniteOr(double value, double fallback)
        => double.IsFinite(value) ? value : fallback;
    /// <summary>
    /// Non-finite or non-positive sizes become 1; other sizes are clamped, so 250 becomes 100 and
    /// 0.05 becomes 0.1.
    /// </summary>
    private static double FiniteSize(double value)
        => double.IsFinite(value) && value > 0 ? Math.Clamp(value, 0.1, 100) : 1;
    /// <summary>
    /// Accepts 48 to 768 inclusive.
    /// </summary>
    private static bool ValidDpi(double value) => double.IsFinite(value) && value >= 48 && value <= 768;
}
