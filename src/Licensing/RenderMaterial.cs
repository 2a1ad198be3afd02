using System.Runtime.InteropServices;

namespace CalsaZa.Core.Licensing;

/// <summary>
/// The three values the license seed sets for the fills and draws.
/// </summary>
public readonly record struct RenderMaterial(float Gradient, float Tile, float Logo)
{
    /// <summary>The number of material values.</summary>
    public const int Count = 3;

    /// <summary>The material denominator: one is 65536.</summary>
    internal const uint One = 65536;

    /// <summary>No displacement: every consumer draws its unkeyed design.</summary>
    public static RenderMaterial None { get; } = default;

    /// <summary>The seed's material, from the native fold when this host bundles it.</summary>
    public static RenderMaterial Fold(ReadOnlySpan<byte> seed) => Fold(seed, Native);

    /// <summary>
    /// A zero-weight seed carries no material. Otherwise the native fold's words are used
    /// when they are valid, and the seed's weight in every value when they are not.
    /// </summary>
    internal static RenderMaterial Fold(ReadOnlySpan<byte> seed, NativeFold native)
    {
        // An all-zero or empty seed returns None before the native fold is ever called.
        int bit = LicenseSeed.Weight(seed);

        if (bit == 0)
        {
            return None;
        }

        Span<uint> words = stackalloc uint[Count];

        // The native fold is tried only with a 16-byte seed. A null delegate skips straight to the
        // weight fallback.
        if (seed.Length == 16 && native is not null && TryFold(native, seed, words) && IsMaterial(words))
        {
            // IsMaterial lets through only 0 or 65536, so each value here is exactly 0f or 1f.
            return new RenderMaterial(
                words[0] / (float)One,
                words[1] / (float)One,
                words[2] / (float)One);
        }

        // Here the weight is 1, so the fallback is (1, 1, 1).
        return new RenderMaterial(bit, bit, bit);
    }

    /// <summary>
    /// Runs the native fold; any exception counts as a failed fold.
    /// </summary>
    private static bool TryFold(NativeFold native, ReadOnlySpan<byte> seed, Span<uint> words)
    {
        try
        {
            // This also covers a load failure such as DllNotFoundException when the shim library
            // is absent.
            return native(seed, words);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>True when there are exactly <see cref="Count"/> words, all equal, and each
    /// is zero or <see cref="One"/>.</summary>
    internal static bool IsMaterial(ReadOnlySpan<uint> words)
    {
        if (words.Length != Count || words[0] is not (0 or One))
        {
            return false;
        }

        // Every word must equal the first, so mixed values such as {0, 65536, 0} are rejected.
        return words.IndexOfAnyExcept(words[0]) < 0;
    }

    [DllImport("calsaza_shim", EntryPoint = "calsaza_shim_fold", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    private static extern unsafe uint calsaza_shim_fold(byte* seed, uint* material, uint count);

    internal static unsafe bool CallShim(ReadOnlySpan<byte> seed, Span<uint> material)
    {
        fixed (byte* s = &seed.GetPinnableReference())
        fixed (uint* m = &material.GetPinnableReference())
        {
            // The shim returns the number of words it wrote, and anything else is a failure. A
            // return above int.MaxValue becomes negative and never matches.
            return (int)calsaza_shim_fold(s, m, (uint)material.Length) == material.Length;
        }
    }

    /// <summary>
    /// Internal overloads take any NativeFold, so the delegate can be swapped without loading the
    /// shim.
    /// </summary>
    internal static NativeFold Native { get; } = CallShim;
}
