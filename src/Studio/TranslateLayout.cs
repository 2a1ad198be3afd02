using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Studio;

/// <summary>
/// Text-line blocks and the image-matched cover + translation pair that replaces one in
/// place — pure, so every platform and the CLI share it.
/// </summary>
public static class TranslateLayout
{
    /// <summary>Blocks one translation pass handles at most.</summary>
    public const int MaxBlocks = 50;
    /// <summary>Pixels between a block and its cover, so the translation never sits on the
    /// glyphs it replaced.</summary>
    public const int Margin = 3;

    /// <summary>How many blocks may still be translated: at most <see cref="MaxBlocks"/>
    /// and <paramref name="blocks"/>, with two annotations each within a budget of 100
    /// that <paramref name="existing"/> annotations already use.</summary>
    public static int Fit(int existing, int blocks)
    {
        // Integer division drops an odd spare slot, and Max clamps to 0 once existing passes the
        // budget: with 95 existing and 80 blocks, min(50, 80, 5 / 2) = 2.
        return Math.Max(0, Math.Min(Math.Min(MaxBlocks, blocks), (AnnotationMath.MaxCount - existing) / 2));
    }

    /// <summary>The lines gathered into blocks — consecutive lines of a similar font size
    /// whose boxes are about the height of a line apart and overlap horizontally, so a
    /// paragraph translates as one unit.</summary>
    public static IReadOnlyList<TranslateBlock> Blocks(IReadOnlyList<TextLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var groups = new List<(List<int> Lines, PixelRect Bounds, PixelRect Last,
            List<int> Heights)>();
        for (int i = 0; i < lines.Count; i++)
        {
            PixelRect bounds = default;
            foreach (TextWord word in lines[i].Words)
            {
                bounds = word.Text.Length > 0 && !word.Box.IsEmpty
                    ? bounds.Union(word.Box)
                    : bounds;
            }
            // Lines with no non-empty word box start no block and break no chain.
            if (bounds.IsEmpty)
            {
                continue;
            }
            if (groups.Count > 0)
            {
                var (indices, block, last, heights) = groups[^1];
                // The gap may be at most 0.8 of the two lines' mean height (two 20 px lines allow
                // 16 px). The line must not start above the previous one, heights may differ by at
                // most 1.5x, and it must overlap the whole block horizontally.
                if (bounds.Y - last.Bottom <= 0.8 * (last.Height + bounds.Height) / 2 &&
                    bounds.Y >= last.Y &&
                    Math.Max(bounds.Height, last.Height) <=
                        1.5 * Math.Min(bounds.Height, last.Height) &&
                    bounds.X < block.Right && bounds.Right > block.X)
                {
                    indices.Add(i);
                    heights.Add(bounds.Height);
                    // The new line becomes Last, so the next gap is measured from it rather than
                    // from the block's top.
                    groups[^1] = (indices, block.Union(bounds), bounds, heights);
                    continue;
                }
            }
            groups.Add((new List<int> { i }, bounds, bounds, new List<int> { bounds.Height }));
        }
        return [.. groups.Select(block =>
            new TranslateBlock(block.Lines, block.Bounds, block.Heights.Order().ElementAt(block.Heights.Count / 2)))];
    }

    /// <summary>The cover and the translation for one block: the cover is the block's
    /// bounds grown by <see cref="Margin"/> and filled with the median shade around it,
    /// and <paramref name="text"/> is placed at the block's top left, one line per input
    /// line, sized to the block's line height and drawn in the pixel color farthest from
    /// that shade — the block's ink.
    /// Runs once per text when a translation lands, so the app follows block moves for
    /// free without re-running the model.</summary>
    public static (Annotation Cover, Annotation Text) Place(
        ReadOnlySpan<byte> bgra,
        int width,
        int height,
        TranslateBlock block,
        string text)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(text);
        // checked makes an overflowing size throw instead of wrapping to a small length that would
        // pass.
        ArgumentOutOfRangeException.ThrowIfLessThan(bgra.Length, checked(width * height * 4));

        PixelRect box = block.Bounds.Inflate(Margin);
        PixelRect area = box.Clip(width, height);
        // The sample is the Margin-wide ring around the clipped cover; the cover itself is passed
        // as the hole.
        box = area.Inflate(Margin);
        PixelRect sample = box.Clip(width, height);
        // When the cover fills the image, the ring is empty, so the cover's own pixels are used,
        // and white only if those are empty too.
        Rgba background = Median(bgra, width, sample, area) ?? Median(bgra, width, area, default) ??
            new Rgba(255, 255, 255, 255);
        Rgba ink = new(0, 0, 0, 255);
        // Starting below zero lets the first pixel win even at distance 0. An empty text box
        // leaves the ink black.
        int best = -1;
        PixelRect textBounds = block.Bounds.Clip(width, height);
        for (int y = textBounds.Y; y < textBounds.Bottom; y++)
        {
            for (int x = textBounds.X; x < textBounds.Right; x++)
            {
                int offset = (y * width + x) * 4;
                byte blue = bgra[offset];
                byte green = bgra[offset + 1];
                byte red = bgra[offset + 2];
                int distance = Square(blue - background.B) + Square(green - background.G) +
                    Square(red - background.R);
                if (distance > best)
                {
                    best = distance;
                    ink = new Rgba(red, green, blue, 255);
                }
            }
        }
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Select(line => line.Trim());
        return (
            new Annotation(0, AnnotationKind.Box, area.X, area.Y,
                area.Right, area.Bottom, background, 1, 1, "", AnnotationOptions.Fill),
            new Annotation(0, AnnotationKind.Text, textBounds.X, textBounds.Y,
                textBounds.X, textBounds.Y, ink, Math.Max(1, block.LineHeight), 1,
                string.Join('\n', lines), AnnotationOptions.None));
    }

    private static int Square(int value) => value * value;

    /// <summary>Per-channel medians of everything in <paramref name="area"/> but
    /// <paramref name="hole"/> — the shade behind the glyphs, since their own pixels
    /// vanish under a median.</summary>
    private static Rgba? Median(ReadOnlySpan<byte> bgra, int width, PixelRect area, PixelRect hole)
    {
        // Blue counts sit at 0-255, green at 256-511 and red at 512-767. The return reorders them
        // to R, G, B.
        Span<int> counts = stackalloc int[256 * 3];
        // Clear guarantees zero counts even where stackalloc memory is not zeroed.
        counts.Clear();
        int total = 0;
        for (int y = area.Y; y < area.Bottom; y++)
        {
            for (int x = area.X; x < area.Right; x++)
            {
                if (hole.IsEmpty || !hole.Contains(x, y))
                {
                    int offset = (y * width + x) * 4;
                    counts[bgra[offset]]++;
                    counts[256 + bgra[offset + 1]]++;
                    counts[512 + bgra[offset + 2]]++;
                    total++;
                }
            }
        }
        if (total == 0)
        {
            return null;
        }
        return new Rgba(Channel(counts.Slice(512, 256), total), Channel(counts.Slice(256, 256), total),
            Channel(counts.Slice(0, 256), total), 255);
    }

    private static byte Channel(ReadOnlySpan<int> counts, int total)
    {
        int seen = 0;
        for (int value = 0; value < 256; value++)
        {
            seen += counts[value];
            // This is the lower median: counts of 2 at 10 and 2 at 200 give 10.
            if (seen * 2 >= total)
            {
                return (byte)value;
            }
        }
        return 255;
    }
}
