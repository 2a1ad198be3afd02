/*
 * Holds an immutable triple: a vertical pixel offset, a pixel sigma and an alpha.
 */
namespace CalsaZa.Core.Studio;

public readonly record struct ShadowLayer(double OffsetYPx, double SigmaPx, double Alpha);
