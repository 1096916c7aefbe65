/*
 * Holds fixed colour palettes for the UI and the terminal, one pair for the dark base and one for
 * the light base, and hands out copies chosen by base name. Any base name other than exactly
 * "light" gets the dark set, so an unknown or missing base falls back to dark. Each call returns a
 * new mutable dictionary with ordinal keys, so callers can overwrite entries from a manifest
 * without touching the shared defaults.
 */
using System.Collections.Generic;

namespace TalveLia.Core;

/// <summary>
/// The defaults a theme manifest is filled out from: one complete palette per built-in base,
/// plus the terminal colour set a light base needs instead of the dark one.
/// </summary>
internal static class TelmedexThemeDefaults
{
    /// <summary>
    /// Uses the same 18 keys as LightColors, so a filled-out palette has the same keys whichever
    /// base is chosen. The "term" value equals DarkTerminal's "background", so the two should be
    /// changed together.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DarkColors = new Dictionary<string, string>
    {
        ["bg"] = "#0F141C", ["panel"] = "#141B25", ["panel2"] = "#1B2431",
        ["line"] = "#243041", ["hover"] = "#1E2836",
        ["text"] = "#E6EDF5", ["text2"] = "#9AA9BC", ["text3"] = "#6B7B90",
        ["accent"] = "#4FD1B5", ["accentInk"] = "#04140F",
        ["term"] = "#0B0F15", ["codex"] = "#4FD1B5", ["claude"] = "#F0A060", ["kimi"] = "#A59BFF",
        ["input"] = "#0F141C",
        ["ok"] = "#3FCF8E", ["wait"] = "#E5A43A", ["danger"] = "#FF858B",
    };

    /// <summary>
    /// The "term" value equals LightTerminal's "background"; keep them in step.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LightColors = new Dictionary<string, string>
    {
        ["bg"] = "#F2F4F7", ["panel"] = "#FFFFFF", ["panel2"] = "#EDF0F4",
        ["line"] = "#DCE2EA", ["hover"] = "#E6EBF1",
        ["text"] = "#1B2430", ["text2"] = "#556375", ["text3"] = "#7F8C9C",
        ["accent"] = "#0E9F83", ["accentInk"] = "#FFFFFF",
        ["term"] = "#FBFCFD", ["codex"] = "#0B8A70", ["claude"] = "#B5541A", ["kimi"] = "#5B4FD6",
        ["input"] = "#FFFFFF",
        ["ok"] = "#116B43", ["wait"] = "#8A5300", ["danger"] = "#B4232C",
    };

    /// <summary>
    /// Covers the cursor, selection, 16 ANSI colours (8 normal, 8 bright) and scrollbar states, 24
    /// keys in all, matching LightTerminal key for key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DarkTerminal = new Dictionary<string, string>
    {
        ["background"] = "#0B0F15", ["foreground"] = "#D6DFEA", ["cursor"] = "#4FD1B5",
        ["cursorAccent"] = "#0B0F15", ["selectionBackground"] = "#2B3D52",
        ["black"] = "#171B23", ["red"] = "#FF858B", ["green"] = "#3FCF8E", ["yellow"] = "#E5A43A",
        ["blue"] = "#7FA9FF", ["magenta"] = "#C9A2FF", ["cyan"] = "#4FD1B5", ["white"] = "#D6DFEA",
        ["brightBlack"] = "#5D6878", ["brightRed"] = "#FFA8AF", ["brightGreen"] = "#79E6B0",
        ["brightYellow"] = "#F7CD73", ["brightBlue"] = "#A9CBFF", ["brightMagenta"] = "#DBBDFF",
        ["brightCyan"] = "#AEEBFF", ["brightWhite"] = "#FFFFFF",
        ["scrollbarSliderBackground"] = "#2A3646",
        ["scrollbarSliderHoverBackground"] = "#35465F",
        ["scrollbarSliderActiveBackground"] = "#44597A",
    };

    private static readonly IReadOnlyDictionary<string, string> LightTerminal = new Dictionary<string, string>
    {
        ["background"] = "#FBFCFD", ["foreground"] = "#1F2933", ["cursor"] = "#0E9F83",
        ["cursorAccent"] = "#FBFCFD", ["selectionBackground"] = "#C8E6DF",
        ["black"] = "#24292F", ["red"] = "#CF222E", ["green"] = "#116329", ["yellow"] = "#7D4E00",
        ["blue"] = "#0969DA", ["magenta"] = "#8250DF", ["cyan"] = "#1B7C83", ["white"] = "#6E7781",
        ["brightBlack"] = "#57606A", ["brightRed"] = "#A40E26", ["brightGreen"] = "#1A7F37",
        ["brightYellow"] = "#633C01", ["brightBlue"] = "#218BFF", ["brightMagenta"] = "#A475F9",
        ["brightCyan"] = "#3192AA", ["brightWhite"] = "#8C959F",
        ["scrollbarSliderBackground"] = "#C5CCD6",
        ["scrollbarSliderHoverBackground"] = "#AAB3BF",
        ["scrollbarSliderActiveBackground"] = "#8F99A6",
    };

    /// <summary>
    /// The base name is compared exactly, so "Light" or "LIGHT" gets the dark palette. Copying into
    /// a new dictionary leaves the static defaults unchanged when the result is edited.
    /// </summary>
    public static Dictionary<string, string> Colors(string baseName) =>
        new(baseName == "light" ? LightColors : DarkColors, System.StringComparer.Ordinal);

    /// <summary>
    /// Chooses the base the same way as Colors, so UI and terminal colours always come from the
    /// same base for a given name.
    /// </summary>
    public static Dictionary<string, string> Terminal(string baseName) =>
        new(baseName == "light" ? LightTerminal : DarkTerminal, System.StringComparer.Ordinal);
}
