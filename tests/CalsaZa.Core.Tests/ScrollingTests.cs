using CalsaZa.Core.Scrolling;

namespace CalsaZa.Core.Tests;

public class ScrollingTests
{
    [Fact]
    public void StitcherRebuildsATallImageFromOverlappingFrames()
    {
        const int width = 64, frameHeight = 128, step = 40, frames = 8;
        var height = frameHeight + step * (frames - 1);
        var image = new byte[width * 4 * height];
        var random = new Random(7);
        for (var y = 0; y < height; y++)
        {
            var shade = random.Next(256);
            for (var x = 0; x < width; x++)
            {
                var value = (byte)Math.Clamp(shade + random.Next(-40, 40) + (x * 3 + y) % 50, 0, 255);
                image.AsSpan((y * width + x) * 4, 4).Fill(value);
            }
        }

        using var canvas = new TiledCanvas(width);
        using (var stitcher = new ScrollStitcher(width, frameHeight, canvas))
        {
            for (var frame = 0; frame < frames; frame++)
            {
                image.AsSpan(frame * step * width * 4, frameHeight * width * 4).CopyTo(stitcher.Frame);
                var result = stitcher.Push();
                Assert.True(result.Valid);
                Assert.Equal(frame == 0 ? 0 : step, result.Dy);
            }
            stitcher.Finish();
        }

        Assert.Equal(height, canvas.Height);
        var stitched = new byte[image.Length];
        canvas.ReadRows(0, height, stitched);
        Assert.Equal(image, stitched);
    }
}
