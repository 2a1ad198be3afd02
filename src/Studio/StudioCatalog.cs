/*
 * Supplies the studio's fixed gradient, preset and swatch tables and converts colours between
 * packed 0xRRGGBB values, hex text and HSL. Every table is built once through the private Rgb
 * helper and exposed read-only. Both HSL methods use hue in degrees, with saturation and lightness
 * in percent.
 */
using System.Globalization;

namespace CalsaZa.Core.Studio;

public static class StudioCatalog
{
    /// <summary>
    /// Styles pick a gradient by its position in this list, so reordering entries changes which
    /// gradient an existing index shows.
    /// </summary>
    public static IReadOnlyList<GradientPreset> Gradients { get; } =
    [
        new GradientPreset("sunset", "Sunset Warm Glow",
        [
            Rgb(0xFF7E5F), Rgb(0xFEB47B),
        ]),
        new GradientPreset("macos", "macOS Monterey Blue",
        [
            Rgb(0x3A7BD5), Rgb(0x3A6073),
        ]),
        new GradientPreset("cyberpunk", "Cyberpunk Neon",
        [
            Rgb(0x8A2387), Rgb(0xE94057), Rgb(0xF27121),
        ]),
        new GradientPreset("carbon", "Deep Carbon Dark",
        [
            Rgb(0x1F1C2C), Rgb(0x928DAB),
        ]),
        new GradientPreset("aurora", "Aurora Fluent Cyan",
        [
            Rgb(0x00C6FF), Rgb(0x0072FF),
        ]),
    ];

    public static IReadOnlyList<SocialPreset> Presets { get; } =
    [
        new("x", "X / Twitter Post", 1200, 675, "Viral"),
        new("producthunt", "Product Hunt Gallery", 1270, 760, "Launch"),
        new("linkedin", "LinkedIn Post", 1200, 627),
        new("instagram", "Instagram Square", 1080, 1080),
        new("devto", "Dev.to / Hashnode", 1000, 420),
    ];

    public static IReadOnlyList<Rgba> Swatches { get; } =
    [
        Rgb(0x181A26), Rgb(0x000000), Rgb(0xFFFFFF), Rgb(0xF1F5F9),
        Rgb(0x00C7FD), Rgb(0x6366F1), Rgb(0xF97316), Rgb(0x22C55E),
    ];

    /// <summary>
    /// Accepts exactly six hex digits after one optional leading '#'. Any other text, including
    /// null, returns false with colour left at default.
    /// </summary>
    public static bool TryParseHex(string? text, out Rgba colour)
    {
        colour = default;
        if (text is null) return false;
        var hex = text.AsSpan();
        if (hex.Length > 0 && hex[0] == '#') hex = hex[1..];
        if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out var value)) return false;
        colour = Rgb(value);
        return true;
    }

    public static (double Hue, double Saturation, double Lightness) ToHsl(Rgba colour)
    {
        var red = colour.R / 255.0;
        var green = colour.G / 255.0;
        var blue = colour.B / 255.0;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var lightness = (max + min) / 2;
        var chroma = max - min;
        if (chroma == 0) return (0, 0, lightness * 100);

        var saturation = chroma / (1 - Math.Abs(2 * lightness - 1));
        // C# % keeps the sign, so a red-dominant colour with blue above green gives a negative hue
        // that is wrapped below. For example, (255, 0, 128) gives about -30 degrees, which becomes
        // about 330.
        var hue = max == red ? (green - blue) / chroma % 6
            : max == green ? (blue - red) / chroma + 2
            : (red - green) / chroma + 4;
        hue *= 60;
        if (hue < 0) hue += 360;
        return (hue, Math.Min(100, saturation * 100), lightness * 100);
    }

    public static Rgba FromHsl(
        double hue,
        double saturation,
        double lightness)
    {
        // Finite hues wrap into [0, 360), so -30 becomes 330 and 720 becomes 0. NaN or infinite
        // inputs become 0 instead of spreading into the result.
        var normalisedHue = double.IsFinite(hue)
            ? (hue % 360 + 360) % 360
            : 0;
        var normalisedSaturation = double.IsFinite(saturation)
            ? saturation
            : 0;
        var normalisedLightness = double.IsFinite(lightness) ? lightness : 0;
        var clampedSaturation = Math.Clamp(normalisedSaturation, 0, 100)
            / 100.0;
        var clampedLightness = Math.Clamp(normalisedLightness, 0, 100)
            / 100.0;
        var chroma = (1 - Math.Abs(2 * clampedLightness - 1))
            * clampedSaturation;
        var secondary = chroma
            * (1 - Math.Abs(normalisedHue / 60 % 2 - 1));
        var match = clampedLightness - chroma / 2;
        // The 60-degree sector decides which channel gets the full chroma, which gets the
        // secondary value and which gets none. The last arm covers 300 up to 360.
        var (red, green, blue) = (normalisedHue / 60) switch
        {
            < 1 => (chroma, secondary, 0.0),
            < 2 => (secondary, chroma, 0.0),
            < 3 => (0.0, chroma, secondary),
            < 4 => (0.0, secondary, chroma),
            < 5 => (secondary, 0.0, chroma),
            _ => (chroma, 0.0, secondary),
        };
        // Rounds half away from zero and then clamps. A 50% lightness grey, at 127.5, becomes 128,
        // and floating drift cannot leave the byte range.
        static byte Channel(double value) => (byte)Math.Clamp(
            Math.Round(value * 255, MidpointRounding.AwayFromZero), 0, 255);
        return new Rgba(
            Channel(red + match),
            Channel(green + match),
            Channel(blue + match));
    }
    public static string ToHex(Rgba colour) => $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";
    /// <summary>
    /// Each byte cast keeps only the low 8 bits of its shifted value, so any bits above the low 24
    /// are ignored.
    /// </summary>
    private static Rgba Rgb(uint value) =>
        new((byte)(value >> 16), (byte)(value >> 8), (byte)value);
}
