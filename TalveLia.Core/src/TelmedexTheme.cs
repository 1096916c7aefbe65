using System.Collections.Generic;

namespace TalveLia.Core;

/// <summary>
/// Optional decorative images a theme may place behind the UI or the terminal. The three slots
/// are independent: a theme may carry any subset of them.
/// </summary>
public sealed record TelmedexThemeDecorations(
    TelmedexThemeImage? Header = null,
    TelmedexThemeImage? Sidebar = null,
    TelmedexThemeImage? TerminalBackground = null);

/// <summary>
/// A parsed theme manifest. Both maps may be sparse: every key is optional, and anything
/// missing is filled in from the built-in default for <see cref="Base"/>.
/// </summary>
public sealed record TelmedexThemeDefinition(
    string Id,
    string Name,
    string Base,
    IReadOnlyDictionary<string, string> Colors,
    IReadOnlyDictionary<string, string> Terminal,
    TelmedexThemeDecorations Decorations);

/// <summary>
/// A theme manifest together with its bundled files. <see cref="Files"/> maps a
/// package-relative path (for example <c>images/stars.svg</c>) to its bytes.
/// </summary>
public sealed record TelmedexThemePackage(
    TelmedexThemeDefinition Definition,
    IReadOnlyDictionary<string, byte[]> Files)
{
    /// <summary>
    /// Returns null rather than throwing when the path is absent. The lookup uses whatever key
    /// comparison Files was built with, so the name must match that comparer exactly, e.g.
    /// "images/stars.svg".
    /// </summary>
    public byte[]? TryGetFile(string name) =>
        Files.TryGetValue(name, out var bytes) ? bytes : null;
}
