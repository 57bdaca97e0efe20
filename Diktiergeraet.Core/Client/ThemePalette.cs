using System.Globalization;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// One colour scheme for the client chrome — the identity the organisation chose to wear,
/// instead of the colours Windows itself would draw.
/// <para>
/// Every value is a <c>#RRGGBB</c> string rather than a platform colour type, so this file
/// stays portable and checkable on macOS and Linux, and so a settings file can record
/// exactly the colour that was used. The names describe what the colour is FOR, not how it
/// looks: <c>Accent</c> rather than <c>Teal</c>, so the same keys work for a green palette
/// and for the dark one.
/// </para>
/// </summary>
public sealed record ThemePalette(
    string WindowSurface,
    string FieldSurface,
    string ButtonSurface,
    string WindowText,
    string HintText,
    string BarSurface,
    string BarBorder,
    string BarText,
    string BarMuted,
    string WaveQuiet,
    string Accent,
    string AccentHover,
    string OnAccent,
    string Danger,
    string Warning)
{
    /// <summary>The same list a settings file spells out, in the same order, so a custom theme file names its colours with the names it would have used anyway.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Entries() =>
    [
        new("WindowSurface", WindowSurface),
        new("FieldSurface", FieldSurface),
        new("ButtonSurface", ButtonSurface),
        new("WindowText", WindowText),
        new("HintText", HintText),
        new("BarSurface", BarSurface),
        new("BarBorder", BarBorder),
        new("BarText", BarText),
        new("BarMuted", BarMuted),
        new("WaveQuiet", WaveQuiet),
        new("Accent", Accent),
        new("AccentHover", AccentHover),
        new("OnAccent", OnAccent),
        new("Danger", Danger),
        new("Warning", Warning),
    ];
}

/// <summary>
/// The two palettes the client ships, and the two little functions a platform needs around
/// them: knowing which one the machine is using, and reading a colour out of a hex string.
/// </summary>
public static class ThemePalettes
{
    /// <summary>The light scheme: a warm light surface and dark ink, with teal where a button or a recording needs to read as "on".</summary>
    public static readonly ThemePalette Light = new(
        WindowSurface: "#FAF8F4", FieldSurface: "#FFFFFF", ButtonSurface: "#F1EEE8",
        WindowText: "#23272B", HintText: "#5C6268",
        BarSurface: "#FAF8F4", BarBorder: "#CFCAC0", BarText: "#23272B",
        BarMuted: "#666C72", WaveQuiet: "#A9A69E",
        Accent: "#0B7A5C", AccentHover: "#0E8A68", OnAccent: "#FFFFFF",
        Danger: "#C2333A", Warning: "#8A5A00");

    /// <summary>
    /// Dark, for machines where the person runs Windows in it. Nothing here is a darkened
    /// version of the light scheme: the surfaces are neutral graphite rather than slate, the
    /// teal is brightened until it holds up on graphite, and each danger colour is chosen to
    /// read on its own surface.
    /// </summary>
    public static readonly ThemePalette Dark = new(
        WindowSurface: "#1F2226", FieldSurface: "#2A2E33", ButtonSurface: "#2D3237",
        WindowText: "#F3F1EC", HintText: "#A7ACB1",
        BarSurface: "#1F2226", BarBorder: "#454B52", BarText: "#F3F1EC",
        BarMuted: "#9BA1A7", WaveQuiet: "#5E666E",
        Accent: "#18B88A", AccentHover: "#22CC9B", OnAccent: "#0B1F18",
        Danger: "#F0575C", Warning: "#F5A524");

    /// <summary>Which palette this machine's person asked for.</summary>
    public static ThemePalette For(bool dark) => dark ? Dark : Light;

    /// <summary>
    /// Whether a registry value means "dark" for Windows' own application theme.
    /// <para>
    /// The value is passed in rather than read here so this decision can be checked on
    /// macOS and Linux, where there is no registry to read. It is a 32-bit number normally,
    /// arrives as a string through some wrappers, and is <b>missing</b> on Windows LTSC and
    /// Server. Missing means light: guessing "dark" would be wrong at least as often as it
    /// was right.
    /// </para>
    /// </summary>
    public static bool IsDarkFromRegistryValue(object? appsUseLightTheme)
    {
        // A registry DWORD usually arrives boxed as int, but long and string forms are accepted
        // too; an unparseable string, null, or any other type falls to light.
        // Only an explicit zero means dark; anything else, including a value that failed
        // to parse, is read as light.
        return appsUseLightTheme switch
        {
            int i => i == 0,
            long l => l == 0,
            string s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n == 0,
            _ => false,
        };
    }

    /// <summary>
    /// Reads <c>#RRGGBB</c>. Accepts nothing else, so a typo in a settings file stays a
    /// clear error instead of becoming a colour nobody chose.
    /// </summary>
    public static (byte Red, byte Green, byte Blue) Parse(string hex)
    {
        // The length and leading '#' are checked first so a short string fails with the German
        // message rather than an out-of-range slice.
        if (hex is not { Length: 7 } || hex[0] != '#')
        {
            throw new FormatException("Erwartet wird eine Farbe der Form #RRGGBB.");
        }

        // Each pair of hex digits is one byte, so "#0B7A5C" becomes (11, 122, 92); a non-hex pair
        // makes byte.Parse throw FormatException, matching the length check's error type.
        return (
            byte.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Contrast ratio between two colours by the WCAG definition. It lives here, next to
    /// <c>Parse</c>, because "readable" is a property of the palette rather than of any one
    /// window.
    /// </summary>
    public static double Contrast(string first, string second)
    {
        var a = Luminance(first);
        var b = Luminance(second);
        // Ordering the two luminances makes the ratio independent of argument order and always at
        // least 1; white against black gives (1.05) / (0.05) = 21.
        var (lighter, darker) = a > b ? (a, b) : (b, a);
        return (lighter + 0.05) / (darker + 0.05);
    }

    private static double Luminance(string hex)
    {
        var (r, g, b) = Parse(hex);
        // The weights favour green because it dominates perceived brightness; they sum to 1, so
        // white yields luminance 1 and black 0.
        return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
    }

    private static double Channel(byte value)
    {
        var srgb = value / 255.0;
        // The 0.03928 threshold and 12.92 divisor split the sRGB curve into its linear toe and its
        // 2.4 power segment; a channel of 10 gives 0.0392, just inside the linear part, so 0.0392
        // / 12.92 ≈ 0.0030.
        return srgb <= 0.03928 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4);
    }
}
