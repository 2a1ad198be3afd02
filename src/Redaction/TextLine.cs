namespace CalsaZa.Core.Redaction;

/// <summary>One word as OCR read it, with its box in capture pixels.</summary>
public sealed record TextWord(string Text, PixelRect Box);

/// <summary>One line as OCR read it: its words in reading order.</summary>
public sealed record TextLine(IReadOnlyList<TextWord> Words);
