/*
 * Result of one shift estimate: validity, integer and fractional shift, quality figures, and a
 * lost flag.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace CalsaZa.Core.Scrolling;

internal readonly record struct ShiftEstimate(
    bool Valid,
    int Dy,
    double SubDy,
    double Score,
    double Margin,
    bool Lost = false);
