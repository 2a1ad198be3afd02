namespace CalsaZa.Core.Redaction;

/// <summary>
/// A rectangle in physical (capture) pixels.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Edges are exclusive: a rect at X 5, Width 10 has Right 15, and column 15 lies outside it.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Intersection with a surface. A degenerate result (no overlap) comes
    /// back empty rather than negative, so callers can test once and move on.
    /// </summary>
    public PixelRect Clip(int width, int height)
    {
        // An empty input, including one with negative size, clips to default rather than to a rect
        // with a meaningless origin.
        if (IsEmpty) return default;
        var x = Math.Max(X, 0);
        var y = Math.Max(Y, 0);
        var right = Math.Min(Right, width);
        var bottom = Math.Min(Bottom, height);
        // Example: (-5, 2, 10, 4) on a 100×100 surface becomes (0, 2, 5, 4).
        return right <= x || bottom <= y ? default : new PixelRect(x, y, right - x, bottom - y);
    }

    /// <summary>Smallest rectangle covering both, treating an empty one as absent.</summary>
    public PixelRect Union(PixelRect other)
    {
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        var x = Math.Min(X, other.X);
        var y = Math.Min(Y, other.Y);
        return new PixelRect(x, y, Math.Max(Right, other.Right) - x, Math.Max(Bottom, other.Bottom) - y);
    }

    /// <summary>Grows on every side by `by`; negative values shrink.</summary>
    public PixelRect Inflate(int by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    /// <summary>
    /// Because edges are exclusive, rects that only touch (one's Right equals the other's X) do not
    /// intersect.
    /// </summary>
    public bool Intersects(PixelRect other)
        => !IsEmpty && !other.IsEmpty && X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>
    /// An empty rect is never contained, even when its origin lies inside.
    /// </summary>
    public bool Contains(PixelRect other)
        => !other.IsEmpty && other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}
