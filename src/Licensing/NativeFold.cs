namespace CalsaZa.Core.Licensing;

/// <summary>A fold of the 16-byte seed into the material words; false when it did not fold.</summary>
internal delegate bool NativeFold(ReadOnlySpan<byte> seed, Span<uint> words);
