using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Studio;

/// <summary>Canvas size plus the card (image) placement, scale, corner radius, border and shadow
/// layers, all in canvas pixels. SourceXPx/SourceYPx give the source offset of the laid-out crop.</summary>
public sealed record CanvasLayout(int CanvasWidthPx, int CanvasHeightPx, double CardXPx, double CardYPx,
    double CardWidthPx, double CardHeightPx, double ImageScale, double RadiusPx, double BorderPx,
    ShadowLayer Layer1, ShadowLayer Layer2, int SourceXPx = 0, int SourceYPx = 0)
{
    /// <summary>
    /// Dividing the card size by the scale recovers the crop size, and rounding absorbs floating
    /// error. A 960px card at scale 0.5 gives 1920 source pixels.
    /// </summary>
    public PixelRect Source => new(
        SourceXPx, SourceYPx,
        (int)Math.Round(CardWidthPx / ImageScale, MidpointRounding.AwayFromZero),
        (int)Math.Round(CardHeightPx / ImageScale, MidpointRounding.AwayFromZero));
}

/// <summary>View transform of the preview: canvas pixel (gx,gy) is shown at
/// (OriginXDip+gx*DipPerCanvasPx, OriginYDip+gy*DipPerCanvasPx).</summary>
public sealed record PreviewTransform(double OriginXDip, double OriginYDip, double DipPerCanvasPx);

/// <summary>Computes the canvas layout and the preview transform. Nothing here reads pixels, UI
/// elements or wall time.</summary>
public static class BeautifyLayout
{
    // Extra horizontal padding added whenever the padding is non-zero.
    public const double HorizontalExtraDip = 12.0;
    // Preview insets and the preview height cap, in DIP.
    public const double InsetTopDip = 14.0;
    public const double InsetRightDip = 20.0;
    public const double InsetBottomDip = 115.0;
    public const double InsetLeftDip = 20.0;
    public const double MaxPreviewHeightDip = 375.0;

    private const double Layer1Alpha = 0.55;
    private const double Layer2Alpha = 0.35;

    public static CanvasLayout Compute(PixelRect crop, double imageDpi, StudioStyle style)
        => Compute(crop.Width, crop.Height, imageDpi, style) with { SourceXPx = crop.X, SourceYPx = crop.Y };

    /// <param name="imageDpi">DPI of the capture; 0 or less is treated as 96.</param>
    public static CanvasLayout Compute(int imageWidthPx, int imageHeightPx, double imageDpi, StudioStyle style)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(imageWidthPx, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(imageHeightPx, 1);
        ArgumentNullException.ThrowIfNull(style);

        var dipToPx = imageDpi > 0 ? imageDpi / 96.0 : 1.0;
        var padding = StudioStyle.Clamp(style.PaddingDip, StudioStyle.MinPaddingDip, StudioStyle.MaxPaddingDip, StudioStyle.Default.PaddingDip);
        var radiusDip = StudioStyle.Clamp(style.RadiusDip, StudioStyle.MinRadiusDip, StudioStyle.MaxRadiusDip, StudioStyle.Default.RadiusDip);
        var elevation = StudioStyle.Clamp(style.ElevationDip, StudioStyle.MinElevationDip, StudioStyle.MaxElevationDip, StudioStyle.Default.ElevationDip);
        // With a zero uniform padding, no horizontal extra is added either.
        var horizontalPad = padding > 0 ? padding + HorizontalExtraDip : 0;

        int width, height;
        double factor = 1;
        if (style.Aspect == AspectMode.Preset && style.Preset is { } preset)
        {
            width = preset.Width;
            height = preset.Height;
            // Scale the image down (never up) so it fits the preset inside the padding.
            factor = Math.Min(1.0, Math.Min((width - 2 * horizontalPad) / imageWidthPx,
                (height - 2 * padding) / imageHeightPx));
        }
        else
        {
            // Padding around the image; the horizontal pair is wider by HorizontalExtraDip.
            width = imageWidthPx + 2 * Round(horizontalPad * dipToPx);
            height = imageHeightPx + 2 * Round(padding * dipToPx);
            var (rw, rh) = style.Aspect switch
            {
                AspectMode.Ratio16x9 => (16, 9),
                AspectMode.Ratio4x3 => (4, 3),
                AspectMode.Ratio1x1 => (1, 1),
                _ => (0, 0),
            };
            if (rw > 0)
            {
                // Upscale (never crop) just enough to reach the ratio.
                var k = Math.Max((width + rw - 1) / rw, (height + rh - 1) / rh);
                width = rw * k;
                height = rh * k;
            }
        }

        var factorDpi = dipToPx * factor;
        var drawWidth = imageWidthPx * factor;
        var drawHeight = imageHeightPx * factor;
        var cardX = (width - drawWidth) / 2;
        var cardY = (height - drawHeight) / 2;
        // Only an unscaled image is snapped to whole pixels, so source pixels land one-to-one on
        // canvas pixels. A scaled image keeps its exact fractional centre.
        if (factor == 1)
        {
            cardX = Math.Floor(cardX);
            cardY = Math.Floor(cardY);
        }

        var borderWidth = style.Border switch
        {
            CardBorder.Hairline => Math.Max(1, Round(0.5 * factorDpi)),
            CardBorder.Cyan => Math.Max(1, Round(factorDpi)),
            _ => 0,
        };
        // Elevation 10 gives Round(2.5) = 3, because halves round away from zero.
        var glow = Round(elevation / 4.0);
        var hasShadow = elevation > 0;
        return new CanvasLayout(
            width, height,
            cardX, cardY, drawWidth, drawHeight, factor,
            Math.Min(radiusDip * factorDpi, Math.Min(drawWidth, drawHeight) / 2),
            borderWidth,
            hasShadow ? new ShadowLayer(elevation * factorDpi, 1.3 * elevation * factorDpi / 2, Layer1Alpha) : default,
            hasShadow ? new ShadowLayer(glow * factorDpi, glow * factorDpi, Layer2Alpha) : default);
    }

    public static PreviewTransform Fit(CanvasLayout layout, double hostWidthDip, double hostHeightDip)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The floor of 1 keeps the fit factor positive when the host is smaller than the insets.
        var availableWidth = Math.Max(1, hostWidthDip - InsetRightDip - InsetLeftDip);
        var availableHeight = Math.Max(1, hostHeightDip - InsetTopDip - InsetBottomDip);
        // The preview never enlarges the canvas, and its height is capped at MaxPreviewHeightDip.
        // Centring still uses the full available height.
        var factor = Math.Min(1, Math.Min(
            availableWidth / layout.CanvasWidthPx,
            Math.Min(availableHeight, MaxPreviewHeightDip) / layout.CanvasHeightPx));
        return new PreviewTransform(
            InsetLeftDip + (availableWidth - layout.CanvasWidthPx * factor) / 2,
            InsetTopDip + (availableHeight - layout.CanvasHeightPx * factor) / 2,
            factor);
    }

    public static (double X, double Y) ToSourcePixel(CanvasLayout layout, PreviewTransform view, double xDip, double yDip)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(view);
        return (
            ((xDip - view.OriginXDip) / view.DipPerCanvasPx - layout.CardXPx) / layout.ImageScale + layout.SourceXPx,
            ((yDip - view.OriginYDip) / view.DipPerCanvasPx - layout.CardYPx) / layout.ImageScale + layout.SourceYPx);
    }

    /// <summary>Source rectangle spanned by a canvas (display-point) gesture — inverse of
    /// <see cref="ToPreview"/>.</summary>
    public static PixelRect ToSourceRect(CanvasLayout layout, PreviewTransform view,
        double x0, double y0, double x1, double y1)
    {
        // Ordering the corners gives a non-negative size whatever direction the gesture took.
        var (sx0, sy0) = ToSourcePixel(layout, view, Math.Min(x0, x1), Math.Min(y0, y1));
        var (sx1, sy1) = ToSourcePixel(layout, view, Math.Max(x0, x1), Math.Max(y0, y1));
        // Floor and ceiling widen the box to every source pixel touched. Corners at 10.2 and 20.1
        // give left 10 and width 11.
        var left = (int)Math.Floor(sx0);
        var top = (int)Math.Floor(sy0);
        return new PixelRect(left, top, (int)Math.Ceiling(sx1) - left, (int)Math.Ceiling(sy1) - top);
    }

    public static (double X, double Y, double Width, double Height) ToPreview(CanvasLayout layout, PreviewTransform view, PixelRect source)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(view);
        var factor = layout.ImageScale * view.DipPerCanvasPx;
        return (
            view.OriginXDip + (layout.CardXPx + (source.X - layout.SourceXPx) * layout.ImageScale) * view.DipPerCanvasPx,
            view.OriginYDip + (layout.CardYPx + (source.Y - layout.SourceYPx) * layout.ImageScale) * view.DipPerCanvasPx,
            source.Width * factor,
            source.Height * factor);
    }

    /// <summary>Zooms to a new scale about a fixed viewport focal point. Returns the exact
    /// transform alongside a copy whose origin is snapped to device pixels for drawing.</summary>
    public static (PreviewTransform Exact, PreviewTransform Snapped) ZoomAt(PreviewTransform exact,
        double dipPerCanvasPx, double focalXDip, double focalYDip, double deviceScale)
    {
        ArgumentNullException.ThrowIfNull(exact);
        // Non-finite or non-positive inputs leave the transform unchanged — never a NaN transform.
        // An unreadable device scale leaves the transform exact (1 dip = 1 device px).
        var hasDeviceScale = double.IsFinite(deviceScale) && deviceScale > 0;
        var deviceScaleFactor = hasDeviceScale ? deviceScale : 1;
        if (hasDeviceScale &&
            double.IsFinite(dipPerCanvasPx) && dipPerCanvasPx > 0 &&
            double.IsFinite(focalXDip) && double.IsFinite(focalYDip) &&
            double.IsFinite(exact.DipPerCanvasPx) && exact.DipPerCanvasPx > 0 &&
            dipPerCanvasPx != exact.DipPerCanvasPx)
        {
            // Fixed-point form: origin' = focal - (focal - origin) * k.
            var factor = dipPerCanvasPx / exact.DipPerCanvasPx;
            exact = new PreviewTransform(
                focalXDip - (focalXDip - exact.OriginXDip) * factor,
                focalYDip - (focalYDip - exact.OriginYDip) * factor,
                dipPerCanvasPx);
        }
        // The snapped copy is for drawing only. Callers keep Exact so repeated zooms do not pile
        // up rounding. At scale 1.5, origin 10.2 becomes 15.3, rounds to 15, and comes back as 10.
        return (exact, new PreviewTransform(
            Math.Round(exact.OriginXDip * deviceScaleFactor) / deviceScaleFactor,
            Math.Round(exact.OriginYDip * deviceScaleFactor) / deviceScaleFactor,
            exact.DipPerCanvasPx));
    }

    /// <summary>Resize one crop box by a handle (0–7, TL T TR R BR B BL L; 8 moves the whole box)
    /// by a canvas-pixel delta, clamped to the minimum side and the image bounds.</summary>
    public static PixelRect DragCrop(PixelRect box, int handle, int dx, int dy,
        int imageWidth, int imageHeight, int minSide)
    {
        if (handle == 8)
        {
            return box with
            {
                X = Math.Clamp(box.X + dx, 0, Math.Max(0, imageWidth - box.Width)),
                Y = Math.Clamp(box.Y + dy, 0, Math.Max(0, imageHeight - box.Height)),
            };
        }

        // The minimum side never exceeds the image itself.
        var minWidth = Math.Min(minSide, imageWidth);
        var minHeight = Math.Min(minSide, imageHeight);
        var x0 = box.X;
        var y0 = box.Y;
        var x1 = box.Right;
        var y1 = box.Bottom;
        // Each clamp keeps its min at or below its max, as Math.Clamp requires. An edge stops
        // minWidth/minHeight short of the opposite edge.
        if (handle is 0 or 6 or 7) x0 = Math.Clamp(x0 + dx, 0, Math.Max(0, x1 - minWidth));
        if (handle is 2 or 3 or 4) x1 = Math.Clamp(x1 + dx, Math.Min(imageWidth, x0 + minWidth), imageWidth);
        if (handle is 0 or 1 or 2) y0 = Math.Clamp(y0 + dy, 0, Math.Max(0, y1 - minHeight));
        if (handle is 4 or 5 or 6) y1 = Math.Clamp(y1 + dy, Math.Min(imageHeight, y0 + minHeight), imageHeight);
        return new PixelRect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// Midpoints round away from zero: 2.5 becomes 3, where the default banker's rounding would
    /// give 2.
    /// </summary>
    private static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);
}
