/*
 * Turns a spoken transcript into a MonitorVoiceCommand by matching fixed Russian command words and
 * the digit runs in the text, returning null when nothing matches.
 */
using System.Text.RegularExpressions;

namespace TalveLia.Desktop;

public sealed record MonitorVoiceCommand(MonitorVoiceCommandKind Kind, int? First = null, int? Second = null);

public static class MonitorVoiceCommandParser
{
    static readonly Regex Number = new(@"\d+", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// The checks run in order and the first match wins. Select needs exactly one number; Zoom and
    /// Restore need the whole text to be the exact word; Swap and Grid take the first two numbers
    /// and ignore the rest; Pin and Unpin take the first number if there is one. For example,
    /// "сетка 3 на 2" gives Grid(3, 2), while "покажи 1 и 2" has two numbers, matches nothing else
    /// and yields null.
    /// </summary>
    public static MonitorVoiceCommand Parse(string transcript)
    {
        if (string.IsNullOrWhiteSpace(transcript)) return null;
        var text = transcript.Trim().ToLowerInvariant();
        // Every run of digits counts as a number. A run above int.MaxValue makes the phrase
        // unrecognised.
        if (Number.Matches(text).Any(m => !int.TryParse(m.Value, out _))) return null;
        var numbers = Number.Matches(text).Select(m => int.Parse(m.Value)).ToArray();
        if (numbers.Length == 1 && (text.StartsWith("покажи") || text.StartsWith("выбери") || text.StartsWith("открой"))) return new(MonitorVoiceCommandKind.Select, numbers[0]);
        if (text is "разверни" or "развернуть") return new(MonitorVoiceCommandKind.Zoom);
        if (text is "верни" or "вернуть" or "назад") return new(MonitorVoiceCommandKind.Restore);
        if (numbers.Length >= 2 && (text.StartsWith("поменяй") || text.StartsWith("обменяй"))) return new(MonitorVoiceCommandKind.Swap, numbers[0], numbers[1]);
        if (numbers.Length >= 2 && text.StartsWith("сетка")) return new(MonitorVoiceCommandKind.Grid, numbers[0], numbers[1]);
        if (text.StartsWith("закрепи")) return new(MonitorVoiceCommandKind.Pin, numbers.Length == 0 ? null : numbers[0]);
        if (text.StartsWith("открепи")) return new(MonitorVoiceCommandKind.Unpin, numbers.Length == 0 ? null : numbers[0]);
        return null;
    }
}
