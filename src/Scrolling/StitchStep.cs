namespace CalsaZa.Core.Scrolling;

/// <summary>
/// The product decides; the scroller only obeys. The live app's ONLY stitching edge: one step
/// at a time, emit or not, and stop here.
/// </summary>
public readonly record struct StitchStep(bool Valid, int Dy, int Height, bool Capped,
    long EstimateTicks, bool Lost = false);
