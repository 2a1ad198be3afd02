using System.Collections.Immutable;

namespace CalsaZa.Core.Studio;

/// <summary>
/// Stable export data for one committed Studio revision: the redacted bitmap plus its
/// annotations. Width and height match <paramref name="Bgra"/>'s in-memory rows.
/// </summary>
public sealed record RedactedImage(
    byte[] Bgra,
    int Width,
    int Height,
    double Dpi)
{
    /// <summary>
    /// This starts empty rather than default, so reading it when it was never set does not throw.
    /// </summary>
    public ImmutableArray<Annotation> Annotations { get; init; } = ImmutableArray<Annotation>.Empty;
}
