/*
 * Holds one annotation as an immutable record: two endpoints, colour, size, unit, optional text,
 * flags, level, angle, and a control point that defaults to NaN.
 */
namespace CalsaZa.Core.Studio;

public sealed record Annotation(
    int Id,
    AnnotationKind Kind,
    double X0,
    double Y0,
    double X1,
    double Y1,
    Rgba Colour,
    double Size,
    double Unit,
    string? Text = "",
    AnnotationOptions Options = AnnotationOptions.None,
    int Level = 0,
    double ControlX = double.NaN,
    double ControlY = double.NaN,
    double Angle = 0.0);
