/*
 * Checks a downloaded package's SHA-256 and unpacks the zip into a new directory. ExtractAsync
 * validates every entry before writing anything: count, path shape, duplicates, symbolic links and
 * total size, then where TalveLia.exe sits, the required files and the manifest version. Only then
 * does it create the destination and copy each entry, bounded by its declared length, removing the
 * whole directory if any step fails.
 */
using System.IO.Compression;
using System.Text.Json;

namespace TalveLia.Core;

public static class UpdatePackage
{
    public static async Task VerifyAsync(string file, string expected, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(file);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        // FromHexString accepts either letter case, and FixedTimeEquals returns false when the
        // lengths differ.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                hash, Convert.FromHexString(expected)))
        {
            throw new InvalidDataException("SHA-256 обновления не совпадает.");
        }
    }

    public static async Task ExtractAsync(string zip, string destination, string version,
        CancellationToken ct = default)
    {
        // An existing target is refused, so the cleanup below begins from a path that was absent
        // at the start.
        if (Directory.Exists(destination) || File.Exists(destination))
        {
            throw new IOException("Каталог обновления уже существует.");
        }
        using var archive = ZipFile.OpenRead(zip);
        if (archive.Entries.Count == 0 || archive.Entries.Count > 20_000)
        {
            throw new InvalidDataException("Недопустимое число файлов обновления.");
        }
        long total = 0;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in archive.Entries)
        {
            // Backslashes are folded to slashes so both separators are checked alike.
            var name = e.FullName.Replace('\\', '/');
            // Rejects rooted paths, empty segments, . and .., colons, trailing spaces or dots,
            // reserved characters, device names, case-insensitive duplicates, and entries whose
            // Unix mode bits in the upper 16 bits mark a symbolic link.
            if (name.StartsWith('/') || name.Contains("//") ||
                name.Split('/').Any(p => p is ".." or "." || p.Contains(':') ||
                p.EndsWith(' ') || p.EndsWith('.') ||
                p.IndexOfAny(['<', '>', '"', '|', '?', '*', '\0']) >= 0 || IsDevice(p)) ||
                !names.Add(name) || (e.ExternalAttributes >> 16 & 0xF000) == 0xA000)
            {
                throw new InvalidDataException("Небезопасный путь в обновлении.");
            }
            // Compared against the remaining budget so the sum cannot overflow: with 900 MiB
            // counted, a 200 MiB entry exceeds the 124 MiB left and throws.
            if (e.Length > 1024L * 1024L * 1024L - total) throw new InvalidDataException("Слишком большой распакованный архив.");
            total += e.Length;
            if (total > 1024L * 1024L * 1024L) throw new InvalidDataException("Слишком большой распакованный архив.");
        }
        string prefix = "";
        // Without TalveLia.exe at the root, exactly one entry may end in /TalveLia.exe, and it must
        // sit in a single top folder such as "pkg/". Every entry must then lie under that folder.
        if (!names.Contains("TalveLia.exe"))
        {
            var roots = archive.Entries.Where(e => e.FullName.Replace('\\', '/').EndsWith("/TalveLia.exe", StringComparison.Ordinal)).ToArray();
            if (roots.Length != 1) throw new InvalidDataException("Приложение не найдено в архиве.");
            var rootName = roots[0].FullName;
            prefix = rootName[..^"TalveLia.exe".Length];
            // For pkg/TalveLia.exe the prefix is pkg/ and passes; a/b/TalveLia.exe gives a/b/ with
            // two slashes and fails.
            if (prefix.Count(c => c == '/') != 1) throw new InvalidDataException("Неверная структура обновления.");
        }
        // With an empty prefix, the StartsWith test holds for every entry.
        if (archive.GetEntry(prefix + "TalveLia.exe") is null ||
            archive.GetEntry(prefix + "manifest.json") is null ||
            archive.GetEntry(prefix + "TerminalView/index.html") is null ||
            archive.Entries.Any(e => !e.FullName.StartsWith(prefix, StringComparison.Ordinal)))
        {
            throw new InvalidDataException("Неполный пакет обновления.");
        }
        var manifest = archive.GetEntry(prefix + "manifest.json")!;
        // The declared size is capped at 4 MiB before the manifest is parsed.
        if (manifest.Length > 4L * 1024 * 1024) throw new InvalidDataException("Манифест пакета слишком велик.");
        using (var stream = manifest.Open())
        using (var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct))
        {
            // The version must equal the argument as an exact ordinal string, so 1.4.0 does not
            // match 1.4.
            if (!document.RootElement.TryGetProperty("version", out var value) ||
                value.ValueKind != JsonValueKind.String || value.GetString() != version)
            {
                throw new InvalidDataException("Версия пакета не совпадает с каналом.");
            }
        }
        try
        {
            Directory.CreateDirectory(destination);
            foreach (var entry in archive.Entries)
            {
            ct.ThrowIfCancellationRequested();
            // The shared prefix is removed; the prefix folder's own entry becomes empty and is
            // skipped.
            var name = entry.FullName[prefix.Length..].Replace('\\', '/');
            if (name.Length == 0) continue;
            var target = Path.GetFullPath(Path.Combine(destination, name));
            // The resolved path must lie strictly inside destination, a second check on top of the
            // name rules above.
            if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Путь выходит за пределы обновления.");
            }
            // Zip directory entries end in a slash.
            if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                int read;
                await using var source = entry.Open();
                // CreateNew fails instead of overwriting a file that has already been written.
                await using var output = new FileStream(target, FileMode.CreateNew);
                var buffer = new byte[65_536];
                long written = 0;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    written += read;
                    // Actual bytes are held to the declared length, which is what the size budget
                    // above was computed from.
                    if (written > entry.Length) throw new InvalidDataException("Размер файла превышает манифест архива.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                // A stream shorter than declared is rejected as well.
                if (written != entry.Length) throw new InvalidDataException("Неполный файл в архиве.");
            }
            }
        }
        catch
        {
            // Removes everything extracted so far, cancellation included, then rethrows.
            if (Directory.Exists(destination)) Directory.Delete(destination, true);
            throw;
        }
    }

    /// <summary>
    /// Compares the part before the first dot, uppercased: com1.txt counts as COM1, while COM10 has
    /// five characters and passes.
    /// </summary>
    private static bool IsDevice(string part)
    {
        var name = part.Split('.')[0].ToUpperInvariant();
        if (name is "CON" or "PRN" or "AUX" or "NUL") return true;
        return name.Length == 4 && (name.StartsWith("COM") || name.StartsWith("LPT")) && name[3] is >= '0' and <= '9';
    }
}
