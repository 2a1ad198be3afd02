/*
 * Tests scrolling capture. ScrollStitcher aligns overlapping frames into a TiledCanvas, and
 * ScrollPacer decides when to inject scroll steps and how far. The stitch test builds a random
 * tall image, slices it into frames at a fixed step, and expects the canvas to reproduce it byte
 * for byte. The pacer tests pass explicit TimeSpans as the current time, so each threshold is
 * checked at its exact millisecond boundary.
 */
using CalsaZa.Core.Scrolling;

namespace CalsaZa.Core.Tests;

public class ScrollingTests
{
    [Fact]
    public void StitcherRebuildsATallImageFromOverlappingFrames()
    {
        const int width = 64, frameHeight = 128, step = 40, frames = 8;
        // 128 + 40*7 = 408 rows in total.
        var height = frameHeight + step * (frames - 1);
        var image = new byte[width * 4 * height];
        // A fixed seed makes the image, and so the test, repeatable.
        var random = new Random(7);
        for (var y = 0; y < height; y++)
        {
            var shade = random.Next(256);
            for (var x = 0; x < width; x++)
            {
                // A per-row shade, per-pixel noise and a diagonal term give each row distinct
                // content, so every overlap has one matching offset. All four channels of a pixel
                // share the value.
                var value = (byte)Math.Clamp(shade + random.Next(-40, 40) + (x * 3 + y) % 50, 0, 255);
                image.AsSpan((y * width + x) * 4, 4).Fill(value);
            }
        }

        using var canvas = new TiledCanvas(width);
        using (var stitcher = new ScrollStitcher(width, frameHeight, canvas))
        {
            for (var frame = 0; frame < frames; frame++)
            {
                // Each frame starts frame*step rows down and is copied into the stitcher's own
                // Frame buffer before Push reads it.
                image.AsSpan(frame * step * width * 4, frameHeight * width * 4).CopyTo(stitcher.Frame);
                var result = stitcher.Push();
                Assert.True(result.Valid);
                // The first frame reports Dy 0, and each later frame reports the 40-row step.
                Assert.Equal(frame == 0 ? 0 : step, result.Dy);
            }
            // Finish runs before the stitcher is disposed; only then is the canvas height checked.
            stitcher.Finish();
        }

        Assert.Equal(height, canvas.Height);
        var stitched = new byte[image.Length];
        canvas.ReadRows(0, height, stitched);
        Assert.Equal(image, stitched);
        var strip = new byte[width * 4 * 50];
        // Reading 50 rows from row 100 must match the same rows of the source, so partial reads
        // are checked too.
        canvas.ReadRows(100, 50, strip);
        Assert.Equal(image.AsSpan(100 * width * 4, strip.Length).ToArray(), strip);
    }

    private static TimeSpan Ms(double milliseconds) => TimeSpan.FromMilliseconds(milliseconds);

    [Fact]
    public void SettleWaitsForQuietArrivalsOrGivesUp()
    {
        var burst = Ms(1000);
        // The arguments are now, burst start and the last arrival. At +39 ms with an arrival at +5
        // it is still pending, while 40 ms of quiet after an arrival at +20 is already settled by
        // +60.
        Assert.Equal(SettleState.Pending, ScrollPacer.Settle(burst + Ms(39), burst, burst + Ms(5)));
        Assert.Equal(SettleState.Settled, ScrollPacer.Settle(burst + Ms(60), burst, burst + Ms(20)));
        Assert.Equal(SettleState.Pending, ScrollPacer.Settle(burst + Ms(60), burst, burst + Ms(30)));
        // With no arrival it stays pending until +300 ms, where it reports NoMotion. An arrival
        // before the burst is treated the same way.
        Assert.Equal(SettleState.Pending, ScrollPacer.Settle(burst + Ms(299), burst, null));
        Assert.Equal(SettleState.NoMotion, ScrollPacer.Settle(burst + Ms(300), burst, burst - Ms(5)));
        // Arrivals that keep coming give TimedOut at +800 ms.
        Assert.Equal(SettleState.Pending, ScrollPacer.Settle(burst + Ms(799), burst, burst + Ms(790)));
        Assert.Equal(SettleState.TimedOut, ScrollPacer.Settle(burst + Ms(800), burst, burst + Ms(790)));
    }

    [Fact]
    public void PacerSendsOnlyWhenNothingHoldsIt()
    {
        var pacer = new ScrollPacer();
        Assert.True(pacer.ShouldSend(Ms(0), eligible: true));
        // A call that is not eligible is refused and leaves the pacer Waiting.
        Assert.False(pacer.ShouldSend(Ms(0), eligible: false));
        Assert.True(pacer.Waiting);
        pacer.Sent(Ms(100));
        // After a send at 100 ms, further sends are refused until 140 ms.
        Assert.False(pacer.ShouldSend(Ms(139), true));
        Assert.True(pacer.ShouldSend(Ms(140), true));
        Assert.False(pacer.Waiting);

        // Motion counts as injected from the send up to 300 ms after it: 99 and 401 are outside,
        // 400 is inside. A pacer that never sent reports none.
        Assert.False(pacer.IsInjectedMotion(Ms(99)));
        Assert.True(pacer.IsInjectedMotion(Ms(400)));
        Assert.False(pacer.IsInjectedMotion(Ms(401)));
        Assert.False(new ScrollPacer().IsInjectedMotion(Ms(0)));

        // Three unmeasured steps in a row put the pacer into the waiting state, which blocks
        // sends.
        for (var attempt = 0; attempt < 3; attempt++) pacer.Injected(StepOutcome.Unmeasured, 0);
        Assert.True(pacer.IsWaiting);
        Assert.False(pacer.ShouldSend(Ms(500), true));
        // User movement clears the waiting state and both counters, then holds sends for 1000 ms
        // (1599 refused, 1600 allowed).
        pacer.UserMoved(Ms(600));
        Assert.Equal((false, 0, 0), (pacer.IsWaiting, pacer.Unproductive, pacer.ZeroRun));
        Assert.False(pacer.ShouldSend(Ms(1599), true));
        Assert.True(pacer.ShouldSend(Ms(1600), true));
    }

    [Fact]
    public void InjectedStepsAdaptNotchesThenFindTheBottom()
    {
        var pacer = new ScrollPacer();
        // Notches reacts to measured movement: 45 px gives 3, 300 gives 1, 20 gives 7, and 500
        // leaves it at 7.
        pacer.Injected(StepOutcome.Moved, 45);
        Assert.Equal(3, pacer.Notches);
        pacer.Injected(StepOutcome.Moved, 300);
        Assert.Equal(1, pacer.Notches);
        pacer.Injected(StepOutcome.Moved, 20);
        Assert.Equal(7, pacer.Notches);
        pacer.Injected(StepOutcome.Moved, 500);
        Assert.Equal(7, pacer.Notches);

        // Two zero steps and one unmeasured step cause waiting, not the bottom.
        pacer.Injected(StepOutcome.Zero, 0);
        pacer.Injected(StepOutcome.Zero, 0);
        pacer.Injected(StepOutcome.Unmeasured, 0);
        Assert.False(pacer.AtBottom);
        Assert.True(pacer.IsWaiting);
        pacer.UserMoved(Ms(0));
        // This pacer had Moved steps earlier, and three zero steps now mark the bottom, after
        // which it sends no more.
        for (var attempt = 0; attempt < 3; attempt++) pacer.Injected(StepOutcome.Zero, 0);
        Assert.Equal((true, false), (pacer.AtBottom, pacer.IsWaiting));
        Assert.False(pacer.ShouldSend(Ms(5000), true));

        var unproven = new ScrollPacer();
        // A pacer that never moved waits after three zero steps instead of reporting the bottom.
        for (var attempt = 0; attempt < 3; attempt++) unproven.Injected(StepOutcome.Zero, 0);
        Assert.Equal((false, true), (unproven.AtBottom, unproven.IsWaiting));
    }
}
