using System.Text;
using System.Text.RegularExpressions;

namespace CalsaZa.Core.Redaction;

/// <summary>The kind of personal data a match holds.</summary>
public enum PiiKind
{
    Email,
    Card,
    Account,
    Custom,
}

/// <summary>A user's own detector: the label and pattern an AI rule reply carries.</summary>
public sealed record CustomRule(string Label, string Pattern);

/// <summary>
/// Finds personal data in recognized lines: e-mail addresses, card numbers that pass the Luhn
/// check, other long digit runs as account numbers, and whatever the user's rules match.
/// </summary>
public static partial class PiiDetector
{
    /// <summary>How long one custom pattern may run on one line.</summary>
    private static readonly TimeSpan RuleTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>Every match, line by line. Word indices count empty words, as <see cref="OcrText.Layout"/>
    /// does; each box is the union of the covered words' boxes, clipped to the image.</summary>
    public static IReadOnlyList<PiiMatch> Find(
        IReadOnlyList<TextLine> lines, int width, int height, IReadOnlyList<CustomRule> rules)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(rules);
        var patterns = new List<(CustomRule Rule, Regex Pattern)>();
        foreach (var rule in rules)
        {
            try { patterns.Add((rule, new Regex(rule.Pattern, RegexOptions.CultureInvariant, RuleTimeout))); }
            catch (ArgumentException) { }
        }

        var matches = new List<PiiMatch>();
        for (var line = 0; line < lines.Count; line++)
        {
            var words = lines[line].Words;
            var text = new StringBuilder();
            var starts = new int[words.Count];
            for (var index = 0; index < words.Count; index++)
            {
                starts[index] = -1;
                if (words[index].Text.Length == 0) continue;
                if (text.Length > 0) text.Append(' ');
                starts[index] = text.Length;
                text.Append(words[index].Text);
            }
            if (text.Length == 0) continue;
            var joined = text.ToString();

            void Add(PiiKind kind, Match match, string label)
            {
                int first = -1, last = -1;
                var box = default(PixelRect);
                for (var index = 0; index < words.Count; index++)
                {
                    if (starts[index] < 0 || starts[index] >= match.Index + match.Length ||
                        starts[index] + words[index].Text.Length <= match.Index) continue;
                    if (first < 0) first = index;
                    last = index;
                    box = box.Union(words[index].Box);
                }
                matches.Add(new PiiMatch(kind, line, first, last, OcrText.Label(label, match.Value), box.Clip(width, height)));
            }

            foreach (Match match in Email().Matches(joined)) Add(PiiKind.Email, match, "Email address");
            foreach (Match match in Digits().Matches(joined))
            {
                var digits = match.Value.Where(char.IsAsciiDigit).Select(c => c - '0').ToArray();
                if (digits.Length is >= 13 and <= 19 && Luhn(digits)) Add(PiiKind.Card, match, "Card number");
                else if (digits.Length >= 8) Add(PiiKind.Account, match, "Account number");
            }
            foreach (var (rule, pattern) in patterns)
            {
                List<Match> found;
                try { found = [.. pattern.Matches(joined).Where(match => match.Length > 0)]; }
                catch (RegexMatchTimeoutException) { continue; }
                foreach (var match in found) Add(PiiKind.Custom, match, rule.Label);
            }
        }
        return matches;
    }

    /// <summary>The Luhn checksum over the digits, rightmost as the check digit.</summary>
    private static bool Luhn(int[] digits)
    {
        var sum = 0;
        for (var index = 0; index < digits.Length; index++)
        {
            var digit = digits[digits.Length - 1 - index];
            if (index % 2 == 1) digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
            sum += digit;
        }
        return sum % 10 == 0;
    }

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    // A run of digit groups joined by single spaces or dashes, not inside a longer word.
    [GeneratedRegex(@"\b\d+([ -]\d+)*\b", RegexOptions.CultureInvariant)]
    private static partial Regex Digits();
}
