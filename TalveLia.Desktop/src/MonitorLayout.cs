using System.IO;
using System.Text.Json;
using TalveLia.Core;

namespace TalveLia.Desktop;

public sealed record MonitorRestoredPlacement(double Left, double Top, double Width,
    double Height, bool Maximized, string MonitorId, double DpiX, double DpiY);

/// <summary>
/// Picks a screen for a saved window and fits its size and position inside that screen's work area.
/// </summary>
public static class MonitorPlacement
{
    public static MonitorRestoredPlacement? Restore(MonitorLayout layout,
        IReadOnlyList<MonitorDisplayInfo> displays)
    {
        var valid = displays.Where(d => d.IsValid).ToArray();
        // No usable screen means no placement, so the caller keeps its own default.
        if (valid.Length == 0) return null;
        var saved = layout.Normalized(layout.ProfileId);
        var display = valid.FirstOrDefault(d =>
            string.Equals(d.Id, saved.MonitorId, StringComparison.OrdinalIgnoreCase));
        var monitorFound = display is not null;
        // If the saved screen is gone, use the screen closest to the saved window's centre. Ties
        // go to the primary screen, because true sorts first in the descending order.
        if (display is null)
        {
            var x = saved.Left + saved.Width / 2;
            var y = saved.Top + saved.Height / 2;
            display = valid
                .OrderBy(d => DistanceSquared(d, x, y))
                .ThenByDescending(d => d.IsPrimary)
                .First();
        }
        // Size scales by the DPI ratio. For example, 1000 wide at 96 DPI on a 144 DPI screen
        // becomes 1500, then it is capped to the work area.
        var scaleX = display.DpiX / saved.DpiX;
        var scaleY = display.DpiY / saved.DpiY;
        // Width is kept between min(640, work width) and the work width, so it never exceeds the
        // work area.
        var width = Math.Min(display.WorkWidth,
            Math.Max(Math.Min(640, display.WorkWidth), saved.Width * scaleX));
        var height = Math.Min(display.WorkHeight,
            Math.Max(Math.Min(360, display.WorkHeight), saved.Height * scaleY));
        // A saved position is reused only on the same screen. On a substitute screen the window
        // sits 32 in from the work-area corner, or less when it nearly fills the screen.
        var left = monitorFound ? saved.Left
            : display.WorkLeft + Math.Min(32, Math.Max(0,
                display.WorkWidth - width));
        var top = monitorFound ? saved.Top
            : display.WorkTop + Math.Min(32, Math.Max(0,
                display.WorkHeight - height));
        // Width is at most the work width, so the upper bound is never below the lower one and
        // Clamp cannot throw.
        left = Math.Clamp(left, display.WorkLeft,
            display.WorkLeft + display.WorkWidth - width);
        top = Math.Clamp(top, display.WorkTop,
            display.WorkTop + display.WorkHeight - height);
        return new MonitorRestoredPlacement(left, top, width, height, saved.Maximized,
            display.Id, display.DpiX, display.DpiY);
    }

    /// <summary>
    /// Squared distance from the point to the work rectangle. It is 0 when the point lies inside.
    /// </summary>
    private static double DistanceSquared(MonitorDisplayInfo display,
        double x, double y)
    {
        var dx = x < display.WorkLeft ? display.WorkLeft - x
            : x > display.WorkLeft + display.WorkWidth
                ? x - display.WorkLeft - display.WorkWidth : 0;
        var dy = y < display.WorkTop ? display.WorkTop - y
            : y > display.WorkTop + display.WorkHeight
                ? y - display.WorkTop - display.WorkHeight : 0;
        return dx * dx + dy * dy;
    }
}

public static class MonitorLayoutStore
{
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "TalveLia", "monitor-layouts.json");

    public static MonitorLayout? Load(string profileId, string? path = null)
    {
        // Save appends the newest entry at the end, so the last entry is the profile's most
        // recently saved layout.
        return LoadAll(profileId, path).LastOrDefault();
    }

    public static MonitorLayout? Load(string profileId, string windowId,
        string? path = null)
    {
        ValidateProfileId(profileId);
        ValidateWindowId(windowId);
        var file = path ?? DefaultPath;
        if (!File.Exists(file)) return null;
        var document = ReadDocument(file);
        // A blank WindowId counts as "default".
        var layout = document.Layouts.FirstOrDefault(l =>
            l is not null && l.ProfileId == profileId &&
            (string.IsNullOrWhiteSpace(l.WindowId) ? "default" : l.WindowId) == windowId);
        return layout?.Normalized(profileId);
    }

    public static IReadOnlyList<MonitorLayout> LoadAll(string profileId,
        string? path = null)
    {
        ValidateProfileId(profileId);
        var file = path ?? DefaultPath;
        if (!File.Exists(file)) return Array.Empty<MonitorLayout>();
        var document = ReadDocument(file);
        return document.Layouts.Where(l => l is not null && l.ProfileId == profileId)
            .Select(l => l!.Normalized(profileId)).ToArray();
    }

    public static void Save(MonitorLayout layout, string? path = null)
    {
        var normalized = layout.Normalized(ValidateProfileId(layout.ProfileId));
        var file = path ?? DefaultPath;
        lock (Sync)
        {
            var document = File.Exists(file) ? ReadDocument(file) : new Document();
            // Drops this profile's entry for the same window. Saving a non-default window also
            // drops the profile's "default" entry.
            document.Layouts.RemoveAll(l => l is null || l.ProfileId == normalized.ProfileId &&
                ((l.WindowId ?? "default") == normalized.WindowId ||
                 (normalized.WindowId != "default" && (l.WindowId ?? "default") == "default")));
            document.Layouts.Add(normalized);
            // Only the newest 100 entries are kept, counted across all profiles.
            document.Layouts = document.Layouts.TakeLast(100).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            // Writing to a temp file and moving it over means readers see the old file or the new
            // one, never a partial write. The lock only serialises writers within this process.
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(document));
            File.Move(temp, file, true);
        }
    }

    public static void SaveNamed(MonitorLayout layout, string name, string? path = null)
    {
        var copy = layout.Normalized(layout.ProfileId);
        // Names match case-insensitively, so re-saving a name replaces the earlier entry.
        copy.NamedLayouts.RemoveAll(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        copy.NamedLayouts.Add(new NamedMonitorLayout
        {
            Name = name, Grid = copy.Grid, Rows = copy.Rows, Columns = copy.Columns,
            Slots = copy.Slots.Select(s => s.Clone()).ToList(), Tree = copy.Tree.Clone()
        });
        Save(copy, path);
    }

    public static bool RenameNamed(string profileId, string oldName, string newName, string? path = null)
    {
        // Works on the profile's latest layout. Nothing is written when it is missing or the board
        // rejects the change.
        var layout = Load(profileId, path);
        if (layout == null) return false;
        var board = new MonitorBoard(layout);
        if (!board.RenameNamed(oldName, newName)) return false;
        Save(board.Snapshot(), path);
        return true;
    }

    public static bool DeleteNamed(string profileId, string name, string? path = null)
    {
        var layout = Load(profileId, path);
        if (layout == null) return false;
        var board = new MonitorBoard(layout);
        if (!board.DeleteNamed(name)) return false;
        Save(board.Snapshot(), path);
        return true;
    }

    public static bool ApplyNamed(string profileId, string name, string? path = null)
    {
        var layout = Load(profileId, path);
        if (layout == null) return false;
        var board = new MonitorBoard(layout);
        if (!board.ApplyNamed(name)) return false;
        Save(board.Snapshot(), path);
        return true;
    }

    private static Document ReadDocument(string file)
    {
        var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(file))
            ?? new Document();
        // A document without a "Layouts" property, or with null entries, reads as an empty or
        // cleaned list.
        document.Layouts ??= new List<MonitorLayout?>();
        document.Layouts.RemoveAll(l => l is null);
        return document;
    }

    private static string ValidateProfileId(string? value)
    {
        return Valid(value, "профиля", 200);
    }

    private static string ValidateWindowId(string? value)
    {
        return Valid(value, "окна", 128);
    }

    private static string Valid(string? value, string label, int max)
    {
        // Rejects blank, overlong or control-character ids with ArgumentException.
        if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.Any(char.IsControl))
            throw new ArgumentException($"Некорректный идентификатор {label} монитора.");
        return value;
    }

    private static readonly object Sync = new();

    private sealed class Document
    {
        public List<MonitorLayout?> Layouts { get; set; } = new();
    }
}
