/*
 * Bundles integer Lines, pixel Bounds and a LineHeight into one immutable record.
 */
using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Studio;

public sealed record TranslateBlock(
    IReadOnlyList<int> Lines,
    PixelRect Bounds,
    int LineHeight);
