/*
 * Builds quota chips for each CLI from a status JSON and condenses them into one summary.
 * FromStatus turns the usage object of each usable CLI into chip text and a multi-line hint.
 * Summarize then takes the lowest percentage in each chip's text through LowestPercent and picks
 * the CLI with the smallest one to set the caption, load level and status-bar line.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalveLia.Core;

public sealed record QuotaSummary(
    string ChipText,
    LoadLevel Level,
    string StatusBarText,
    double? MinPercent);

/// Чип лимитов CLI.
public sealed record QuotaChip(string Cli, string Text, string Hint)
{
    /// <summary>
    /// Matches an integer or a decimal with a dot or comma before a percent sign, with optional
    /// spaces in between.
    /// </summary>
    private static readonly Regex PercentPattern = new(
        @"(?<n>\d+(?:[.,]\d+)?)\s*%", RegexOptions.CultureInvariant);

    /// Минимум всех процентов в тексте лимитов; null, если процентов нет.
    public static double? LowestPercent(string text)
    {
        double? lowest = null;
        // A null text counts as empty; for "42,5% · 80 %" both matches parse and the result is
        // 42.5.
        foreach (Match m in PercentPattern.Matches(text ?? ""))
            if (double.TryParse(m.Groups["n"].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                && double.IsFinite(n))
                lowest = lowest is null ? n : Math.Min(lowest.Value, n);
        return lowest;
    }

    /// <summary>
    /// Unlisted names are cut to their first two characters; names of two characters or fewer are
    /// kept whole.
    /// </summary>
    public static string ShortCli(string cli) => cli switch
    {
        "codex" => "cx",
        "claude" => "cl",
        "kimi" => "km",
        "fevm" => "fv",
        "antigravity" => "ag",
        "mimo" => "mi",
        _ => cli.Length <= 2 ? cli : cli[..2]
    };

    /// Сколько квоты осталось: самый исчерпанный CLI; уровень задаёт
    /// наименьший процент.
    public static QuotaSummary Summarize(IEnumerable<QuotaChip> chips)
    {
        var list = chips.ToArray();
        string? least = null;
        double? leastPct = null;
        var parts = new List<string>();
        foreach (var c in list)
        {
            var pct = LowestPercent(c.Text);
            // Chips whose text has no percentage, such as a chip showing нет данных, are left out
            // of both the parts list and the minimum.
            if (pct is null) continue;
            var cli = ShortCli(c.Cli);
            // Math.Round rounds halves to even, so 42.5 shows as 42, while the level below uses
            // the unrounded value.
            parts.Add($"{cli} {Math.Round(pct.Value).ToString(CultureInfo.InvariantCulture)}%");
            // The strict less-than keeps the first CLI when two share the lowest value.
            if (leastPct is null || pct.Value < leastPct.Value)
            {
                leastPct = pct.Value;
                least = cli;
            }
        }
        if (leastPct is null || least is null)
            return new QuotaSummary("Квоты", LoadLevel.Unknown, "", null);
        // At 10 or below the level is Critical, up to 25 it is Warning, and above that Normal. So
        // 25 is Warning and 25.5 is Normal.
        var level = leastPct.Value <= 10 ? LoadLevel.Critical
                  : leastPct.Value <= 25 ? LoadLevel.Warning
                  : LoadLevel.Normal;
        return new QuotaSummary($"Квоты · {least} {Math.Round(leastPct.Value).ToString(CultureInfo.InvariantCulture)}%",
            level, string.Join(" · ", parts), leastPct);
    }

    /// <summary>
    /// Yields null for a non-object element, a missing key, a non-number or a non-finite value.
    /// </summary>
    private static double? Number(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.TryGetDoubleSafe(out var d)
           && double.IsFinite(d) ? d : null;

    public static QuotaChip[] FromStatus(JsonElement status)
    {
        if (status.ValueKind != JsonValueKind.Object || !status.TryGetProperty("clis", out var clis)
            || clis.ValueKind != JsonValueKind.Array)
            return [];
        var list = new List<QuotaChip>();
        foreach (var cli in clis.EnumerateArray())
        {
            var name = FleetText.String(cli, "cli");
            var auth = FleetText.String(cli, "auth");
            // A CLI counts as usable only when its binary field is true or a non-blank string and
            // its auth is none of the four listed refusals.
            var usable = (!cli.TryGetProperty("binary", out var bin)
                          || (bin.ValueKind != JsonValueKind.True
                              && (bin.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(bin.GetString()))))
                         is false
                         && auth is not ("missing" or "no" or "unauthorized" or "not_logged_in");
            if (!usable)
                continue;
            // A missing usage leaves a default element of kind Undefined, so every Number lookup
            // below returns null.
            var usage = cli.TryGetProperty("usage", out var u) ? u : default;
            if (name == "antigravity")
            {
                list.Add(AntigravityQuota.Chip(usage));
                continue;
            }
            var left = Number(usage, "percent_left");
            var age = Number(usage, "stale_age_sec");
            // The remaining percent is clamped to 0–100 and printed with at most one decimal in
            // the current culture; 42.46 gives 42.5 with that culture's separator.
            var value = left.HasValue
                ? Math.Clamp(left.Value, 0, 100).ToString("0.#", CultureInfo.CurrentCulture) + "%"
                : "нет данных";
            // The comparison is false when stale_age_sec is absent, so only data older than 300
            // seconds marks the chip as stale, both here and in the ≈ suffix.
            var hint = $"{name} · осталось {value}{(age > 300 ? " · данные устарели" : "")}";
            if (usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("secondary", out var sec)
                && sec.ValueKind == JsonValueKind.Object)
            {
                var secondary = Number(sec, "percent_left");
                if (secondary is not null)
                    hint += $"\n{FleetText.String(sec, "label", "Другой лимит")}: {secondary.Value:0.#}% осталось";
            }
            // An absent reset_at gives an empty string, which fails to parse and adds no line.
            if (DateTimeOffset.TryParse(FleetText.String(usage, "reset_at"), out var reset))
                hint += $"\nСброс: {reset.ToLocalTime():g}";
            list.Add(new QuotaChip(name, $"{name} {value}{(age > 300 ? " ≈" : "")}", hint));
        }
        return list.ToArray();
    }
}

internal static class JsonNumbers
{
    public static bool TryGetDoubleSafe(this JsonElement e, out double value)
    {
        // value stays 0 whenever false is returned for an element that is not a number.
        value = 0;
        return e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out value);
    }
}
