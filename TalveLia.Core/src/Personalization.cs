/*
 * Describes a hotkey as an action paired with a gesture string, along with fixed tables of known
 * actions and their default gestures. The display Title is excluded from JSON, and
 * NormalizeGesture turns user input into one canonical form or rejects it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TalveLia.Core;

public sealed class HotkeyBinding
{
    public static readonly string[] Actions = ["voice", "search", "reconnect", "sidebar", "refresh", "screenshot"];
    public static readonly string[] GlobalActions = ["screenshot"];
    public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["voice"] = "F9", ["search"] = "Ctrl+Shift+K", ["reconnect"] = "Ctrl+Shift+R",
        ["sidebar"] = "Ctrl+Shift+B", ["refresh"] = "F5",
        ["screenshot"] = "Ctrl+Alt+Shift+S"
    };
    public string Action { get; set; } = "";
    public string Gesture { get; set; } = "";
    /// <summary>
    /// Unknown actions show their raw action string as the title.
    /// </summary>
    [JsonIgnore] public string Title => Action switch
    { "voice" => "Диктовка", "search" => "Поиск сессий", "reconnect" => "Переподключить",
      "sidebar" => "Боковая панель", "refresh" => "Обновить список",
      "screenshot" => "Снимок области → новая сессия (везде в Windows)", _ => Action };
    /// <summary>
    /// Empty or whitespace input returns "". Every part before the last must be a distinct Ctrl,
    /// Shift or Alt in any letter case. F1–F12 may take any modifiers, even none, but a single
    /// letter or digit needs both Ctrl and Shift. For example, " shift + ctrl + k" becomes
    /// "Ctrl+Shift+K", "alt+f4" becomes "Alt+F4", and "Ctrl+A" or "F13" throw.
    /// </summary>
    public static string NormalizeGesture(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        string[] parts = input.Split('+', StringSplitOptions.TrimEntries);
        HashSet<string> modifiers = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < parts.Length - 1; i++)
            if (!new[] { "Ctrl", "Shift", "Alt" }.Contains(parts[i], StringComparer.OrdinalIgnoreCase) || !modifiers.Add(parts[i]))
                throw new ArgumentException("Сочетание: Ctrl+Shift+буква или F1–F12 с модификаторами.");
        string key = parts[^1].ToUpperInvariant();
        if (!Regex.IsMatch(key, @"^F([1-9]|1[0-2])$") &&
            (!Regex.IsMatch(key, @"^[A-Z0-9]$") || !modifiers.Contains("Ctrl") || !modifiers.Contains("Shift")))
            throw new ArgumentException("Буквы и цифры требуют Ctrl+Shift; обычные клавиши остаются терминалу.");
        // The set ignores case, so canonical names are looked up in it and written in the fixed
        // order Ctrl, Alt, Shift, whatever the input order or casing.
        return string.Join("+", new[] { "Ctrl", "Alt", "Shift" }.Where(modifiers.Contains).Append(key));
    }
}
