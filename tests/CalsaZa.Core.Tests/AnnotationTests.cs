/*
 * Exercises the annotation geometry and colour helpers: where arrow heads and shafts fall and how
 * far a point is from an arrow, how Normalise clamps or rejects each annotation kind against an
 * image size, how badge numbers and spotlight dimming are computed over a list, and the catalog's
 * hex and HSL colour conversions. Every case builds its annotation through Shape, so only the
 * kind, the corners and the fields set with a `with` expression vary between assertions.
 */
using System.Collections.Immutable;
using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Tests;

public class AnnotationTests
{
    private static Annotation Shape(AnnotationKind kind, double x0 = 10, double y0 = 10, double x1 = 50, double y1 = 40) =>
        new(0, kind, x0, y0, x1, y1, new Rgba(255, 0, 0), 2, 1);

    [Fact]
    public void StraightArrowHeadsSitAtTheirEnds()
    {
        // NaN for the control point gives a 100-long straight arrow its midpoint (50, 0) as
        // control. Each head point sits 11 back from the tip and 4.5 off the shaft. The shaft
        // stops at 91.2, so ShaftTo is 91.2 / 100 = 0.912 of the length. Without a tail head,
        // Tail1X stays NaN.
        var arrow = AnnotationMath.Arrow(0, 0, 100, 0, 2, 1, double.NaN, double.NaN, AnnotationOptions.Straight);
        Assert.Equal((100.0, 0.0, 50.0, 0.0, 3.0), (arrow.TipX, arrow.TipY, arrow.ControlX, arrow.ControlY, arrow.Stroke));
        Assert.Equal((89.0, 4.5, 89.0, -4.5), (arrow.Head1X, arrow.Head1Y, arrow.Head2X, arrow.Head2Y));
        Assert.Equal(91.2, arrow.ShaftEndX, 6);
        Assert.Equal(0.912, arrow.ShaftTo, 3);
        Assert.Equal(0, arrow.ShaftFrom);
        Assert.True(double.IsNaN(arrow.Tail1X));

        // HeadDouble mirrors the head at the start: tail points at x = 11, and the shaft begins
        // 8.8 in, which is 0.088 of the length.
        var both = AnnotationMath.Arrow(0, 0, 100, 0, 2, 1, double.NaN, double.NaN, AnnotationOptions.Straight | AnnotationOptions.HeadDouble);
        Assert.Equal((11.0, -4.5, 11.0, 4.5), (both.Tail1X, both.Tail1Y, both.Tail2X, both.Tail2Y));
        Assert.Equal(0.088, both.ShaftFrom, 3);
        // With HeadLine the shaft runs all the way to the tip, so ShaftTo is 1 rather than 0.912.
        var lines = AnnotationMath.Arrow(0, 0, 100, 0, 2, 1, double.NaN, double.NaN, AnnotationOptions.Straight | AnnotationOptions.HeadLine);
        Assert.Equal(1, lines.ShaftTo);

        // Without Straight and without an explicit control point, the curve bows 18 units to the
        // negative-y side of the midpoint.
        var curved = AnnotationMath.Arrow(0, 0, 100, 0, 2, 1);
        Assert.Equal((50.0, -18.0), (curved.ControlX, curved.ControlY));
        // Distances are measured to the shaft segment, not to an infinite line: (120, 0) lies 20
        // past the tip. On the curve, (50, 0) is about 9 away, which is half the control's 18
        // offset.
        Assert.Equal(10, AnnotationMath.DistanceToArrow(arrow, 50, 10), 6);
        Assert.Equal(20, AnnotationMath.DistanceToArrow(arrow, 120, 0), 6);
        Assert.Equal(9, AnnotationMath.DistanceToArrow(curved, 50, 0), 1);
    }

    [Fact]
    public void NormaliseFitsAnnotationsToTheImage()
    {
        // The box runs from x = -10 to 500 and y = 5 to 90 on a 100×80 image, so it is clipped to
        // (0, 5)–(100, 80). Its text is cleared, and only Fill survives among the options.
        var box = AnnotationMath.Normalise(Shape(AnnotationKind.Box, -10, 5, 500, 90) with { Text = "x", Options = AnnotationOptions.Fill | AnnotationOptions.Straight | AnnotationOptions.FlipX }, 100, 80)!;
        Assert.Equal((0.0, 5.0, 100.0, 80.0, "", AnnotationOptions.Fill), (box.X0, box.Y0, box.X1, box.Y1, box.Text, box.Options));
        // An infinite coordinate, an undefined kind value or a negative Size each make Normalise
        // return null instead of a repaired shape.
        Assert.Null(AnnotationMath.Normalise(Shape(AnnotationKind.Box, x1: double.PositiveInfinity), 100, 80));
        Assert.Null(AnnotationMath.Normalise(Shape((AnnotationKind)7), 100, 80));
        Assert.Null(AnnotationMath.Normalise(Shape(AnnotationKind.Box) with { Size = -1 }, 100, 80));

        // Text is cut to 200 characters, and a text annotation's second corner collapses onto its
        // first, (10, 10).
        var text = AnnotationMath.Normalise(Shape(AnnotationKind.Text) with { Text = new string('t', 250) }, 100, 80)!;
        Assert.Equal((200, 10.0, 10.0), (text.Text!.Length, text.X1, text.Y1));

        var id = new string('f', 32);
        // A sticker's Text must look like a 32-character id. A file name such as "smile.png" is
        // rejected outright.
        Assert.Null(AnnotationMath.Normalise(Shape(AnnotationKind.Sticker) with { Text = "smile.png" }, 100, 80));
        // Size 500 is capped at 96. Angle -20 comes back as 345 and 22 as 15, which matches
        // rounding to a 15° step and wrapping into 0–360. Size 1 is raised to 24.
        var sticker = AnnotationMath.Normalise(Shape(AnnotationKind.Sticker) with { Text = id, Size = 500, Angle = -20, Level = 5 }, 100, 80)!;
        Assert.Equal((id, 96.0, 345.0, 100), (sticker.Text, sticker.Size, sticker.Angle, sticker.Level));
        var small = AnnotationMath.Normalise(Shape(AnnotationKind.Sticker) with { Text = id, Size = 1, Angle = 22 }, 100, 80)!;
        Assert.Equal((24.0, 15.0), (small.Size, small.Angle));

        // Loupe levels 0 and 11 both come back as 8 while 5 is kept, and a loupe Size of 100 is
        // reduced to 40.
        Assert.Equal([8, 5, 8], new[] { 0, 5, 11 }.Select(level => AnnotationMath.Normalise(Shape(AnnotationKind.Loupe) with { Level = level }, 100, 80)!.Level));
        Assert.Equal(40, AnnotationMath.Normalise(Shape(AnnotationKind.Loupe) with { Size = 100 }, 100, 80)!.Size);
        // A spotlight level of 70 becomes 65 while 80 is kept. WithDim below maps 99 to 65 in the
        // same way.
        Assert.Equal([65, 80], new[] { 70, 80 }.Select(level => AnnotationMath.Normalise(Shape(AnnotationKind.Spotlight) with { Level = level }, 100, 80)!.Level));

        // An arrow's control point is clipped into the image like its corners: (500, -5) becomes
        // (100, 0).
        var curved = AnnotationMath.Normalise(Shape(AnnotationKind.Arrow) with { ControlX = 500, ControlY = -5 }, 100, 80)!;
        Assert.Equal((100.0, 0.0), (curved.ControlX, curved.ControlY));
    }

    [Fact]
    public void BadgesCountAndSpotlightsDimTogether()
    {
        ImmutableArray<Annotation> shapes = [Shape(AnnotationKind.Badge), Shape(AnnotationKind.Spotlight) with { Level = 50 }, Shape(AnnotationKind.Badge), Shape(AnnotationKind.Box)];
        // BadgeNumber is 1 plus the number of badges strictly before the index. Index 2 has one
        // badge before it, so it gets 2. The non-badge entries at 1 and 3 get the number the next
        // badge would take.
        Assert.Equal([1, 2, 2, 3], Enumerable.Range(0, 4).Select(index => AnnotationMath.BadgeNumber(shapes, index)));
        // WithDim writes the requested level into spotlights only. Every other shape keeps Level
        // 0.
        var dimmed = AnnotationMath.WithDim(shapes, 80);
        Assert.Equal([0, 80, 0, 0], dimmed.Select(shape => shape.Level));
        Assert.Equal(65, AnnotationMath.WithDim(shapes, 99)[1].Level);
        // When the spotlight already holds 50, dimming to 50 yields a sequence equal to the input.
        Assert.Equal(shapes, AnnotationMath.WithDim(shapes, 50));
    }

    [Fact]
    public void CatalogColoursParseAndConvert()
    {
        // Parsing accepts a leading '#' or none, and letters in either case. ToHex writes '#' plus
        // uppercase digits.
        Assert.True(StudioCatalog.TryParseHex("#1A2b3C", out var colour));
        Assert.Equal(new Rgba(0x1A, 0x2B, 0x3C, 255), colour);
        Assert.True(StudioCatalog.TryParseHex("00FF80", out colour));
        Assert.Equal("#00FF80", StudioCatalog.ToHex(colour));
        // Rejected inputs: null, empty, 5 or 7 digits, non-hex letters, a doubled '#' and a sign
        // character.
        foreach (var bad in new[] { null, "", "#12345", "#1234567", "GG0000", "##123456", "-12345" })
            Assert.False(StudioCatalog.TryParseHex(bad, out _), bad);
        // Every catalog swatch and every gradient stop must survive an RGB→HSL→RGB round trip
        // exactly.
        foreach (var swatch in StudioCatalog.Swatches.Concat(StudioCatalog.Gradients.SelectMany(gradient => gradient.Stops)))
        {
            var (hue, saturation, lightness) = StudioCatalog.ToHsl(swatch);
            Assert.Equal(swatch, StudioCatalog.FromHsl(hue, saturation, lightness));
        }
        Assert.Equal((0.0, 100.0, 50.0), StudioCatalog.ToHsl(new Rgba(255, 0, 0)));
        // Hue -120 wraps to 240 and saturation 150 clamps to 100, which gives pure blue.
        Assert.Equal(new Rgba(0, 0, 255), StudioCatalog.FromHsl(-120, 150, 50));
    }
}
