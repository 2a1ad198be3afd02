/*
 * Builds arrow geometry and checks annotation input against the image. Arrow turns tail, tip and
 * an optional control point into a quadratic Bézier with head wings. When the line-head option is
 * off, it calls Trim to find the curve parameter where the shaft ends. DistanceToArrow measures
 * hits against that same curve by sampling it. Normalise clamps or rejects one annotation, and it
 * coerces level, size, angle, text and options for each kind. WithDim and BadgeNumber derive
 * values across a whole annotation list.
 */
using System.Collections.Immutable;

namespace CalsaZa.Core.Studio;

/// <summary>
/// Tail, Control and Tip are the Bézier points. ShaftFrom and ShaftTo are the curve parameter range
/// of the drawn shaft. Tail1 and Tail2 stay NaN unless a second head is requested.
/// </summary>
public readonly record struct ArrowGeometry(
    double TailX,
    double TailY,
    double ControlX,
    double ControlY,
    double TipX,
    double TipY,
    double ShaftEndX,
    double ShaftEndY,
    double Head1X,
    double Head1Y,
    double Head2X,
    double Head2Y,
    double Stroke,
    double ShaftFrom = 0,
    double ShaftTo = 1,
    double Tail1X = double.NaN,
    double Tail1Y = double.NaN,
    double Tail2X = double.NaN,
    double Tail2Y = double.NaN);

public static class AnnotationMath
{
    public const int MaxCount = 100;
    public const int MaxTextLength = 200;
    public const double MinLensRadius = 8;
    public const double MinStickerSize = 24;
    public const double MaxStickerSize = 96;
    /// <summary>
    /// The automatic bend is 18% of the chord, capped at MaxBend times unit. With unit 1, a 100 px
    /// chord bends 18 px, and a 500 px chord would bend 90 px but is capped at 64.
    /// </summary>
    private const double Deflection = 0.18;
    private const double MaxBend = 64;
    private const double HeadLength = 5.5;
    private const double HeadHalfWidth = 2.25;
    /// <summary>
    /// The shaft end point sits 80% of the head length back from the tip.
    /// </summary>
    private const double ShaftStop = 0.8;
    private const double ShaftWidth = 1.5;
    /// <summary>
    /// Chords sets how many straight pieces approximate the curve, both for hit tests and for
    /// Trim's coarse walk. Bisections sets how many halvings then refine Trim's bracket.
    /// </summary>
    private const int Chords = 16;
    private const int Bisections = 24;
    /// <summary>
    /// These arrow-only flags are stripped from every kind except arrows in Normalise.
    /// </summary>
    private const AnnotationOptions ArrowOptions = AnnotationOptions.Straight | AnnotationOptions.HeadLine | AnnotationOptions.HeadDouble;
    private const AnnotationOptions KnownOptions =
        AnnotationOptions.Fill | AnnotationOptions.Rounded | AnnotationOptions.Grid | AnnotationOptions.Glow |
        AnnotationOptions.Straight | AnnotationOptions.HeadLine | AnnotationOptions.HeadDouble;
    private const AnnotationOptions StickerOptions = AnnotationOptions.FlipX | AnnotationOptions.FlipY;

    /// <summary>
    /// With no control point and no options, this gives a curved arrow with an automatic bend.
    /// </summary>
    public static ArrowGeometry Arrow(double x0, double y0, double x1, double y1, double size, double unit)
        => Arrow(x0, y0, x1, y1, size, unit, double.NaN, double.NaN, AnnotationOptions.None);

    public static ArrowGeometry Arrow(double x0, double y0, double x1, double y1, double size, double unit, double controlX, double controlY, AnnotationOptions options)
    {
        var dx = x1 - x0;
        var dy = y1 - y0;
        var chord = Math.Sqrt(dx * dx + dy * dy);
        var straight = (options & AnnotationOptions.Straight) != 0;
        // A control point is used only for curved arrows with both coordinates finite, so NaN
        // means "bend automatically".
        var handle = !straight && double.IsFinite(controlX) && double.IsFinite(controlY);
        double handleX;
        double handleY;
        if (handle)
        {
            handleX = controlX;
            handleY = controlY;
        }
        else if (straight)
        {
            handleX = (x0 + x1) / 2;
            handleY = (y0 + y1) / 2;
        }
        else
        {
            double nx;
            double ny;
            if (chord > 0)
            {
                // The normal is (dy, -dx)/chord. From (0,0) to (100,0) it is (0,-1), so the handle
                // lands at (50,-18). A zero-length arrow gets no bend.
                nx = dy / chord;
                ny = -dx / chord;
            }
            else
            {
                nx = 0;
                ny = 0;
            }

            var d = Math.Min(Deflection * chord, MaxBend * unit);
            handleX = (x0 + x1) / 2 + nx * d;
            handleY = (y0 + y1) / 2 + ny * d;
        }

        var headLength = HeadLength * size * unit;
        var headHalf = HeadHalfWidth * size * unit;

        // A quadratic Bézier's tangent at the tip is tip minus control, so the head follows the
        // curve. It falls back to the chord direction when the control sits on the tip, and to +x
        // when the arrow is a single point.
        var (ax, ay) = Direction(x1 - handleX, y1 - handleY, dx, dy, chord, 1);
        var baseX = x1 - ax * headLength;
        var baseY = y1 - ay * headLength;

        // The wings are offset by ±headHalf perpendicular to a base point headLength behind the
        // tip. With size 1, unit 1 and a rightward arrow, the base is at x1-5.5 and the wings at
        // y1±2.25.
        var result = new ArrowGeometry(
            x0, y0, handleX, handleY,
            x1, y1,
            x1 - ax * ShaftStop * headLength, y1 - ay * ShaftStop * headLength,
            baseX - ay * headHalf, baseY + ax * headHalf,
            baseX + ay * headHalf, baseY - ax * headHalf,
            ShaftWidth * size * unit);

        // Without HeadLine, ShaftTo becomes the parameter where the curve is as far from the tip
        // as ShaftEnd is. With HeadLine, the shaft runs to 1.
        var head = (options & AnnotationOptions.HeadLine) != 0;
        if (!head)
        {
            result = result with
            {
                ShaftTo = Trim(result, handle)
            };
        }

        if ((options & AnnotationOptions.HeadDouble) == 0)
        {
            return result;
        }

        // The second head is built as a reversed arrow whose tip is x0, using the tangent at the
        // tail. Sign -1 makes a point arrow's tail head face -x.
        var (bx, by) = Direction(x0 - handleX, y0 - handleY, -dx, -dy, chord, -1);
        var other = new ArrowGeometry(
            x1, y1, handleX, handleY, x0, y0,
            x0 - bx * ShaftStop * headLength, y0 - by * ShaftStop * headLength,
            x0 - bx * headLength - by * headHalf, y0 - by * headLength + bx * headHalf,
            x0 - bx * headLength + by * headHalf, y0 - by * headLength - bx * headHalf,
            result.Stroke);
        // The reversed arrow's parameter runs backwards, so 1 minus its trim converts it to this
        // arrow's scale. The Min keeps ShaftFrom no greater than ShaftTo when the two heads
        // overlap on a short arrow.
        var fromLimit = head ? 0 : 1 - Trim(other, handle);

        return result with
        {
            ShaftFrom = Math.Min(fromLimit, result.ShaftTo), Tail1X = other.Head1X,
            Tail1Y = other.Head1Y, Tail2X = other.Head2X, Tail2Y = other.Head2Y
        };
    }

    /// <summary>
    /// The curve is sampled at 16 equal parameter steps, and the result is the minimum distance to
    /// that polyline. Straight arrows have their control at the midpoint, so the curve is the line
    /// itself.
    /// </summary>
    public static double DistanceToArrow(in ArrowGeometry arrow, double x, double y)
    {
        var best = double.MaxValue;
        var px = arrow.TailX;
        var py = arrow.TailY;
        for (var i = 1; i <= Chords; i++)
        {
            var t = (double)i / Chords;
            var u = 1 - t;
            var qx = u * u * arrow.TailX + 2 * u * t * arrow.ControlX + t * t * arrow.TipX;
            var qy = u * u * arrow.TailY + 2 * u * t * arrow.ControlY + t * t * arrow.TipY;
            best = Math.Min(best, DistanceToSegment(x, y, px, py, qx, qy));
            px = qx;
            py = qy;
        }

        return best;
    }

    public static double DistanceToSegment(double x, double y, double ax, double ay, double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var length = dx * dx + dy * dy;
        // Clamping the projection to [0,1] keeps the nearest point on the segment. A zero-length
        // segment measures to its start point.
        var t = length > 0 ? Math.Clamp(((x - ax) * dx + (y - ay) * dy) / length, 0, 1) : 0;
        var rx = ax + t * dx - x;
        var ry = ay + t * dy - y;
        return Math.Sqrt(rx * rx + ry * ry);
    }

    public static double Pixels(Annotation annotation) => annotation.Size * annotation.Unit;

    /// <summary>
    /// Badges are numbered from 1 by counting Badge kinds strictly before index. For kinds [Badge,
    /// Text, Badge] at index 2, the number is 2.
    /// </summary>
    public static int BadgeNumber(ImmutableArray<Annotation> annotations, int index)
    {
        var number = 1;
        for (var i = 0; i < index; i++)
        {
            if (annotations[i].Kind == AnnotationKind.Badge)
            {
                number++;
            }
        }

        return number;
    }

    /// <summary>
    /// Every Spotlight gets the coerced level. The array is copied only on the first change, so the
    /// same instance comes back when nothing differs. A default array yields Empty.
    /// </summary>
    public static ImmutableArray<Annotation> WithDim(ImmutableArray<Annotation> annotations, int level)
    {
        level = DimLevel(level);
        if (annotations.IsDefault)
        {
            return ImmutableArray<Annotation>.Empty;
        }

        ImmutableArray<Annotation>.Builder? builder = null;
        for (var i = 0; i < annotations.Length; i++)
        {
            var annotation = annotations[i];
            if (annotation.Kind != AnnotationKind.Spotlight || annotation.Level == level)
            {
                continue;
            }

            builder ??= annotations.ToBuilder();
            builder[i] = annotation with { Level = level };
        }

        return builder?.ToImmutable() ?? annotations;
    }

    public static Annotation? Normalise(Annotation annotation, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        var sticker = annotation.Kind == AnnotationKind.Sticker;
        // Kinds ordered after Sticker in the enum are rejected. Negative sizes are rejected, but
        // zero passes.
        if (annotation.Kind > AnnotationKind.Sticker ||
            !double.IsFinite(annotation.X0) || !double.IsFinite(annotation.Y0) ||
            !double.IsFinite(annotation.X1) || !double.IsFinite(annotation.Y1) ||
            !double.IsFinite(annotation.Size) || annotation.Size < 0 ||
            sticker && !IsStickerId(annotation.Text))
        {
            return null;
        }

        // A missing, non-positive or non-finite unit falls back to 1.
        var unit = double.IsFinite(annotation.Unit) && annotation.Unit > 0 ? annotation.Unit : 1;
        var x0 = Math.Clamp(annotation.X0, 0, width);
        var y0 = Math.Clamp(annotation.Y0, 0, height);
        double x1;
        double y1;
        // Single-point kinds collapse the second point onto the first.
        if (annotation.Kind is AnnotationKind.Text or AnnotationKind.Badge or AnnotationKind.Loupe or AnnotationKind.Sticker)
        {
            x1 = x0;
            y1 = y0;
        }
        else
        {
            x1 = Math.Clamp(annotation.X1, 0, width);
            y1 = Math.Clamp(annotation.Y1, 0, height);
        }

        var size = annotation.Size;
        var level = 0;
        var angle = 0.0;
        if (annotation.Kind == AnnotationKind.Loupe)
        {
            level = annotation.Level is >= 2 and <= 10 ? annotation.Level : 8;
            // The radius is clamped in pixels (size times unit) and then divided back by unit. On
            // a 400x300 image with size 200 and unit 1, the cap is min(200, 150) = 150. The upper
            // cap wins even when it is below MinLensRadius.
            size = Math.Min(Math.Max(size * unit, MinLensRadius), Math.Min(width, height) / 2.0) / unit;
        }
        else if (annotation.Kind == AnnotationKind.Spotlight)
        {
            level = DimLevel(annotation.Level);
        }
        else if (annotation.Kind == AnnotationKind.Sticker)
        {
            // Sticker size is clamped in raw units, not pixels. The angle snaps to 15° steps and
            // wraps into 0 to 345. For example, -20 rounds to step -1, which wraps to step 23,
            // giving 345.
            size = Math.Clamp(size, MinStickerSize, MaxStickerSize);
            level = annotation.Level is >= 20 and <= 100 ? annotation.Level : 100;
            angle = double.IsFinite(annotation.Angle)
                ? (Math.Round(annotation.Angle / 15) % 24 + 24) % 24 * 15
                : 0;
        }

        // Text is kept only for Text, truncated, and for Sticker, where it is already validated as
        // an id. All other kinds clear it.
        var text = annotation.Kind switch
        {
            AnnotationKind.Text => Truncate(annotation.Text ?? string.Empty),
            AnnotationKind.Sticker => annotation.Text,
            _ => string.Empty
        };

        var arrow = annotation.Kind == AnnotationKind.Arrow;
        // Arrows keep all known flags, stickers keep only the flip flags, and other kinds lose the
        // arrow flags.
        var options = annotation.Options & (arrow ? KnownOptions : sticker ? StickerOptions : KnownOptions & ~ArrowOptions);
        double controlX = double.NaN;
        double controlY = double.NaN;
        // The control point is kept only for curved arrows, clamped into the image. Otherwise it
        // is NaN, so Arrow bends automatically.
        if (arrow && (options & AnnotationOptions.Straight) == 0 &&
            double.IsFinite(annotation.ControlX) && double.IsFinite(annotation.ControlY))
        {
            controlX = Math.Clamp(annotation.ControlX, 0, width);
            controlY = Math.Clamp(annotation.ControlY, 0, height);
        }

        return annotation with
        {
            X0 = x0,
            Y0 = y0,
            X1 = x1,
            Y1 = y1,
            Size = size,
            Unit = unit,
            Text = text,
            Options = options,
            Level = level,
            ControlX = controlX,
            ControlY = controlY,
            Angle = angle
        };
    }

    /// <summary>
    /// A sticker id must be exactly 32 lowercase hex characters.
    /// </summary>
    public static bool IsStickerId(string? text) => text is { Length: 32 } && text.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// Only 50, 65 and 80 are accepted. Anything else becomes 65.
    /// </summary>
    private static int DimLevel(int level) => level is 50 or 65 or 80 ? level : 65;

    private static (double X, double Y) Direction(double x, double y, double fx, double fy, double chord, double sign)
    {
        var length = Math.Sqrt(x * x + y * y);
        if (length > 0)
        {
            return (x / length, y / length);
        }

        return chord > 0
            ? (fx / chord, fy / chord)
            : (sign, 0);
    }

    /// <summary>
    /// Returns the curve parameter just beyond the point where the distance to the tip drops to
    /// gap. With a custom handle, distance along the curve need not shrink steadily toward the tip.
    /// So it first walks back from the tip in 1/16 steps to the first sample farther than gap, then
    /// bisects that bracket. If no sample exceeds gap, it returns 0.
    /// </summary>
    private static double Trim(in ArrowGeometry a, bool walk)
    {
        var gap = Math.Sqrt(Square(a.TipX - a.ShaftEndX) + Square(a.TipY - a.ShaftEndY));
        double from;
        double to;
        if (walk)
        {
            var first = 1;
            for (; first <= Chords; first++)
            {
                if (Distance(a, 1 - (double)first / Chords) > gap)
                {
                    break;
                }
            }

            if (first > Chords)
            {
                return 0;
            }

            from = 1 - (double)first / Chords;
            to = 1 - (double)(first - 1) / Chords;
        }
        else if (Math.Sqrt(Square(a.TipX - a.TailX) + Square(a.TipY - a.TailY)) <= gap)
        {
            return 0;
        }
        else
        {
            from = 0;
            to = 1;
        }

        // Twenty-four halvings shrink the bracket to 2^-24 of its width. Keeping "from" on the far
        // side means the shaft never reaches into the head.
        for (var step = 0; step < Bisections; step++)
        {
            var middle = (from + to) / 2;
            if (Distance(a, middle) > gap)
            {
                from = middle;
            }
            else
            {
                to = middle;
            }
        }

        return from;
    }

    /// <summary>
    /// Returns the distance from the tip to the curve point at parameter t.
    /// </summary>
    private static double Distance(in ArrowGeometry a, double t)
    {
        var u = 1 - t;
        var x = u * u * a.TailX + 2 * u * t * a.ControlX + t * t * a.TipX;
        var y = u * u * a.TailY + 2 * u * t * a.ControlY + t * t * a.TipY;
        return Math.Sqrt(Square(a.TipX - x) + Square(a.TipY - y));
    }

    private static double Square(double value) => value * value;

    private static string Truncate(string text)
    {
        if (text.Length <= MaxTextLength)
        {
            return text;
        }

        // A high surrogate in the 200th position would split a pair, so the cut falls at 199.
        var end = char.IsHighSurrogate(text[MaxTextLength - 1]) ? MaxTextLength - 1 : MaxTextLength;
        return text[..end];
    }
}
