/*
 * Checks the pixel geometry of the studio: card placement on a padded, shadowed canvas and how
 * aspect ratios and social presets reshape that canvas. It also covers the mappings between
 * preview and source pixels, focal-point zoom with snapping, crop-handle dragging, page slicing
 * around text, and the grouping and placement of translated text blocks. Each test feeds fixed
 * sizes and checks the exact values produced.
 */
using CalsaZa.Core.Redaction;
using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Tests;

public class LayoutTests
{
    [Fact]
    public void ComputePadsScalesAndReachesRatios()
    {
        // At 96 dpi the style's padding is 56 px across and 44 px down, so a 200×100 image gives a
        // 312×188 canvas with the card at (56, 44) and the image at scale 1. Sigma is rounded
        // because 31.2 is not held exactly.
        var layout = BeautifyLayout.Compute(200, 100, 96, StudioStyle.Default);
        Assert.Equal((312, 188, 56.0, 44.0, 200.0, 100.0, 1.0, 12.0, 1.0),
            (layout.CanvasWidthPx, layout.CanvasHeightPx, layout.CardXPx, layout.CardYPx, layout.CardWidthPx, layout.CardHeightPx, layout.ImageScale, layout.RadiusPx, layout.BorderPx));
        Assert.Equal(new ShadowLayer(48, 31.2, 0.55), layout.Layer1 with { SigmaPx = Math.Round(layout.Layer1.SigmaPx, 6) });
        Assert.Equal(new ShadowLayer(12, 12, 0.35), layout.Layer2);

        // At 192 dpi only the padding and the radius double. The image stays 200×100 px, so the
        // canvas is 200 + 224 by 100 + 176, and the radius is 24.
        var doubled = BeautifyLayout.Compute(200, 100, 192, StudioStyle.Default);
        Assert.Equal((424, 276, 24.0), (doubled.CanvasWidthPx, doubled.CanvasHeightPx, doubled.RadiusPx));
        // With no padding, elevation or border, the canvas is the source size, both shadow layers
        // are default, and the source rect keeps its (5, 7) offset.
        var flat = BeautifyLayout.Compute(new PixelRect(5, 7, 200, 100), 96, StudioStyle.Default with { ElevationDip = 0, PaddingDip = 0, Border = CardBorder.None });
        Assert.Equal((200, 100, default(ShadowLayer), default(ShadowLayer), 0.0, new PixelRect(5, 7, 200, 100)),
            (flat.CanvasWidthPx, flat.CanvasHeightPx, flat.Layer1, flat.Layer2, flat.BorderPx, flat.Source));

        // Each ratio grows the padded canvas instead of shrinking the image, so the scale stays 1
        // and the card never sits closer to the edge than the default 56/44 padding.
        foreach (var (aspect, width, height) in new[] { (AspectMode.Ratio16x9, 336, 189), (AspectMode.Ratio4x3, 312, 234), (AspectMode.Ratio1x1, 312, 312) })
        {
            var ratio = BeautifyLayout.Compute(200, 100, 96, StudioStyle.Default with { Aspect = aspect });
            Assert.Equal((width, height, 1.0), (ratio.CanvasWidthPx, ratio.CanvasHeightPx, ratio.ImageScale));
            Assert.True(ratio.CardXPx >= 56 && ratio.CardYPx >= 44);
        }
    }

    [Fact]
    public void SocialPresetsFitWithoutUpscaling()
    {
        var style = StudioStyle.Default with { Aspect = AspectMode.Preset, Preset = StudioCatalog.Presets[0] };
        // The first preset fixes the canvas at 1200×675. A 2400×1350 image is scaled to fit 675
        // minus the two 44-px paddings, giving scale 587/1350, with the card 44 from the top.
        var large = BeautifyLayout.Compute(2400, 1350, 96, style);
        Assert.Equal((1200, 675), (large.CanvasWidthPx, large.CanvasHeightPx));
        Assert.Equal((675 - 88) / 1350.0, large.ImageScale, 9);
        Assert.Equal(44, large.CardYPx, 9);
        // A small image is not enlarged. It stays at scale 1 and is centred, so CardX is (1200 −
        // 100) / 2 = 550.
        var small = BeautifyLayout.Compute(100, 50, 96, style);
        Assert.Equal((1200, 675, 1.0, 550.0), (small.CanvasWidthPx, small.CanvasHeightPx, small.ImageScale, small.CardXPx));
    }

    [Fact]
    public void PreviewTransformsRoundTrip()
    {
        var tall = BeautifyLayout.Compute(1000, 912, 96, StudioStyle.Default);
        // Fit shrinks a large canvas (0.375 here) but never enlarges a small one: a 20×20 image
        // stays at 1 DIP per canvas pixel.
        Assert.Equal(0.375, BeautifyLayout.Fit(tall, 2000, 2000).DipPerCanvasPx);
        Assert.Equal(1, BeautifyLayout.Fit(BeautifyLayout.Compute(20, 20, 96, StudioStyle.Default), 2000, 2000).DipPerCanvasPx);

        // The source rect starts at (30, 40), so the conversions must add and remove that offset
        // as well as the preview scale.
        var layout = BeautifyLayout.Compute(new PixelRect(30, 40, 400, 300), 96, StudioStyle.Default);
        var view = BeautifyLayout.Fit(layout, 600, 500);
        var (x, y, width, height) = BeautifyLayout.ToPreview(layout, view, new PixelRect(100, 120, 50, 20));
        var (sourceX, sourceY) = BeautifyLayout.ToSourcePixel(layout, view, x, y);
        Assert.Equal((100.0, 120.0), (Math.Round(sourceX, 9), Math.Round(sourceY, 9)));
        // The far corner is pulled in by 1e-9 so it lands inside the last pixel. It is passed
        // first, which shows the two corners may come in either order.
        Assert.Equal(new PixelRect(100, 120, 50, 20), BeautifyLayout.ToSourceRect(layout, view, x + width - 1e-9, y + height - 1e-9, x, y));
    }

    [Fact]
    public void ZoomKeepsTheFocalPointAndCropDragsStayInside()
    {
        var view = new PreviewTransform(10, 20, 1);
        // Focal point (110, 120) is content point (100, 100) at origin (10, 20) and scale 1. At
        // scale 2 it stays put, so the origin becomes 110 − 200 = −90 and 120 − 200 = −80.
        var (exact, snapped) = BeautifyLayout.ZoomAt(view, 2, 110, 120, 1.5);
        Assert.Equal(new PreviewTransform(-90, -80, 2), exact);
        Assert.Equal(exact, snapped);
        // Snapping rounds the origin to whole steps of 1/scale. The exact origin is 10.2 × 1.5 =
        // 15.3; 15.3 × 2 = 30.6 rounds to 31, which gives 15.5.
        var (odd, oddSnapped) = BeautifyLayout.ZoomAt(new PreviewTransform(10.2, 0, 1), 1.5, 0, 0, 2);
        Assert.Equal((15.3, 15.5), (Math.Round(odd.OriginXDip, 9), oddSnapped.OriginXDip));
        // A NaN, infinite or zero zoom, or a NaN focal coordinate, returns the very same view
        // instance rather than a new one.
        foreach (var bad in new[] { double.NaN, double.PositiveInfinity, 0 })
            Assert.Same(view, BeautifyLayout.ZoomAt(view, bad, 110, 120, 1).Exact);
        Assert.Same(view, BeautifyLayout.ZoomAt(view, 2, double.NaN, 120, 1).Exact);

        var box = new PixelRect(10, 10, 20, 20);
        // Handle 8 moves the whole 20×20 box, and the move stops at the image edge (100 − 20 = 80,
        // y 0). Handle 4 dragged far inward stops at the 16-px minimum. Handle 0 dragged outward
        // stops at (0, 0) while the opposite corner stays at (30, 30).
        Assert.Equal(new PixelRect(80, 0, 20, 20), BeautifyLayout.DragCrop(box, 8, 100, -50, 100, 80, 16));
        Assert.Equal(new PixelRect(10, 10, 16, 16), BeautifyLayout.DragCrop(box, 4, -50, -50, 100, 80, 16));
        Assert.Equal(new PixelRect(0, 0, 30, 30), BeautifyLayout.DragCrop(box, 0, -50, -50, 100, 80, 16));
        // Handle 4 dragged far outward reaches the image edge, giving 90×70. Handle 1 moves only
        // the top edge: dx 9 is ignored and y rises from 10 to 14.
        Assert.Equal(new PixelRect(10, 10, 90, 70), BeautifyLayout.DragCrop(box, 4, 500, 500, 100, 80, 16));
        Assert.Equal(new PixelRect(10, 14, 20, 16), BeautifyLayout.DragCrop(box, 1, 9, 4, 100, 80, 16));
    }

    [Fact]
    public void PagesCutInTextFreeBands()
    {
        // Pages are 2160 px tall: 2160 rows fit on one page and 2161 need two.
        Assert.Equal([new SlicePage(0, 2160)], PageSlicer.Slice(2160, []));
        Assert.Equal(2, PageSlicer.PageCount(2161));

        // The text at 2100–2200 crosses the default cut at 2160, so the cut moves below it to
        // 2200. The next page starts Overlap rows earlier, at 2176.
        var pages = PageSlicer.Slice(4320, [new PixelRect(0, 2100, 10, 100)]);
        Assert.Equal([new SlicePage(0, 2200), new SlicePage(2176, 4320)], pages);

        // The text at 1700–2700 covers the whole search window, so no clear band exists and the
        // cut falls back to 2160. A supplied scoring function instead picks its lowest-scoring
        // row: 2300 for |y − 2300|, and the top of the window for y itself.
        PixelRect[] wall = [new PixelRect(0, 1700, 10, 1000)];
        Assert.Equal(2160, PageSlicer.Slice(4320, wall)[0].Bottom);
        Assert.Equal(2300, PageSlicer.Slice(4320, wall, y => Math.Abs(y - 2300))[0].Bottom);
        Assert.Equal(2160 - PageSlicer.SearchWindow, PageSlicer.Slice(4320, wall, y => y)[0].Bottom);

        // Even with text everywhere, every page after the first starts Overlap rows above the
        // previous bottom, and the bottoms keep increasing.
        var many = PageSlicer.Slice(9000, [new PixelRect(0, 0, 10, 9000)], y => y % 700);
        Assert.Equal(5, many.Count);
        for (var page = 1; page < many.Count; page++)
            Assert.Equal(many[page - 1].Bottom - PageSlicer.Overlap, many[page].Top);
        Assert.True(many.Zip(many.Skip(1)).All(pair => pair.First.Bottom < pair.Second.Bottom));
    }

    private static TextLine Line(int x, int y, int width, int height) => new([new TextWord("text", new PixelRect(x, y, width, height))]);

    [Fact]
    public void TranslateBlocksGroupParagraphs()
    {
        var blocks = TranslateLayout.Blocks(
        [
            Line(10, 10, 200, 20), Line(12, 34, 180, 22), new([OcrText.Absent]), Line(10, 100, 200, 20), Line(10, 124, 200, 40), Line(300, 170, 50, 40),
        ]);
        Assert.Equal([[0, 1], [3], [4], [5]], blocks.Select(block => block.Lines));
        // The bounds are the union of both lines (x 10–210, y 10–56), and the line height is the
        // taller line's 22.
        Assert.Equal((new PixelRect(10, 10, 200, 46), 22), (blocks[0].Bounds, blocks[0].LineHeight));
        Assert.Equal([50, 2, 0, 0], new[] { (0, 60), (96, 10), (100, 5), (99, 5) }.Select(fit => TranslateLayout.Fit(fit.Item1, fit.Item2)));
    }

    [Fact]
    public void PlaceCoversTheBlockAndWritesInItsInk()
    {
        const int width = 40, height = 30;
        var bgra = new byte[width * height * 4];
        // The background is 250 grey. Pixel (15, 12) holds bytes B 0, G 0, R 200, and pixel (16,
        // 13) holds mid grey, so the block contains one red pixel and one grey one.
        bgra.AsSpan().Fill(250);
        new byte[] { 0, 0, 200, 255 }.CopyTo(bgra, (12 * width + 15) * 4);
        new byte[] { 200, 200, 200, 255 }.CopyTo(bgra, (13 * width + 16) * 4);
        var block = new TranslateBlock([0], new PixelRect(10, 10, 20, 10), 12);
        var (cover, text) = TranslateLayout.Place(bgra, width, height, block, " Xin chào\r\n thế giới ");
        // The cover box is the block grown by 3 px on each side and filled with the 250
        // background. The text takes the red pixel as ink, uses the line height as its size, trims
        // each line and turns CRLF into LF.
        Assert.Equal(new Annotation(0, AnnotationKind.Box, 7, 7, 33, 23, new Rgba(250, 250, 250), 1, 1, "", AnnotationOptions.Fill), cover);
        Assert.Equal(new Annotation(0, AnnotationKind.Text, 10, 10, 10, 10, new Rgba(200, 0, 0), 12, 1, "Xin chào\nthế giới"), text);
        // A block running past the 40×30 image still grows by 3 at its start, but its cover is
        // clipped to the image edge.
        var edge = TranslateLayout.Place(bgra, width, height, new TranslateBlock([0], new PixelRect(35, 25, 10, 10), 8), "x").Cover;
        Assert.Equal((32.0, 22.0, 40.0, 30.0), (edge.X0, edge.Y0, edge.X1, edge.Y1));
    }
}
