/*
 * Data types for monitor windows: a session identity, selection checks, per-slot state, a layout
 * tree and named layouts. Validate rejects a bad selection with an exception, while Sanitize
 * quietly filters one. The Clone methods copy the slot lists and the tree recursively, but the
 * MonitorSessionId records are shared, not copied.
 */
using System.Text.Json.Serialization;

namespace TalveLia.Desktop;

public sealed record MonitorSessionId(string Cli, string SessionId);

public static class MonitorSelection
{
    public const int Capacity = 9;
    public const int MaxSlots = 9;
    /// <summary>
    /// Any invalid entry throws. Duplicates are removed by record value equality, keeping
    /// first-seen order, and 1 to Capacity distinct sessions must remain. For example, [a, a, b]
    /// returns [a, b], and an empty input throws.
    /// </summary>
    public static IReadOnlyList<MonitorSessionId> Validate(IEnumerable<MonitorSessionId> sessions)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        var unique = new List<MonitorSessionId>();
        foreach (var session in sessions)
        {
            if (!IsValid(session)) throw new ArgumentException("Некорректный идентификатор сессии монитора.", nameof(sessions));
            if (!unique.Contains(session)) unique.Add(session);
        }
        if (unique.Count is < 1 or > Capacity) throw new ArgumentException($"Выберите от 1 до {Capacity} разных сессий.", nameof(sessions));
        return unique;
    }
    internal static bool IsValid(MonitorSessionId session) => session is not null && ValidPart(session.Cli) && ValidPart(session.SessionId);
    /// <summary>
    /// Each part must be non-blank, at most 256 characters and free of control characters.
    /// </summary>
    static bool ValidPart(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 256 && value.All(c => !char.IsControl(c));
    /// <summary>
    /// Unlike Validate, this drops nulls and invalid entries instead of throwing. A null input
    /// gives an empty list, and max is clamped to 1..Capacity, so a max of 0 still keeps one
    /// session.
    /// </summary>
    internal static List<MonitorSessionId> Sanitize(IEnumerable<MonitorSessionId> sessions, int max = Capacity) =>
        sessions?.OfType<MonitorSessionId>().Where(IsValid).Distinct().Take(Math.Clamp(max, 1, Capacity)).ToList() ?? [];
}

public sealed class MonitorSlotState
{
    public int Index { get; set; }
    public MonitorSessionId Session { get; set; }
    public bool Pinned { get; set; }
    public bool Hidden { get; set; }
    public double Width { get; set; } = 1;
    public double Height { get; set; } = 1;
    public string SplitOrientation { get; set; } = "none";
    public double SplitRatio { get; set; } = .5;
    /// <summary>
    /// Session is shared with the copy; its record properties are init-only.
    /// </summary>
    public MonitorSlotState Clone() => new() { Index = Index, Session = Session, Pinned = Pinned, Hidden = Hidden, Width = Width, Height = Height, SplitOrientation = SplitOrientation, SplitRatio = SplitRatio };
}

public sealed class MonitorLayoutTree
{
    public string Orientation { get; set; } = "grid";
    public double Ratio { get; set; } = .5;
    public List<MonitorLayoutTree> Children { get; set; } = [];
    public int? Slot { get; set; }
    /// <summary>
    /// The copy recurses through every child; a null Children list becomes an empty one.
    /// </summary>
    public MonitorLayoutTree Clone() => new() { Orientation = Orientation, Slot = Slot, Ratio = Ratio, Children = (Children ?? []).Select(c => c.Clone()).ToList() };
}

public sealed class NamedMonitorLayout
{
    public string Name { get; set; } = "";
    public string Grid { get; set; } = "3x2";
    public int Rows { get; set; } = 2;
    public int Columns { get; set; } = 3;
    public List<MonitorSlotState> Slots { get; set; } = [];
    public MonitorLayoutTree Tree { get; set; } = new();
    /// <summary>
    /// A null Slots list or Tree is replaced by an empty one in the copy.
    /// </summary>
    internal NamedMonitorLayout Clone() => new() { Name = Name, Grid = Grid, Rows = Rows, Columns = Columns, Slots = (Slots ?? []).Select(s => s.Clone()).ToList(), Tree = (Tree ?? new()).Clone() };
}
