using System.Text;

namespace CalsaZa.Core.Redaction;

public static class OcrText
{
    /// <summary>The character a masked stretch is, in <see cref="Compose(IReadOnlyList{TextLine}, IReadOnlyList{RedactionMark})"/>'s layout.</summary>
    public const char Mask = '█';

    /// <summary>Characters of a value kept as context in a label such as "Account number (1234…)".</summary>
    public const int LabelCharacters = 4;

    /// <summary>
    /// Whether a word occupies, rather than crosses, a crop: its center lies inside it.
    /// </summary>
    public static bool InCrop(PixelRect box, PixelRect crop)
    {
        // Integer division puts the center on the lower pixel: a box at X 10 with width 5 is
        // tested at X 12.
        return crop.Contains(box.X + (box.Width / 2), box.Y + (box.Height / 2));
    }

    /// <summary>
    /// The part of a screen a crop holds, with every word outside it absent.
    /// </summary>
    /// <remarks>
    /// A word is in when its center is in (<see cref="InCrop"/>); one that straddles the boundary by less
    /// than half is absent. The full frame passes through untouched.
    /// </remarks>
    public static IReadOnlyList<TextLine> Crop(
        IReadOnlyList<TextLine> lines,
        PixelRect crop,
        int imageWidth,
        int imageHeight
    )
    {
        ArgumentNullException.ThrowIfNull(lines);

        // Only an exact match with the frame skips the copy, and it returns the same list
        // instance. A crop one pixel smaller still goes through the loop.
        if (crop == new PixelRect(0, 0, imageWidth, imageHeight))
        {
            return lines;
        }

        TextLine[] cropped = new TextLine[lines.Count];

        for (int line = 0; line < lines.Count; line++)
        {
            IReadOnlyList<TextWord> words = lines[line].Words;
            TextWord[] kept = new TextWord[words.Count];

            for (int i = 0; i < kept.Length; i++)
            {
                // Absent keeps the slot rather than removing it, so word positions stay the same
                // as in the uncropped lines.
                kept[i] = InCrop(words[i].Box, crop) ? words[i] : Absent;
            }

            cropped[line] = new TextLine(kept);
        }

        return cropped;
    }

    /// <summary>A word gone from the set: one with no text, which the layout skips.</summary>
    public static readonly TextWord Absent = new(string.Empty, default);

    /// <summary>
    /// The recognized text, less whatever is masked.
    /// </summary>
    /// <remarks>
    /// A masked word is kept as <i>as many masks as it has characters</i>, so the text keeps its length
    /// and layout. A word a mark touches anywhere is masked whole.
    /// </remarks>
    public static string Compose(
        IReadOnlyList<TextLine> lines,
        IReadOnlyList<RedactionMark> marks
    )
    {
        return Compose(lines, marks, 0);
    }

    /// <summary>
    /// <see cref="Compose(IReadOnlyList{TextLine}, IReadOnlyList{RedactionMark})"/>, with columns measured from <paramref name="originX"/>.
    /// </summary>
    public static string Compose(
        IReadOnlyList<TextLine> lines,
        IReadOnlyList<RedactionMark> marks,
        int originX
    )
    {
        ArgumentNullException.ThrowIfNull(marks);

        // Masking here depends on geometry alone, so the line and the position are ignored.
        return Compose(lines, (word, _, _) => IsMasked(word, marks), static word => new string(Mask, word.Text.Length), originX, Environment.NewLine);
    }

    /// <summary>
    /// <see cref="Compose(IReadOnlyList{TextLine}, IReadOnlyList{RedactionMark})"/>, with the rule and the
    /// glyph left to the caller.
    /// </summary>
    /// <param name="hidden">
    /// Whether a word is hidden, and where it sits: its line, and its place in the line's reading order.
    /// The place is what lets a caller hide exactly one occurrence of a repeated word — one side of
    /// "112-233-445566, 112-233-445566", say.
    /// </param>
    /// <param name="replacement">What stands where a hidden word is.</param>
    /// <remarks>
    /// A line's first word is indented by its distance from <paramref name="originX"/>, measured in median
    /// character widths; the words after it are separated by single spaces. Lines are ordered top to
    /// bottom, then left to right.
    /// </remarks>
    public static string Compose(
        IReadOnlyList<TextLine> lines,
        Func<TextWord, int, int, bool> hidden,
        Func<TextWord, string> replacement,
        int originX,
        string newline
    )
    {
        ArgumentNullException.ThrowIfNull(newline);

        StringBuilder all = new();

        foreach ((int _, string line) in Layout(lines, hidden, replacement, originX))
        {
            // The separator goes only between lines, so there is no trailing newline.
            if (all.Length > 0)
            {
                all.Append(newline);
            }

            all.Append(line);
        }

        // The result is in composed form, so its length can differ from the sum of the word
        // lengths when the recognized text held decomposed sequences.
        return all.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// The composition of <see cref="Compose(IReadOnlyList{TextLine}, IReadOnlyList{RedactionMark})"/>, line by line.
    /// </summary>
    public static IReadOnlyList<(int Line, string Text)> Layout(
        IReadOnlyList<TextLine> lines,
        Func<TextWord, int, int, bool> hidden,
        Func<TextWord, string> replacement,
        int originX
    )
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(hidden);
        ArgumentNullException.ThrowIfNull(replacement);

        // Lines with no text are dropped, then sorted by the top of their highest word and by the
        // left edge of their first word. Each line keeps its index in the input, so the hidden
        // callback sees the same line numbers the caller holds.
        List<(int Index, IReadOnlyList<TextWord> Words)> present = Enumerable.Range(0, lines.Count)
            .Where(index => lines[index].Words.Any(static word => word.Text.Length > 0))
            .Select(index => (index, lines[index].Words))
            .OrderBy(line => line.Words.Where(static word => word.Text.Length > 0).Min(static word => word.Box.Y))
            .ThenBy(line => line.Words.First(static word => word.Text.Length > 0).Box.X)
            .ToList();

        double characterWidth = MedianCharacterWidth(present.Select(static line => line.Words));

        List<(int Line, string Text)> rendered = new(present.Count);
        StringBuilder line = new();

        foreach ((int index, IReadOnlyList<TextWord> words) in present)
        {
            line.Clear();

            bool first = true;

            for (int i = 0; i < words.Count; i++)
            {
                TextWord word = words[i];

                if (word.Text.Length == 0)
                {
                    continue;
                }

                if (first)
                {
                    // Indent is the gap from originX in character widths, rounded: a word at X 130
                    // with originX 10 and width 12 gets round(120 / 12) = 10 spaces. A word left
                    // of originX gets none.
                    line.Append(' ', (int)Math.Round(Math.Max(0, word.Box.X - originX) / characterWidth));
                    first = false;
                }
                else
                {
                    line.Append(' ');
                }

                // The position passed is i in the full word list, absent words included, so it
                // matches the caller's own indexing even after a crop.
                line.Append(hidden(word, index, i) ? replacement(word) : word.Text);
            }

            rendered.Add((index, line.ToString()));
        }

        return rendered;
    }

    /// <summary>
    /// Which writing system a run of recognized text is in: Japanese at the first kana, Korean at the
    /// first Hangul, and none otherwise. Chinese characters alone decide nothing.
    /// </summary>
    public static ScriptHint SuggestScript(ReadOnlySpan<char> text)
    {
        // The first kana or Hangul character decides, and Han characters are passed over, so text
        // that mixes scripts is classified by whichever of these comes first.
        foreach (char c in text)
        {
            if (c is >= '\u3040' and <= '\u309f') // hiragana
            {
                return ScriptHint.Japanese;
            }

            if (c is >= '\u30a0' and <= '\u30ff' or >= '\u31f0' and <= '\u31ff' or >= '\uff66' and <= '\uff9d') // katakana
            {
                return ScriptHint.Japanese;
            }

            if (c is >= '\u3130' and <= '\u318f') // compatibility jamo
            {
                return ScriptHint.Korean;
            }

            if (c is >= '\u1100' and <= '\u11ff' or >= '\uac00' and <= '\ud7a3') // jamo, syllables
            {
                return ScriptHint.Korean;
            }
        }

        return ScriptHint.None;
    }

    /// <summary>
    /// Decomposes, drops accents and lowercases: "José" compares equal to "jose", "Düsseldorf" to
    /// "dusseldorf", so either one matches the other.
    /// </summary>
    public static string Fold(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        string decomposed = text.Normalize(NormalizationForm.FormD);
        StringBuilder folded = new(decomposed.Length);

        foreach (char c in decomposed)
        {
            // Combining marks U+0300–U+036F are what FormD splits accents into, and dropping them
            // leaves the base letter.
            if (c is < '\u0300' or > '\u036f')
            {
                // Đ and đ have no decomposition, so they are mapped to d by hand. Every other
                // character outside the combining diacritics block is kept.
                folded.Append(c is '\u0110' or '\u0111' ? 'd' : c);
            }
        }

        return folded.ToString().ToLowerInvariant();
    }

    /// <summary>Whether <paramref name="rune"/> belongs to Japanese text written in Chinese characters or kana.</summary>
    public static bool IsHanOrKana(Rune rune)
    {
        int value = rune.Value;

        return value switch
        {
            (>= 0x4E00 and <= 0x9FFF) // CJK Unified Ideographs
            or (>= 0x3400 and <= 0x4DBF) // CJK Unified Ideographs Extension A
            or (>= 0x20000 and <= 0x2FFFF) // Supplementary Ideographic Plane
            or (>= 0xF900 and <= 0xFAFF) // Compatibility Ideographs
            or (>= 0x3040 and <= 0x309F) // hiragana
            or (>= 0x30A0 and <= 0x30FF) // katakana
            or (>= 0x31F0 and <= 0x31FF) => true, // katakana phonetic extensions
            _ when value is >= 0xFF66 and <= 0xFF9F => true, // half-width katakana
            _ => false,
        };
    }

    /// <summary>Whether <paramref name="rune"/> belongs to Korean text, as whole syllables or as loose jamo.</summary>
    public static bool IsHangul(Rune rune)
    {
        int value = rune.Value;

        return value is (>= 0x1100 and <= 0x11FF) // jamo
            or (>= 0x3130 and <= 0x318F) // compatibility jamo
            or (>= 0xAC00 and <= 0xD7AF); // syllables
    }

    /// <summary>Whether <paramref name="text"/> holds anything from a script whose boundary Unicode does not draw.</summary>
    public static bool HoldsCjk(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Runes rather than chars are checked, so characters outside the Basic Multilingual Plane
        // are tested as a single code point.
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (IsHanOrKana(rune) || IsHangul(rune))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// What the reader of a trace is shown when there is nothing to point at: the kind, and four leading
    /// characters of whatever was found.
    /// </summary>
    public static string Label(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(value);

        // A value shorter than LabelCharacters is shown whole, so "12" gives "name (12…)". The
        // ellipsis is always added.
        return $"{name} ({value[..Math.Min(LabelCharacters, value.Length)]}…)";
    }

    /// <summary>Whether a word overlaps a mark. Marks are boxes, so the test is coarse on purpose: over-hiding is the safe direction.</summary>
    private static bool IsMasked(TextWord word, IReadOnlyList<RedactionMark> marks)
    {
        foreach (RedactionMark mark in marks)
        {
            if (mark.Rect.Intersects(word.Box))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The median width of a character across a set of lines, or 1 when no word has a width.</summary>
    private static double MedianCharacterWidth(IEnumerable<IReadOnlyList<TextWord>> lines)
    {
        List<double> widths = lines.SelectMany(static line => line)
            .Where(static word => word.Text.Length > 0 && word.Box.Width > 0)
            .Select(static word => (double)word.Box.Width / word.Text.Length)
            .Order()
            .ToList();

        // For an even count this takes the upper of the two middle values: widths 4, 6, 8, 10 give
        // 8. With no widths the fallback of 1 makes indentation count pixels.
        return widths.Count == 0 ? 1 : widths[widths.Count / 2];
    }
}
