/*
 * Tests the redaction core. Redactor applies solid, mosaic and blur marks to a BGRA buffer.
 * OcrText composes, crops and lays out recognised text with masked words, and also detects
 * scripts, folds text and builds labels. RedactionHistory undoes and redoes marks, annotations and
 * crop together. A shared 40×40 synthetic image and a fixed noise filler make every mark
 * reproducible, so the tests can recompute the expected pixels themselves. Each pixel test clones
 * the image, applies one mark, and checks that bytes outside the clipped region are unchanged.
 */
using System.Collections.Immutable;
using CalsaZa.Core.Redaction;
using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Tests;

public class RedactionTests
{
    /// <summary>
    /// Side of the square test image in pixels, so a row is Size*4 = 160 bytes and that is the
    /// stride passed to Apply.
    /// </summary>
    private const int Size = 40;

    private static byte[] Image()
    {
        var bgra = new byte[Size * Size * 4];
        // Alpha bytes (i % 4 == 3) are 255, so the image is opaque. Colour bytes mix the byte
        // index with the row (i / 160) so that neighbouring pixels differ and means or blurs are
        // not trivial.
        for (var i = 0; i < bgra.Length; i++) bgra[i] = (byte)(i % 4 == 3 ? 255 : (i * 7 + i / 160 * 13) % 256);
        return bgra;
    }

    /// <summary>
    /// The noise filler writes i*53 truncated to a byte, so a mark's phase and jitter depend only
    /// on its rectangle and mode, and every call produces the same mark.
    /// </summary>
    private static RedactionMark Mark(PixelRect rect, RedactMode mode) =>
        Redactor.CreateMark(1, rect, mode, noise => { for (var i = 0; i < noise.Length; i++) noise[i] = (byte)(i * 53); });

    /// <summary>
    /// Turns a byte offset into pixel coordinates: offset/4 is the pixel index, % Size gives the
    /// column and / Size the row. For example, offset 652 is pixel 163, which is x 3, y 4.
    /// </summary>
    private static bool Inside(PixelRect rect, int offset) => rect.Contains(offset / 4 % Size, offset / 4 / Size);

    private static void AssertOutsideUnchanged(byte[] before, byte[] after, PixelRect region)
    {
        for (var i = 0; i < before.Length; i++)
            if (!Inside(region, i)) Assert.Equal(before[i], after[i]);
    }

    [Fact]
    public void SolidFillsTheClippedRectangleOpaqueBlack()
    {
        var before = Image();
        var after = (byte[])before.Clone();
        // The rectangle (-5, 30, 10, 20) is clipped to the image: x runs 0..5 and y runs 30..40,
        // which gives the region (0, 30, 5, 10) checked below.
        Redactor.Apply(after, Size, Size, Size * 4, Mark(new(-5, 30, 10, 20), RedactMode.Solid));
        var region = new PixelRect(0, 30, 5, 10);
        AssertOutsideUnchanged(before, after, region);
        for (var i = 0; i < after.Length; i++)
            if (Inside(region, i)) Assert.Equal(i % 4 == 3 ? 255 : 0, after[i]);
    }

    [Fact]
    public void MosaicFillsEachCellWithItsJitteredMean()
    {
        var rect = new PixelRect(5, 6, 30, 20);
        var mark = Mark(rect, RedactMode.Mosaic);
        var before = Image();
        var after = (byte[])before.Clone();
        Redactor.Apply(after, Size, Size, Size * 4, mark);
        AssertOutsideUnchanged(before, after, rect);

        // Cells are 20 px, starting the phase back from the mark's corner.
        var (originX, originY, cellsX) = (rect.X - mark.PhaseX, rect.Y - mark.PhaseY, 2);
        // Two 20 px cells per axis cover the 30×20 rectangle from the phased origin. cellsX is the
        // row length used to index the noise bytes.
        for (var cy = 0; cy < 2; cy++)
            for (var cx = 0; cx < cellsX; cx++)
            {
                var cell = new PixelRect(originX + cx * 20, originY + cy * 20, 20, 20);
                var x0 = Math.Max(cell.X, rect.X); var y0 = Math.Max(cell.Y, rect.Y);
                // Intersects the cell with the mark so that only pixels of the redacted area in
                // that cell count toward its mean.
                var clipped = new PixelRect(x0, y0, Math.Min(cell.Right, rect.Right) - x0, Math.Min(cell.Bottom, rect.Bottom) - y0);
                for (var channel = 0; channel < 3; channel++)
                {
                    var values = Enumerable.Range(0, before.Length).Where(i => i % 4 == channel && Inside(clipped, i)).ToArray();
                    // Rounded integer mean: adding half the count before dividing rounds to
                    // nearest. For example, a sum of 1005 over 10 values gives (1005+5)/10 = 101.
                    var mean = (int)((values.Sum(i => (long)before[i]) + values.Length / 2) / values.Length);
                    // Noise holds three bytes per cell in row-major order, so cell cx=1, cy=0,
                    // channel 2 reads index (0*2+1)*3+2 = 5. The jittered mean is clamped to the
                    // byte range.
                    var expected = Math.Clamp(mean + Redactor.JitterOf(mark.Noise[(cy * cellsX + cx) * 3 + channel]), 0, 255);
                    Assert.All(values, i => Assert.Equal(expected, after[i]));
                }
            }

        // Applying the same mark to a fresh copy gives identical bytes, so the output depends only
        // on the mark and the source.
        var again = Image();
        Redactor.Apply(again, Size, Size, Size * 4, mark);
        Assert.Equal(after, again);
    }

    [Fact]
    public void BlurChangesOnlyItsRegionAndOutsideMarksNothing()
    {
        var rect = new PixelRect(10, 10, 20, 16);
        var before = Image();
        var blurred = (byte[])before.Clone();
        Redactor.Apply(blurred, Size, Size, Size * 4, Mark(rect, RedactMode.Blur));
        AssertOutsideUnchanged(before, blurred, rect);
        var mosaic = (byte[])before.Clone();
        Redactor.Apply(mosaic, Size, Size, Size * 4, Mark(rect, RedactMode.Mosaic));
        // Blur over the same rectangle must differ both from mosaic and from the original.
        Assert.NotEqual(mosaic, blurred);
        Assert.NotEqual(before, blurred);

        var outside = (byte[])before.Clone();
        // A rectangle starting at x = Size lies wholly right of the image, so clipping leaves
        // nothing to change.
        Redactor.Apply(outside, Size, Size, Size * 4, Mark(new(Size, 0, 10, 10), RedactMode.Solid));
        Assert.Equal(before, outside);
        // A buffer one byte shorter than height*stride is rejected.
        Assert.Throws<ArgumentException>(() => Redactor.Apply(new byte[Size * Size * 4 - 1], Size, Size, Size * 4, Mark(rect, RedactMode.Solid)));
    }

    [Fact]
    public void CreateMarkDrawsPhaseAndNoiseForEveryCell()
    {
        // Each pair gives the byte the filler writes and the phase expected from it: 0→1, 1→2,
        // 255→1, 2→3.
        foreach (var (fill, phase) in new[] { ((byte)0, 1), ((byte)1, 2), ((byte)255, 1), ((byte)2, 3) })
        {
            var mark = Redactor.CreateMark(3, new(0, 0, 50, 13), RedactMode.Mosaic, noise => noise.Fill(fill));
            Assert.Equal((phase, phase), (mark.PhaseX, mark.PhaseY));
            // The noise length stays 4*1*3+2 for every fill, so the buffer size does not follow
            // the drawn phase.
            Assert.Equal(4 * 1 * 3 + 2, mark.Noise.Length);
        }
        // Blur marks also carry noise, sized here from a 2×3 grid.
        Assert.Equal(2 * 3 * 3 + 2, Redactor.CreateMark(1, new(0, 0, 60, 100), RedactMode.Blur, _ => { }).Noise.Length);
    }

    /// <summary>
    /// Words sit 50 px apart with boxes 10 px per character and 10 px tall.
    /// </summary>
    private static TextLine Line(int x, int y, params string[] words) =>
        new([.. words.Select((text, index) => new TextWord(text, new PixelRect(x + index * 50, y, text.Length * 10, 10)))]);

    [Fact]
    public void ComposeMasksEveryTouchedWordWhole()
    {
        // The lines are given bottom first, and Compose still puts "top line" first. The 2×2 mark
        // at (52, 25) touches the "4111" box (x 50..90, y 20..30), so the whole word becomes four
        // mask characters.
        TextLine[] lines = [Line(0, 20, "card", "4111", "ok"), Line(0, 0, "top", "line")];
        var marks = new[] { Mark(new(52, 25, 2, 2), RedactMode.Solid) };
        Assert.Equal("top line" + Environment.NewLine + "card ████ ok", OcrText.Compose(lines, marks));
        // With 10 px characters, the -10 origin puts a line at x 0 one character to its right,
        // hence the leading space. The predicate masks word index 1.
        Assert.Equal(" card ████ ok", OcrText.Compose([lines[0]], (_, _, index) => index == 1, word => new string(OcrText.Mask, word.Text.Length), -10, "\n"));
    }

    [Fact]
    public void CropKeepsWordsWhoseCentreIsInside()
    {
        TextLine[] lines = [Line(0, 0, "left", "right")];
        // A crop covering the whole 100×50 frame returns the same array instance.
        Assert.Same(lines, OcrText.Crop(lines, new(0, 0, 100, 50), 100, 50));
        // The centre of "left" (x 20) is inside the 60 px crop, but the centre of "right" (x 75)
        // is not. Its text becomes empty while its slot stays, and Compose drops the empty word.
        var cropped = OcrText.Crop(lines, new(0, 0, 60, 50), 100, 50);
        Assert.Equal(["left", ""], cropped[0].Words.Select(word => word.Text));
        Assert.Equal("left", OcrText.Compose(cropped, []));
    }

    [Fact]
    public void LayoutOrdersLinesAndIndentsByMedianCharacterWidth()
    {
        // The line holding only OcrText.Absent is left out. Each tuple pairs a source line index
        // with its text, ordered by y and then by x.
        TextLine[] lines = [Line(40, 30, "ab"), new([OcrText.Absent]), Line(20, 10, "cd", "ef"), Line(0, 10, "gh")];
        var layout = OcrText.Layout(lines, (_, _, _) => false, word => word.Text, 0);
        // The median character width is 10 px, so x 20 indents two spaces and x 40 indents four.
        Assert.Equal([(3, "gh"), (2, "  cd ef"), (0, "    ab")], layout);
        // An origin of 10 removes one character of indent; "gh" at x 0 stays at zero rather than
        // going negative.
        Assert.Equal([(3, "gh"), (2, " cd ef"), (0, "   ab")], OcrText.Layout(lines, (_, _, _) => false, word => word.Text, 10));
    }

    [Fact]
    public void ScriptFoldAndLabelHelpers()
    {
        Assert.Equal(
            [ScriptHint.Japanese, ScriptHint.Japanese, ScriptHint.Korean, ScriptHint.Korean, ScriptHint.None, ScriptHint.None],
            new[] { "漢字とかな", "カタカナ", "한국어", "\u3131", "漢字", "latin" }.Select(text => OcrText.SuggestScript(text)));
        // Fold lowercases and drops diacritics, and also maps Đ to d.
        Assert.Equal(["jose", "dusseldorf", "da nang"], new[] { "José", "Düsseldorf", "Đà Nẵng" }.Select(OcrText.Fold));
        // Half-width katakana and Hangul count as CJK, just as Han does.
        Assert.Equal([true, true, true, false], new[] { "a漢", "ｱ", "한", "abc" }.Select(OcrText.HoldsCjk));
        // The label keeps the first four characters of the value and adds an ellipsis, even when
        // the value is shorter ("12").
        Assert.Equal("Email (jo@e…)", OcrText.Label("Email", "jo@example.com"));
        Assert.Equal("Card (12…)", OcrText.Label("Card", "12"));
    }

    [Fact]
    public void HistoryRestoresMarksAnnotationsAndCropTogether()
    {
        var history = new RedactionHistory();
        var mark = Mark(new(0, 0, 5, 5), RedactMode.Solid);
        var note = new Annotation(1, AnnotationKind.Box, 0, 0, 5, 5, new Rgba(1, 2, 3), 1, 1);
        Assert.True(history.Commit([mark], "Redact"));
        // Committing marks equal to the current ones records no step and returns false.
        Assert.False(history.Commit([mark], "Same"));
        // This overload records marks, annotations and crop as one step.
        Assert.True(history.Commit([mark], [note], new(0, 0, 20, 20), "Crop and note"));

        Assert.Equal("Crop and note", history.Undo());
        // One undo restores all three parts: one mark, no annotations and the default crop.
        Assert.Equal((1, 0, default(PixelRect)), (history.Current.Length, history.Annotations.Length, history.Crop));
        Assert.Equal("Redact", history.Undo());
        Assert.Empty(history.Current);
        // Undo past the first step returns null.
        Assert.Null(history.Undo());
        Assert.Equal("Redact", history.Redo());
        Assert.Equal("Crop and note", history.Redo());
        Assert.Equal((1, 1, new PixelRect(0, 0, 20, 20)), (history.Current.Length, history.Annotations.Length, history.Crop));
        history.Undo();
        // Committing after an undo clears the redo stack.
        Assert.True(history.Commit(ImmutableArray<RedactionMark>.Empty, "Clear"));
        Assert.False(history.CanRedo);

        // More than MaxDepth commits are made, yet only MaxDepth can be undone, so the oldest
        // steps are dropped.
        for (var step = 0; step < RedactionHistory.MaxDepth + 5; step++)
            history.Commit([Mark(new(step, 0, 1, 1), RedactMode.Solid)], "Step " + step);
        var undone = 0;
        while (history.Undo() is not null) undone++;
        Assert.Equal(RedactionHistory.MaxDepth, undone);
    }
}
