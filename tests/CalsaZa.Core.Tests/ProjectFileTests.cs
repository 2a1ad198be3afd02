/*
 * Covers the editable copy that ProjectFile hides inside a PNG. A "csPJ" chunk carries a header,
 * JSON metadata, the compressed raw pixels and optional sticker images, and any tampering makes
 * the read fail. It also checks that the metadata round-trips and tolerates bad entries, that
 * stickers return to their positions, and that ProjectMetadata.ApplyTo replays the state into a
 * StudioDocument as undoable steps.
 */
using System.Buffers.Binary;
using System.Text;
using CalsaZa.Core.Redaction;
using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Tests;

public class ProjectFileTests
{
    /// <summary>
    /// 48 bytes, which is 4×3 pixels at 4 bytes each, matching the 4×3 IHDR of the host PNG.
    /// </summary>
    private static readonly byte[] Raw = [.. Enumerable.Range(0, 4 * 3 * 4).Select(i => (byte)(i * 17))];

    /// <summary>
    /// Builds a standard PNG chunk: big-endian length, the four-byte type, the data, and a CRC over
    /// type plus data.
    /// </summary>
    private static byte[] Chunk(string type, byte[] data)
    {
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(chunk, (uint)data.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
        data.CopyTo(chunk, 8);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length), ProjectFile.Crc32(chunk.AsSpan(4, 4), data));
        return chunk;
    }

    /// <summary>
    /// A minimal host PNG: signature, a 4×3 IHDR, an IDAT of placeholder bytes, and IEND.
    /// </summary>
    private static readonly byte[] Png =
        [137, 80, 78, 71, 13, 10, 26, 10, .. Chunk("IHDR", [0, 0, 0, 4, 0, 0, 0, 3, 8, 6, 0, 0, 0]), .. Chunk("IDAT", [1, 2, 3, 4, 5]), .. Chunk("IEND", [])];

    private static readonly Annotation Note = new(0, AnnotationKind.Text, 3, 4, 3, 4, new Rgba(1, 2, 3, 200), 14, 1.5, "Hi", AnnotationOptions.Glow, 0, double.NaN, double.NaN, 0);

    private static (byte[] File, ProjectHeader Header, byte[] Metadata, byte[] Compressed) Embedded(byte[]? stickers = null)
    {
        var compressed = ProjectFile.Compress(Raw)!;
        var metadata = ProjectFile.EncodeMetadata(StudioStyle.Default, [], [Note]);
        // The header records the raw, compressed and metadata lengths, so the reader can split the
        // payload into its sections.
        var header = new ProjectHeader(ProjectCompression.Brotli, 4, 3, false, 144, Raw.Length, compressed.Length, metadata.Length);
        return (ProjectFile.Embed(Png, header, metadata, compressed, stickers), header, metadata, compressed);
    }

    private static ProjectPayload? Read(byte[] file) => ProjectFile.TryRead(new MemoryStream(file), 0);

    [Fact]
    public void EmbeddedCopyReadsBackAndDecompresses()
    {
        var (file, header, metadata, compressed) = Embedded();
        var payload = Read(file)!;
        Assert.Equal(header, payload.Header);
        Assert.Equal(metadata, payload.Metadata.ToArray());
        Assert.Equal(compressed, payload.Compressed.ToArray());
        var restored = new byte[payload.Header.RawLength];
        Assert.True(ProjectFile.Decompress(payload.Compressed.Span, restored));
        Assert.Equal(Raw, restored);
        // Decompress needs a destination of exactly the raw length. One extra byte makes it fail.
        Assert.False(ProjectFile.Decompress(payload.Compressed.Span, new byte[Raw.Length + 1]));
        Assert.Empty(payload.Stickers);
        // The copy goes before IEND, so the file still ends with the original 12-byte IEND chunk.
        Assert.Equal(Png[^12..], file[^12..]);
    }

    [Fact]
    public void TamperedOrOrdinaryPngsHoldNoCopy()
    {
        var (file, _, _, _) = Embedded();
        // payloadAt is the first data byte of the csPJ chunk, so its length field starts 8 bytes
        // earlier and its CRC follows at payloadAt + length.
        var payloadAt = file.AsSpan().IndexOf("csPJ"u8) + 4;
        var idat = file.AsSpan().IndexOf("IDAT"u8) + 4;
        var length = (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(payloadAt - 8));

        var image = (byte[])file.Clone();
        image[idat + 1] ^= 1;
        Assert.Null(Read(image));

        var payload = (byte[])file.Clone();
        // A byte after the header is changed and the chunk CRC rewritten to match. The read still
        // fails, so the payload is checked beyond the PNG CRC.
        payload[payloadAt + ProjectFile.HeaderLength + 2] ^= 1;
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(payloadAt + length), ProjectFile.Crc32("csPJ"u8, payload.AsSpan(payloadAt, length)));
        Assert.Null(Read(payload));

        var crc = (byte[])file.Clone();
        crc[payloadAt + length] ^= 1;
        Assert.Null(Read(crc));
        Assert.Null(Read(Png));
        Assert.Null(Read([1, 2, 3]));
        // Embed throws when the host bytes are not a PNG.
        Assert.Throws<ArgumentException>(() => ProjectFile.Embed(Raw, Embedded().Header, [], ProjectFile.Compress(Raw)));

        // With the other arguments fixed, 50 MiB is admitted but 55 MiB is not, and a fourth
        // argument of 399 MiB also refuses.
        Assert.True(ProjectFile.Admits(50L << 20, 10L << 20, 1 << 20, 0));
        Assert.False(ProjectFile.Admits(55L << 20, 10L << 20, 1 << 20, 0));
        Assert.False(ProjectFile.Admits(50L << 20, 10L << 20, 1 << 20, 399L << 20));
    }

    [Fact]
    public void MetadataRoundTripsTheEditableState()
    {
        var style = StudioStyle.Default with { Backdrop = BackdropKind.Transparent, Watermark = true, WatermarkText = "Ann", Aspect = AspectMode.Ratio4x3 };
        var mark = Redactor.CreateMark(1, new PixelRect(1, 2, 30, 40), RedactMode.Blur, _ => { });
        var arrow = new Annotation(0, AnnotationKind.Arrow, 1, 2, 30, 40, new Rgba(9, 8, 7), 2, 1, "", AnnotationOptions.HeadDouble, 0, 15, 16);
        // The metadata keeps the style, each mark's rect and mode, the crop, and the annotations,
        // except the sticker-kind note whose text is not a sticker id.
        var bytes = ProjectFile.EncodeMetadata(style, [mark], [Note, arrow, Note with { Kind = AnnotationKind.Sticker }], new PixelRect(0, 0, 20, 20));
        var decoded = ProjectFile.DecodeMetadata(bytes)!;
        Assert.Equal(style, decoded.Style);
        Assert.Equal([(mark.Rect, RedactMode.Blur)], decoded.Marks);
        Assert.Equal([Note, arrow], decoded.Annotations);
        Assert.Equal(new PixelRect(0, 0, 20, 20), decoded.Crop);

        // Version 2 and a non-object root are refused. Marks of zero width, marks with an unknown
        // mode, and annotations missing their fields are dropped one by one, and a missing style
        // becomes the default.
        Assert.Null(ProjectFile.DecodeMetadata(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("{\"v\":1", "{\"v\":2"))));
        Assert.Null(ProjectFile.DecodeMetadata("[1]"u8.ToArray()));
        var lenient = ProjectFile.DecodeMetadata("{\"v\":1,\"marks\":[{\"x\":1,\"y\":1,\"w\":0,\"h\":5,\"mode\":\"Solid\"},{\"x\":1,\"y\":1,\"w\":5,\"h\":5,\"mode\":\"0\"}],\"annotations\":[{\"kind\":\"Sticker\"}]}"u8.ToArray())!;
        Assert.Equal((0, 0, StudioStyle.Default), (lenient.Marks.Count, lenient.Annotations.Count, lenient.Style));
    }

    [Fact]
    public void StickersReturnToTheirPlaces()
    {
        string Id(char c) => new(c, 32);
        var stickerA = new Annotation(0, AnnotationKind.Sticker, 5, 5, 5, 5, new Rgba(0, 0, 0), 48, 1, Id('a'), AnnotationOptions.FlipX, 100);
        var stickerB = stickerA with { X0 = 9, Text = Id('b') };
        var missing = stickerA with { Text = Id('c') };
        Annotation[] annotations = [Note, stickerA, missing, Note with { X0 = 7 }, stickerB];
        var images = new Dictionary<string, byte[]> { [Id('a')] = [1, 2, 3], [Id('b')] = [4, 5] };
        // Only stickers whose image is found are written. The sticker with id 'c' has no image and
        // is left out.
        var section = ProjectFile.EncodeStickers(annotations, id => images.GetValueOrDefault(id))!;

        var payload = Read(Embedded(section).File)!;
        Assert.Equal(section.Length, payload.Header.StickerLength);
        // Ordinal counts the written stickers. At is the index in the decoded list, so stickerB
        // lands at 3: the missing sticker at 2 is dropped before it.
        Assert.Equal([(0, 1, 3), (1, 3, 2)], payload.Stickers.Select(sticker => (sticker.Ordinal, sticker.At, sticker.Png.Length)));
        var metadata = ProjectFile.DecodeMetadata(ProjectFile.EncodeMetadata(StudioStyle.Default, [], annotations))! with { Stickers = payload.Stickers };
        // WithStickers puts each sticker back at its At index with the id supplied for it, and
        // leaves the Stickers list empty.
        var restored = metadata.WithStickers([.. payload.Stickers.Select(sticker => (sticker, sticker.Png.Length == 3 ? Id('a') : Id('b')))]);
        Assert.Equal([Note, stickerA, Note with { X0 = 7 }, stickerB], restored.Annotations);
        Assert.Empty(restored.Stickers);
        // With no sticker among the annotations, EncodeStickers returns null.
        Assert.Null(ProjectFile.EncodeStickers([Note], _ => [1]));
    }

    [Fact]
    public void ApplyToRecreatesTheStateAsUndoableSteps()
    {
        using var document = new StudioDocument(64, 48, 96, pixels => pixels.AsSpan().Fill(90));
        // The second mark lies outside the 64×48 image, and the second note has a NaN X0, so
        // ApplyTo keeps one of each.
        var metadata = new ProjectMetadata(StudioStyle.Default, [(new PixelRect(2, 2, 10, 10), RedactMode.Solid), (new PixelRect(100, 100, 5, 5), RedactMode.Solid)], [Note, Note with { X0 = double.NaN }])
        {
            Crop = new PixelRect(0, 0, 32, 24),
        };
        metadata.ApplyTo(document);
        Assert.Equal((1, 1, new PixelRect(0, 0, 32, 24)), (document.Marks.Length, document.Annotations.Length, document.Crop));
        // Pixel (5, 5) falls inside the solid mark, so its first byte changes from 90 to 0.
        Assert.Equal(0, document.Redacted[(5 * 64 + 5) * 4]);
        // The mark, the annotation and the crop each become one undo step labelled "Open editable
        // copy". A fourth Undo has nothing to undo and returns null.
        Assert.Equal(["Open editable copy", "Open editable copy", "Open editable copy", null], Enumerable.Range(0, 4).Select(_ => document.Undo()));
        Assert.Equal((0, 0, false), (document.Marks.Length, document.Annotations.Length, document.IsCropped));
    }
}
