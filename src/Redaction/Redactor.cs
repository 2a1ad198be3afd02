using System.Buffers;
using System.Runtime.InteropServices;

namespace CalsaZa.Core.Redaction;

/// <summary>
/// One mark on the canvas: where it covers and how it renders.
///
/// The random inputs are captured once, when the mark is born, and stored with
/// it. A mosaic cell's displayed noise is therefore a pure function of the
/// mark alone — independent of which buffer you render into, of redraw order,
/// and of anything that touched the neighbours. The live canvas and the
/// exported pixels are computed by the same function from the same inputs, so
/// they cannot disagree.
/// </summary>
public sealed record RedactionMark(
    int Id,
    PixelRect Rect,
    RedactMode Mode,
    /// <summary>
    /// How far the grid sits back from the mark's top-left corner, in pixels.
    ///
    /// The mark begins at a random point inside a cell rather than at zero,
    /// which keeps the mosaic's texture from stopping dead at the mark's
    /// top-left corner. The shift is in [1, 3] — never zero.
    /// </summary>
    int PhaseX,
    int PhaseY,
    /// <summary>
    /// Three bytes per cell, one per colour channel, plus two trailing bytes
    /// for the grid phase. Filled by the caller-supplied source; the core
    /// never invents entropy.
    /// </summary>
    byte[] Noise);

/// <summary>
/// Produces redacted pixels.
///
/// Each cell averages the source's own pixels. The colour is what the
/// rectangle covered, offset a little by per-cell jitter so it reads as fine
/// mosaic rather than swatches.
///
/// Jitter is derived from each cell's noise byte, not drawn from a random
/// source, so a given mark always renders identically. That makes redaction
/// testable without seeding and stops the canvas from shimmering while it is
/// being dragged.
/// </summary>
public static class Redactor
{
    // Small marks snap down to a 16px grid so pixelation stays visible on
    // small text, while marks at least 48px tall use the coarser 48px grid.
    public const int MinCell = 16;
    /// <summary>
    /// CellSize examples: a height of 10 gives 16, 30 gives 30, and 100 gives 48.
    /// </summary>
    public const int MaxCell = 48;

    /// <summary>Maximum per-channel offset, as a fraction of full scale.</summary>
    public const double Jitter = 0.15;

    /// <summary>
    /// Phase is 1 + byte % MaxPhase, so it always lands in [1, 3].
    /// </summary>
    private const int MaxPhase = 3;

    /// <summary>
    /// Only B, G and R are sampled and jittered; alpha is always written as opaque.
    /// </summary>
    private const int Channels = 3;

    /// <summary>Three passes of a box filter approximate a Gaussian — close enough to read as graded blur at a fraction of the cost, and deterministic.</summary>
    private const int BlurPasses = 3;

    // Little-endian, so the alpha byte is the top one.
    private const uint OpaqueBlack = 0xFF000000;

    /// <summary>
    /// The mosaic cell edge for a mark of the given height. Also reused to
    /// derive a Blur mark's radius, which keeps the two strengths proportional.
    /// </summary>
    public static int CellSize(int markHeight)
        => Math.Clamp(markHeight, MinCell, MaxCell);

    /// <summary>
    /// Builds a mark, drawing its noise from `fill` once, up front. The
    /// delegate keeps entropy out of the core while letting production use the
    /// platform cryptographic RNG and tests supply fixed bytes.
    /// </summary>
    public static RedactionMark CreateMark(int id, PixelRect rect, RedactMode mode, Action<Span<byte>> fill)
    {
        ArgumentNullException.ThrowIfNull(fill);
        // Cell size comes from the height alone and is used on both axes, so cells are square.
        var cell = CellSize(rect.Height);
        // One noise byte per channel per cell, plus two phase bytes.
        var noise = new byte[checked(Cells(rect.Width, cell) * Cells(rect.Height, cell) * Channels + 2)];
        // The fill delegate must write the whole span: cell noise first, then the two phase bytes
        // at the end.
        fill(noise);
        // Example: a rect of 100×20 has cell 20, which gives a 6×2 grid and 6 × 2 × 3 + 2 = 38
        // bytes. If noise[^2] is 7, PhaseX is 1 + 7 % 3 = 2.
        return new RedactionMark(id, rect, mode, 1 + noise[^2] % MaxPhase, 1 + noise[^1] % MaxPhase, noise);
    }

    /// <summary>
    /// Redacts the pixels a mark covers, in place, clipped to the buffer.
    /// </summary>
    public static void Apply(Span<byte> bgra, int width, int height, int stride, RedactionMark mark)
    {
        ArgumentNullException.ThrowIfNull(mark);
        // The last row needs only width * 4 bytes, not a full stride. The long cast keeps stride *
        // (height - 1) from overflowing. Example: 10×5 with stride 48 needs 48 × 4 + 40 = 232
        // bytes.
        if (width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < (long)stride * (height - 1) + width * 4)
            throw new ArgumentException("The buffer is smaller than the image it describes.", nameof(bgra));

        // A mark may lie partly or wholly off the image; only the overlap is touched.
        var region = mark.Rect.Clip(width, height);
        if (region.IsEmpty) return;

        switch (mark.Mode)
        {
            case RedactMode.Solid:
                Solid(bgra, stride, region);
                break;
            case RedactMode.Mosaic:
                Mosaic(bgra, stride, region, mark);
                break;
            // Any mode other than Solid and Mosaic takes this path.
            default:
                // Pixelate first so the blur works on block averages rather
                // than the original detail — there is nothing left to smear.
                Mosaic(bgra, stride, region, mark);
                // Radius is half the cell, rounded up: a cell of 16 gives 8, 17 gives 9, and 48
                // gives 24.
                Blur(bgra, stride, region, (CellSize(mark.Rect.Height) + 1) / 2);
                break;
        }
    }

    private static void Solid(Span<byte> bgra, int stride, PixelRect region)
    {
        for (var y = region.Y; y < region.Bottom; y++)
        {
            var row = bgra.Slice(y * stride + region.X * 4, region.Width * 4);
            MemoryMarshal.Cast<byte, uint>(row).Fill(OpaqueBlack);
        }
    }

    private static void Mosaic(Span<byte> bgra, int stride, PixelRect region, RedactionMark mark)
    {
        // Grid size and noise indexing come from the full, unclipped mark, so clipping never
        // shifts which noise a visible cell uses.
        var cell = CellSize(mark.Rect.Height);
        // Example: a width of 100 with cell 20 gives (100 + 3 + 19) / 20 = 6 cells, one more than
        // 100 / 20, to cover the phase shift.
        var cellsX = Cells(mark.Rect.Width, cell);
        var cellsY = Cells(mark.Rect.Height, cell);

        // Shift the grid back by the mark's phase, so its first cell starts
        // before the mark.
        var originX = mark.Rect.X - mark.PhaseX;
        var originY = mark.Rect.Y - mark.PhaseY;

        Span<long> sums = stackalloc long[Channels];
        for (var cy = 0; cy < cellsY; cy++)
        {
            // Clamp to the visible region, so distortion never touches
            // pixels the cells do not own.
            var py0 = Math.Max(originY + cy * cell, region.Y);
            var py1 = Math.Min(originY + (cy + 1) * cell, region.Bottom);
            for (var cx = 0; cx < cellsX; cx++)
            {
                var px0 = Math.Max(originX + cx * cell, region.X);
                var px1 = Math.Min(originX + (cx + 1) * cell, region.Right);
                // Cells wholly outside the clipped region are skipped, but they keep their slot in
                // the noise array.
                if (px1 <= px0 || py1 <= py0) continue;

                sums.Clear();
                for (var y = py0; y < py1; y++)
                {
                    var row = bgra.Slice(y * stride + px0 * 4, (px1 - px0) * 4);
                    for (var i = 0; i < row.Length; i += 4)
                    {
                        // Pixels are stored B, G, R, A; alpha is not summed.
                        sums[0] += row[i];
                        sums[1] += row[i + 1];
                        sums[2] += row[i + 2];
                    }
                }

                // The check above guarantees count is at least 1, so Shade never divides by zero.
                var count = (long)(px1 - px0) * (py1 - py0);
                // Noise runs row by row over the full grid. The largest index ends exactly where
                // the phase bytes begin.
                var noise = mark.Noise.AsSpan((cy * cellsX + cx) * Channels, Channels);
                var b = Shade(sums[0], count, noise[0]);
                var g = Shade(sums[1], count, noise[1]);
                var r = Shade(sums[2], count, noise[2]);

                // One fill per run of identical pixels, not one store per
                // channel: a cell is a solid block, so its rows are one word
                // repeated and MemoryMarshal.Cast lets Fill write it as that.
                var argb = OpaqueBlack | (uint)r << 16 | (uint)g << 8 | b;
                for (var y = py0; y < py1; y++)
                {
                    var row = bgra.Slice(y * stride + px0 * 4, (px1 - px0) * 4);
                    MemoryMarshal.Cast<byte, uint>(row).Fill(argb);
                }
            }
        }
    }

    private static byte Shade(long sum, long count, byte noise)
    {
        // Round to nearest rather than truncating — truncation biased every
        // cell dark by up to a full level.
        var mean = (int)((sum + count / 2) / count);
        // Jitter ranges over about ±38 levels (0.15 × 255, rounded), with noise 0 giving -38, 255
        // giving +38 and 128 giving 0. The clamp keeps a dark or bright mean in byte range.
        return (byte)Math.Clamp(mean + JitterOf(noise), 0, 255);
    }

    /// <summary>
    /// Maps a noise byte to an offset in [-Jitter, +Jitter] of full scale.
    /// </summary>
    internal static int JitterOf(byte noise)
        => (int)Math.Round(((2.0 * noise / 255.0) - 1.0) * Jitter * 255.0, MidpointRounding.AwayFromZero);

    // Leaves room for the grid's phase shift, which can push it up to
    // MaxPhase pixels ahead of the mark.
    private static int Cells(int length, int cell) => (Math.Max(length, 0) + MaxPhase + cell - 1) / cell;

    /// <summary>
    /// A separable box blur: a horizontal pass into a scratch line, then a
    /// vertical pass back. The box is clamped at the region's edge rather than
    /// shrunk, so it never reads pixels outside the region.
    /// </summary>
    private static void Blur(Span<byte> bgra, int stride, PixelRect region, int radius)
    {
        // Scratch is sized for the longer side because lines run both ways. Rent may return more;
        // only the first `length` bytes are used.
        var scratch = ArrayPool<byte>.Shared.Rent(Math.Max(region.Width, region.Height));
        try
        {
            for (var pass = 0; pass < BlurPasses; pass++)
            {
                for (var channel = 0; channel < Channels; channel++)
                {
                    for (var y = region.Y; y < region.Bottom; y++)
                        BlurLine(bgra, start: y * stride + region.X * 4 + channel, step: 4, length: region.Width, radius, scratch);
                    for (var x = region.X; x < region.Right; x++)
                        BlurLine(bgra, start: region.Y * stride + x * 4 + channel, step: stride, length: region.Height, radius, scratch);
                }
            }
        }
        finally
        {
            // Clearing wipes copies of image bytes before the array goes back to the shared pool.
            ArrayPool<byte>.Shared.Return(scratch, clearArray: true);
        }
    }

    private static void BlurLine(Span<byte> bgra, int start, int step, int length, int radius, byte[] scratch)
    {
        // The line is copied first because results are written in place, and the running sum must
        // read the pre-pass values.
        for (var i = 0; i < length; i++) scratch[i] = bgra[start + i * step];

        var window = 2 * radius + 1;
        var last = length - 1;
        var sum = 0;
        // Positions past either end clamp to the edge pixel. Example: with radius 2 the initial
        // sum is 3 × s[0] + s[1] + s[2].
        for (var k = -radius; k <= radius; k++)
            sum += scratch[Math.Clamp(k, 0, last)];

        for (var i = 0; i < length; i++)
        {
            bgra[start + i * step] = (byte)((sum + window / 2) / window);
            // This slides the window one step: the entering pixel is added and the leaving one
            // subtracted, each clamped to the line. The sum stays within 255 × window.
            sum += scratch[Math.Min(i + radius + 1, last)];
            sum -= scratch[Math.Max(i - radius, 0)];
        }
    }
}
