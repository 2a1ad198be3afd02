/*
 * Describes how a capture is framed: backdrop, gradient or solid colour, padding, corner radius,
 * elevation, border, aspect and watermark. Styles are immutable and derived with with-expressions.
 * Clamped repairs invalid values, while RawSnipping and Beautified reset only the framing fields.
 * ForNewCapture picks a capture's starting style from the last style and two flags.
 */
namespace CalsaZa.Core.Studio;

public sealed record StudioStyle(
    BackdropKind Backdrop,
    int GradientIndex,
    Rgba Solid,
    double PaddingDip,
    double RadiusDip,
    double ElevationDip,
    CardBorder Border,
    AspectMode Aspect,
    SocialPreset? Preset)
{
    public const double MinPaddingDip = 0;
    public const double MaxPaddingDip = 96;
    public const double MinRadiusDip = 0;
    public const double MaxRadiusDip = 32;
    public const double MinElevationDip = 0;
    public const double MaxElevationDip = 80;
    public const int MaxWatermarkText = 40;
    public static StudioStyle Default { get; } = new(
        BackdropKind.Gradient,
        0,
        new Rgba(24, 26, 38),
        PaddingDip: 44,
        RadiusDip: 12,
        ElevationDip: 48,
        Border: CardBorder.Hairline,
        Aspect: AspectMode.Auto,
        Preset: null);

    public Rgba CustomStart { get; init; } = new(255, 126, 95);
    public Rgba CustomEnd { get; init; } = new(58, 123, 213);
    public bool Watermark { get; init; }
    public WatermarkPosition WatermarkPosition { get; init; } = WatermarkPosition.BottomLeft;
    public string WatermarkText { get; init; } = string.Empty;
    public int WatermarkOpacity { get; init; } = 80;
    public string WatermarkLogo { get; init; } = string.Empty;
    public int WatermarkYear { get; init; }

    public StudioStyle Clamped()
    {
        // NaN doubles fall back to Default's values, while infinities clamp to the nearest bound.
        // The gradient index is held within the catalogue's Gradients list.
        var style = this with
        {
            GradientIndex = Math.Clamp(GradientIndex, 0, StudioCatalog.Gradients.Count - 1),
            PaddingDip = Clamp(PaddingDip, MinPaddingDip, MaxPaddingDip, Default.PaddingDip),
            RadiusDip = Clamp(RadiusDip, MinRadiusDip, MaxRadiusDip, Default.RadiusDip),
            ElevationDip = Clamp(ElevationDip, MinElevationDip, MaxElevationDip, Default.ElevationDip),
        };
        return style with
        {
            WatermarkPosition = Enum.IsDefined(WatermarkPosition)
                ? WatermarkPosition
                : WatermarkPosition.BottomLeft,
            WatermarkText = Signature(WatermarkText),
            WatermarkOpacity = WatermarkOpacity is >= 20 and <= 100
                ? (WatermarkOpacity + 2) / 5 * 5
                : 80,
            WatermarkLogo = AnnotationMath.IsStickerId(WatermarkLogo)
                ? WatermarkLogo
                : string.Empty,
            WatermarkYear = WatermarkYear is >= 0 and <= 9999
                ? WatermarkYear
                : 0,
        };
    }

    /// <summary>
    /// A remembered style is returned unchanged, with no clamping and raw ignored. Otherwise the
    /// defaults are used, stripped to a bare capture when raw is set.
    /// </summary>
    public static StudioStyle ForNewCapture(StudioStyle? last, bool remember, bool raw)
    {
        if (!remember || last is null)
        {
            return raw ? Default.RawSnipping() : Default;
        }
        return last;
    }
    /// <summary>
    /// Removes all framing but keeps colours, gradient index and watermark settings.
    /// </summary>
    public StudioStyle RawSnipping() => this with
    {
        Backdrop = BackdropKind.Transparent,
        PaddingDip = 0,
        RadiusDip = 0,
        ElevationDip = 0,
        Border = CardBorder.None,
        Aspect = AspectMode.Auto,
        Preset = null,
    };

    /// <summary>
    /// Restores Default's backdrop and layout but keeps the solid colour, custom gradient stops and
    /// watermark settings.
    /// </summary>
    public StudioStyle Beautified() => this with
    {
        Backdrop = Default.Backdrop,
        GradientIndex = Default.GradientIndex,
        PaddingDip = Default.PaddingDip,
        RadiusDip = Default.RadiusDip,
        ElevationDip = Default.ElevationDip,
        Border = Default.Border,
        Aspect = Default.Aspect,
        Preset = null,
    };

    internal static double Clamp(double value, double min, double max, double fallback) =>
        double.IsNaN(value) ? fallback : Math.Clamp(value, min, max);
    /// <summary>
    /// Null becomes empty and control characters become spaces, then the text is cut to
    /// MaxWatermarkText. If the last kept char would be a high surrogate, it is dropped as well, so
    /// a 41-char text with a surrogate pair at index 39 keeps 39 chars.
    /// </summary>
    private static string Signature(string text)
    {
        var chars = (text ?? string.Empty).Select(c => char.IsControl(c)
            ? ' ' : c).ToArray();
        var signature = new string(chars);
        const int max = MaxWatermarkText;
        return signature.Length <= max
            ? signature
            : signature[..(char.IsHighSurrogate(signature[max - 1])
                ? max - 1 : max)];
    }
}
