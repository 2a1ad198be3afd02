namespace CalsaZa.Core.Scrolling;

/// <summary>
/// The stitched image's store: BGRA rows kept in fixed-height tiles, each spilled to a temporary
/// file as it fills, so a tall capture does not sit in memory.
/// </summary>
public sealed class TiledCanvas : IDisposable
{
    /// <summary>Rows in one tile.</summary>
    public const int TileRows = 256;

    private readonly byte[] _tile;
    private readonly int _rowBytes;
    private FileStream? _file;
    private int _spilled;

    public TiledCanvas(int width)
    {
        Width = width;
        _rowBytes = checked(width * 4);
        _tile = new byte[checked(_rowBytes * TileRows)];
    }

    public int Width { get; }

    /// <summary>The rows held.</summary>
    public int Height { get; private set; }

    /// <summary>True once a spill write failed; the rows held stop growing.</summary>
    public bool SpillFailed { get; private set; }

    /// <summary>Adds <paramref name="count"/> rows, each the first Width * 4 bytes of a
    /// <paramref name="stride"/>-long row, below those held.</summary>
    public void Append(ReadOnlySpan<byte> rows, int stride, int count)
    {
        for (var row = 0; row < count && !SpillFailed; row++)
        {
            rows.Slice(row * stride, _rowBytes).CopyTo(_tile.AsSpan((Height - _spilled) * _rowBytes));
            Height++;
            if (Height - _spilled == TileRows) Spill();
        }
    }

    /// <summary>Writes the last partial tile.</summary>
    public void Finish()
    {
        if (Height > _spilled && !SpillFailed) Spill();
    }

    /// <summary>Copies rows [<paramref name="top"/>, top + <paramref name="count"/>) into
    /// <paramref name="destination"/>, tightly packed.</summary>
    public void ReadRows(int top, int count, Span<byte> destination)
    {
        if (top < 0 || count < 0 || top + count > Height)
            throw new ArgumentOutOfRangeException(nameof(count), "The rows are not all held.");
        destination = destination[..checked(count * _rowBytes)];
        var fromFile = Math.Clamp(_spilled - top, 0, count);
        if (fromFile > 0)
        {
            _file!.Position = (long)top * _rowBytes;
            _file.ReadExactly(destination[..(fromFile * _rowBytes)]);
        }
        if (fromFile < count)
            _tile.AsSpan((top + fromFile - _spilled) * _rowBytes, (count - fromFile) * _rowBytes)
                .CopyTo(destination[(fromFile * _rowBytes)..]);
    }

    /// <summary>Closes and deletes the temporary file.</summary>
    public void Dispose()
    {
        _file?.Dispose();
        _file = null;
    }

    private void Spill()
    {
        try
        {
            _file ??= new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
                FileShare.None, 4096, FileOptions.DeleteOnClose);
            _file.Position = (long)_spilled * _rowBytes;
            _file.Write(_tile, 0, (Height - _spilled) * _rowBytes);
            _spilled = Height;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SpillFailed = true;
        }
    }
}
