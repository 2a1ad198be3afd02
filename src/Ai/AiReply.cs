using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Ai;

// One reply from the AI service, normalised for every caller. Callers branch
// on Status rather than on which fields happen to be null.
public sealed record AiReply(
    AiStatus Status,
    IReadOnlyList<IReadOnlyList<string>>? Rows = null,
    string? Language = null, string? Code = null, string? Label = null,
    string? Pattern = null, string? Summary = null,
    IReadOnlyList<string>? Points = null, string? Text = null,
    int? CreditsCharged = null, int? CreditsLeft = null,
    IReadOnlyList<string>? Lines = null);

// A translate request body. Words and Lines ride with the body; they are
// computed from the source the body is built from.
public sealed record TranslateRequest(ReadOnlyMemory<byte> Body, int Words, IReadOnlyList<int> Lines);

// One word of the canvas text as OCR read it. First and Last are the
// indices its characters occupy in the joined string.
public sealed record CanonicalWord(
    string Text,
    PixelRect Box,
    int First,
    int Last,
    bool Hidden = false);

// One canonical line number with the words on it.
public sealed record CanonicalLine(int Line, IReadOnlyList<CanonicalWord> Words);

// A request body together with its word count and the canonical lines it
// was built from.
public sealed record RestoreChunk(
    ReadOnlyMemory<byte> Body,
    int Words,
    IReadOnlyList<CanonicalLine> Sent);
