using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace CalsaZa.Core.Scrolling;

internal sealed class ShiftEstimator {
    public const int Bands = 16;
    public const int Coarse = 4;
    public const int MinSize = Bands * 4;
    public const float Tolerance = 0.5f;
    public const int EdgeChangedBands = 2;
    public const int SadRowStep = 8;
    public const double TieResidual = 1e-9;
    public const double SameResidual = 1.0;
    public const double OverlapRatio = 0.5;
    public const int MaxJitter = 6;
    private const int Peaks = 10;

    private readonly int _h, _bandW, _ch;
    private readonly int _simd;
    internal int LastBestCoarseDy { get; private set; } = int.MinValue;
    // The "a" arrays hold the reference, the "b" arrays the most recently extracted frame; they swap in
    // Accept. The mask-weighted views for one match live in the scratch buffers below.
    private float[] _fa, _fb, _ra, _rb, _qa, _qb, _ca, _cb, _cra, _crb, _cqa, _cqb;
    private readonly float[] _ma, _mb, _mra, _mrb, _mqa, _mqb, _rowMask;
    private readonly float[] _mca, _mcb, _mcra, _mcrb, _mcqa, _mcqb, _coarseMask;
    private readonly float[] _bandMask = new float[Bands];
    private readonly int[] _changedRows = new int[Bands];
    private readonly double[] _coarseScore;
    private readonly int[] _peakC = new int[Peaks];
    private readonly double[] _peakS = new double[Peaks];
    private readonly int[] _refD = new int[Peaks + 1];
    private readonly double[] _refS = new double[Peaks + 1];
    private readonly double[] _refSad = new double[Peaks + 1];
    private int _bands;
    private bool _hasReference;
    private float _meanA, _meanB;
    // The two buffers the SAD kernels read while scoring translations.
    private unsafe byte* _refPixels, _curPixels;
    private int _stride;

    public ShiftEstimator(int width, int height, SimdPath simd = SimdPath.Auto) {
        if (width < MinSize || height < MinSize) {
            throw new ArgumentOutOfRangeException(width < MinSize ? nameof(width) : nameof(height), "The region is too small to estimate a shift.");
        }
        _h = height;
        // Trailing width % Bands pixels of each row are ignored. MinSize guarantees at least 4
        // pixels per band and 16 coarse rows.
        _bandW = width / Bands;
        _ch = height / Coarse;
        _simd = simd switch {
            SimdPath.Scalar => 0,
            SimdPath.Vector128 => 128,
            SimdPath.Vector256 => 256,
            _ => Vector256.IsHardwareAccelerated ? 256 : Vector128.IsHardwareAccelerated ? 128 : 0,
        };
        _fa = new float[height * Bands];
        _fb = new float[height * Bands];
        _ma = new float[height * Bands];
        _mb = new float[height * Bands];
        _ra = new float[height]; _rb = new float[height]; _qa = new float[height]; _qb = new float[height];
        _mra = new float[height]; _mrb = new float[height]; _mqa = new float[height]; _mqb = new float[height];
        _rowMask = new float[height];
        _ca = new float[_ch * Bands];
        _cb = new float[_ch * Bands];
        _mca = new float[_ch * Bands];
        _mcb = new float[_ch * Bands];
        _cra = new float[_ch]; _crb = new float[_ch]; _cqa = new float[_ch]; _cqb = new float[_ch];
        _mcra = new float[_ch]; _mcrb = new float[_ch]; _mcqa = new float[_ch]; _mcqb = new float[_ch];
        _coarseMask = new float[_ch];
        _coarseScore = new double[2 * _ch + 3];
    }

    /// <summary>How often the winning translation's SAD exceeded the acceptable residual and was retested
    /// with a small horizontal jitter. Counted over the estimator's lifetime.</summary>
    internal int Retests { get; private set; }

    /// <summary>Match the two most recently extracted frames against each other.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public unsafe ShiftEstimate Push(byte* frame, byte* reference, int stride, int predicted) {
        // Sad reads these pointers only while this call runs.
        _refPixels = reference;
        _curPixels = frame;
        _stride = stride;
        _meanB = Extract(frame, stride, _fb, _rb, _qb, _cb, _crb, _cqb);
        // This is reset on every push so a stale coarse peak is never reported. Once set, it is in
        // fine rows.
        LastBestCoarseDy = int.MinValue;
        if (!_hasReference) {
            // The first frame only fills the "b" arrays. Accept must promote it before anything is
            // matched.
            return default;
        }

        int changed = Mask();
        // The overlap floor grows with the number of changed rows; the search covers every
        // displacement that still leaves that much overlap.
        int band = Math.Max(Bands, changed / Coarse);
        // Fewer changed rows than the overlap floor yield a zero-shift estimate. Example: h = 400
        // with 200 changed rows gives band 50, so Match searches displacements 0 to 350 with at
        // least 50 overlapping rows.
        return changed >= band
            ? Match(_h - band, band, predicted)
            : new ShiftEstimate(true, 0, 0, 1, 1);
    }

    /// <summary>Promote the most recent frame to reference, after its overlap has been committed to the accumulator.</summary>
    public void Accept() {
        (_fa, _fb) = (_fb, _fa);
        (_ra, _rb) = (_rb, _ra);
        (_qa, _qb) = (_qb, _qa);
        (_ca, _cb) = (_cb, _ca);
        (_cra, _crb) = (_crb, _cra);
        (_cqa, _cqb) = (_cqb, _cqa);
        _meanA = _meanB;
        _hasReference = true;
    }

    /// <summary>
    /// Compress each row of the frame to Bands mean-centred band intensities, and every Coarse rows to one
    /// coarse row, keeping the per-row sums and sums of squares of both. Returns the frame mean.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe float Extract(byte* frame, int stride, float[] f, float[] r, float[] q, float[] c, float[] cr, float[] cq) {
        fixed (float* pf = f, pc = c) {
            double total = 0;
            float inv = 1f / _bandW;
            for (int y = 0; y < _h; y++) {
                uint* row = (uint*)(frame + y * stride);
                float* dst = pf + y * Bands;
                for (int b = 0; b < Bands; b++) {
                    float v = BandLuma(row + b * _bandW, _bandW) * inv;
                    dst[b] = v;
                    total += v;
                }
            }
            // This mean is taken over all _h × Bands band values. Every row is centred on this
            // frame-wide mean, not its own.
            float mean = (float)(total / (_h * (double)Bands));
            for (int y = 0; y < _h; y++) {
                float* row = pf + y * Bands;
                float sum = 0, sumSquares = 0;
                for (int b = 0; b < Bands; b++) {
                    float v = row[b] - mean;
                    row[b] = v;
                    sum += v;
                    sumSquares += v * v;
                }
                r[y] = sum; q[y] = sumSquares;
            }
            for (int y = 0; y < _ch; y++) {
                float* dst = pc + y * Bands;
                float* a = pf + y * Coarse * Bands;
                float sum = 0, sumSquares = 0;
                for (int b = 0; b < Bands; b++) {
                    // Coarse values are sums, not means, of four centred rows, so they run up to
                    // four times the fine range. Rows past _ch * Coarse are never folded in.
                    float v = a[b] + a[Bands + b] + a[2 * Bands + b] + a[3 * Bands + b];
                    dst[b] = v;
                    sum += v;
                    sumSquares += v * v;
                }
                cr[y] = sum; cq[y] = sumSquares;
            }
            return mean;
        }
    }

    /// <summary>Sum of the three channels of one band row, each weighted 1:2:1.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe uint BandLuma(uint* p, int n) {
        int i = 0;
        uint s = 0;
        if (_simd == 256 && n >= 8) {
            var acc = Vector256<uint>.Zero;
            var mask = Vector256.Create(255u);
            for (; i <= n - 8; i += 8) {
                var v = Vector256.Load(p + i);
                acc += (v & mask) + ((v >> 8 & mask) << 1) + (v >> 16 & mask);
            }
            s = Vector256.Sum(acc);
        }
        else if (_simd == 128 && n >= 4) {
            var acc = Vector128<uint>.Zero;
            var mask = Vector128.Create(255u);
            for (; i <= n - 4; i += 4) {
                var v = Vector128.Load(p + i);
                acc += (v & mask) + ((v >> 8 & mask) << 1) + (v >> 16 & mask);
            }
            s = Vector128.Sum(acc);
        }
        for (; i < n; i++) {
            uint v = p[i];
            s += (v & 0xFFu) + ((v >> 8 & 0xFFu) << 1) + ((v >> 16) & 0xFFu);
        }
        return s;
    }

    /// <summary>
    /// Mark the bands whose rows disagree with the reference, then the rows that disagree within the
    /// marked bands, and build the mask-weighted views for the match. Returns the changed-row count.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private int Mask() {
        int edgeRows = _h / Coarse;
        float level = _meanA - _meanB;
        for (int b = 0; b < Bands; b++) {
            _changedRows[b] = 0;
        }
        for (int y = 0; y < _h; y++) {
            for (int b = 0; b < Bands; b++) {
                // Both frames were centred on their own means, so adding meanA − meanB turns this
                // back into the raw band difference. A uniform brightness change between the
                // frames therefore still counts as a change.
                if (MathF.Abs(_fa[y * Bands + b] - _fb[y * Bands + b] + level) > Tolerance) {
                    _changedRows[b]++;
                }
            }
        }
        // A band counts when more than a twentieth of the rows (at least EdgeChangedBands) differ in it;
        // if no band clears that, any differing row marks its band.
        int rowDifferingFloor = Math.Max(EdgeChangedBands, _h / 20);
        bool compared = false;
        for (int b = 0; b < Bands; b++) {
            compared |= _changedRows[b] > rowDifferingFloor;
        }
        _bands = 0;
        for (int b = 0; b < Bands; b++) {
            bool keep = compared ? _changedRows[b] > rowDifferingFloor : _changedRows[b] > 0;
            _bandMask[b] = keep ? 1f : 0f;
            _bands += keep ? 1 : 0;
        }
        int changed = 0;
        for (int y = 0; y < _h; y++) {
            int differs = 0;
            for (int b = 0; b < Bands; b++) {
                if (_bandMask[b] != 0 && MathF.Abs(_fa[y * Bands + b] - _fb[y * Bands + b] + level) > Tolerance) {
                    differs++;
                }
            }
            bool edge = y < edgeRows || y >= _h - edgeRows;
            // Rows in the top and bottom quarter need more than EdgeChangedBands differing bands,
            // while interior rows need one. With no marked band, no row is kept.
            float keep = _bands != 0 && differs > (edge ? EdgeChangedBands : 0) ? 1f : 0f;
            changed += (int)keep;
            _rowMask[y] = keep;
            // Mask-weighted, mean-centred copies for this match.
            float sumA = 0, sumB = 0, squaresA = 0, squaresB = 0;
            for (int b = 0; b < Bands; b++) {
                float w = keep * _bandMask[b];
                float va = w * _fa[y * Bands + b], vb = w * _fb[y * Bands + b];
                _ma[y * Bands + b] = va; _mb[y * Bands + b] = vb;
                sumA += va; sumB += vb; squaresA += va * va; squaresB += vb * vb;
            }
            _mra[y] = sumA; _mrb[y] = sumB; _mqa[y] = squaresA; _mqb[y] = squaresB;
        }
        for (int y = 0; y < _ch; y++) {
            int t = y * Coarse;
            // A coarse row is kept only when all four of its fine rows are kept, so one dropped
            // row zeroes it.
            float w = _rowMask[t] * _rowMask[t + 1] * _rowMask[t + 2] * _rowMask[t + 3];
            _coarseMask[y] = w;
            float sumA = 0, sumB = 0, squaresA = 0, squaresB = 0;
            for (int b = 0; b < Bands; b++) {
                float wv = w * _bandMask[b];
                float va = wv * _ca[y * Bands + b], vb = wv * _cb[y * Bands + b];
                _mca[y * Bands + b] = va; _mcb[y * Bands + b] = vb;
                sumA += va; sumB += vb; squaresA += va * va; squaresB += vb * vb;
            }
            _mcra[y] = sumA; _mcrb[y] = sumB; _mcqa[y] = squaresA; _mcqb[y] = squaresB;
        }

        return changed;
    }

    /// <summary>
    /// Find the translation by NCC over the coarse rows, refine the strongest peaks (and the predicted
    /// displacement) by fine NCC within the rows each coarse row stands for, let one SAD verdict over the
    /// overlap pick among them, and interpolate the winner to a fraction of a row.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe ShiftEstimate Match(int maxDy, int minOverlap, int predicted) {
        fixed (float* pa = _ma, pb = _mb, ra = _mra, rb = _mrb, qa = _mqa, qb = _mqb, pv = _rowMask)
        fixed (float* pca = _mca, pcb = _mcb, cra = _mcra, crb = _mcrb, cqa = _mcqa, cqb = _mcqb, cv = _coarseMask) {
            int maxCoarseDy = (int)Math.Ceiling(maxDy / (double)Coarse);
            int minCoarseOverlap = Math.Max(2, minOverlap / Coarse);
            int candidateCount = maxCoarseDy + 1;
            for (int d = 0; d < candidateCount; d++) {
                _coarseScore[d] = Ncc(pca, pcb, cra, cqa, crb, cqb, cv, _ch, d, minCoarseOverlap);
            }
            int peakCount = 0;
            for (int d = 0; d < candidateCount; d++) {
                double v = _coarseScore[d];
                if (double.IsNaN(v)) {
                    continue;
                }
                // A NaN neighbour compares false and never disqualifies a peak. Equal neighbours
                // on a plateau both count as maxima.
                if (d > 0 && _coarseScore[d - 1] > v || d < candidateCount - 1 && _coarseScore[d + 1] > v) {
                    continue; // not a local maximum
                }
                // The list stays sorted by descending score. Once it is full, a new peak replaces
                // the last entry only if strictly higher, then moves up.
                if (peakCount < Peaks) {
                    peakCount++;
                } else if (v <= _peakS[Peaks - 1]) {
                    continue;
                }
                _peakC[peakCount - 1] = d;
                _peakS[peakCount - 1] = v;
                for (int k = peakCount - 1; k > 0 && _peakS[k] > _peakS[k - 1]; k--) {
                    (_peakS[k], _peakS[k - 1]) = (_peakS[k - 1], _peakS[k]);
                    (_peakC[k], _peakC[k - 1]) = (_peakC[k - 1], _peakC[k]);
                }
            }
            LastBestCoarseDy = peakCount > 0 ? _peakC[0] * Coarse : int.MinValue;
            // The prediction is in fine rows and is used only when it lies in [0, maxDy].
            // Math.Round rounds halves to even, so 6 and 10 both map to coarse 2.
            int prior = predicted != int.MinValue && predicted >= 0 && predicted <= maxDy
                ? (int)Math.Round(predicted / (double)Coarse) : int.MinValue;
            if (peakCount == 0 && prior == int.MinValue) {
                return default;
            }

            // Refine every peak, plus the prior in the last slot, and keep the one with the smallest SAD.
            int best = -1;
            for (int i = 0; i < Peaks + 1; i++) {
                // Slot Peaks holds the prior. Slots from peakCount to Peaks − 1 stay empty and are
                // skipped.
                int coarse = i < peakCount ? _peakC[i] : i == Peaks ? prior : int.MinValue;
                _refD[i] = int.MinValue;
                _refS[i] = double.NegativeInfinity;
                if (coarse == int.MinValue) {
                    continue;
                }
                // Search the fine rows around the coarse estimate.
                for (int f = Math.Max(0, coarse * Coarse - 3); f <= Math.Min(maxDy, coarse * Coarse + 3); f++) {
                    double p = Ncc(pa, pb, ra, qa, rb, qb, pv, _h, f, minOverlap);
                    if (!double.IsNaN(p) && p > _refS[i]) {
                        _refS[i] = p;
                        _refD[i] = f;
                    }
                }
                if (_refD[i] == int.MinValue) {
                    continue;
                }
                // _refSad is written only for slots with a refined displacement. Every later read
                // checks _refD or best first, so stale entries are never used.
                _refSad[i] = Sad(_refD[i]);
                // The smallest SAD decides; within TieResidual, the one nearer the prediction.
                if (best < 0) {
                    best = i;
                    continue;
                }
                double difference = _refSad[i] - _refSad[best];
                bool tie = Math.Abs(difference) <= TieResidual;
                if (difference < 0 && !tie) {
                    best = i;
                } else if (tie && predicted != int.MinValue && Math.Abs(_refD[i] - predicted) < Math.Abs(_refD[best] - predicted)) {
                    best = i;
                }
            }
            if (best < 0) {
                return default;
            }
            int peak = _refD[best];
            double score = _refS[best];
            double residual = _refSad[best];

            // The best SAD among candidates more than a SAD row step away from the winner.
            double floorResidual = double.PositiveInfinity;
            for (int i = 0; i <= Peaks; i++) {
                if (_refD[i] != int.MinValue && Math.Abs(_refD[i] - peak) > SadRowStep) {
                    floorResidual = Math.Min(floorResidual, _refSad[i]);
                }
            }
            // With no candidate more than SadRowStep rows away, the limit is SameResidual.
            // Otherwise it is half the best distant SAD, but never below SameResidual. Example: a
            // distant SAD of 6 allows a residual up to 3.
            double maxResidual = double.IsPositiveInfinity(floorResidual) ? SameResidual : Math.Max(SameResidual, floorResidual * 0.5);

            // A winner whose SAD is too high gets one more chance with a small horizontal jitter before it is rejected.
            if (residual > maxResidual) {
                Retests++;
                double retest = residual;
                // The loop stops as soon as one offset brings the SAD under the limit. dx = 0 is
                // tried again.
                for (int dx = -MaxJitter; dx <= MaxJitter && retest > maxResidual; dx++) {
                    retest = Math.Min(retest, Sad(peak, dx));
                }
                if (retest > maxResidual) {
                    return new ShiftEstimate(false, 0, peak, score, 0, true);
                }
            }

            // A distant candidate whose SAD matches the winner's within TieResidual makes the
            // match ambiguous. Without a prediction the match is rejected.
            if (floorResidual - residual <= TieResidual && predicted == int.MinValue) {
                return new ShiftEstimate(false, 0, peak, score, 0);
            }

            double neighbourA = peak > 0 ? Ncc(pa, pb, ra, qa, rb, qb, pv, _h, peak - 1, minOverlap) : double.NaN;
            double neighbourB = peak < maxDy ? Ncc(pa, pb, ra, qa, rb, qb, pv, _h, peak + 1, minOverlap) : double.NaN;
            double fineDy = peak;
            if (!double.IsNaN(neighbourA) && !double.IsNaN(neighbourB)) {
                // This fits a parabola through the three scores, and only a negative curvature
                // marks a true maximum. Example: neighbours 0.8 and 0.6 around a score of 0.9 give
                // curvature −0.4 and an offset of 0.5·0.2/−0.4 = −0.25, so fineDy = peak − 0.25.
                double curvature = neighbourA - 2 * score + neighbourB;
                if (curvature < 0) {
                    fineDy += 0.5 * (neighbourA - neighbourB) / curvature;
                }
            }
            // With no distant candidate the margin is reported as 255. Otherwise it is how far the
            // best distant SAD exceeds the winner's.
            return new ShiftEstimate(true, peak, fineDy, score,
                double.IsPositiveInfinity(floorResidual) ? 255d : floorResidual - residual);
        }
    }

    /// <summary>
    /// Mean absolute byte difference between the reference displaced by d rows (and dx pixels) and the
    /// current frame, over every SadRowStep-th row kept by the mask and the marked bands, with the jitter
    /// margin trimmed from each band.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe double Sad(int d, int dx = 0) {
        int overlap = _h - d;
        int bandBytes = _bandW * 4;
        // Trimming |dx| pixels from both ends keeps the shifted read inside its own band. The
        // start offset shift + 4·dx lies in [0, 2·shift], and start + span never exceeds
        // bandBytes. With dx = ±6, a band of 12 pixels or fewer leaves no span.
        int shift = Math.Abs(dx) * 4;
        int span = bandBytes - 2 * shift;
        if (span <= 0) {
            return double.MaxValue;
        }
        ulong sum = 0;
        long compared = 0;
        // y + d stays below _h because y < overlap. Reference row y + d is compared with current
        // row y.
        for (int y = 0; y < overlap; y += SadRowStep) {
            if (_rowMask[y] == 0 || _rowMask[y + d] == 0) {
                continue;
            }
            // Pixels are 4 bytes wide, matching bandBytes = _bandW * 4.
            byte* refRow = _refPixels + (y + d) * _stride;
            byte* curRow = _curPixels + y * _stride;
            for (int b = 0; b < Bands; b++) {
                if (_bandMask[b] == 0) {
                    continue;
                }
                sum += RowSad(refRow + b * bandBytes + shift + dx * 4, curRow + b * bandBytes + shift, span);
                compared += span;
            }
        }
        return compared != 0 ? sum / (double)compared : double.MaxValue;
    }

    /// <summary>Sum of |a - b| over n bytes, by whole vectors and then scalars.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe ulong RowSad(byte* a, byte* b, int n) {
        ulong sum = 0;
        int i = 0;
        if (_simd == 256 && Avx2.IsSupported) {
            var acc = Vector256<ulong>.Zero;
            for (; i <= n - 32; i += 32) {
                acc += Avx2.SumAbsoluteDifferences(Avx.LoadVector256(a + i), Avx.LoadVector256(b + i)).AsUInt64();
            }
            sum += acc.GetElement(0) + acc.GetElement(1) + acc.GetElement(2) + acc.GetElement(3);
        }
        // This continues from where the 256-bit loop stopped, so only a 16-byte block and then
        // scalars can remain.
        if (_simd != 0 && Sse2.IsSupported) {
            var acc = Vector128<ulong>.Zero;
            for (; i <= n - 16; i += 16) {
                acc += Sse2.SumAbsoluteDifferences(Sse2.LoadVector128(a + i), Sse2.LoadVector128(b + i)).AsUInt64();
            }
            sum += acc.GetElement(0) + acc.GetElement(1);
        }
        for (; i < n; i++) {
            sum += (ulong)Math.Abs(a[i] - b[i]);
        }
        return sum;
    }

    /// <summary>Normalised cross-correlation of the reference, displaced by d rows, against the current frame.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe double Ncc(float* fa, float* fb, float* ra, float* qa, float* rb, float* qb, float* v, int rows, int d, int minOverlap) {
        int overlap = rows - d;
        if (overlap < minOverlap) {
            return double.NaN;
        }

        // Counted over rows that count, so a moving overlay is left out of the overlap floor as well as out of the score.
        double count = Dot(v, v + d, overlap);
        if (count < minOverlap) {
            return double.NaN;
        }

        double n = count * _bands;
        double sumA = Dot(v, ra + d, overlap), sumA2 = Dot(v, qa + d, overlap);
        double sumB = Dot(v + d, rb, overlap), sumB2 = Dot(v + d, qb, overlap);

        // da and db are n times the variance of the shared masked elements, so the test below
        // rejects a variance under 0.25.
        double da = sumA2 - sumA * sumA / n;
        double db = sumB2 - sumB * sumB / n;
        // A flat run of content has no contrast to correlate.
        if (da < 0.25 * n || db < 0.25 * n) {
            // Returning 0 rather than NaN keeps a flat displacement in the peak and refinement
            // searches as a weak candidate instead of excluding it.
            return 0;
        }

        double cross = Dot(fa + d * Bands, fb, overlap * Bands);
        // This is the Pearson correlation of the shared masked elements.
        return (cross - sumA * sumB / n) / Math.Sqrt(da * db);
    }

    /// <summary>Unmasked elementwise dot product.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private unsafe double Dot(float* a, float* b, int n) {
        int i = 0;
        double sum = 0;
        if (_simd == 256) {
            var acc = Vector256<float>.Zero;
            // Two accumulators split the work. Products accumulate in float and widen to double
            // only at the end.
            var acc2 = Vector256<float>.Zero;
            if (Fma.IsSupported) {
                for (; i <= n - 16; i += 16) {
                    acc = Fma.MultiplyAdd(Vector256.Load(a + i), Vector256.Load(b + i), acc);
                    acc2 = Fma.MultiplyAdd(Vector256.Load(a + i + 8), Vector256.Load(b + i + 8), acc2);
                }
            }
            else {
                for (; i <= n - 16; i += 16) {
                    acc += Vector256.Load(a + i) * Vector256.Load(b + i);
                    acc2 += Vector256.Load(a + i + 8) * Vector256.Load(b + i + 8);
                }
            }

            sum = Vector256.Sum(acc + acc2);
        }
        else if (_simd == 128) {
            var acc = Vector128<float>.Zero;
            var acc2 = Vector128<float>.Zero;
            for (; i <= n - 8; i += 8) {
                acc += Vector128.Load(a + i) * Vector128.Load(b + i);
                acc2 += Vector128.Load(a + i + 4) * Vector128.Load(b + i + 4);
            }

            sum = Vector128.Sum(acc + acc2);
        }
        for (; i < n; i++) {
            sum += a[i] * b[i];
        }
        return sum;
    }
}
