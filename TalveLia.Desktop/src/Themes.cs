/*
 * Turns a theme name, plus an optional custom theme package, into application colors. Resolve
 * either picks a built-in palette or overlays the package's colors on the light or dark base.
 * Apply writes the result as frozen brushes into the application's resources, and the terminal
 * helpers give a terminal view its background, contrast value and color map. A package only counts
 * when the theme string is exactly "custom:" followed by its definition Id; otherwise the name is
 * looked up among the built-ins. Unknown names fall back to dark.
 */
using System.Windows;
using System.Windows.Media;
using TalveLia.Core;

namespace TalveLia.Desktop;

public static class Themes
{
    /// <summary>
    /// Arguments are positional in Palette order, Bg through Input. Only fir and tangerine name
    /// their status colors, so the others leave Ok, Wait and Danger null for Apply to fill in. Each
    /// Term value matches the "background" of the same theme's map in Terminal.
    /// </summary>
    private static readonly Dictionary<string, Palette> Palettes = new()
    {
        ["dark"] = new Palette("#0F141C", "#141B25", "#1B2431", "#243041", "#1E2836", "#E6EDF5", "#9AA9BC", "#6B7B90", "#4FD1B5", "#04140F", "#0B0F15", "#4FD1B5", "#F0A060", "#A59BFF", "#0F141C"),
        ["light"] = new Palette("#F2F4F7", "#FFFFFF", "#EDF0F4", "#DCE2EA", "#E6EBF1", "#1B2430", "#556375", "#7F8C9C", "#0E9F83", "#FFFFFF", "#FBFCFD", "#0B8A70", "#B5541A", "#5B4FD6", "#FFFFFF"),
        ["contrast"] = new Palette("#000000", "#000000", "#111111", "#8A8A8A", "#222222", "#FFFFFF", "#EDEDED", "#C8C8C8", "#00F5C4", "#000000", "#000000", "#00F5C4", "#FFB74D", "#B9B0FF", "#000000"),
        ["red"] = new Palette("#160F12", "#21171B", "#302126", "#4B3036", "#3C292E", "#F8EAEB", "#D1B4B8", "#A98C91", "#FF858A", "#2A070B", "#100A0D", "#72D6C0", "#F0A060", "#B8ACFF", "#160F12"),
        ["fir"] = new Palette("#0C1712", "#112019", "#182B22", "#264234", "#1D3429", "#EEF5EF", "#B0C7B8", "#7F9A89", "#F2CF6B", "#1E1603", "#09120E", "#7FDCCB", "#F59A6B", "#B9AEFF", "#0C1712", Ok: "#5FDB9A", Wait: "#FF8A3D", Danger: "#FF7F86"),
        ["tangerine"] = new Palette("#17110E", "#211813", "#2D221B", "#47362A", "#392B22", "#FCF0E5", "#D9C1AB", "#AC917B", "#FF9A3D", "#2A1302", "#120D0A", "#72D6C0", "#FFC9A6", "#B8ACFF", "#17110E", Ok: "#55D99B", Wait: "#F5D04C", Danger: "#FF7A88")
    };
    private static Palette Resolve(string theme, TelmedexThemePackage? custom)
    {
        // Keeps the base value when the key is absent. The custom! is only reached after the null
        // check below, because the local function runs only when it is called.
        string Color(string key, string fallback) => custom!.Definition.Colors.GetValueOrDefault(key) ?? fallback;
        // Example: theme "custom:ocean" with a package whose Id is "ocean" takes the custom path,
        // while theme "fir" with the same package returns the built-in fir palette.
        if (custom == null || theme != "custom:" + custom.Definition.Id)
            return Palettes.GetValueOrDefault(theme) ?? Palettes["dark"];
        // Any Base other than exactly "light", including a missing one, builds on dark. Neither
        // base palette sets status colors, so the fixed fallbacks for ok, wait and danger make all
        // three non-null on this path.
        var basePalette = Palettes[custom.Definition.Base == "light" ? "light" : "dark"];
        return new Palette(Color("bg", basePalette.Bg), Color("panel", basePalette.Panel), Color("panel2", basePalette.Panel2),
            Color("line", basePalette.Line), Color("hover", basePalette.Hover), Color("text", basePalette.Text), Color("text2", basePalette.Text2),
            Color("text3", basePalette.Text3), Color("accent", basePalette.Accent), Color("accentInk", basePalette.AccentInk),
            Color("term", basePalette.Term), Color("codex", basePalette.Codex), Color("claude", basePalette.Claude), Color("kimi", basePalette.Kimi),
            Color("input", basePalette.Input), Color("ok", basePalette.Ok ?? "#3FCF8E"), Color("wait", basePalette.Wait ?? "#E5A43A"),
            Color("danger", basePalette.Danger ?? "#FF858B"));
    }

    public static void Apply(string theme, TelmedexThemePackage? custom = null)
    {
        var p = Resolve(theme, custom);
        var resources = Application.Current.Resources;

        void Brush(string key, string color, byte alpha = 255)
        {
            // ConvertFromString throws on a string it cannot parse, which stops Apply with the
            // brushes set so far already replaced. Any alpha in the string is overwritten: 255 is
            // opaque, 40 is about 16 percent and 46 about 18 percent.
            var c = (Color)ColorConverter.ConvertFromString(color)!;
            c.A = alpha;
            var b = new SolidColorBrush(c);
            b.Freeze();
            // Assigning the key replaces the earlier brush, so elements that use it through
            // DynamicResource show the new theme.
            resources[key] = b;
        }

        Brush("BgBrush", p.Bg);
        Brush("PanelBrush", p.Panel);
        Brush("Panel2Brush", p.Panel2);
        Brush("LineBrush", p.Line);
        Brush("HoverBrush", p.Hover);
        Brush("TextBrush", p.Text);
        Brush("Text2Brush", p.Text2);
        Brush("Text3Brush", p.Text3);
        Brush("AccentBrush", p.Accent);
        Brush("AccentInkBrush", p.AccentInk);
        Brush("TermBrush", p.Term);
        Brush("InputBrush", p.Input);
        // These fallbacks only apply to built-in palettes without status colors: dark, light,
        // contrast and red. A custom theme already got non-null values from Resolve, so its theme
        // string never reaches the "light" or "contrast" tests.
        Brush("OkBrush", p.Ok ?? (theme == "light" ? "#116B43" : "#3FCF8E"));
        Brush("WaitBrush", p.Wait ?? (theme == "light" ? "#8A5300" : "#E5A43A"));
        Brush("DangerBrush", p.Danger ?? (theme == "light" ? "#B4232C" : theme == "contrast" ? "#FF8A8F" : "#FF858B"));
        // Not taken from the palette: IsDarkTheme chooses between two fixed blues.
        var antigravity = IsDarkTheme(theme, custom) ? "#81B4FF" : "#134EA0";
        Brush("AntigravityBrush", antigravity);
        Brush("AntigravitySoftBrush", antigravity, 40);
        // The Fevm brushes reuse the accent color and the Mimo brushes below reuse the Kimi color.
        Brush("FevmBrush", p.Accent);
        Brush("FevmSoftBrush", p.Accent, 40);
        Brush("CodexBrush", p.Codex);
        Brush("ClaudeBrush", p.Claude);
        Brush("KimiBrush", p.Kimi);
        // Repeats the fallback expressions above so each soft status brush shares its hue with the
        // solid one and differs only in alpha.
        Brush("OkSoftBrush", p.Ok ?? (theme == "light" ? "#116B43" : "#3FCF8E"), 40);
        Brush("WaitSoftBrush", p.Wait ?? (theme == "light" ? "#8A5300" : "#E5A43A"), 40);
        Brush("DangerSoftBrush", p.Danger ?? (theme == "light" ? "#B4232C" : theme == "contrast" ? "#FF8A8F" : "#FF858B"), 40);
        Brush("MimoBrush", p.Kimi);
        Brush("MimoSoftBrush", p.Kimi, 46);
        Brush("CodexSoftBrush", p.Codex, 40);
        Brush("ClaudeSoftBrush", p.Claude, 40);
        Brush("KimiSoftBrush", p.Kimi, 46);
        Brush("AccentSoftBrush", p.Accent, 46);
    }

    /// <summary>
    /// For a custom theme this comes from its "term" color, not from the "background" entry of its
    /// terminal map.
    /// </summary>
    public static System.Drawing.Color TerminalBackground(string theme, TelmedexThemePackage? custom = null) => System.Drawing.ColorTranslator.FromHtml(Resolve(theme, custom).Term);

    /// <summary>
    /// With an active custom package only a Base of exactly "dark" counts as dark. Among built-ins
    /// everything except "light" counts as dark, including contrast and unknown names.
    /// </summary>
    public static bool IsDarkTheme(string theme, TelmedexThemePackage? custom = null)
        => custom != null && theme == "custom:" + custom.Definition.Id ? custom.Definition.Base == "dark" : theme != "light";

    /// <summary>
    /// Gives 4.5 for a light custom base or the built-in light theme, 7 for contrast and 1 for
    /// every other case.
    /// </summary>
    public static double TerminalContrast(string theme, TelmedexThemePackage? custom = null)
        => custom != null && theme == "custom:" + custom.Definition.Id ? custom.Definition.Base == "light" ? 4.5 : 1 : theme switch { "light" => 4.5, "contrast" => 7, _ => 1 };

    public static Dictionary<string, string> Terminal(string theme, TelmedexThemePackage? custom = null)
    {
        // Returns a copy, so callers can change the map without touching the package.
        if (custom != null && theme == "custom:" + custom.Definition.Id) return new(custom.Definition.Terminal, StringComparer.Ordinal);
        // Only light defines all sixteen ANSI colors. Fir and tangerine define the six normal
        // colors red through cyan. Contrast, red and the default leave every ANSI key absent.
        return theme switch
        {
            "light" => new()
            {
                ["background"] = "#fbfcfd", ["foreground"] = "#1f2933", ["cursor"] = "#0e9f83", ["cursorAccent"] = "#fbfcfd", ["selectionBackground"] = "#c8e6df",
                ["black"] = "#24292f", ["red"] = "#cf222e", ["green"] = "#116329", ["yellow"] = "#7d4e00", ["blue"] = "#0969da", ["magenta"] = "#8250df",
                ["cyan"] = "#1b7c83", ["white"] = "#6e7781", ["brightBlack"] = "#57606a", ["brightRed"] = "#a40e26", ["brightGreen"] = "#1a7f37",
                ["brightYellow"] = "#633c01", ["brightBlue"] = "#218bff", ["brightMagenta"] = "#a475f9", ["brightCyan"] = "#3192aa", ["brightWhite"] = "#8c959f",
                ["scrollbarSliderBackground"] = "#c5ccd6", ["scrollbarSliderHoverBackground"] = "#aab3bf", ["scrollbarSliderActiveBackground"] = "#8f99a6"
            },
            "contrast" => new()
            {
                ["background"] = "#000000", ["foreground"] = "#ffffff", ["cursor"] = "#00f5c4", ["cursorAccent"] = "#000000", ["selectionBackground"] = "#3a3a3a",
                ["scrollbarSliderBackground"] = "#8a8a8a", ["scrollbarSliderHoverBackground"] = "#b0b0b0", ["scrollbarSliderActiveBackground"] = "#d0d0d0"
            },
            "red" => new()
            {
                ["background"] = "#100a0d", ["foreground"] = "#f8eaeb", ["cursor"] = "#ff858a", ["cursorAccent"] = "#2a070b", ["selectionBackground"] = "#61343c",
                ["scrollbarSliderBackground"] = "#4b3036", ["scrollbarSliderHoverBackground"] = "#68434b", ["scrollbarSliderActiveBackground"] = "#8a5963"
            },
            "fir" => new()
            {
                ["background"] = "#09120e", ["foreground"] = "#e6efe8", ["cursor"] = "#f2cf6b", ["cursorAccent"] = "#1e1603", ["selectionBackground"] = "#2f4a3b",
                ["red"] = "#ff7f86", ["green"] = "#5fdb9a", ["yellow"] = "#f2cf6b", ["blue"] = "#7fb8ff", ["magenta"] = "#d9a2ff", ["cyan"] = "#7fdccb",
                ["scrollbarSliderBackground"] = "#264234", ["scrollbarSliderHoverBackground"] = "#355a47", ["scrollbarSliderActiveBackground"] = "#4a7560"
            },
            "tangerine" => new()
            {
                ["background"] = "#120d0a", ["foreground"] = "#f6e8dc", ["cursor"] = "#ff9a3d", ["cursorAccent"] = "#2a1302", ["selectionBackground"] = "#5a3d29",
                ["red"] = "#ff7a88", ["green"] = "#55d99b", ["yellow"] = "#f5d04c", ["blue"] = "#8ab8ff", ["magenta"] = "#e0a2ff", ["cyan"] = "#72d6c0",
                ["scrollbarSliderBackground"] = "#47362a", ["scrollbarSliderHoverBackground"] = "#634b3a", ["scrollbarSliderActiveBackground"] = "#82634c"
            },
            _ => new()
            {
                ["background"] = "#0b0f15", ["foreground"] = "#d6dfea", ["cursor"] = "#4fd1b5", ["cursorAccent"] = "#0b0f15", ["selectionBackground"] = "#2b3d52",
                ["scrollbarSliderBackground"] = "#2a3646", ["scrollbarSliderHoverBackground"] = "#35465f", ["scrollbarSliderActiveBackground"] = "#44597a"
            }
        };
    }

    /// <summary>
    /// Resolve and the table above rely on this argument order. A null status color means Apply
    /// picks a default from the theme name.
    /// </summary>
    private sealed record Palette(string Bg, string Panel, string Panel2, string Line, string Hover, string Text, string Text2, string Text3,
        string Accent, string AccentInk, string Term, string Codex, string Claude, string Kimi, string Input,
        string? Ok = null, string? Wait = null, string? Danger = null);
}
