using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Studio;

/// <summary>One page's [Top,Bottom) band of the rendering.</summary>
public readonly record struct SlicePage(int Top, int Bottom)
{
    public int Height => Bottom - Top;
}

/// <summary>Slices a tall rendering into pages of about 2160px with 24px overlap, moving each cut
/// into a text-free seam where one is near.</summary>
public static class PageSlicer
{
    public const int PageHeight = 2160;
    public const int Overlap = 24;
    public const int SearchWindow = 350;
    public const int MinBand = 20;

    /// <summary>
    /// A height of 4400 gives ceil(2.04) = 3 pages. Any height up to 2160 gives 1.
    /// </summary>
    public static int PageCount(int height) =>
        Math.Max(1, (int)Math.Ceiling(height / (double)PageHeight));

    /// <summary>Nominal cut <paramref name="index"/> (1..count-1) of an equal-height split.</summary>
    public static int Target(int index, int height, int count) =>
        (int)Math.Round((long)index * height / (double)count);

    /// <summary>Each cut moves to the nearest row within <see cref="SearchWindow"/> that lies in a
    /// band of at least <see cref="MinBand"/> rows free of text boxes; failing that, to the row of
    /// least variance in that window, or stays at the nominal cut when no variance is supplied.
    /// Consecutive cuts never cross.</summary>
    public static IReadOnlyList<SlicePage> Slice(int height, IReadOnlyList<PixelRect> textBoxes,
        Func<int, double>? rowVariance = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ArgumentNullException.ThrowIfNull(textBoxes);

        var count = PageCount(height);
        var cuts = new int[count + 1];
        cuts[0] = 0;
        cuts[count] = height;
        if (count == 1) return [new SlicePage(0, height)];

        var text = new bool[height];
        foreach (var box in textBoxes)
        {
            // Boxes are clipped to the rendering; boxes wholly outside it mark nothing.
            var top = Math.Max(0, box.Y);
            var bottom = Math.Min(height, box.Bottom);
            for (var y = top; y < bottom; y++)
                text[y] = true;
        }

        var previous = 1;
        for (var index = 1; index < count; index++)
        {
            var target = Target(index, height, count);
            // Leave at least one row for each remaining cut.
            var high = cuts[count] - (count - index);
            var low = Math.Max(1, previous);
            cuts[index] = Seam(Math.Clamp(target, low, high), low, high, text, rowVariance);
            previous = cuts[index] + 1;
        }

        var pages = new SlicePage[count];
        for (var index = 0; index < count; index++)
        {
            // Each later page starts Overlap rows above its cut, so neighbouring pages share up to
            // 24 rows.
            var top = index == 0 ? 0 : Math.Max(0, cuts[index] - Overlap);
            pages[index] = new SlicePage(top, cuts[index + 1]);
        }

        return pages;
    }

    private static int Seam(int target, int low, int high, bool[] text, Func<int, double>? rowVariance)
    {
        var minimum = Math.Max(low, target - SearchWindow);
        var maximum = Math.Min(high, target + SearchWindow);
        var found = -1;
        for (var distance = 0; distance <= SearchWindow; distance++)
        {
            // Rows above the target are tried before rows below, so at equal distance the upper
            // row wins.
            foreach (var candidate in distance == 0 ? (int[])[target] : [target - distance, target + distance])
            {
                if (candidate < minimum || candidate > maximum || !InBand(text, candidate, low, high))
                    continue;
                found = candidate;
                break;
            }

            if (found >= 0)
                break;
        }

        if (found >= 0)
            return found;
        if (rowVariance == null)
            return target;

        var chosen = target;
        var least = double.PositiveInfinity;
        for (var candidate = minimum; candidate <= maximum; candidate++)
        {
            var variance = rowVariance(candidate);
            // The strict comparison keeps the topmost of equal minima.
            if (variance >= least)
                continue;
            least = variance;
            chosen = candidate;
        }

        return chosen;
    }

    private static bool InBand(bool[] text, int y, int low, int high)
    {
        if (text[y])
            return false;

        // The band counts contiguous text-free rows through y within [low, high] and stops once
        // MinBand is reached.
        var clear = 1;
        for (var row = y - 1; row >= low && !text[row] && clear < MinBand; row--, clear++)
        {
        }

        for (var row = y + 1; row <= high && !text[row] && clear < MinBand; row++, clear++)
        {
        }

        return clear >= MinBand;
    }
}
