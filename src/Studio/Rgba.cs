namespace CalsaZa.Core.Studio;

/// <summary>
/// RGBA colour used by Studio presets.
/// </summary>
public readonly record struct Rgba(byte R, byte G, byte B, byte A = 255);
