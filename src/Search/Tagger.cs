// Five tags, assigned at index time. OCR reads text and stops there;
// these read the other thing in the file — what KIND of thing the text is. A heuristic table of
// strong patterns, not a ranking: a capture is wearing a tag or it is not.
using System.Text.RegularExpressions;

namespace CalsaZa.Core.Search;

// #code  #invoice  #bug  #chat  #doc. Five. Never more, never configurable.
//
// Thresholds, one place, chosen so nothing over-tags:
//   - #code fires only when at least 40% of three or more OCR lines read like code — a single
//     `error CS0101` line is a bug report, not code;
//   - #invoice needs a price with two invoice words, or three prices — a chat message reading
//     "in total it's $5" carries one price and one invoice word;
//   - #chat needs three lines with a time gutter;
//   - #bug needs two hits;
//   - #doc is the floor: at least 40 words, and only when no other tag applied.
public static partial class Tagger
{
    public static IReadOnlyList<string> Known { get; } = ["#code", "#invoice", "#bug", "#chat", "#doc"];

    public static IReadOnlyList<string> Tags(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Lines are split on '\n' only, so a trailing '\r' stays; CodeLine's \s*$ still matches
        // past it.
        var lines = text.Split('\n');
        var code = 0;
        var chat = 0;
        foreach (var line in lines)
        {
            code += CodeLine().IsMatch(line) ? 1 : 0;
            chat += ChatLine().IsMatch(line) ? 1 : 0;
        }
        var words = text.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
        // Prices and invoice words are counted across the whole text, not per line.
        var money = Money().Count(text);
        var invoiceWords = InvoiceWord().Count(text);

        var tags = new List<string>(3);
        // Integer form of 40%: code * 10 >= lines * 4. With 3 lines, 2 code lines are needed (20
        // >= 12, while 10 < 12); with 5 lines, 2 are needed (20 >= 20).
        if (lines.Length >= 3 && code * 10 >= lines.Length * 4)
        {
            tags.Add("#code");
        }
        if ((invoiceWords >= 2 && money >= 1) || money >= 3)
        {
            tags.Add("#invoice");
        }
        if (chat >= 3)
        {
            tags.Add("#chat");
        }
        if (BugWord().Count(text) >= 2)
        {
            tags.Add("#bug");
        }
        // Tags are returned in test order (code, invoice, chat, bug, doc), which differs from the
        // order of Known.
        if (tags.Count == 0 && words >= 40)
        {
            tags.Add("#doc");
        }
        return tags;
    }

    // A line that reads like source code: a brace or semicolon at line end, a definition or
    // control-flow keyword, or an operator no prose sentence carries. Case-insensitive, because
    // OCR capitalises where it misreads line starts.
    [GeneratedRegex(@"[{};]\s*$|^\s*(public|private|static|const|let|var|function|def|class|import|return|if|for|foreach|while)\b|=>|==|!=|\+=|//|#include|</?[a-z]+>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CodeLine();

    // A price: a currency sign before the amount, or a currency code after it.
    [GeneratedRegex(@"([$€£¥]\s?\d[\d.,]*|\d[\d.,]*\s?(đ|vnd|vnđ|usd|eur)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Money();

    /// <summary>
    /// Word boundaries at both ends make total and tax whole words, so subtotal is not also counted
    /// as total.
    /// </summary>
    [GeneratedRegex(@"\b(invoice|receipt|subtotal|total|tax|vat|amount due|bill to|hóa đơn|hoá đơn|tổng cộng|thành tiền|thuế|thanh toán|biên lai)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InvoiceWord();

    // A time gutter: a line opening with a clock time, as chat transcripts print them.
    [GeneratedRegex(@"^\s*\[?\d{1,2}:\d{2}(\s?[ap]m)?\]?\s",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ChatLine();

    [GeneratedRegex(@"\b(exception|error|traceback|stack trace|failed|failure|crash|undefined|null ?reference|segfault|lỗi|thất bại)\b" +
        @"|\bat [\w.]+\(|\b(4\d\d|5\d\d) (not found|internal|bad|forbidden)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BugWord();
}
