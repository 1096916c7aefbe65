/*
 * Turns dropped paths or raw bytes into validated attachments, uploads them one after another, and
 * builds prompt text listing the uploaded paths. FromFiles dedupes and caps the path list,
 * FromFile enforces the 25 MiB limit while reading, and FromBytes rejects empty data and picks a
 * MIME type from the extension. UploadAllAsync reports byte-weighted overall progress, and Build
 * checks each returned path before listing it.
 */
namespace TalveLia.Core;

public sealed record Attachment(string Name, byte[] Data, string Mime)
{
    public const int MaxFiles = 10;
    public long Size => Data.LongLength;
    public static Attachment FromBytes(string name, byte[] data)
    {
        if (data.Length < 1) throw new ArgumentException($"Файл «{name}» пустой.");
        // 26,214,400 bytes is exactly 25 MiB, so a file of that size passes.
        if (data.Length > 26_214_400)
            throw new ArgumentException($"Файл «{name}» больше 25 МиБ.");
        // The MIME type comes from the original name, so a blank name is stored as "file" but gets
        // octet-stream.
        return new Attachment(string.IsNullOrWhiteSpace(name) ? "file" : name, data, MimeFor(name));
    }

    public static Attachment FromFile(string path)
    {
        var name = Path.GetFileName(path);
        if (Directory.Exists(path))
            throw new ArgumentException($"«{name}» — папка. Перетащите файлы из неё.");
        var info = new FileInfo(path);
        if (!info.Exists) throw new ArgumentException($"Файл «{name}» не найден.");
        // Rejects oversized files from metadata before allocating the read buffer.
        if (info.Length > 26_214_400L)
            throw new ArgumentException($"Файл «{name}» больше 25 МиБ.");
        // Read defensively: the file can change between Exists check and this read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // The buffer is one byte past the limit so a file that grew after the size check fills it
        // and is caught below instead of being silently truncated.
        var buf = new byte[26_214_401];
        var total = 0;
        int n;
        while (total < buf.Length && (n = stream.Read(buf, total, buf.Length - total)) > 0) total += n;
        if (total > 26_214_400)
            throw new ArgumentException($"Файл «{name}» больше 25 МиБ.");
        return FromBytes(name, buf.AsSpan(0, total).ToArray());
    }

    public static IReadOnlyList<Attachment> FromFiles(IEnumerable<string> paths)
    {
        // Blanks are dropped and paths differing only by case count once before the file limit
        // applies.
        var list = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) throw new ArgumentException("Нет файлов для отправки.");
        if (list.Count > MaxFiles) throw new ArgumentException($"За один раз можно отправить не больше {MaxFiles} файлов.");
        return list.Select(FromFile).ToList(); // every file validated up front
    }

    public static string MimeFor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".pdf" => "application/pdf",
        ".txt" or ".log" => "text/plain",
        ".md" => "text/markdown",
        ".csv" => "text/csv",
        ".json" => "application/json",
        ".xml" => "application/xml",
        ".htm" or ".html" => "text/html",
        ".zip" => "application/zip",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };
}

public static class AttachmentUpload
{
    /// <summary>Upload all files SEQUENTIALLY. Progress is overall 0..1 by bytes.</summary>
    public static async Task<IReadOnlyList<string>> UploadAllAsync(ApiClient api,
        IReadOnlyList<Attachment> files, IProgress<double>? progress, CancellationToken ct)
    {
        var paths = new List<string>();
        long total = files.Sum(f => (long)f.Data.Length), done = 0;
        foreach (var file in files)
        {
            var fileProgress = new Progress<double>(v =>
                progress?.Report(total == 0 ? 1 : (done + v * file.Data.Length) / total));
            var path = await new ImageUpload(api).UploadFileAsync(file.Data, file.Name, file.Mime, fileProgress, ct);
            paths.Add(path);
            done += file.Data.Length;
        }
        return paths;
    }
}

public static class AttachmentPrompt
{
    public static string Build(string task, IReadOnlyList<string> paths, bool screenshot)
    {
        if (paths.Count < 1) throw new ArgumentException("Нет загруженных файлов.");
        foreach (var p in paths) ApiClient.ValidatePath(p);
        // Only a single path marked as a screenshot gets the one-line label; otherwise a
        // newline-separated file list is used.
        var listing = screenshot && paths.Count == 1 ? "Снимок экрана: " + paths[0]
                      : "Файлы:\n" + string.Join("\n", paths);
        var text = string.IsNullOrWhiteSpace(task)
            ? (screenshot ? "Посмотри снимок экрана." : "Посмотри приложенные файлы.") + "\n" + listing
            : task.Trim() + "\n\n" + listing;
        // The limit applies to the full text, so a long task can fail only once the paths are
        // appended.
        if (text.Length > 16_000)
            throw new ArgumentException("Текст задачи вместе с путями длиннее 16000 символов.");
        return text;
    }
}
