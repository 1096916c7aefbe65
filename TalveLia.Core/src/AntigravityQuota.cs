/*
 * Builds a quota chip from a usage JSON object. For each of two fixed groups it reads the weekly
 * and five-hour remaining percentages and adds a reset countdown from the matching group_resets
 * entry. It then produces a multi-line detail and a compact one-line text. Input that is not an
 * object, or has no valid values, yields the "no data" text under the header alone. A
 * stale_age_sec above 300 marks the chip with "≈" and an outdated-data header.
 */
using System.Globalization;
using System.Text.Json;

namespace TalveLia.Core;

/// <summary>Compact Antigravity quota summary.</summary>
public static class AntigravityQuota
{
    public static QuotaChip Chip(JsonElement usage)
    {
        var detail = new List<string>();
        var compact = new List<string>();
        JsonElement resetsEl = default;
        // When this is false, resetsEl stays default and is never read, because the && below
        // short-circuits first.
        var hasResets = usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("group_resets", out resetsEl)
            && resetsEl.ValueKind == JsonValueKind.Object;
        if (usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("groups", out var groupsEl)
            && groupsEl.ValueKind == JsonValueKind.Object)
        {
            // Groups are emitted in this fixed order, and any other keys under groups are ignored.
            foreach (var (groupId, groupLabel) in new[] { ("gemini", "Gemini"), ("claude_gpt", "Claude/GPT") })
            {
                if (!groupsEl.TryGetProperty(groupId, out var group) || group.ValueKind != JsonValueKind.Object) continue;
                JsonElement groupResets = default;
                var hasGroupResets = hasResets && resetsEl.TryGetProperty(groupId, out groupResets)
                    && groupResets.ValueKind == JsonValueKind.Object;
                var values = new List<string>();
                foreach (var (windowId, windowLabel) in new[] { ("weekly", "нед."), ("five_hour", "5 ч") })
                {
                    // Values outside 0 to 100 are skipped, and so are values that are missing or
                    // not numbers.
                    if (!group.TryGetProperty(windowId, out var raw) || !JsonNumbers.TryGetDoubleSafe(raw, out var value)
                        || value < 0 || value > 100) continue;
                    var reset = "";
                    if (hasGroupResets && groupResets.TryGetProperty(windowId, out var resetEl)
                        && resetEl.ValueKind == JsonValueKind.Object)
                    {
                        var seconds = ExtractResetSeconds(resetEl);
                        if (seconds is { } s) reset = ", сброс через " + FormatDuration(s);
                    }
                    // Example: weekly 42.5 with a reset of 7200 s gives "42,5% (нед., сброс через
                    // 2 ч)" in a comma-decimal culture.
                    values.Add(value.ToString("0.##", CultureInfo.CurrentCulture) + "% (" + windowLabel + reset + ")");
                }
                if (values.Count > 0)
                {
                    detail.Add(groupLabel + " · " + string.Join(", ", values));
                    // The first space-separated token of the first value is the percentage alone.
                    // Weekly is tried first, so it wins, and five-hour is shown only when weekly
                    // is absent.
                    compact.Add(groupLabel + " " + values[0].Split(' ')[0]);
                }
            }
        }
        // Data counts as stale only when the age is above 300 seconds. A missing or non-numeric
        // age is never stale.
        var stale = usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("stale_age_sec", out var ageEl)
            && JsonNumbers.TryGetDoubleSafe(ageEl, out var age) && age > 300;
        var text = compact.Count > 0 ? string.Join(" · ", compact) : "нет данных";
        detail.Insert(0, stale ? "Остаток Antigravity · данные устарели" : "Остаток Antigravity");
        // Example compact text: "ag Gemini 42,5% · Claude/GPT 80%".
        return new QuotaChip("antigravity", "ag " + text + (stale ? " ≈" : ""), string.Join("\n", detail));
    }

    /// <summary>Seconds until reset: reset_in_sec, else an ISO reset_at timestamp.</summary>
    private static double? ExtractResetSeconds(JsonElement resetObj)
    {
        // reset_in_sec takes precedence over reset_at. Negative values clamp to 0, and non-finite
        // ones fall through to reset_at.
        if (resetObj.TryGetProperty("reset_in_sec", out var secEl) && JsonNumbers.TryGetDoubleSafe(secEl, out var s)
            && double.IsFinite(s)) return Math.Max(0, s);
        // reset_at is parsed with the invariant culture, and a timestamp already in the past
        // clamps to 0.
        if (resetObj.TryGetProperty("reset_at", out var atEl) && atEl.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(atEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
            return Math.Max(0, (at - DateTimeOffset.UtcNow).TotalSeconds);
        return null;
    }

    /// <summary>Adaptive reset countdown.</summary>
    private static string FormatDuration(double seconds)
    {
        var s = Math.Max(0, (long)Math.Floor(seconds));
        // Anything under a minute, including 0, shows as "1 мин" rather than zero.
        if (s < 60) return "1 мин";
        var m = s / 60;
        // Example: 125 s gives m=2, which prints "2 минуты".
        if (s < 3600) return $"{m} {Plural(m, "минута", "минуты", "минут")}";
        if (s < 86400)
        {
            var h = s / 3600;
            var rm = s % 3600 / 60;
            // Example: 3725 s gives "1 ч 2 мин", while exactly 3600 s gives "1 ч".
            return $"{h} ч" + (rm > 0 ? $" {rm} мин" : "");
        }
        var d = s / 86400;
        var rh = s % 86400 / 3600;
        // Example: 90000 s gives d=1 and rh=1, which prints "1 день 1 ч".
        return $"{d} {Plural(d, "день", "дня", "дней")}" + (rh > 0 ? $" {rh} ч" : "");
    }

    private static string Plural(long n, string one, string few, string many)
    {
        var mod10 = n % 10;
        var mod100 = n % 100;
        // This follows Russian plural rules: 1 and 21 take the first form while 11 does not.
        // Endings 2 to 4 take the second form, except 12 to 14. For example, 22 gives "дня" and
        // 112 gives "дней".
        if (mod10 == 1 && mod100 != 11) return one;
        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return few;
        return many;
    }
}
