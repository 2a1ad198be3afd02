namespace CalsaZa.Core.Redaction;

/// <summary>
/// A piece of recognized text that is, or contains, a secret, once its lines are put together.
/// </summary>
/// <remarks>
/// Holds where the match is in the text, the kind of secret, a label and a box to mask.
/// </remarks>
public sealed record PiiMatch(PiiKind Kind, int Line, int FirstWord, int LastWord, string Label, PixelRect Box);
