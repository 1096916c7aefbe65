/*
 * MonitorHotkeys turns keyboard gestures into monitor commands. MonitorBoard edits a working copy
 * of a MonitorLayout: a cloned slot list, the active slot, zoom state, grid and split tree, named
 * layouts and rotation of sessions from hidden slots into visible ones. Slot edits stay in the
 * working list until Normalize or Snapshot copies them back into Layout. Snapshot is the way out,
 * returning deep copies for persistence. MonitorAttentionQueue rebuilds, on every Observe, the
 * ordered list of sessions whose state needs attention.
 */
namespace TalveLia.Desktop;

public static class MonitorHotkeys {
    /// <summary>
    /// Exact matches win first: CTRL+SHIFT+TAB is Previous and CTRL+SHIFT+F is Fullscreen before
    /// the CTRL+SHIFT+ prefix maps everything else, such as CTRL+SHIFT+LEFT, to SwapSelection.
    /// CTRL+ followed by 1 to 9 selects a slot. CTRL+0 and CTRL+10 parse as numbers outside the
    /// range and give None.
    /// </summary>
    public static MonitorCommandKind Parse(string gesture) {
        if (string.IsNullOrWhiteSpace(gesture)) return MonitorCommandKind.None;
        return gesture.Trim().ToUpperInvariant() switch {
            "CTRL+TAB" => MonitorCommandKind.Next,
            "CTRL+SHIFT+TAB" => MonitorCommandKind.Previous,
            "CTRL+ENTER" => MonitorCommandKind.Zoom,
            "ESC" or "ESCAPE" => MonitorCommandKind.Restore,
            "CTRL+SHIFT+F" => MonitorCommandKind.Fullscreen,
            "CTRL+K" => MonitorCommandKind.Palette,
            _ when gesture.StartsWith("CTRL+SHIFT+", StringComparison.OrdinalIgnoreCase) => MonitorCommandKind.SwapSelection,
            _ when gesture.StartsWith("CTRL+", StringComparison.OrdinalIgnoreCase) &&
                   int.TryParse(gesture[5..], out int number) && number is >= 1 and <= 9 => MonitorCommandKind.SelectSlot,
            _ => MonitorCommandKind.None
        };
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is two cases: Control without Shift with Tab,
    /// Enter, F, K or any single digit including 0, or Control with Shift with Tab, F or an arrow
    /// key.
    /// </summary>
    public static bool IsMonitorGesture(bool control, bool shift, string key) =>
        control && !shift && (key is "Tab" or "Enter" or "F" or "K" || (key.Length == 1 && char.IsDigit(key[0]))) ||
        control && shift && key is "Tab" or "F" or "Left" or "Right" or "Up" or "Down";
}

public sealed partial class MonitorBoard {
    /// <summary>
    /// Working list edited by the board; Layout.Slots is refreshed from it only by Normalize.
    /// </summary>
    private readonly List<MonitorSlotState> slots;
    /// <summary>
    /// Slot that was active when zoom began; RestoreZoom returns to it even if Select moved
    /// ActiveSlot meanwhile.
    /// </summary>
    private int? zoomedFrom;
    public bool IsZoomed => zoomedFrom is not null;
    /// <summary>
    /// Round-robin position into the hidden sessions used by Rotate.
    /// </summary>
    private int rotationCursor;

    /// <summary>
    /// The first slot holding a session becomes active; with none, or an empty list, index 0 is
    /// used.
    /// </summary>
    public MonitorBoard(MonitorLayout layout) {
        Layout = layout.Normalized(layout.ProfileId);
        slots = [.. Layout.Slots.Select(s => s.Clone())];
        RotationEnabled = Layout.RotationEnabled;
        RotationInterval = TimeSpan.FromSeconds(Layout.RotationIntervalSeconds);
        ActiveSlot = slots.FindIndex(s => s.Session is not null);
        if (ActiveSlot < 0) ActiveSlot = 0;
    }

    public MonitorLayout Layout { get; private set; }
    public IReadOnlyList<MonitorSlotState> Slots => slots;
    public int ActiveSlot { get; private set; }
    public TimeSpan RotationInterval { get; private set; } = TimeSpan.FromSeconds(20);
    public bool RotationEnabled { get; private set; }

    public void Select(int index) { if (index >= 0 && index < slots.Count) ActiveSlot = index; }

    /// <summary>
    /// Swaps sessions, not slot objects, so pins and sizes stay in place; moving into an empty slot
    /// leaves the source empty. A pin on either end blocks the operation.
    /// </summary>
    public bool MoveOrSwap(int source, int target) {
        if (!Valid(source) || !Valid(target) || source == target || slots[source].Pinned || slots[target].Pinned) return false;
        var targetSession = slots[target].Session;
        var sourceSession = slots[source].Session;
        slots[source].Session = targetSession;
        slots[target].Session = sourceSession;
        NormalizeSlotIndexes();
        return true;
    }

    /// <summary>
    /// A session already shown elsewhere is swapped rather than copied, so it never appears twice.
    /// For example, with the session in slot 2 and target 0, slot 0's old session moves to slot 2.
    /// That swap fails if either slot is pinned.
    /// </summary>
    public bool Replace(int target, MonitorSessionId session) {
        if (!Valid(target) || slots[target].Pinned || !MonitorSelection.IsValid(session)) return false;
        int existing = slots.FindIndex(s => s.Session == session);
        if (existing >= 0 && existing != target) return MoveOrSwap(existing, target);
        slots[target].Session = session;
        return true;
    }

    public bool SetPinned(int index, bool pinned) {
        if (!Valid(index)) return false;
        slots[index].Pinned = pinned;
        return true;
    }
    public bool TogglePinned(int index) => Valid(index) && SetPinned(index, !slots[index].Pinned);

    public bool Zoom() {
        if (IsZoomed || !Valid(ActiveSlot)) return false;
        zoomedFrom = ActiveSlot;
        return true;
    }

    public bool RestoreZoom() {
        if (zoomedFrom is not { } restored) return false;
        ActiveSlot = restored;
        zoomedFrom = null;
        return true;
    }

    /// <summary>
    /// For a 2 × 3 grid, 6 slots are needed; the list grows up to MaxSlots. Extra slots are hidden
    /// but keep their sessions, which Rotate later draws from. ResetView then moves the active slot
    /// off any hidden slot.
    /// </summary>
    public bool SetGrid(string name) {
        if (!MonitorGridPreset.TryGet(name, out var grid)) return false;
        Layout.Grid = grid.Name; Layout.Rows = grid.Rows; Layout.Columns = grid.Columns;
        int required = grid.Rows * grid.Columns;
        while (slots.Count < required && slots.Count < MonitorSelection.MaxSlots)
            slots.Add(new MonitorSlotState { Index = slots.Count });
        for (int i = 0; i < slots.Count; i++) slots[i].Hidden = i >= required;
        Layout.Tree = new MonitorLayoutTree(); // The selected grid becomes the only deterministic source of truth.
        NormalizeSlotIndexes();
        ResetView();
        return true;
    }

    /// <summary>
    /// Appends a slot, turns a grid tree into an explicit tree, then replaces the leaf for index
    /// with a two-child node. Vertical maps to a "horizontal" node. Ratio NaN becomes 0.5 and 1.5
    /// is clamped to 0.9. The new slot is removed again if no leaf matched.
    /// </summary>
    public bool Split(int index, MonitorSplitOrientation orientation, double ratio = 0.5) {
        if (!Valid(index) || slots.Count >= MonitorSelection.MaxSlots) return false;
        slots.Add(new MonitorSlotState { Index = slots.Count });
        if (Layout.Tree.Orientation == "grid") Layout.Tree = TreeForGrid(Layout.Rows, Layout.Columns);
        string direction = orientation == MonitorSplitOrientation.Vertical ? "horizontal" : "vertical";
        var replacement = new MonitorLayoutTree {
            Orientation = direction,
            Ratio = Math.Clamp(double.IsFinite(ratio) ? ratio : 0.5, 0.1, 0.9),
            Children = [new() { Slot = index }, new() { Slot = slots.Count - 1 }]
        };
        if (!ReplaceLeaf(Layout.Tree, index, replacement)) {
            slots.RemoveAt(slots.Count - 1);
            return false;
        }
        return true;
    }

    /// <summary>
    /// For 2 rows × 3 columns, row 1 holds slots 3, 4 and 5 in a "horizontal" tree, and the row
    /// trees are stacked in a "vertical" one.
    /// </summary>
    private static MonitorLayoutTree TreeForGrid(int rows, int columns) {
        var horizontalBands = new List<MonitorLayoutTree>();
        for (int row = 0; row < rows; row++) {
            var cells = Enumerable.Range(row * columns, columns)
                .Select(index => new MonitorLayoutTree { Slot = index })
                .ToList();
            horizontalBands.Add(BalancedTree(cells, "horizontal"));
        }
        return BalancedTree(horizontalBands, "vertical");
    }

    /// <summary>
    /// Splits at Count/2 with that share as the ratio. For example, 3 leaves give ratio 1/3, a
    /// single leaf and a two-leaf node at 0.5.
    /// </summary>
    private static MonitorLayoutTree BalancedTree(IReadOnlyList<MonitorLayoutTree> leaves, string orientation) {
        if (leaves.Count == 1) return leaves[0];
        int first = leaves.Count / 2;
        return new MonitorLayoutTree {
            Orientation = orientation,
            Ratio = (double)first / leaves.Count,
            Children = [BalancedTree(leaves.Take(first).ToList(), orientation),
                        BalancedTree(leaves.Skip(first).ToList(), orientation)]
        };
    }

    /// <summary>
    /// Mutates the matching leaf in place so its parent's reference stays valid. Any stops at the
    /// first match, so only the first leaf found depth-first is replaced.
    /// </summary>
    private static bool ReplaceLeaf(MonitorLayoutTree node, int slot, MonitorLayoutTree replacement) {
        if (node.Slot == slot && node.Children.Count == 0) {
            node.Slot = null;
            node.Orientation = replacement.Orientation;
            node.Ratio = replacement.Ratio;
            node.Children = replacement.Children;
            return true;
        }

        return node.Children.Any(child => ReplaceLeaf(child, slot, replacement));
    }

    /// <summary>
    /// Sizes that are non-finite or ≤ 0 become 1, others are clamped to 0.1–100. Split ratios
    /// default to 0.5 and are clamped to 0.1–0.9. Invalid sessions and repeats after their first
    /// slot are cleared before the clones are written back to Layout.
    /// </summary>
    public void Normalize() {
        for (int i = 0; i < slots.Count; i++) {
            slots[i].Index = i; slots[i].Width = Safe(slots[i].Width); slots[i].Height = Safe(slots[i].Height);
        }
        slots.ForEach(s => s.SplitRatio = Math.Clamp(Safe(s.SplitRatio, .5), .1, .9));
        var seen = new HashSet<MonitorSessionId>();
        foreach (var slot in slots)
            if (slot.Session is not null && (!MonitorSelection.IsValid(slot.Session) || !seen.Add(slot.Session)))
                slot.Session = null;
        Layout.Slots = slots.Select(s => s.Clone()).ToList();
        Layout.Sessions = slots.Where(s => s.Session is not null).Select(s => s.Session!).ToList();
    }

    /// <summary>
    /// Overwrites any entry with the same name regardless of case, storing clones so later edits
    /// don't alter the saved layout.
    /// </summary>
    public void SaveNamed(string name) {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Укажите имя раскладки.", nameof(name));
        name = name.Trim();
        Layout.NamedLayouts.RemoveAll(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        Layout.NamedLayouts.Add(new NamedMonitorLayout { Name = name, Grid = Layout.Grid, Rows = Layout.Rows, Columns = Layout.Columns, Slots = slots.Select(s => s.Clone()).ToList(), Tree = Layout.Tree.Clone() });
        Layout.ActiveLayoutName = name;
    }

    /// <summary>
    /// Rejects a new name used by another entry in any case, but allows changing the case of the
    /// entry's own name.
    /// </summary>
    public bool RenameNamed(string oldName, string newName) {
        var found = Layout.NamedLayouts.FirstOrDefault(n => string.Equals(n.Name, oldName, StringComparison.OrdinalIgnoreCase));
        if (found is null || string.IsNullOrWhiteSpace(newName)) return false;
        newName = newName.Trim();
        if (Layout.NamedLayouts.Any(n => !ReferenceEquals(n, found) && string.Equals(n.Name, newName, StringComparison.OrdinalIgnoreCase))) return false;
        found.Name = newName;
        if (Layout.ActiveLayoutName == oldName) Layout.ActiveLayoutName = found.Name;
        return true;
    }

    public bool DeleteNamed(string name) {
        bool removed = Layout.NamedLayouts.RemoveAll(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed && Layout.ActiveLayoutName == name) Layout.ActiveLayoutName = "";
        return removed;
    }

    /// <summary>
    /// Replaces the working slots and tree with clones, then normalizes and resets zoom and active
    /// slot.
    /// </summary>
    public bool ApplyNamed(string name) {
        var found = Layout.NamedLayouts.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        if (found is null) return false;
        Layout.Grid = found.Grid; Layout.Rows = found.Rows; Layout.Columns = found.Columns;
        slots.Clear(); slots.AddRange(found.Slots.Select(s => s.Clone())); Layout.Tree = found.Tree.Clone(); Layout.ActiveLayoutName = found.Name; Normalize(); ResetView();
        return true;
    }

    /// <summary>
    /// Keeps the active slot if it exists and is visible, else picks the first visible slot, else
    /// 0.
    /// </summary>
    private void ResetView() {
        zoomedFrom = null;
        if (ActiveSlot < 0 || ActiveSlot >= slots.Count || slots[ActiveSlot].Hidden)
            ActiveSlot = slots.FindIndex(s => !s.Hidden);
        if (ActiveSlot < 0) ActiveSlot = 0;
    }

    /// <summary>
    /// Intervals outside 5 seconds to 1 hour are ignored and the previous one stays. The interval
    /// is stored in whole seconds, so 7.9 s saves as 7.
    /// </summary>
    public void ConfigureRotation(bool enabled, TimeSpan? interval = null) {
        RotationEnabled = enabled;
        if (interval is { } requested && requested >= TimeSpan.FromSeconds(5) && requested <= TimeSpan.FromHours(1))
            RotationInterval = requested;
        Layout.RotationEnabled = enabled;
        Layout.RotationIntervalSeconds = (int)RotationInterval.TotalSeconds;
    }

    /// <summary>
    /// Takes the first unpinned visible slot other than the active one and swaps it with hidden
    /// sessions in turn. With hidden A and B and the cursor at 0, A becomes visible, the displaced
    /// session moves into A's hidden slot, and the cursor goes to 1. It relies on Index matching
    /// list position.
    /// </summary>
    public bool Rotate(bool userIsTyping) {
        if (!RotationEnabled || userIsTyping || IsZoomed) return false;
        var visible = slots.FirstOrDefault(s => !s.Pinned && !s.Hidden && s.Index != ActiveSlot);
        var hidden = slots.Where(s => !s.Pinned && s.Hidden && s.Session is not null).ToArray();
        if (visible is null || hidden.Length == 0) return false;
        var nextSlot = hidden[rotationCursor % hidden.Length];
        rotationCursor = (rotationCursor + 1) % hidden.Length;
        (visible.Session, nextSlot.Session) = (nextSlot.Session, visible.Session);
        return true;
    }

    /// <summary>
    /// Normalizes first so the copies carry cleaned sessions; rotation values come from the board,
    /// not from Layout.
    /// </summary>
    public MonitorLayout Snapshot() { Normalize(); return new MonitorLayout { ProfileId = Layout.ProfileId, WindowId = Layout.WindowId, LayoutId = Layout.LayoutId, ActiveLayoutName = Layout.ActiveLayoutName, Grid = Layout.Grid, Rows = Layout.Rows, Columns = Layout.Columns, Slots = slots.Select(s => s.Clone()).ToList(), Sessions = slots.Where(s => s.Session is not null).Select(s => s.Session!).ToList(), Tree = Layout.Tree.Clone(), NamedLayouts = Layout.NamedLayouts.Select(n => n.Clone()).ToList(), RotationEnabled = RotationEnabled, RotationIntervalSeconds = (int)RotationInterval.TotalSeconds, Left = Layout.Left, Top = Layout.Top, Width = Layout.Width, Height = Layout.Height, MonitorId = Layout.MonitorId, DpiX = Layout.DpiX, DpiY = Layout.DpiY, Maximized = Layout.Maximized }; }
    private bool Valid(int index) => index >= 0 && index < slots.Count;
    private void NormalizeSlotIndexes() { for (int i = 0; i < slots.Count; i++) slots[i].Index = i; }
    /// <summary>
    /// Non-finite or non-positive values take the fallback; others are clamped to 0.1–100.
    /// </summary>
    private static double Safe(double value, double fallback = 1) => double.IsFinite(value) && value > 0 ? Math.Clamp(value, .1, 100) : fallback;
}

/// <summary>Ordered, duplicate-free selection queue.  It is deliberately UI-independent.</summary>
public sealed class MonitorAttentionQueue {
    /// <summary>
    /// State names are matched without regard to case.
    /// </summary>
    private static readonly HashSet<string> Interesting = new(StringComparer.OrdinalIgnoreCase) { "WAITING_USER", "ERROR", "SUSPECTED_STALLED", "COMPLETED" };
    private readonly List<MonitorSessionId> items = new();
    public IReadOnlyList<MonitorSessionId> Items => items;
    /// <summary>
    /// Rebuilds from scratch each call, keeping first-seen order and skipping repeated ids, so ids
    /// not reported again drop out.
    /// </summary>
    public void Observe(IEnumerable<(MonitorSessionId Id, string State)> states) {
        items.Clear();
        foreach (var state in states) if (Interesting.Contains(state.State) && !items.Contains(state.Id)) items.Add(state.Id);
    }
    public void Remove(MonitorSessionId id) => items.Remove(id);
    public void Clear() => items.Clear();
}
