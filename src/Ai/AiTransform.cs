using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CalsaZa.Core.Redaction;
using CalsaZa.Core.Settings;

namespace CalsaZa.Core.Ai;

/// <summary>Everything between OCR and the proxy except the network itself, so the exact same body is
/// measured, sent, and tested. Hidden words are only ever sent as <see cref="Hidden"/>.</summary>
public static class AiTransform
{
    /// <summary>Personal data and secrets never leave the device: a word that crosses the Redact area,
    /// is detected as personal data, or is already marked hidden, is sent as this placeholder.</summary>
    public const string Hidden = "[hidden]";

    /// <summary>
    /// Word bound of Summary's text form.
    /// </summary>
    public const int MaxSummaryWords = 16000;
    /// <summary>Maximum cell length.</summary>
    internal const int MaxCellCharacters = 256;
    /// <summary>Maximum code length (64 Ki characters).</summary>
    internal const int MaxCodeCharacters = 65536;
    /// <summary>Maximum label length.</summary>
    internal const int MaxLabelCharacters = 40;
    /// <summary>Maximum redaction pattern length.</summary>
    internal const int MaxPatternCharacters = 256;
    /// <summary>Maximum restored text per chunk.</summary>
    internal const int MaxRestoredCharacters = 65536;
    /// <summary>Maximum rows a table reply may carry, and maximum cells per row.</summary>
    internal const int MaxRows = 200, MaxColumns = 20;
    /// <summary>Maximum lines a translation may return, and maximum characters per translated line.</summary>
    internal const int MaxTranslatedLines = 4000, MaxTranslatedCharacters = 4096;
    /// <summary>Larger than a proxy reply because a BYOK provider sends the whole JSON document inline.</summary>
    public const int MaxByokReplyBytes = 1024 * 1024;
    /// <summary>Maximum length of a code reply's language name.</summary>
    internal const int MaxLanguageCharacters = 24;
    /// <summary>Hard bound on the identifiers read from a provider's model listing.</summary>
    public const int MaxModelIds = 1000;
    /// <summary>Hard bound on one model identifier copied from a provider's listing.</summary>
    public const int MaxModelIdCharacters = 200;
    /// <summary>Maximum request body size in bytes.</summary>
    public const int MaxBodyBytes = 131072;
    /// <summary>Maximum proxy reply size in bytes.</summary>
    public const int MaxReplyBytes = 262144;
    /// <summary>Characters of one piece's text.</summary>
    public const int MaxTokenCharacters = 64;
    /// <summary>Words one request may carry. Summary's text form allows <see cref="MaxSummaryWords"/>
    /// instead, and a longer Restore selection is split into chunks by <see cref="PlanRestore"/>.</summary>
    public const int MaxWords = 4000;
    /// <summary>A rule prompt's length in characters.</summary>
    public const int MaxPromptCharacters = 500;
    /// <summary>Summary's bounds: one overview of at most 1,200 characters and at most eight key
    /// points of at most 200 characters each.</summary>
    internal const int MaxSummaryCharacters = 1200, MaxPoints = 8, MaxPointCharacters = 200;
    /// <summary>Cells in one anchored row correspondence; past this the dynamic programme is skipped
    /// rather than stalling the UI thread on an unusually dense row.</summary>
    private const int MaxAnchorCells = 40_000;

    /// <summary>The operations' contract text, read from a resource embedded at build time.</summary>
    internal static ReadOnlyMemory<byte> OperationsFile => EmbeddedOperations.Value;

    private static readonly AiReply NoReply = new(AiStatus.Unavailable);

    private static readonly Lazy<byte[]> EmbeddedOperations = new(() =>
    {
        // Read once. The resource is expected to be embedded in this assembly.
        using var stream = typeof(AiTransform).Assembly.GetManifestResourceStream("ai_operations.json")!;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    });

    private static readonly JsonWriterOptions Compact = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    internal static string Name(AiOp op) => op switch
    {
        AiOp.Table => "table",
        AiOp.Code => "code",
        AiOp.Rule => "rule",
        AiOp.Summary => "summary",
        AiOp.Restore => "restore",
        AiOp.Translate => "translate",
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, null),
    };

    #region Word requests

    /// <summary>The request for an operation that carries words with their boxes (Table, Code, Summary,
    /// Restore): one array per line holding <c>[x, y, width, height, text]</c> entries. Hidden words are
    /// sent as <see cref="Hidden"/>, other words are cleaned and tiled into pieces of at most
    /// <see cref="MaxTokenCharacters"/>, and empty lines are omitted. Returns null when nothing is
    /// sendable, more than <see cref="MaxWords"/> pieces would be sent, or the body exceeds
    /// <see cref="MaxBodyBytes"/>.</summary>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public static ReadOnlyMemory<byte>? BuildRequest(
        AiOp op,
        IReadOnlyList<TextLine> lines,
        IReadOnlyList<PixelRect> hidden,
        IReadOnlyList<PiiMatch> matches) =>
        BuildRequest(op, Canonical(lines), hidden, matches);

    public static ReadOnlyMemory<byte>? BuildRequest(
        AiOp op,
        IReadOnlyList<CanonicalLine> lines,
        IReadOnlyList<PixelRect> hidden,
        IReadOnlyList<PiiMatch> matches)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(hidden);
        ArgumentNullException.ThrowIfNull(matches);
        // Rule and Translate bodies carry a prompt or a target, so they are built by their own
        // methods.
        if (op is not (AiOp.Table or AiOp.Code or AiOp.Summary or AiOp.Restore))
            throw new ArgumentOutOfRangeException(nameof(op), op, "A rule request is built from a prompt.");

        var body = new ArrayBufferWriter<byte>();
        var sent = 0;
        var pieces = new List<(string Text, PixelRect Box)>();
        using (var writer = new Utf8JsonWriter(body, Compact))
        {
            writer.WriteStartObject();
            writer.WriteString("op", Name(op));
            writer.WriteStartArray("lines");
            foreach (var line in lines)
            {
                var open = false;
                foreach (var word in line.Words)
                {
                    pieces.Clear();
                    if (IsHidden(line, word, hidden, matches)) pieces.Add((Hidden, word.Box));
                    else Tile(word.Text, word.Box, pieces);
                    foreach (var piece in pieces)
                    {
                        var text = piece.Text;
                        var box = piece.Box;
                        // Counts before writing, so an over-long request stops early. The writer
                        // is disposed on that return.
                        if (++sent > MaxWords) return null;
                        // Opens a line's array only once its first piece is written, so lines that
                        // yield no pieces are omitted.
                        if (!open) { writer.WriteStartArray(); open = true; }
                        writer.WriteStartArray();
                        // Negative coordinates are sent as 0.
                        writer.WriteNumberValue(Math.Max(0, box.X));
                        writer.WriteNumberValue(Math.Max(0, box.Y));
                        writer.WriteNumberValue(Math.Max(0, box.Width));
                        writer.WriteNumberValue(Math.Max(0, box.Height));
                        writer.WriteStringValue(text);
                        writer.WriteEndArray();
                    }
                }
                if (open) writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // Nothing sendable gives null as well, so an empty "lines" array is never sent.
        return sent == 0 || body.WrittenCount > MaxBodyBytes ? default(ReadOnlyMemory<byte>?) : body.WrittenMemory;
    }

    /// <summary>The selection's lines as canonical lines: words with empty text are dropped, each word
    /// keeps its own index as first and last word, and lines left without words are omitted.</summary>
    public static IReadOnlyList<CanonicalLine> Canonical(IReadOnlyList<TextLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var canonical = new List<CanonicalLine>(lines.Count);
        for (var index = 0; index < lines.Count; index++)
        {
            var words = new List<CanonicalWord>(lines[index].Words.Count);
            for (var word = 0; word < lines[index].Words.Count; word++)
            {
                var recognised = lines[index].Words[word];
                // Empty words are dropped, but the rest keep their index among the recognised
                // words, so PII matches by word index still line up.
                if (recognised.Text.Length > 0)
                    words.Add(new CanonicalWord(recognised.Text, recognised.Box, word, word, false));
            }
            // Keeps the original line index, because matches are keyed by it.
            if (words.Count > 0) canonical.Add(new CanonicalLine(index, words));
        }
        return canonical;
    }

    /// <summary>Whether a word must be withheld: it crosses the Redact area, is recognised as personal
    /// data, or is already marked hidden. Hidden words are sent as <see cref="Hidden"/>.</summary>
    public static bool IsHidden(
        CanonicalLine line, CanonicalWord word,
        IReadOnlyList<PixelRect> hidden, IReadOnlyList<PiiMatch> matches)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(word);
        // A word aligned from a hidden word stays hidden, whatever it now intersects.
        if (word.Hidden) return true;
        foreach (var red in hidden) if (red.Intersects(word.Box)) return true;
        foreach (var match in matches)
            if (match.Line == line.Line && match.FirstWord <= word.Last && match.LastWord >= word.First) return true;
        return false;
    }

    /// <summary>The shape's <c>text</c> field for the operations that carry a selection as running
    /// text (Summary, Code, Restore, Translate): the reading lines joined by newline. Returns null when
    /// the text is empty, exceeds the operation's word bound (<see cref="TextWordLimit"/>), or the body
    /// exceeds <see cref="MaxBodyBytes"/>. <paramref name="originX"/> is passed on to the line layout.</summary>
    public static ReadOnlyMemory<byte>? BuildTextRequest(
        AiOp op,
        IReadOnlyList<CanonicalLine> lines,
        IReadOnlyList<PixelRect> hidden,
        IReadOnlyList<PiiMatch> matches,
        int originX)
    {
        var limit = TextWordLimit(op);
        var text = string.Join('\n', TextLines(lines, hidden, matches, originX).Select(line => line.Text));
        var words = WordCount(text);
        // Counts the joined text, placeholders included, against the operation's own bound.
        if (words == 0 || words > limit) return null;

        var body = TextBody(op, text);
        return body.Length > MaxBodyBytes ? default(ReadOnlyMemory<byte>?) : body;
    }

    /// <summary>The word bound of an operation's text form.</summary>
    public static int TextWordLimit(AiOp op) => op switch
    {
        AiOp.Summary => MaxSummaryWords,
        AiOp.Code or AiOp.Restore or AiOp.Translate => MaxWords,
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, "Only Summary, Code, Restore and Translate have a text form."),
    };

    /// <summary>The translate request: the selection's reading lines without their leading spaces,
    /// and the target language. Null when the target is not a language tag, the text is empty or has
    /// more than <see cref="MaxWords"/> words, or the body exceeds <see cref="MaxBodyBytes"/>.</summary>
    public static TranslateRequest? BuildTranslateRequest(
        IReadOnlyList<CanonicalLine> lines,
        IReadOnlyList<PixelRect> hidden,
        IReadOnlyList<PiiMatch> matches,
        string target)
    {
        // A null target is treated as empty, which is not a language tag.
        if (!SettingsStore.IsLanguageTag(target ?? string.Empty)) return null;
        var rows = TextLines(lines, hidden, matches, 0);
        // Drops the layout's leading spaces, since only the text of each line is translated.
        var text = string.Join('\n', rows.Select(line => line.Text.TrimStart(' ')));
        var words = WordCount(text);
        if (words is > MaxWords or 0) return null;

        var body = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(body, Compact))
        {
            writer.WriteStartObject();
            writer.WriteString("op", Name(AiOp.Translate));
            writer.WriteString("text", text);
            writer.WriteString("target", target);
            writer.WriteEndObject();
        }
        return body.WrittenCount > MaxBodyBytes
            ? null
            : new TranslateRequest(body.WrittenSpan.ToArray(), words, [.. rows.Select(line => line.Line.Line)]);
    }

    /// <summary>A translate reply's lines, accepted only when there is one per sent line and each keeps
    /// exactly as many <see cref="Hidden"/> placeholders as its sent line; otherwise null.</summary>
    public static IReadOnlyList<string>? ReadTranslation(AiReply reply, TranslateRequest request)
    {
        // Split yields one more part than there are non-overlapping placeholders. "a [hidden] b"
        // gives 2 parts, so a count of 1.
        static int HiddenCount(string line) => line.Split(Hidden).Length - 1;

        ArgumentNullException.ThrowIfNull(reply);
        ArgumentNullException.ThrowIfNull(request);
        // The reply must have one line per sent line, or the indices below would not correspond.
        if (reply.Status != AiStatus.Ok || reply.Lines is not { } translated || translated.Count != request.Lines.Count)
            return null;

        using var document = JsonDocument.Parse(request.Body);
        // Reads the text back from the exact body that was sent, so placeholder counts are
        // compared with what the service saw.
        var sent = document.RootElement.GetProperty("text").GetString()!.Split('\n');
        for (var index = 0; index < translated.Count; index++)
            if (HiddenCount(translated[index]) != HiddenCount(sent[index])) return null;
        return translated;
    }

    /// <summary>The word count the operation's request bound applies to: a hidden word counts once, for
    /// Table every piece a word is tiled into counts, and for the other operations every word of the
    /// cleaned text counts.</summary>
    public static int RequestWords(
        AiOp op,
        IReadOnlyList<CanonicalLine> lines,
        IReadOnlyList<PixelRect> hidden,
        IReadOnlyList<PiiMatch> matches)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var count = 0;
        var pieces = new List<(string Text, PixelRect Box)>();
        foreach (var line in lines)
            foreach (var word in line.Words)
            {
                // A hidden word is sent as one placeholder, which is one piece and one word.
                if (IsHidden(line, word, hidden, matches)) { count++; continue; }
                if (op == AiOp.Table)
                {
                    pieces.Clear();
                    Tile(word.Text, word.Box, pieces);
                    count += pieces.Count;
                }
                else count += WordCount(Clean(word.Text, int.MaxValue));
            }
        return count;
    }

    /// <summary>Words in text the way the service counts them: separated by tab, line feed, carriage
    /// return or space, with no CJK pre-segmentation.</summary>
    public static int WordCount(ReadOnlySpan<char> text)
    {
        var count = 0;
        var inWord = false;
        foreach (var c in text)
        {
            // Only these four characters separate words. Other whitespace, such as a no-break
            // space, stays inside a word. Example: "a  b\n" counts 2.
            var space = c is '\t' or '\n' or '\r' or ' ';
            if (!space && !inWord) count++;
            inWord = !space;
        }
        return count;
    }

    /// <summary>The selection's reading text divided into chunks within every bound at once
    /// (<see cref="MaxWords"/> words, <see cref="MaxRestoredCharacters"/> characters, and
    /// <see cref="MaxBodyBytes"/>, measured after escaping). Lines stay whole and in order so chunk
    /// replies can be joined. Null when there are no lines or one line alone exceeds a bound.</summary>
    public static IReadOnlyList<RestoreChunk>? PlanRestore(
        IReadOnlyList<CanonicalLine> lines, IReadOnlyList<PixelRect> hidden,
        IReadOnlyList<PiiMatch> matches, int originX)
    {
        var rows = TextLines(lines, hidden, matches, originX);
        if (rows.Count == 0) return null;
        // The bytes of {"op":"restore","text":""}. Each chunk's size is this overhead plus the
        // escaped text.
        var overhead = TextBody(AiOp.Restore, string.Empty).Length;
        var chunks = new List<RestoreChunk>();
        var texts = new List<string>(); var sent = new List<CanonicalLine>();
        var words = 0; var characters = 0; var bytes = overhead;
        void Flush()
        {
            chunks.Add(new RestoreChunk(TextBody(AiOp.Restore, string.Join('\n', texts)), words, sent.ToArray()));
            texts.Clear(); sent.Clear(); bytes = overhead; characters = 0; words = 0;
        }
        foreach (var (text, row) in rows)
        {
            var lineWords = WordCount(text); var escaped = EscapedLength(text);
            // A line is never split, so a line that breaks a bound even in a chunk of its own
            // makes the whole plan impossible.
            if (lineWords > MaxWords || text.Length > MaxRestoredCharacters || overhead + escaped > MaxBodyBytes) return null;
            // Starts a new chunk before adding a line that would push any of the three bounds
            // over. The `texts.Count > 0` guard means a chunk never stays empty.
            if (texts.Count > 0 && (words + lineWords > MaxWords || characters + 1 + text.Length > MaxRestoredCharacters ||
                                    bytes + 2 + escaped > MaxBodyBytes)) Flush();
            var joiner = texts.Count > 0 ? 1 : 0;
            texts.Add(text); sent.Add(row);
            // The newline between lines counts as one character, but as two bytes in the body
            // because JSON writes it as \n. Example: after lines of 10 and 5 escaped bytes, bytes
            // = overhead + 10 + 2 + 5.
            words += lineWords; characters += joiner + text.Length; bytes += 2 * joiner + escaped;
        }
        Flush();
        return chunks;
    }

    /// <summary>What a plan costs in credits: the sum of each chunk's <see cref="CostOf(int)"/>.</summary>
    public static int CostOf(IReadOnlyList<RestoreChunk> chunks)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        var total = 0;
        foreach (var chunk in chunks) total += CostOf(chunk.Words);
        return total;
    }

    /// <summary>Re-joins a chunk's restored text with its words' own coordinates, row by row. When the row
    /// count differs the sent lines are returned unchanged; the flag says whether any row had to keep its
    /// sent words.</summary>
    public static (IReadOnlyList<CanonicalLine> Lines, bool Aligned) AlignRestored(RestoreChunk chunk, string text)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        ArgumentNullException.ThrowIfNull(text);
        // Accepts CRLF, CR or LF line ends. Trailing newlines are dropped so they do not add rows.
        var rows = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
        // With a different row count, no row can be paired, so every row keeps its sent words and
        // the flag is true.
        if (rows.Length != chunk.Sent.Count)
            return (chunk.Sent, true);
        var aligned = new CanonicalLine[rows.Length]; var preserved = false;
        for (var index = 0; index < rows.Length; index++)
        {
            var line = AlignLine(chunk.Sent[index], rows[index]);
            // A null row means its placeholders did not match, so that row keeps its sent words
            // and the flag becomes true.
            preserved |= line is null; aligned[index] = line ?? chunk.Sent[index];
        }
        return (aligned, preserved);
    }

    /// <summary>The rule request for a prompt, cleaned and trimmed; null when it is empty or longer than
    /// <see cref="MaxPromptCharacters"/>.</summary>
    public static ReadOnlyMemory<byte>? BuildRuleRequest(string prompt)
    {
        // The length is checked after cleaning and trimming, so removed control characters and
        // outer spaces do not count.
        var request = Clean(prompt ?? string.Empty, int.MaxValue).Trim();
        if (request.Length is > MaxPromptCharacters or 0) return null;
        var body = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(body, Compact))
        {
            writer.WriteStartObject();
            writer.WriteString("op", Name(AiOp.Rule));
            writer.WriteString("prompt", request);
            writer.WriteEndObject();
        }
        return body.WrittenMemory;
    }

    #endregion

    #region Replies
    /// <summary>A service reply in the app's protocol. Statuses are fixed: an unknown one is unavailable and
    /// changes nothing.</summary>
    public static AiReply ReadReply(AiOp op, int httpStatus, ReadOnlySpan<byte> body) => Read(op, httpStatus, body, envelope: false);

    /// <summary>A service reply wrapped in an envelope that also carries the credits charged and left.</summary>
    public static AiReply ReadEnvelope(AiOp op, int httpStatus, ReadOnlySpan<byte> body) => Read(op, httpStatus, body, envelope: true);

    /// <summary>What one service operation costs in credits: three above 2,000 words, two above 500,
    /// otherwise one.</summary>
    public static int CostOf(int words) =>
        words > 500 ? (words > 2000 ? 3 : 2) : 1;

    private static AiReply Read(AiOp op, int httpStatus, ReadOnlySpan<byte> body, bool envelope)
    {
        // A status not listed here is read as Unavailable.
        var status = httpStatus switch
        {
            200 => AiStatus.Ok,
            400 => AiStatus.BadRequest,
            401 => AiStatus.ProRequired,
            402 => AiStatus.NoCredits,
            413 => AiStatus.TooLarge,
            422 => AiStatus.Refused,
            429 => AiStatus.RateLimited,
            _ => AiStatus.Unavailable,
        };
        if (status != AiStatus.Ok) return new AiReply(status);
        // The size is checked before parsing, so an oversized reply is never parsed.
        if (body.Length > MaxReplyBytes) return NoReply;

        try
        {
            // The span is copied because the document keeps a reference to the memory it parses.
            using var document = JsonDocument.Parse(body.ToArray());
            var root = document.RootElement;
            if (!envelope) return ReadOperation(op, root);

            // The envelope must hold exactly status "ok", body, credits_deducted from 1 to 3 (the
            // range CostOf yields) and a non-negative credits_remaining. Anything else is ignored
            // whole.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 4 ||
                !root.TryGetProperty("status", out var envelopeStatus) || envelopeStatus.ValueKind != JsonValueKind.String ||
                envelopeStatus.GetString() != "ok" || !root.TryGetProperty("body", out var content) ||
                !root.TryGetProperty("credits_deducted", out var charged) ||
                charged.ValueKind != JsonValueKind.Number || !charged.TryGetInt32(out var cost) ||
                cost is < 1 or > 3 ||
                !root.TryGetProperty("credits_remaining", out var left) ||
                left.ValueKind != JsonValueKind.Number || !left.TryGetInt32(out var remaining) || remaining < 0)
                return NoReply;
            var reply = ReadOperation(op, content);
            // Credits are attached only to an accepted body. A well-formed envelope around a bad
            // body still gives no reply.
            return reply.Status == AiStatus.Ok
                ? reply with { CreditsCharged = cost, CreditsLeft = remaining }
                : NoReply;
        }
        catch (Exception) { return NoReply; }
    }

    private static AiReply ReadOperation(AiOp op, JsonElement root)
    {
        switch (op)
        {
            case AiOp.Table:
                return ReadTable(root);

            case AiOp.Code:
                return Pair(root, "language", MaxLanguageCharacters, "code", MaxCodeCharacters) is { } code
                    ? new AiReply(AiStatus.Ok, Language: code.First, Code: code.Second)
                    : NoReply;

            case AiOp.Rule:
                return Pair(root, "label", MaxLabelCharacters, "pattern", MaxPatternCharacters) is { } rule
                    ? new AiReply(AiStatus.Ok, Label: rule.First, Pattern: rule.Second)
                    : NoReply;

            case AiOp.Summary:
                return ReadSummary(root);

            case AiOp.Restore:
                // Exactly one property, text, within MaxRestoredCharacters.
                return root.ValueKind == JsonValueKind.Object && root.EnumerateObject().Count() == 1 &&
                    root.TryGetProperty("text", out var restored) && restored.ValueKind == JsonValueKind.String &&
                    restored.GetString() is { Length: <= MaxRestoredCharacters } restoredText
                        ? new AiReply(AiStatus.Ok, Text: restoredText)
                        : NoReply;

            case AiOp.Translate:
                return ReadTranslated(root);

            default:
                return NoReply;
        }
    }

    private static AiReply ReadTranslated(JsonElement root)
    {
        // Exactly one property, lines. Its length is checked before anything is copied.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 1 ||
            !root.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array ||
            lines.GetArrayLength() > MaxTranslatedLines)
            return NoReply;
        var translated = new List<string>(lines.GetArrayLength());
        foreach (var line in lines.EnumerateArray())
        {
            if (line.ValueKind != JsonValueKind.String || line.GetString() is not { Length: <= MaxTranslatedCharacters } text)
                return NoReply;
            translated.Add(text);
        }
        return new AiReply(AiStatus.Ok, Lines: translated);
    }

    private static AiReply ReadSummary(JsonElement root)
    {
        // Exactly {summary, points}. A shape that does not match is never rendered as a partial summary.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2 ||
            !root.TryGetProperty("summary", out var overview) || overview.ValueKind != JsonValueKind.String ||
            overview.GetString() is not { Length: <= MaxSummaryCharacters } summary ||
            !root.TryGetProperty("points", out var pointsElement) || pointsElement.ValueKind != JsonValueKind.Array ||
            pointsElement.GetArrayLength() > MaxPoints)
            return NoReply;
        var points = new List<string>();
        foreach (var point in pointsElement.EnumerateArray())
        {
            if (point.ValueKind != JsonValueKind.String || point.GetString() is not { Length: <= MaxPointCharacters } text)
                return NoReply;
            points.Add(text);
        }
        return new AiReply(AiStatus.Ok, Summary: summary, Points: points);
    }

    /// <summary>The table as TSV: cell text whose first character could act as a spreadsheet formula is made
    /// literal with one leading quote, and each run of tabs and line breaks inside a cell becomes one space.
    /// Rows end with CRLF.</summary>
    public static string ToTsv(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var table = new StringBuilder();
        foreach (var row in rows)
        {
            for (var column = 0; column < row.Count; column++)
            {
                var cell = row[column];
                if (column > 0) table.Append('\t');
                // A leading '+', '-', '=' or '@' gets one apostrophe, so spreadsheets read the
                // cell as text.
                if (cell.Length > 0 && cell[0] is '+' or '-' or '=' or '@')
                    table.Append('\'');
                var spaced = false;
                foreach (var c in cell)
                {
                    var isBreak = c is '\t' or '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029';
                    if (!isBreak) table.Append(c);
                    else if (!spaced) table.Append(' ');
                    // Tracks whether the previous character was a break, so a run of breaks
                    // becomes a single space.
                    spaced = isBreak;
                }
            }
            table.Append("\r\n");
        }
        return table.ToString();
    }

    /// <summary>The same table as a GitHub pipe table: the first row is the header, followed by the
    /// separator; rows shorter than the widest row are padded with empty cells, pipes are escaped, and line
    /// breaks become spaces. Every line ends with CRLF.</summary>
    public static string ToMarkdown(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // An empty table has no columns and produces an empty string.
        var columns = rows.Count == 0 ? 0 : rows.Max(row => row.Count);
        var cells = rows.Select(row => Enumerable.Range(0, columns)
            .Select(i => i < row.Count ? MarkdownCell(row[i]) : string.Empty).ToArray()).ToList();
        // Each column is at least three wide, since the separator row needs three dashes.
        var widths = Enumerable.Range(0, columns).Select(i => Math.Max(3, cells.Max(row => row[i].Length))).ToArray();
        var text = new StringBuilder();
        for (var row = 0; row < cells.Count; row++)
        {
            text.Append("| ").AppendJoin(" | ", cells[row].Select((cell, i) => cell.PadRight(widths[i]))).Append(" |\r\n");
            // The separator follows the first row, which becomes the header.
            if (row == 0) text.Append("| ").AppendJoin(" | ", widths.Select(width => new string('-', width))).Append(" |\r\n");
        }
        return text.ToString();
    }

    /// <summary>Whether a word, given by its box, line and index, crosses the Redact area or lies within a
    /// personal data match.</summary>
    internal static bool IsHidden(PixelRect box, int line, int index, IReadOnlyList<PixelRect> hidden, IReadOnlyList<PiiMatch> matches)
    {
        foreach (var red in hidden) if (red.Intersects(box)) return true;
        foreach (var match in matches)
            if (match.Line == line && index >= match.FirstWord && index <= match.LastWord) return true;
        return false;
    }

    private static string MarkdownCell(string cell)
    {
        var text = new StringBuilder(cell.Length); var spaced = false;
        foreach (var c in cell)
        {
            var isBreak = c is '\t' or '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029';
            // A pipe is preceded by a backslash so it does not end the cell.
            if (!isBreak) text.Append(c == '|' ? "\\" : string.Empty).Append(c);
            else if (!spaced) text.Append(' ');
            spaced = isBreak;
        }
        return text.ToString();
    }

    #endregion

    #region Words and the body

    /// <summary>The cleaned word: control characters and lone surrogates removed, truncated to whole
    /// characters, never splitting a surrogate pair. Every request builder cleans through here before
    /// writing a word.</summary>
    private static string Clean(string text, int max)
    {
        var buffer = new StringBuilder(Math.Min(text.Length, max));
        for (var index = 0; index < text.Length && buffer.Length < max; index++)
        {
            var c = text[index];
            // A surrogate pair is kept whole or, if it does not fit, ends the copy, so truncation
            // never splits it.
            if (char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                if (buffer.Length + 2 > max) break;
                buffer.Append(c).Append(text[++index]);
            }
            else if (!char.IsControl(c) && !char.IsSurrogate(c)) buffer.Append(c);
        }
        return buffer.ToString();
    }

    /// <summary>Cleans a word into pieces of at most <see cref="MaxTokenCharacters"/>. A longer word holding
    /// CJK text is cut only where a grapheme cluster ends and each piece gets its share of the width in
    /// proportion to its clusters; any other longer word is truncated.</summary>
    private static void Tile(string word, PixelRect box, List<(string Text, PixelRect Box)> into)
    {
        var text = Clean(word, int.MaxValue);
        // A word within the bound, or without CJK text, becomes at most one piece. A longer
        // non-CJK word is truncated.
        if (text.Length <= MaxTokenCharacters || !OcrText.HoldsCjk(text))
        {
            text = text.Length <= MaxTokenCharacters ? text : Clean(text, MaxTokenCharacters);
            if (text.Length > 0) into.Add((text, box));
            return;
        }
        // The start index of each text element, so cuts fall only between grapheme clusters.
        var boundaries = StringInfo.ParseCombiningCharacters(text);
        var total = boundaries.Length;
        var start = 0;
        while (start < total)
        {
            var end = start;
            while (end < total && (end + 1 < total ? boundaries[end + 1] : text.Length) - boundaries[start] <= MaxTokenCharacters) end++;
            // A single cluster is longer than MaxTokenCharacters.
            if (end == start) end = start + 1; // a single cluster is longer than MaxTokenCharacters
            var endAt = end < total ? boundaries[end] : text.Length;
            // Each piece gets a share of the width in proportion to its cluster count. The product
            // is taken in long so a wide box times many clusters cannot overflow. Example: width
            // 100 and 3 clusters, with a piece of clusters 0..2, gives left X+0 and right X+66.
            var left = box.X + (int)((long)box.Width * start / total);
            // The last piece always ends at box.Right, so rounding down never leaves the word's
            // right edge uncovered.
            var right = end == total ? box.Right : box.X + (int)((long)box.Width * end / total);
            var piece = text[boundaries[start]..endAt];
            // A piece is never narrower than one pixel, even when rounding gives it zero width. A
            // single cluster that is longer than the bound is truncated here.
            into.Add((piece.Length <= MaxTokenCharacters ? piece : Clean(piece, MaxTokenCharacters), new PixelRect(left, box.Y, Math.Max(1, right - left), box.Height)));
            start = end;
        }
    }

    /// <summary>The reading lines a text operation sends: each canonical line's surviving words laid out by
    /// <see cref="OcrText.Layout"/>, hidden words written as <see cref="Hidden"/>, normalised to form C, and
    /// each paired with the line as sent.</summary>
    private static List<(string Text, CanonicalLine Line)> TextLines(
        IReadOnlyList<CanonicalLine> lines, IReadOnlyList<PixelRect> hidden,
        IReadOnlyList<PiiMatch> matches, int originX)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(hidden);
        ArgumentNullException.ThrowIfNull(matches);
        var sent = new CanonicalLine[lines.Count];
        var positioned = new TextLine[lines.Count];
        // A hidden word keeps its original text for the layout and is written as the placeholder; a word
        // whose cleaning empties it is not sent.
        for (var index = 0; index < lines.Count; index++)
        {
            var words = new List<CanonicalWord>(lines[index].Words.Count);
            var cleaned = new List<TextWord>(lines[index].Words.Count);
            foreach (var word in lines[index].Words)
            {
                var hid = IsHidden(lines[index], word, hidden, matches);
                var text = Clean(word.Text, int.MaxValue);
                // A hidden word is kept even when cleaning empties it, so its placeholder is still
                // sent.
                if (!hid && text.Length == 0) continue;
                words.Add(word with { Hidden = hid });
                cleaned.Add(new TextWord(hid ? word.Text : text, word.Box));
            }
            // Kept at the input index, because the layout refers back to lines by that index.
            sent[index] = lines[index] with { Words = words };
            positioned[index] = new TextLine(cleaned);
        }

        // Each hidden word is replaced by the placeholder at its own position in the line.
        return OcrText.Layout(
                positioned,
                (_, line, index) => sent[line].Words[index].Hidden,
                _ => Hidden,
                originX)
            .Select(line => (line.Text.Normalize(NormalizationForm.FormC), sent[line.Line]))
            .ToList();
    }

    /// <summary>One compact UTF-8 request body for a text operation.</summary>
    private static byte[] TextBody(AiOp op, string text)
    {
        var body = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(body, Compact))
        {
            writer.WriteStartObject();
            writer.WriteString("op", Name(op));
            writer.WriteString("text", text);
            writer.WriteEndObject();
        }
        return body.WrittenSpan.ToArray();
    }

    /// <summary>The UTF-8 length of the JSON string <paramref name="text"/> would occupy when written,
    /// without its quotes.</summary>
    private static int EscapedLength(string text)
    {
        var body = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(body, Compact))
            writer.WriteStringValue(text);
        // Subtracts the two quote bytes. The length comes from the same writer options the bodies
        // use, so it matches the bytes actually sent.
        return body.WrittenCount - 2;
    }

    /// <summary>Distributes one restored line's words over its sent words. The hidden words must match in
    /// number and keep their own coordinates; the words between them are mapped segment by segment. Null
    /// when the hidden words do not match.</summary>
    private static CanonicalLine? AlignLine(CanonicalLine sent, string restored)
    {
        var tokens = restored.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var original = sent.Words;
        // Placeholders have to match hidden words in number, or segments would pair the wrong text
        // with the wrong boxes.
        if (original.Count((word) => word.Hidden) != tokens.Count((token) => token == Hidden)) return null;

        // Alternates two steps: map the visible words before the next hidden word, then emit that
        // hidden word. It ends after the segment that follows the last hidden word.
        var words = new List<CanonicalWord>(tokens.Length); var next = 0; var token = 0;
        while (true)
        {
            var beforeHidden = new List<CanonicalWord>(); var beforeTokens = new List<string>();
            while (next < original.Count && !original[next].Hidden) beforeHidden.Add(original[next++]);
            while (token < tokens.Length && tokens[token] != Hidden) beforeTokens.Add(tokens[token++]);
            MapSegment(beforeHidden, beforeTokens, words);
            if (next >= original.Count) break;
            // Adds the hidden sent word itself, with its own box and indices, and skips the
            // matching placeholder token.
            words.Add(original[next]); next++; token++;
        }
        return sent with { Words = words };
    }

    private static void MapSegment(
        List<CanonicalWord> words, List<string> tokens, List<CanonicalWord> into)
    {
        // When the counts are equal, the words pair one to one. Otherwise the matching folded
        // words anchor the mapping, and the gaps between anchors are spread by length.
        var anchors = words.Count == tokens.Count
            ? Enumerable.Range(0, words.Count).Select(k => (k, k)).ToList()
            : Anchors(words, tokens);
        // A sentinel past both ends, so the trailing gap after the last real anchor is mapped too.
        // It is never added as a word itself.
        anchors.Add((words.Count, tokens.Count));
        var oldIndex = 0; var tokenIndex = 0;
        foreach (var (oldAnchor, tokenAnchor) in anchors)
        {
            // The box that tokens without any sent word of their own borrow: the word before the
            // gap, or failing that the anchor after it.
            var neighbour = oldIndex > 0 ? words[oldIndex - 1] : oldAnchor < words.Count ? words[oldAnchor] : null;
            MapGap(words.GetRange(oldIndex, oldAnchor - oldIndex), tokens.GetRange(tokenIndex, tokenAnchor - tokenIndex), neighbour, into);
            if (oldAnchor < words.Count) into.Add(Cover(tokens[tokenAnchor], words, oldAnchor, oldAnchor));
            oldIndex = oldAnchor + 1; tokenIndex = tokenAnchor + 1;
        }
    }

    private static void MapGap(
        List<CanonicalWord> words, List<string> tokens,
        CanonicalWord? neighbour, List<CanonicalWord> into)
    {
        if (tokens.Count == 0) return;
        if (words.Count == 0)
        {
            // Tokens with no sent word of their own take the neighbour's box and index range.
            if (neighbour is not null)
                foreach (var token in tokens)
                    into.Add(new CanonicalWord(token, neighbour.Box, neighbour.First, neighbour.Last, false));
            return;
        }
        if (words.Count == tokens.Count)
        {
            for (var index = 0; index < tokens.Count; index++) into.Add(Cover(tokens[index], words, index, index));
            return;
        }

        // Each word weighs its text elements plus one for the separating space, so even a
        // one-character word has some weight. Example: "ab" and "cde" weigh 3 and 4, so they span
        // 0..3/7 and 3/7..1.
        var measure = words.Select(word => new StringInfo(word.Text).LengthInTextElements + 1).ToArray();
        var target = tokens.Select(token => new StringInfo(token).LengthInTextElements + 1).ToArray();
        var oldTotal = measure.Sum(); var newTotal = target.Sum();
        var starts = new double[words.Count]; var ends = new double[words.Count];
        var measured = 0;
        for (var index = 0; index < words.Count; index++)
        {
            starts[index] = (double)measured / oldTotal;
            ends[index] = starts[index] + (double)measure[index] / oldTotal;
            measured += measure[index];
        }
        var position = 0;
        for (var index = 0; index < tokens.Count; index++)
        {
            var start = (double)position / newTotal;
            var end = (double)(position + target[index]) / newTotal;
            var center = (start + end) / 2;
            position += target[index];
            // A token covers the sent word containing its centre and every sent word its interval overlaps.
            var containing = Math.Max(0, Array.FindIndex(ends, end => end > center));
            var overlapStart = Array.FindIndex(ends, end => end > start + 1e-9);
            var overlapEnd = Array.FindLastIndex(starts, start => start < end - 1e-9);
            into.Add(Cover(
                tokens[index], words,
                Math.Min(overlapStart < 0 ? containing : overlapStart, containing),
                Math.Max(overlapEnd, containing)));
        }
    }

    private static CanonicalWord Cover(string token, List<CanonicalWord> words, int first, int last)
    {
        var box = words[first].Box; var start = words[first].First; var end = words[first].Last;
        for (var index = first + 1; index <= last; index++)
        {
            box = box.Union(words[index].Box);
            start = Math.Min(start, words[index].First);
            end = Math.Max(end, words[index].Last);
        }
        return new CanonicalWord(token, box, start, end, false);
    }

    /// <summary>Longest common subsequence of a line's folded sent words and returned tokens, as pairs of
    /// indices; empty when either side is empty or the table would exceed <see cref="MaxAnchorCells"/>.</summary>
    private static List<(int Old, int Token)> Anchors(List<CanonicalWord> words, List<string> tokens)
    {
        var anchors = new List<(int Old, int Token)>();
        var oldCount = words.Count; var tokenCount = tokens.Count;
        // Skips the table when either side is empty or the cell count is over the cap. The product
        // is taken in long so it cannot overflow.
        if ((long)oldCount * tokenCount > MaxAnchorCells || oldCount == 0 || tokenCount == 0) return anchors;
        var old = words.Select(word => AnchorFold(word.Text)).ToArray();
        var token = tokens.Select(AnchorFold).ToArray();
        var common = new int[oldCount + 1, tokenCount + 1];
        // Fills a suffix LCS table: common[a, b] is the LCS length of old[a..] and token[b..].
        // Words that fold to empty never match, so a punctuation-only word never becomes an
        // anchor.
        for (var a = oldCount - 1; a >= 0; a--)
            for (var b = tokenCount - 1; b >= 0; b--)
                common[a, b] = old[a].Length > 0 && old[a] == token[b]
                    ? common[a + 1, b + 1] + 1 : Math.Max(common[a + 1, b], common[a, b + 1]);
        int i = 0, j = 0;
        while (i < oldCount && j < tokenCount)
        {
            if (old[i].Length > 0 && old[i] == token[j]) { anchors.Add((i, j)); i++; j++; continue; }
            // On a tie, the sent-word side advances.
            if (common[i + 1, j] >= common[i, j + 1]) i++; else j++;
        }
        return anchors;
    }

    private static string AnchorFold(string text)
    {
        var folded = OcrText.Fold(text);
        var start = 0;
        // Trims leading and trailing runes that are neither letters nor numbers, so "word," and
        // "word" fold alike. Scanning stops at the first sequence that does not decode.
        while (start < folded.Length && Rune.DecodeFromUtf16(folded.AsSpan(start), out var scanned, out var units) == OperationStatus.Done
               && !Rune.IsLetter(scanned) && !Rune.IsNumber(scanned)) start += units;
        var end = folded.Length;
        while (end > start && Rune.DecodeLastFromUtf16(folded.AsSpan(start, end - start), out var scanned, out var units) == OperationStatus.Done
               && !Rune.IsLetter(scanned) && !Rune.IsNumber(scanned)) end -= units;
        return folded[start..end];
    }

    #endregion

    #region Structured replies

    private static AiReply ReadTable(JsonElement root)
    {
        // Exactly one property: {rows: up to 200 arrays of up to 20 strings each}.
        if (root.ValueKind != JsonValueKind.Object) return NoReply;
        JsonElement? property = null;
        foreach (var candidate in root.EnumerateObject())
        {
            // A second property, any name other than "rows", or a non-array value rejects the
            // whole reply.
            if (property is not null || !candidate.NameEquals("rows") || candidate.Value.ValueKind != JsonValueKind.Array) return NoReply;
            property = candidate.Value;
        }
        if (property is not { } rows || rows.GetArrayLength() > MaxRows) return NoReply; // including a missing "rows"

        var result = new List<IReadOnlyList<string>>();
        foreach (var row in rows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() > MaxColumns) return NoReply;
            var cells = new List<string>();
            foreach (var cell in row.EnumerateArray())
            {
                if (cell.ValueKind != JsonValueKind.String || cell.GetString() is not { Length: <= MaxCellCharacters } text)
                    return NoReply;
                cells.Add(text);
            }
            result.Add(cells);
        }

        return new AiReply(AiStatus.Ok, Rows: result);
    }

    /// <summary>The shared two-string shape: an object of at most two string properties holding
    /// <paramref name="first"/> and <paramref name="second"/> within their bounds — Rule's label and
    /// pattern, Code's language and code.</summary>
    private static (string First, string Second)? Pair(
        JsonElement root, string first, int firstMax, string second, int secondMax)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        string? firstText = null, secondText = null;
        var count = 0;
        foreach (var property in root.EnumerateObject())
        {
            // At most two properties, all strings. An unrelated name still uses up one of the two,
            // which leaves a required one null.
            if (++count > 2 || property.Value.ValueKind != JsonValueKind.String) return null;
            if (property.NameEquals(first)) firstText = property.Value.GetString();
            else if (property.NameEquals(second)) secondText = property.Value.GetString();
        }
        return firstText is null || secondText is null || firstText.Length > firstMax ||
            secondText.Length > secondMax
            ? null
            : (firstText, secondText);
    }
    #endregion

    #region Bring your own key
    // A provider's structured output is advisory, not a guarantee, so the reply's JSON is read through
    // the same ReadOperation the proxy's reply uses.

    /// <summary>One BYOK request already on its chosen provider's own wire format: the provider's
    /// endpoint path (relative to its base URL) and its own JSON request body, ready to POST as-is.</summary>
    public static (string Path, byte[] Body) ByokRequest(ByokConfig config, AiOp op, ReadOnlySpan<byte> request)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The manifest is parsed from the embedded bytes on every call.
        using var manifest = JsonDocument.Parse(OperationsFile);
        var operation = manifest.RootElement.GetProperty(Name(op));
        var system = operation.GetProperty("system").GetString()!;
        var maxTokens = operation.GetProperty("maxTokens").GetInt32();
        var properties = operation.GetProperty("schema");
        // The app-protocol request body becomes the user message text verbatim.
        var userText = Encoding.UTF8.GetString(request);

        var body = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(body, Compact))
        {
            // Every listed property is required and no others are allowed, which strict schema
            // output expects.
            void Schema()
            {
                writer.WriteStartObject();
                writer.WriteString("type", "object");
                writer.WritePropertyName("properties");
                properties.WriteTo(writer);
                writer.WriteStartArray("required");
                foreach (var property in properties.EnumerateObject())
                    writer.WriteStringValue(property.Name);
                writer.WriteEndArray();
                writer.WriteBoolean("additionalProperties", false);
                writer.WriteEndObject();
            }

            writer.WriteStartObject();
            writer.WriteString("model", config.Model);
            writer.WriteNumber("max_tokens", maxTokens);
            // The Anthropic form takes the system prompt at the top level and the schema under
            // output_config. The other form sends the system prompt as a message and the schema
            // under response_format.
            if (config.Protocol is ByokProtocol.Anthropic)
            {
                writer.WriteString("system", system);
                writer.WriteStartArray("messages");
                writer.WriteStartObject();
                writer.WriteString("role", "user");
                writer.WriteString("content", userText);
                writer.WriteEndObject();
                writer.WriteEndArray();
                writer.WriteStartObject("output_config");
                writer.WriteStartObject("format");
                writer.WriteString("type", "json_schema");
                writer.WritePropertyName("schema");
                Schema();
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteStartArray("messages");
                foreach (var (role, text) in new[] { ("system", system), ("user", userText) })
                {
                    writer.WriteStartObject();
                    writer.WriteString("role", role);
                    writer.WriteString("content", text);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteStartObject("response_format");
                writer.WriteString("type", "json_schema");
                writer.WriteStartObject("json_schema");
                writer.WriteString("name", Name(op));
                writer.WritePropertyName("schema");
                Schema();
                writer.WriteBoolean("strict", true);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }

        // Paths are relative to the provider's base URL.
        return ((config.Protocol is ByokProtocol.Anthropic ? "messages" : "chat/completions"), body.WrittenSpan.ToArray());
    }

    /// <summary>A BYOK provider's reply in the same protocol as <see cref="ReadReply"/>.</summary>
    public static AiReply ReadByokReply(AiOp op, ByokProtocol protocol, int httpStatus, ReadOnlySpan<byte> body)
    {
        switch (httpStatus)
        {
            case 200:
                break;

            // Both statuses mean the key itself was refused.
            case 401 or 403:
                return new AiReply(AiStatus.KeyRejected);

            case 429:
                return new AiReply(AiStatus.RateLimited);

            default:
                return new AiReply(AiStatus.Unavailable);
        }

        // The size is checked before parsing.
        if (body.Length > MaxByokReplyBytes) return NoReply;

        try
        {
            using var document = JsonDocument.Parse(body.ToArray());
            var root = document.RootElement;
            string? json = null;
            if (protocol is ByokProtocol.Anthropic)
            {
                // A missing stop_reason throws and is caught as no reply.
                switch (root.GetProperty("stop_reason").GetString())
                {
                    case "refusal": return new AiReply(AiStatus.Refused);
                    case "max_tokens": return new AiReply(AiStatus.TooLarge);
                    case "end_turn": // accepted; any other or missing value is never guessed
                        // Only the first text block is read.
                        var block = root.GetProperty("content").EnumerateArray().FirstOrDefault(block =>
                            block.ValueKind == JsonValueKind.Object && block.TryGetProperty("type", out var type) && type.ValueEquals("text"));
                        json = block.ValueKind == JsonValueKind.Object ? block.GetProperty("text").GetString() : null;
                        break;
                }
            }
            else
            {
                var choice = root.GetProperty("choices")[0];
                var message = choice.GetProperty("message");
                // A non-null refusal takes precedence over finish_reason.
                if (message.TryGetProperty("refusal", out var refusal) && refusal.ValueKind != JsonValueKind.Null)
                    return new AiReply(AiStatus.Refused);
                switch (choice.GetProperty("finish_reason").GetString())
                {
                    case "content_filter": return new AiReply(AiStatus.Refused);
                    case "length": return new AiReply(AiStatus.TooLarge);
                    case "stop": // accepted
                        json = message.GetProperty("content").GetString();
                        break;
                }
            }

            if (json is null) return NoReply;
            // The model's text must itself parse as JSON. A failure is caught as no reply.
            using var inner = JsonDocument.Parse(json);
            return ReadOperation(op, inner.RootElement);
        }
        catch (Exception)
        {
            return NoReply;
        }
    }

    /// <summary>The model identifiers in a provider's listing, at most <see cref="MaxModelIds"/>; null when
    /// the listing is too large, malformed, or holds no valid identifier.</summary>
    public static IReadOnlyList<string>? ReadModelIds(ReadOnlySpan<byte> body)
    {
        if (body.Length > MaxByokReplyBytes) return null;
        try
        {
            using var document = JsonDocument.Parse(body.ToArray());
            if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return null;
            var identifiers = new List<string>();
            foreach (var entry in data.EnumerateArray())
                if (identifiers.Count < MaxModelIds && entry.ValueKind == JsonValueKind.Object &&
                    entry.TryGetProperty("id", out var identifier) && identifier.ValueKind == JsonValueKind.String &&
                    ByokConfig.IsModel(identifier.GetString())) identifiers.Add(identifier.GetString()!);
            return identifiers.Count == 0 ? null : identifiers;
        }
        catch (Exception) { return null; }
    }
    #endregion
}
