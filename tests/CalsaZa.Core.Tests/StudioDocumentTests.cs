/*
 * Tests StudioDocument. It keeps a source BGRA buffer filled through a callback and a Redacted
 * copy that marks are rendered into. Undo and redo rebuild that copy when needed, and crops are
 * validated before Snapshot extracts the cropped frame with annotations shifted to match. The
 * tests also cover alpha handling and dispose clearing both buffers. Documents are 64×48 at 96
 * DPI, painted with a repeating byte pattern.
 */
using System.Collections.Immutable;
using CalsaZa.Core.Redaction;
using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Tests;

public class StudioDocumentTests
{
    private const int Width = 64, Height = 48;

    private static void Paint(byte[] pixels)
    {
        // i*31 mod 251 makes neighbouring bytes differ.
        for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i * 31 % 251);
    }

    private static StudioDocument Document() => new(Width, Height, 96, Paint);

    /// <summary>
    /// Opaque black in BGRA order.
    /// </summary>
    private static bool IsBlack(byte[] pixels, int x, int y) =>
        pixels.AsSpan((y * Width + x) * 4, 4).SequenceEqual(new byte[] { 0, 0, 0, 255 });

    [Fact]
    public void MarksRenderIntoTheRedactedCopyAndUndoLeavesNoPixel()
    {
        using var document = Document();
        var raw = document.CopySource();
        var first = document.CreateMark(new(0, 0, 10, 10), RedactMode.Solid);
        Assert.True(document.Commit([first], "Redact"));
        Assert.True(IsBlack(document.Redacted, 5, 5));
        // Commits change only Redacted; the source stays byte-identical.
        Assert.Equal(raw, document.CopySource());

        var second = document.CreateMark(new(30, 30, 10, 10), RedactMode.Solid);
        Assert.True(document.Commit([first, second], "Redact more"));
        // Adding a mark on top of the current set draws onto Redacted without a rebuild: Version
        // counts changes and Rebuilds stays 0.
        Assert.Equal((2, 0), (document.Version, document.Rebuilds));
        Assert.True(IsBlack(document.Redacted, 35, 35));

        Assert.Equal("Redact more", document.Undo());
        // Undo takes a mark away, so Redacted is rebuilt from the source with only the first mark,
        // counting as one rebuild.
        Assert.Equal((3, 1), (document.Version, document.Rebuilds));
        var expected = (byte[])raw.Clone();
        Redactor.Apply(expected, Width, Height, Width * 4, first);
        Assert.Equal(expected, document.Redacted);
        Assert.Equal("Redact more", document.Redo());
        Assert.True(IsBlack(document.Redacted, 35, 35));

        // A commit over MaxMarkCount is refused and the current marks stay.
        var tooMany = Enumerable.Range(0, StudioDocument.MaxMarkCount + 1).Select(_ => first).ToImmutableArray();
        Assert.False(document.Commit(tooMany, "Too many"));
        Assert.Equal(2, document.Marks.Length);
    }

    [Fact]
    public void CropIsValidatedAndSnapshotsHoldTheCroppedFrame()
    {
        using var document = Document();
        var note = document.CreateAnnotation(new Annotation(0, AnnotationKind.Box, 10, 10, 20, 20, new Rgba(1, 2, 3), 1, 1))!;
        document.Commit([note], "Box");
        // Rejected crops: the full frame while uncropped, one 15 px wide, one past the right edge,
        // and one with a negative origin.
        Assert.False(document.CommitCrop(new(0, 0, Width, Height), "Full"));
        Assert.False(document.CommitCrop(new(0, 0, 15, 20), "Narrow"));
        Assert.False(document.CommitCrop(new(50, 0, 16, 20), "Outside"));
        Assert.False(document.CommitCrop(new(-1, 0, 20, 20), "Negative"));
        Assert.True(document.CommitCrop(new(4, 6, 20, 16), "Crop"));
        Assert.True(document.IsCropped);

        var snapshot = document.Snapshot();
        Assert.Equal((20, 16), (snapshot.Width, snapshot.Height));
        for (var y = 0; y < 16; y++)
            Assert.Equal(document.Redacted.AsSpan(((6 + y) * Width + 4) * 4, 80).ToArray(), snapshot.Bgra.AsSpan(y * 80, 80).ToArray());
        // Annotation coordinates shift by the crop origin (4, 6): 10-6 = 4, 20-4 = 16, and so on.
        Assert.Equal((6.0, 4.0, 16.0, 14.0), (snapshot.Annotations[0].X0, snapshot.Annotations[0].Y0, snapshot.Annotations[0].X1, snapshot.Annotations[0].Y1));

        // Once cropped, the full frame is accepted and removes the crop.
        Assert.True(document.CommitCrop(new(0, 0, Width, Height), "Uncrop"));
        Assert.False(document.IsCropped);
        Assert.Equal(Width * Height * 4, document.Snapshot().Bgra.Length);
    }

    [Fact]
    public void AlphaIsKeptOnlyWhenAskedAndPresent()
    {
        void Transparent(byte[] pixels) => Array.Clear(pixels);
        void OneTranslucent(byte[] pixels) { Array.Clear(pixels); pixels[7] = 128; }
        // A fully transparent source does not count as alpha, and its alpha is forced to 255.
        Assert.False(new StudioDocument(4, 4, 96, Transparent, keepAlpha: true).HasAlpha);
        Assert.Equal(255, new StudioDocument(4, 4, 96, Transparent, keepAlpha: true).CopySource()[3]);
        // Without keepAlpha, a translucent pixel is ignored.
        Assert.False(new StudioDocument(4, 4, 96, OneTranslucent).HasAlpha);
        using var kept = new StudioDocument(4, 4, 96, OneTranslucent, keepAlpha: true);
        Assert.True(kept.HasAlpha);
        // With keepAlpha and one translucent pixel, the source keeps its alpha 0 and Redacted
        // keeps 128.
        Assert.Equal((0, 128), (kept.CopySource()[3], kept.Redacted[7]));
    }

    [Fact]
    public void DisposeClearsBothBuffers()
    {
        byte[]? source = null;
        var document = new StudioDocument(Width, Height, 96, pixels => { source = pixels; Paint(pixels); });
        document.Dispose();
        // The array given to the fill callback is zeroed on dispose, so the document keeps that
        // array as its source.
        Assert.All(source!, value => Assert.Equal(0, value));
        Assert.All(document.Redacted, value => Assert.Equal(0, value));
        Assert.Throws<ObjectDisposedException>(() => document.CopySource());
    }
}
