/*
 * Builds one tall image from successive captures of a scrolling region. The caller fills Frame,
 * then calls Push, which asks ShiftEstimator for the vertical shift against the previous accepted
 * frame. An accepted frame advances the scroll position and appends only the rows not yet written
 * to the TiledCanvas, holding back a bottom band that StickyDetector may widen to cover a fixed
 * footer. The two native buffers swap roles after each accepted frame. Finish flushes the
 * held-back rows of the last frame.
 */
using System.Diagnostics;
using System.Runtime.Intrinsics;
using System.Runtime.InteropServices;

namespace CalsaZa.Core.Scrolling;

public sealed class ScrollStitcher : IDisposable
{
    public const double DeferFraction = 0.15;
    public const int MinRegionSize = 64;

    private readonly int _width;
    private readonly int _height;
    private readonly int _stride;
    private readonly TiledCanvas _canvas;
    private readonly ShiftEstimator _estimator;
    private readonly StickyDetector _sticky;
    private unsafe byte* _reference, _current;
    private bool _hasReference;
    private int _frames;
    /// <summary>
    /// Last positive shift, passed to the estimator as a hint; int.MinValue means none yet.
    /// </summary>
    private int _predicted = int.MinValue;
    /// <summary>
    /// _y is the scroll offset of the reference frame in canvas rows; _written is how many canvas
    /// rows exist.
    /// </summary>
    private long _y, _written;
    private bool _disposed;

    public ScrollStitcher(int width, int height, TiledCanvas canvas)
        : this(width, height, canvas, SimdPath.Auto) { }

    internal unsafe ScrollStitcher(int width, int height, TiledCanvas canvas, SimdPath simd)
    {
        if (canvas.Width != width) throw new ArgumentException("The canvas is not as wide as the region.", nameof(canvas));
        _estimator = new(width, height, simd);
        _width = width;
        _height = height;
        _stride = width * 4;
        _canvas = canvas;
        _sticky = new(width, height, height / 4);
        _reference = (byte*)NativeMemory.AlignedAlloc((nuint)(_stride * height), MinRegionSize);
        _current = (byte*)NativeMemory.AlignedAlloc((nuint)(_stride * height), MinRegionSize);
    }

    public unsafe Span<byte> Frame => new(_current, _stride * _height);
    public int Stride => _stride;
    public int Height => (int)_written;
    public bool Capped { get; private set; }
    internal int Footer => _sticky.Footer;

    public unsafe StitchStep Push()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        long t0 = Stopwatch.GetTimestamp();

        if (!_hasReference)
        {
            _estimator.Push(_current, null, _stride, int.MinValue);
            long prepare = Stopwatch.GetTimestamp() - t0;
            _estimator.Accept();
            _hasReference = true;
            // With height 1000 and no footer, Defer gives 150, so rows 0..849 are written.
            Commit(_current, _height - Defer());
            Swap();
            return new(true, 0, Height, Capped, prepare, false);
        }

        ShiftEstimate estimate = _estimator.Push(_current, _reference, _stride, _predicted);
        long ticks = Stopwatch.GetTimestamp() - t0;
        // A negative value means the new frame starts below the written bottom, which would leave
        // a gap.
        if (!estimate.Valid || _written - (_y + estimate.Dy) < 0)
            return new(false, 0, Height, Capped, ticks, estimate.Lost);

        _estimator.Accept();
        if (estimate.Dy > 0) _predicted = estimate.Dy;
        // The frame count is pre-incremented, so the first compared frame is 1.
        _sticky.Observe(_reference, _current, _stride, estimate.Dy, ++_frames);
        _y += estimate.Dy;
        Commit(_current, _height - Defer());
        Swap();
        return new(true, estimate.Dy, Height, Capped, ticks, false);
    }

    public unsafe void Finish()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Writes the last frame down to its bottom row, including the band Defer withheld.
        if (_hasReference) Commit(_reference, _height);
        _canvas.Finish();
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        NativeMemory.AlignedFree(_reference);
        NativeMemory.AlignedFree(_current);
        _reference = _current = null;
    }

    /// <summary>
    /// Withholds the larger of 15% of the height and a confirmed footer.
    /// </summary>
    private int Defer() => Math.Max((int)Math.Round(_height * DeferFraction), _sticky.Footer);

    private unsafe void Commit(byte* frame, int end)
    {
        // Row in this frame where unwritten content begins. With dy 100 after the first frame,
        // offset is 750 and rows 750..849 are appended.
        long offset = _written - _y;
        // Canvas growth stops at 30,000 rows, and Capped stays set once reached.
        int rows = (int)Math.Min(end - offset, 30_000 - _written);
        if (rows > 0 && !_canvas.SpillFailed)
        {
            _canvas.Append(new ReadOnlySpan<byte>(frame + offset * _stride, rows * _stride), _stride, rows);
            _written += rows;
        }
        Capped |= _written >= 30_000;
    }

    private unsafe void Swap()
    {
        byte* t = _reference;
        _reference = _current;
        _current = t;
    }
}

internal sealed class StickyDetector
{
    public const int MinMotion = 20;
    public const int MinRun = 8;
    public const int ConfirmFrames = 3;
    private readonly int _width, _height, _maxBand;
    private int _headerCount, _footerCount, _headerMin, _footerMin;

    public StickyDetector(int width, int height, int maxBand)
    {
        _width = width;
        _height = height;
        _maxBand = maxBand;
        _headerMin = int.MaxValue;
        _footerMin = int.MaxValue;
        HeaderFrame = FooterFrame = -1;
    }

    public int Header { get; private set; }
    public int Footer { get; private set; }
    public int HeaderFrame { get; private set; }
    public int FooterFrame { get; private set; }

    public unsafe void Observe(byte* previous, byte* current, int stride, int dy, int frame)
    {
        // Small shifts return early, so they neither count toward nor reset a streak.
        if (Math.Abs(dy) <= MinMotion) return;
        int header = 0;
        while (header < _maxBand && RowStatic(previous, current, stride, header)) header++;
        int footer = 0;
        while (footer < _maxBand && RowStatic(previous, current, stride, _height - 1 - footer)) footer++;

        // Once confirmed, a band is never re-measured.
        if (HeaderFrame < 0 && Track(header, ref _headerCount, ref _headerMin))
        {
            Header = _headerMin;
            HeaderFrame = frame;
        }
        if (FooterFrame < 0 && Track(footer, ref _footerCount, ref _footerMin))
        {
            Footer = _footerMin;
            FooterFrame = frame;
        }
    }

    /// <summary>
    /// A band is confirmed after three consecutive frames with at least 8 static rows, taking the
    /// smallest run seen in that streak.
    /// </summary>
    private static bool Track(int run, ref int count, ref int min)
    {
        if (run >= MinRun)
        {
            count++;
            min = Math.Min(min, run);
        }
        else
        {
            count = 0;
            min = int.MaxValue;
        }
        return count >= ConfirmFrames;
    }

    private unsafe bool RowStatic(byte* a, byte* b, int stride, int y)
    {
        uint* rowA = (uint*)(a + (long)y * stride);
        uint* rowB = (uint*)(b + (long)y * stride);
        long difference = 0;
        int pixels = 0;
        // Samples every fourth pixel of the row.
        for (int i = 0; i < _width; i += 4)
        {
            uint p = rowA[i];
            uint q = rowB[i];
            // Weighted sum of the three low bytes, with the middle one doubled.
            int lumaA = (int)(p & 255) + ((int)(p >>> 8 & 255) << 1) + (int)(p >>> 16 & 255);
            int lumaB = (int)(q & 255) + ((int)(q >>> 8 & 255) << 1) + (int)(q >>> 16 & 255);
            difference += Math.Abs(lumaA - lumaB);
            pixels++;
        }
        // A row counts as static if the mean difference is at most 2 per sampled pixel.
        return difference <= 2L * pixels;
    }
}
