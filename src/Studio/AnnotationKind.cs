namespace CalsaZa.Core.Studio;

/// <summary>The shapes Studio draws over a capture.</summary>
public enum AnnotationKind
{
    Box,
    Arrow,
    Text,
    Badge,
    Spotlight,
    Loupe,
    Sticker,
}

/// <summary>How an annotation draws: fills and corners for shapes, arrow style, sticker flips.</summary>
[Flags]
public enum AnnotationOptions
{
    None = 0,
    Fill = 1,
    Rounded = 2,
    Grid = 4,
    Glow = 8,
    Straight = 16,
    HeadLine = 32,
    HeadDouble = 64,
    FlipX = 128,
    FlipY = 256,
}
