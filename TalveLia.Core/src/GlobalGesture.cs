/*
 * Converts a gesture string such as Ctrl+Shift+5 into modifier flags and a virtual-key code,
 * rejecting unknown modifier names or keys.
 */
namespace TalveLia.Core;

public static class GlobalGesture
{
    public const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModNoRepeat = 0x4000;
    /// <summary>
    /// Bit outside the real modifier flags, set for any unrecognized modifier name so one check
    /// after the loop rejects the whole gesture.
    /// </summary>
    private const uint InvalidModifier = 0x8000;

    /// <summary>Parse "Ctrl+Shift+5" → modifier flags + Virtual-Key code. Supports a key A–Z, 0–9, or F1–F12.</summary>
    public static bool TryParse(string gesture, out uint modifiers, out uint key)
    {
        modifiers = 0;
        key = 0;
        if (string.IsNullOrEmpty(gesture)) return false;
        var parts = gesture.Split('+');
        foreach (var mod in parts[..^1])
        {
            modifiers |= mod switch { "Ctrl" => ModControl, "Alt" => ModAlt, "Shift" => ModShift, _ => InvalidModifier };
        }
        if ((modifiers & InvalidModifier) != 0) { modifiers = 0; return false; }
        var last = parts[^1];
        // Letters must be uppercase; a single letter or digit uses its character code as the key,
        // so A gives 0x41.
        if (last.Length == 1 && (char.IsAsciiLetterUpper(last[0]) || char.IsAsciiDigit(last[0]))) key = last[0];
        else if (last.Length is 2 or 3 && last[0] == 'F' && int.TryParse(last[1..], out var fn) && fn is >= 1 and <= 12)
            key = (uint)(0x70 + fn - 1); // VK_F1 is 0x70
        else { modifiers = 0; return false; }
        return true;
    }
}
