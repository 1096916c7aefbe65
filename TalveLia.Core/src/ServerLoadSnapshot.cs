/*
 * Reads a server-status JSON body and turns the first reachable entry of its "servers" array into
 * a snapshot with three gauges: CPU, memory and disk. Each gauge holds a percent clamped to 0..100
 * or null, a level derived from the thresholds, display text and a ready-made hint. FromJson skips
 * entries that are not objects or not marked reachable. It returns null when the body has no such
 * array or when no entry qualifies.
 */
using System.Globalization;
using System.Text.Json;

namespace TalveLia.Core;

/// <summary>Оценка готова к выводу: градус и подпись не собираются в разметке.</summary>
public sealed record LoadGauge(string Key, string Label, double? Percent, string Hint)
{
    /// <summary>Пороги консервативные: предупреждение для человека, а не шум.</summary>
    public const double WarningAt = 70, CriticalAt = 90;

    /// <summary>
    /// Checks run from the top down, and a null percent matches neither threshold pattern. For
    /// example, 95 gives Critical, 70 gives Warning, 69.9 gives Normal and null gives Unknown.
    /// </summary>
    public LoadLevel Level => Percent is >= CriticalAt ? LoadLevel.Critical
        : Percent is >= WarningAt ? LoadLevel.Warning : Percent is null ? LoadLevel.Unknown : LoadLevel.Normal;

    /// <summary>
    /// Rounds to a whole number for the gauge face, so 69.6 shows as "70%". A missing value shows
    /// as a dash.
    /// </summary>
    public string Text => Percent is { } value ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture) + "%" : "—";
}

/// <summary>Снимок загрузки первого доступного сервера. Память и диск приходят
/// процентом с сервера: у каждой машины своя ёмкость. CPU — средняя загрузка всех
/// ядер, load average идёт лишь подсказкой.</summary>
public sealed record ServerLoadSnapshot(string Name, string Host, int? Cores, double[] LoadAverage,
    LoadGauge Cpu, LoadGauge Memory, LoadGauge Disk)
{
    public LoadGauge[] Gauges => [Cpu, Memory, Disk];
    /// <summary>
    /// The host is added in parentheses only when it is non-blank and differs from the name: "a"
    /// with host "b" gives "a (b)", and "a" with host "a" gives "a". The hints in FromJson apply
    /// the same rule.
    /// </summary>
    public string Summary => Name + (string.IsNullOrWhiteSpace(Host) || Host == Name ? "" : $" ({Host})");

    /// <summary>
    /// Yields null for a non-object element, a missing key, a non-number or a non-finite value, so
    /// the gauge becomes Unknown. Otherwise the value is clamped: 120 becomes 100 and -5 becomes 0.
    /// </summary>
    private static double? Percent(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var value) && double.IsFinite(value) ? Math.Clamp(value, 0, 100) : null;

    public static ServerLoadSnapshot? FromJson(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object
            || !body.TryGetProperty("servers", out var roles) || roles.ValueKind != JsonValueKind.Array) return null;
        foreach (var role in roles.EnumerateArray())
        {
            // Only a JSON true counts as reachable; the string "true" does not. The first entry
            // that passes wins and any later entries are never read.
            if (role.ValueKind != JsonValueKind.Object || !role.TryGetProperty("reachable", out var reachable)
                || reachable.ValueKind != JsonValueKind.True) continue;
            var name = FleetText.String(role, "name", "сервер");
            var host = FleetText.String(role, "host", "");
            // Cores stays null unless the value is a positive Int32, so 0, -2 and 4.5 all give
            // null.
            var cores = role.TryGetProperty("cores", out var coreValue) && coreValue.ValueKind == JsonValueKind.Number && coreValue.TryGetInt32(out var value) && value > 0 ? value : (int?)null;
            // Non-number elements and non-finite values are dropped, and at most the first three
            // survivors are kept.
            double[] load = role.TryGetProperty("load", out var values) && values.ValueKind == JsonValueKind.Array
                ? values.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.Number).Select(v => v.GetDouble()).Where(double.IsFinite).Take(3).ToArray() : [];
            var server = $"{name}" + (string.IsNullOrWhiteSpace(host) || host == name ? "" : $" ({host})");
            var cpuPercent = Percent(role, "cpu_percent");
            var memoryPercent = Percent(role, "mem_percent");
            var diskPercent = Percent(role, "disk_percent");
            // CPU не заменяем load average: это два разных сигнала — текущая занятость
            // и очередь задач. Без свежего процента остаётся только load average.
            string cpuHint;
            if (cpuPercent is not null)
                cpuHint = $"CPU сервера {server}: {Format(cpuPercent)} — средняя загрузка всех ядер"
                        + (cores is not null ? $" ({cores})" : "") + ".";
            else cpuHint = $"CPU сервера {server}: нет данных. Обновите сервер TalveLia, чтобы видеть загрузку процессора.";
            // The load line is added only when exactly three values survive: [0.5, 1.25, 2] gives
            // "0.50 / 1.25 / 2.00".
            if (load.Length == 3) cpuHint += "\nLoad average 1/5/15 мин: " + string.Join(" / ", load.Select(v => v.ToString("0.00", CultureInfo.InvariantCulture)));
            string memoryHint = memoryPercent is null
                ? $"Память сервера {server}: нет данных."
                : $"Память сервера {server}: занято {Format(memoryPercent)} (без учёта кэша, который система может освободить).";
            string diskHint = diskPercent is null
                ? $"Диск сервера {server}: нет данных."
                : $"Корневой раздел сервера {server}: заполнен на {Format(diskPercent)}.";
            return new(name, host, cores, load,
                new("cpu", "CPU", cpuPercent, cpuHint), new("mem", "ОЗУ", memoryPercent, memoryHint), new("disk", "Диск", diskPercent, diskHint));
        }
        return null;
    }

    /// <summary>
    /// Hints keep one optional decimal, so 42.34 gives "42.3%" and 42.0 gives "42%".
    /// </summary>
    private static string Format(double? v) => v is { } value ? value.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "—";
}
