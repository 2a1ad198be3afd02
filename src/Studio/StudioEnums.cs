namespace CalsaZa.Core.Studio;

/// <summary>How an editable copy's image bytes are compressed.</summary>
public enum ProjectCompression : byte
{
    None = 0,
    Brotli = 1,
}

/// <summary>What fills the canvas behind the card.</summary>
public enum BackdropKind
{
    Gradient,
    Transparent,
}

/// <summary>The line drawn around the card.</summary>
public enum CardBorder
{
    None,
    Hairline,
    Cyan,
}

/// <summary>The canvas shape: fitted to the padding, a social preset, or a fixed ratio.</summary>
public enum AspectMode
{
    Auto,
    Preset,
    Ratio16x9,
    Ratio4x3,
    Ratio1x1,
}

/// <summary>Where the watermark sits on the canvas.</summary>
public enum WatermarkPosition
{
    BottomLeft,
}
