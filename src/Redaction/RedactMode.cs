namespace CalsaZa.Core.Redaction;

/// <summary>How a mark renders: opaque black, a mosaic, or a blur over a mosaic.</summary>
public enum RedactMode
{
    Solid,
    Mosaic,
    Blur,
}
