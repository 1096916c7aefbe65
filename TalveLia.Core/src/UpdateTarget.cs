/*
 * Validates and classifies a folder chosen as the install target for updates. Problem runs the
 * checks in order: usable text and full path, normalization, not a drive root or the Windows
 * folder, no overlap with the staging root, no links on or under the folder, then what the folder
 * holds. The first failing check returns a user-facing message, and null means the folder is
 * accepted. Remembered reuses Problem on a stored path, and IsOneDrivePath flags synced folders so
 * the caller can show OneDriveWarning.
 */
using System.Runtime.InteropServices;

namespace TalveLia.Core;

public static class UpdateTarget
{
    public const string Executable = "TalveLia.exe";
    public const string OneDriveWarning = "Папка в OneDrive: синхронизация может блокировать файлы при обновлении. Лучше %LOCALAPPDATA%\\Programs\\TalveLia\\app";

    /// <summary>
    /// GetFullPath resolves relative and ".." parts and may throw on malformed input, which Problem
    /// catches. TrimEndingDirectorySeparator leaves a bare root such as "C:\" as it is.
    /// </summary>
    public static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The order matters: an existing file is Foreign, a missing path is Missing, and the
    /// executable marks Installed even when other files sit beside it. Any() stops at the first
    /// entry, so Foreign versus Empty costs at most one enumeration step.
    /// </summary>
    public static UpdateFolderState State(string folder)
    {
        if (File.Exists(folder)) return UpdateFolderState.Foreign;
        if (!Directory.Exists(folder)) return UpdateFolderState.Missing;
        if (File.Exists(Path.Combine(folder, Executable))) return UpdateFolderState.Installed;
        return Directory.EnumerateFileSystemEntries(folder).Any() ? UpdateFolderState.Foreign : UpdateFolderState.Empty;
    }

    /// <summary>Junction/symlink/mount-point, совместимый с .NET 8 и 10.</summary>
    public static bool IsRealLink(FileAttributes attributes, string? linkType, string? linkTarget, string? reparsePointTag)
    {
        // An explicit link type wins first, then any non-blank link target. Without those, a
        // reparse point counts only when its tag text is one of the listed names or their hex and
        // decimal spellings, and other reparse tags return false.
        if (string.Equals(linkType, "Junction", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(linkType, "SymbolicLink", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.IsNullOrWhiteSpace(linkTarget))
            return true;
        if ((attributes & FileAttributes.ReparsePoint) == 0 || string.IsNullOrWhiteSpace(reparsePointTag))
            return false;
        var tag = reparsePointTag.Trim();
        return tag.Equals("IO_REPARSE_TAG_SYMLINK", StringComparison.OrdinalIgnoreCase) ||
               tag.Equals("IO_REPARSE_TAG_MOUNT_POINT", StringComparison.OrdinalIgnoreCase) ||
               tag.Equals("0xA000000C", StringComparison.OrdinalIgnoreCase) ||
               tag.Equals("0xA0000003", StringComparison.OrdinalIgnoreCase) ||
               tag.Equals("2684354572", StringComparison.OrdinalIgnoreCase) ||
               tag.Equals("2684354563", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Pass isRealLink to replace the file-system probe.
    /// </summary>
    public static string? Problem(string path, string stagingRoot, Func<string, bool>? isRealLink = null)
    {
        // Control characters are rejected before any path API sees the string.
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl)) return "Укажите папку.";
        if (!Path.IsPathFullyQualified(path)) return "Укажите полный путь к папке.";
        string folder;
        try { folder = Normalize(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return "Недопустимый путь к папке."; }
        var root = Path.GetPathRoot(folder);
        // The trimmed root keeps its separator, so "C:\" equals "C:\" and "C:\App" does not.
        if (root is not null && string.Equals(Path.TrimEndingDirectorySeparator(root), folder, StringComparison.OrdinalIgnoreCase))
            return "Нельзя устанавливать в корень диска.";
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // GetFolderPath yields an empty string when the folder is unknown, and then this check is
        // skipped.
        if (windows.Length > 0 && IsUnder(folder, windows)) return "Нельзя устанавливать в папку Windows.";
        // Both directions are checked: the folder inside staging, or staging inside the folder.
        if (IsUnder(folder, Normalize(stagingRoot)) || IsUnder(Normalize(stagingRoot), folder))
            return "Папка пересекается со служебной папкой обновлений.";
        isRealLink ??= IsRealLinkPath;
        try
        {
            if (Directory.Exists(folder) && isRealLink(folder)) return "Папка установки не может быть ссылкой.";
            // Both link checks only run for an existing directory, and a plain file skips them.
            // Enumeration errors from the walk land in the catch below.
            if (Directory.Exists(folder) && ContainsRealLink(folder, isRealLink)) return "В папке установки есть ссылки; выберите другую папку.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "Нет доступа к этой папке."; }
        UpdateFolderState state;
        try { state = State(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "Нет доступа к этой папке."; }
        // This check comes after State because State already reports a file as Foreign. This line
        // replaces that message with the more specific one.
        if (File.Exists(folder)) return "Это файл, а не папка.";
        // Missing is accepted when its parent exists. Installed and Empty are always accepted.
        return state switch
        {
            UpdateFolderState.Missing when !Directory.Exists(Path.GetDirectoryName(folder)) => "Родительская папка не существует.",
            UpdateFolderState.Foreign => "В папке есть другие файлы, а TalveLia нет. Выберите пустую папку или папку с TalveLia.",
            _ => null,
        };
    }

    /// <summary>
    /// A null value becomes "" and fails Problem, so the null-forgiving Normalize only runs on a
    /// non-null path.
    /// </summary>
    public static string? Remembered(string? remembered, string stagingRoot) =>
        Problem(remembered ?? string.Empty, stagingRoot) is null ? Normalize(remembered!) : null;

    public static bool IsOneDrivePath(string path) => IsOneDrivePath(path,
        Environment.GetEnvironmentVariable("OneDrive"),
        Environment.GetEnvironmentVariable("OneDriveCommercial"),
        Environment.GetEnvironmentVariable("OneDriveConsumer"));

    /// <summary>
    /// The whole-segment test catches any "\OneDrive\" component. For example,
    /// "C:/Users/a/OneDrive/app" becomes "\C:\Users\a\OneDrive\app\" and matches, while
    /// "OneDriveBackup" does not. The environment roots then cover renamed sync folders.
    /// </summary>
    public static bool IsOneDrivePath(string path, string? oneDrive, string? oneDriveCommercial, string? oneDriveConsumer)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var value = WindowsPath(path);
        var normalized = "\\" + value.Trim('\\') + "\\";
        if (normalized.Contains("\\OneDrive\\", StringComparison.OrdinalIgnoreCase)) return true;
        return IsWindowsUnder(value, oneDrive) || IsWindowsUnder(value, oneDriveCommercial) || IsWindowsUnder(value, oneDriveConsumer);
    }

    /// <summary>
    /// TrimEnd before adding the separator keeps a root from doubling it. Root "C:\" yields prefix
    /// "C:\", and "C:\App2" is not under "C:\App" because it lacks "C:\App\".
    /// </summary>
    public static bool IsUnder(string path, string root)
    {
        var a = Normalize(path);
        var b = Normalize(root);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith(b.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRealLinkPath(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        return IsRealLink(info.Attributes, null, info.LinkTarget, null);
    }

    /// <summary>
    /// This is a depth-first walk with an explicit stack. It returns on the first link before
    /// descending into it, and only directories have their children pushed.
    /// </summary>
    private static bool ContainsRealLink(string root, Func<string, bool> isRealLink)
    {
        var pending = new Stack<string>(Directory.EnumerateFileSystemEntries(root));
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            if (isRealLink(item)) return true;
            if (Directory.Exists(item)) foreach (var child in Directory.EnumerateFileSystemEntries(item))
                    pending.Push(child);
        }
        return false;
    }
    /// <summary>
    /// Forward slashes become backslashes and trailing backslashes are dropped, so roots compare
    /// the same with or without a final separator.
    /// </summary>
    private static string WindowsPath(string path) => path.Replace('/', '\\').TrimEnd('\\');
    private static bool IsWindowsUnder(string path, string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        var normalized = WindowsPath(root);
        return string.Equals(path, normalized, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(normalized + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
