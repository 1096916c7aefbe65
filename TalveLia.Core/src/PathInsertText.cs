/*
 * Validates each path and single-quotes any that contain whitespace or shell-special characters.
 * It joins the paths with spaces after an optional one-line prefix and caps the length of the
 * whole text.
 */
namespace TalveLia.Core;

/// <summary>Formats absolute terminal paths as one bounded, quoted insertion.</summary>
public static class PathInsertText
{
    private const string ShellSpecial = "'\"\\$`!;&|<>(){}[]*?#~";

    public static string Format(IReadOnlyList<string> paths, string? prefix = null)
    {
        if (paths.Count < 1) throw new ArgumentException("Нет путей для вставки.");
        if (prefix is not null && prefix.Any(char.IsControl))
            throw new ArgumentException("Текст перед путями должен быть одной строкой.");
        var quoted = new string[paths.Count];
        for (var i = 0; i < paths.Count; i++)
        {
            var path = paths[i];
            ApiClient.ValidatePath(path);
            // A single quote inside a path closes the quoting, is escaped, and reopens it, so it's
            // becomes 'it'\''s'.
            quoted[i] = path.Any(c => char.IsWhiteSpace(c) || ShellSpecial.Contains(c))
                ? "'" + path.Replace("'", "'\\''") + "'" : path;
        }
        // A blank prefix is dropped, and the text always ends with a space.
        var text = (string.IsNullOrWhiteSpace(prefix) ? "" : prefix.Trim() + " ")
            + string.Join(" ", quoted) + " ";
        // The 4000-character limit counts the prefix, the quotes and the spaces, not just the
        // paths.
        if (text.Length > 4000) throw new ArgumentException("Слишком много путей для одной вставки.");
        return text;
    }
}
