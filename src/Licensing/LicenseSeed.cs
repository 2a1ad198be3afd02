using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Licensing;

/// <summary>
/// The license seed: a salted SHA-256 prefix of the verified payload, the weight it folds
/// to, and the gradient end stop that weight selects.
/// </summary>
public static class LicenseSeed
{
    /// <summary>
    /// The output length in bytes of a derived seed.
    /// </summary>
    public const int Length = 16;

    private static ReadOnlySpan<byte> Salt => "calsaza-seed-v1"u8;

    /// <summary>
    /// The payload bytes followed by the salt, hashed with SHA-256; the first
    /// <see cref="Length"/> bytes of the digest are the seed.
    /// </summary>
    public static byte[] Derive(ReadOnlySpan<byte> payload)
    {
        var input = new byte[payload.Length + Salt.Length];
        payload.CopyTo(input);
        Salt.CopyTo(input.AsSpan(payload.Length));

        // The 32-byte digest is cut to its first 16 bytes.
        return SHA256.HashData(input)[..Length];
    }

    /// <summary>
    /// The per-seed stop weight: all bytes collapsed to zero (an all-zero seed) or one.
    /// </summary>
    public static int Weight(ReadOnlySpan<byte> seed)
    {
        int flag = 0;

        foreach (byte b in seed)
        {
            // Any nonzero byte leaves flag nonzero, so flag ranges over 0..255. An empty seed
            // gives 0.
            flag |= b;
        }

        // For any flag in 1..255, -flag is negative, so the unsigned shift yields 1. For example,
        // 0x40 | -0x40 has its sign bit set. A flag of 0 yields 0. No branch is needed.
        return (flag | -flag) >>> 31;
    }

    /// <summary>
    /// The gradient's end stop: <paramref name="start"/> at weight zero, <paramref name="end"/>
    /// at weight one.
    /// </summary>
    public static Rgba EndStop(Rgba start, Rgba end, ReadOnlySpan<byte> seed) =>
        EndStop(start, end, Weight(seed));

    /// <summary>
    /// Overload for callers that already hold the weight.
    /// </summary>
    public static Rgba EndStop(Rgba start, Rgba end, int weight) => new(
        (byte)(start.R + ((end.R - start.R) * weight)),
        (byte)(start.G + ((end.G - start.G) * weight)),
        (byte)(start.B + ((end.B - start.B) * weight)),
        (byte)(start.A + ((end.A - start.A) * weight)));

    /// <summary>
    /// The store's configuration salt, shared by every build that reads the settings file.
    /// </summary>
    public static ReadOnlyMemory<byte> StoreSeed { get; } =
        "calsaza-store1"u8.ToArray();
}
