using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Studio;

/// <summary>
/// The owned model behind one editor window. It keeps the raw capture and one redacted bitmap
/// for the committed revision. Whenever marks are removed or reordered the bitmap is re-rendered
/// from the raw capture, so undone redactions leave no effect behind.
/// </summary>
public sealed class StudioDocument : IDisposable
{
    /// Hard ceiling on committed marks; a commit beyond it is refused.
    public const int MaxMarkCount = 2000;

    public const int MinCropSide = 16;

    private readonly RedactionHistory _history = new();
    private readonly byte[] _source;
    private readonly Action<Span<byte>> _fill;
    private int _nextId = 1;
    private int _nextAnnotationId = 1;
    private bool _disposed;

    public StudioDocument(
        ReadOnlySpan<byte> bgr32,
        int width,
        int height,
        int stride,
        double dpi)
        : this(bgr32, width, height, stride, dpi,
            System.Security.Cryptography.RandomNumberGenerator.Fill) { }

    internal StudioDocument(
        ReadOnlySpan<byte> bgr32,
        int width,
        int height,
        int stride,
        double dpi,
        Action<Span<byte>> fill)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ArgumentNullException.ThrowIfNull(fill);
        var rowBytes = checked(width * 4);
        // Only the last row may be shorter than the stride. For example, width 10, height 3 and
        // stride 48 need 48*2 + 40 = 136 bytes. The long cast keeps the product from overflowing
        // int.
        if (stride < rowBytes || bgr32.Length < (long)stride * (height - 1) + rowBytes)
        {
            throw new ArgumentException("The buffer is smaller than the image it describes.", nameof(bgr32));
        }

        Width = width;
        Height = height;
        Dpi = dpi;
        _fill = fill;
        // The raw capture is held unpinned, while the redacted copy is pinned for its whole
        // lifetime.
        _source = GC.AllocateUninitializedArray<byte>(checked(rowBytes * height), pinned: false);
        Redacted = GC.AllocateUninitializedArray<byte>(_source.Length, pinned: true);

        for (var y = 0; y < height; y++)
        {
            var destination = _source.AsSpan(y * rowBytes, rowBytes);
            bgr32.Slice(y * stride, rowBytes).CopyTo(destination);
            // The fourth byte of each input pixel is not kept: every pixel is forced opaque.
            for (var index = 3; index < rowBytes; index += 4)
            {
                destination[index] = 255;
            }
        }

        _source.CopyTo(Redacted, 0);
    }

    /// <summary>
    /// Creates a document whose raw capture <paramref name="write"/> fills as tightly packed BGRA
    /// rows. Transparency is kept only when asked for and some pixel is not fully transparent.
    /// </summary>
    public StudioDocument(
        int width,
        int height,
        double dpi,
        Action<byte[]> write,
        bool keepAlpha = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ArgumentNullException.ThrowIfNull(write);

        Width = width;
        Height = height;
        Dpi = dpi;
        _fill = System.Security.Cryptography.RandomNumberGenerator.Fill;
        _source = GC.AllocateUninitializedArray<byte>(checked(width * 4 * height), pinned: false);
        Redacted = GC.AllocateUninitializedArray<byte>(_source.Length, pinned: true);

        try
        {
            write(_source);
        }
        catch
        {
            // Scrub whatever the callback managed to write before the failure escapes.
            Array.Clear(_source);
            throw;
        }

        // On little-endian hardware, a BGRA pixel read as a uint has alpha in the top byte. So any
        // value at or above 0x01000000 has nonzero alpha. An image that is entirely transparent is
        // therefore made opaque.
        HasAlpha = keepAlpha &&
                   MemoryMarshal.Cast<byte, uint>(_source.AsSpan())
                       .IndexOfAnyInRange(0x0100_0000u, uint.MaxValue) >= 0;
        if (!HasAlpha)
        {
            for (var index = 3; index < _source.Length; index += 4)
            {
                _source[index] = 255;
            }
        }

        _source.CopyTo(Redacted, 0);
    }

    public int Width { get; }
    public int Height { get; }
    public double Dpi { get; }
    public bool HasAlpha { get; }

    /// <summary>
    /// The editable raster's revision. It increases whenever the committed pixels or the
    /// committed crop change.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>Full re-renders since construction.</summary>
    internal int Rebuilds { get; private set; }

    /// <summary>Redacted pixels of the committed revision. Pinned; valid until disposal.</summary>
    public byte[] Redacted { get; }
    public ImmutableArray<RedactionMark> Marks => _history.Current;
    public ImmutableArray<Annotation> Annotations => _history.Annotations;
    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    /// <summary>
    /// The committed crop in source pixels, or the whole image when nothing is cropped.
    /// </summary>
    public PixelRect Crop => _history.Crop.IsEmpty
        ? new PixelRect(0, 0, Width, Height)
        : _history.Crop;

    public bool IsCropped => !_history.Crop.IsEmpty;

    /// <summary>Commits a valid crop as one replayable history step.</summary>
    public bool CommitCrop(PixelRect crop, string title)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var full = new PixelRect(0, 0, Width, Height);
        // Cropping to the whole image is stored as the empty crop, so IsCropped stays false.
        if (crop == full)
        {
            crop = default;
        }
        else if (crop.X < 0 ||
                 crop.Y < 0 ||
                 crop.Width < MinCropSide ||
                 crop.Height < MinCropSide ||
                 crop.Width > Width - crop.X ||
                 crop.Height > Height - crop.Y)
        {
            return false;
        }

        // Only the crop changes; marks and annotations are recommitted as they are. The pixels
        // stay full size, and the crop is applied only in Snapshot.
        if (!_history.Commit(_history.Current, _history.Annotations, crop, title))
        {
            return false;
        }

        ++Version;
        return true;
    }

    /// <summary>
    /// Validates and packages a new redaction without committing it. The caller may create
    /// several marks during one gesture, then make the whole gesture one undoable step via
    /// <see cref="Commit(ImmutableArray{RedactionMark}, string)"/>.
    /// </summary>
    public RedactionMark CreateMark(PixelRect rect, RedactMode mode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The id is used up even if the mark is never committed, so ids are unique but may have
        // gaps. The rect is clipped to the image first.
        return Redactor.CreateMark(_nextId++, rect.Clip(Width, Height), mode, _fill);
    }

    /// <summary>Commits a whole operation after validating the complete proposed mark set.</summary>
    [OverloadResolutionPriority(1)]
    public bool Commit(ImmutableArray<RedactionMark> next, string title)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var old = _history.Current;
        // Refuse oversized sets before touching history or rendered pixels.
        if ((!next.IsDefault && next.Length > MaxMarkCount) || !_history.Commit(next, title))
        {
            return false;
        }

        var current = _history.Current;
        // Appends are the hot drawing path: apply just the delta to the already committed pixels.
        // Anything but exactly "old marks then more" replays from the raw capture.
        if (current.Length > old.Length &&
            current.AsSpan()[..old.Length].SequenceEqual(old.AsSpan()))
        {
            foreach (var delta in current.AsSpan()[old.Length..])
            {
                // Redacted is tightly packed, so its stride is always Width * 4.
                Redactor.Apply(Redacted, Width, Height, Width * 4, delta);
            }

            ++Version;
        }
        else
        {
            Rebuild();
        }

        return true;
    }

    /// <summary>
    /// Normalises a proposed annotation to the image and gives it an id without committing;
    /// null when it is not valid.
    /// </summary>
    public Annotation? CreateAnnotation(Annotation seed)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var shape = AnnotationMath.Normalise(seed, Width, Height);
        // An annotation id is used up only when the shape is valid.
        return shape is null ? null : shape with { Id = _nextAnnotationId++ };
    }

    public bool Commit(ImmutableArray<Annotation> annotations, string title)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Annotations are not rendered into Redacted, so this commit leaves Version unchanged.
        return (annotations.IsDefault || annotations.Length <= AnnotationMath.MaxCount) &&
               _history.Commit(_history.Current, annotations, title);
    }

    /// <summary>The undone operation's name, or null when nothing was undone.</summary>
    public string? Undo()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The state is captured before stepping so that Step can tell a pixel change from a
        // crop-only change.
        var before = _history.Current;
        var beforeCrop = _history.Crop;
        return Step(_history.Undo(), before, beforeCrop);
    }

    public string? Redo()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var before = _history.Current;
        var beforeCrop = _history.Crop;
        return Step(_history.Redo(), before, beforeCrop);
    }

    /// <summary>
    /// Copies the committed pixels, cropped, with annotations moved into the cropped frame.
    /// Allocated outside the pinned heap.
    /// </summary>
    public RedactedImage Snapshot()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsCropped)
        {
            // The copy is taken so the export is not tied to the pinned buffer or to disposal.
            return new RedactedImage((byte[])Redacted.Clone(), Width, Height, Dpi)
            {
                Annotations = _history.Annotations,
            };
        }

        var crop = _history.Crop;
        var rowBytes = crop.Width * 4;
        var cropped = GC.AllocateUninitializedArray<byte>(checked(rowBytes * crop.Height));
        for (var y = 0; y < crop.Height; y++)
        {
            // Row offset into the full image: for Width 100, crop (10, 5) and y 0, it is (5*100 +
            // 10)*4 = 2040.
            Redacted.AsSpan(((crop.Y + y) * Width + crop.X) * 4, rowBytes)
                .CopyTo(cropped.AsSpan(y * rowBytes, rowBytes));
        }

        var moved = ImmutableArray.CreateBuilder<Annotation>(_history.Annotations.Length);
        foreach (var annotation in _history.Annotations)
        {
            // Every point, including the control point, moves by the crop origin.
            moved.Add(annotation with
            {
                X0 = annotation.X0 - crop.X,
                Y0 = annotation.Y0 - crop.Y,
                X1 = annotation.X1 - crop.X,
                Y1 = annotation.Y1 - crop.Y,
                ControlX = annotation.ControlX - crop.X,
                ControlY = annotation.ControlY - crop.Y,
            });
        }

        return new RedactedImage(cropped, crop.Width, crop.Height, Dpi)
        {
            Annotations = moved.MoveToImmutable(),
        };
    }

    /// <summary>
    /// A copy of the raw capture, before any redaction. Callers must treat it as secret pixel data.
    /// </summary>
    public byte[] CopySource()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return (byte[])_source.Clone();
    }

    /// <summary>
    /// Best-effort clearing of both buffers. Not a guarantee: the GC may already have copied the
    /// unpinned raw capture.
    /// </summary>
    public void Dispose()
    {
        // After disposal, every guarded member throws. Redacted stays reachable but holds zeros.
        _disposed = true;
        Array.Clear(_source);
        Array.Clear(Redacted);
    }

    private string? Step(string? title, ImmutableArray<RedactionMark> before, PixelRect beforeCrop)
    {
        // A change to the mark list needs a full re-render, which also bumps Version. A change to
        // the crop alone only bumps Version.
        if (title is not null && !_history.Current.SequenceEqual(before))
        {
            Rebuild();
        }
        else if (title is not null && beforeCrop != _history.Crop)
        {
            ++Version;
        }

        return title;
    }

    private void Rebuild()
    {
        // Raw again, then every committed mark in order.
        _source.CopyTo(Redacted, 0);
        foreach (var mark in _history.Current)
        {
            Redactor.Apply(Redacted, Width, Height, Width * 4, mark);
        }

        ++Rebuilds;
        ++Version;
    }
}
