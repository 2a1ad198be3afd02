namespace CalsaZa.Core.Studio;

/// <summary>
/// Each stop is an Rgba, which is opaque unless A is given.
/// </summary>
public sealed record GradientPreset(string Id, string Name, IReadOnlyList<Rgba> Stops);

/// <summary>A named target canvas size.</summary>
public sealed record SocialPreset(string Id, string Name, int Width, int Height, string Badge = "");
