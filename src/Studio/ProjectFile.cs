/*
 * Embeds and recovers an editable copy of a studio document inside a PNG, as a private "csPJ"
 * chunk placed just before IEND. Embed builds a 68-byte header, then metadata JSON, the
 * Brotli-compressed raw image and an optional sticker section. It stores a SHA-256 over the PNG's
 * IHDR and IDAT data plus the payload with its own hash slot excluded, and closes the chunk with a
 * standard PNG CRC. TryRead walks a seekable stream and checks the CRC, the hash, the header
 * fields and the Admits memory budget before returning slices for Decompress and DecodeMetadata.
 * Sticker annotations stay out of the metadata and travel in the sticker section alongside their
 * PNG bytes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using CalsaZa.Core.Redaction;
using CalsaZa.Core.Settings;

namespace CalsaZa.Core.Studio;

/// <summary>
/// Editable-copy data embedded at the tail of a flattened PNG. Older PNG viewers skip the ancillary
/// chunk; CalsaZa validates its signature, hash and preserved compressed bytes before opening it.
/// Version 2 appends a distinct sticker image section; version 1 remains the old metadata-only form.
/// </summary>
public static class ProjectFile
{
    /// <summary>
    /// A lowercase first letter marks the chunk as ancillary in PNG naming. Embed and TryRead use
    /// the same four bytes as a literal.
    /// </summary>
    public const string ChunkType = "csPJ";
    /// <summary>
    /// Written for payloads without a sticker section. It is also the "v" value that EncodeMetadata
    /// writes and DecodeMetadata requires.
    /// </summary>
    public const byte Version = 1;
    /// <summary>
    /// Marks a payload whose 68-byte header is followed by a 4-byte big-endian sticker-section
    /// length.
    /// </summary>
    public const byte StickerVersion = 2;
    /// <summary>
    /// 8 MiB limit for the whole sticker section: JSON length prefix, JSON and all sticker PNGs.
    /// </summary>
    public const int StickerSectionCap = 8 << 20;
    public const int StickerJsonCap = 64 << 10;
    public const int StickerPngCap = 2 << 20;
    public const int MaxStickers = 100;
    /// <summary>
    /// Bytes 0..35 hold the magic, flags and lengths; bytes 36..67 hold the SHA-256 slot
    /// (HashOffset 36 + HashLength 32 = 68).
    /// </summary>
    public const int HeaderLength = 68;
    public const int WriteCap = 16 << 20;
    public const int MetadataCap = 1 << 20;
    /// <summary>
    /// About 120 MiB. Admits checks the estimated peak working memory of opening a copy against
    /// this.
    /// </summary>
    public const long PeakBudget = 120L << 20;
    // Encoder/decoder plus working set; reserved before allocating the compressed image.
    public const long CodecScratch = 2L << 20;
    /// <summary>
    /// 16,384 × 16,384 × 4 bytes is exactly 1 GiB, which still fits the uint and int length fields.
    /// Admits rejects such sizes long before that.
    /// </summary>
    public const int MaxEdge = 16_384;
    private const int BrotliQuality = 5;
    /// <summary>
    /// Brotli window exponent, so a 16 MiB window.
    /// </summary>
    private const int BrotliWindow = 24;

    private static ReadOnlySpan<byte> Magic => "CSP1"u8;
    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Built once from the reflected CRC-32 polynomial and shared by every CRC call.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();
    private const int HashOffset = 36;
    private const int HashLength = 32;

    /// <summary>
    /// Counts two raw-sized buffers plus the compressed bytes, metadata and codec scratch. Example:
    /// a 2000×1000 RGBA raw of 8,000,000 bytes with 3,000,000 compressed and 10,000 metadata gives
    /// 21,107,152, under 125,829,120. When availableBytes is positive, raw must also be at most an
    /// eighth of it, so 64 MiB available admits raw up to 8 MiB.
    /// </summary>
    public static bool Admits(long rawLength, long compressedLength, long metadataLength, long availableBytes) =>
        2L * rawLength + compressedLength + metadataLength + CodecScratch <= PeakBudget &&
        (availableBytes <= 0L || rawLength <= availableBytes / 8L);

    /// <summary>Brotli-q5 the raw image. Null when it cannot meet the <see cref="WriteCap"/>.</summary>
    public static byte[]? Compress(ReadOnlySpan<byte> raw)
    {
        // Sized to the smaller of WriteCap and Brotli's worst-case bound. Output that would exceed
        // the buffer makes TryCompress fail, so the method returns null, never a truncated stream.
        // The result is copied to its exact written length.
        var buffer = new byte[Math.Min(WriteCap, BrotliEncoder.GetMaxCompressedLength(raw.Length))];
        return BrotliEncoder.TryCompress(raw, buffer, out var written, BrotliQuality, BrotliWindow)
            ? buffer.AsSpan(0, written).ToArray()
            : null;
    }

    /// <summary>Exact bounded decompression; a wrong length or any trailing byte is corrupt.</summary>
    public static bool Decompress(ReadOnlySpan<byte> compressed, Span<byte> destination)
    {
        using var decoder = new BrotliDecoder();
        // Requires Done, every input byte consumed and the destination exactly filled. Short
        // output or leftover input returns false.
        return decoder.Decompress(compressed, destination, out var consumed, out var written)
            == OperationStatus.Done
            && consumed == compressed.Length && written == destination.Length;
    }

    public static byte[] Embed(
        ReadOnlySpan<byte> png, ProjectHeader header, ReadOnlySpan<byte> metadata,
        ReadOnlySpan<byte> compressed, ReadOnlySpan<byte> stickers = default)
    {
        ArgumentNullException.ThrowIfNull(header);
        // An empty compressed image is rejected, matching ReadHeader, which refuses a
        // compressedLength of zero.
        if (!png.StartsWith(PngSignature) || metadata.Length > MetadataCap ||
            compressed.Length is > WriteCap or 0 || stickers.Length > StickerSectionCap)
            throw new ArgumentException("Only a PNG with a payload inside the caps can carry an editable copy.", nameof(png));

        // Hash the image chunks and the payload except its own hash slot, so a tampered or
        // mismatched PNG is rejected before any expensive decompression.
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var iend = -1;
        var chunk = PngSignature.Length;
        // Each chunk needs 12 framing bytes (length, type, CRC). A PNG that ends without reaching
        // IEND leaves iend at -1 and throws below.
        while (chunk + 12 <= png.Length)
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(png[chunk..]);
            var type = png.Slice(chunk + 4, 4);
            if (type.SequenceEqual("IEND"u8))
            {
                iend = chunk;
                break;
            }
            // Only the data of IHDR and IDAT is hashed, not their framing. TryRead hashes the same
            // set, so other ancillary chunks can change without breaking the copy.
            if (type.SequenceEqual("IHDR"u8) || type.SequenceEqual("IDAT"u8))
                incremental.AppendData(png.Slice(chunk + 8, length));
            // Skips data plus 12 framing bytes to the next chunk's length field.
            chunk += 12 + length;
        }
        if (iend < 0) throw new ArgumentException("The PNG has no IEND chunk.", nameof(png));

        // Metadata starts at 68, or at 72 when a sticker-length word follows the header.
        var body = stickers.IsEmpty ? HeaderLength : HeaderLength + 4;
        var payload = new byte[body + metadata.Length + compressed.Length + stickers.Length];
        Magic.CopyTo(payload);
        // The version byte alone tells ReadHeader whether the sticker-length word at offset 68
        // exists.
        payload[4] = stickers.IsEmpty ? Version : StickerVersion;
        payload[5] = (byte)header.Compression;
        payload[6] = header.HasAlpha ? (byte)1 : (byte)0;
        // bytes 36..68 are the reserved hash slot; kept zero for hashing.
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(8), (uint)header.Width);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(12), (uint)header.Height);
        // Stride is four bytes per pixel. ReadHeader rejects any other stride.
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(16), (uint)header.Width * 4u);
        // Stored as thousandths of the DPI.
        BinaryPrimitives.WriteUInt32BigEndian(
            payload.AsSpan(20), (uint)Math.Clamp(Math.Round(header.Dpi * 1000), 1, uint.MaxValue));
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(24), (uint)header.RawLength);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(28), (uint)compressed.Length);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(32), (uint)metadata.Length);
        if (!stickers.IsEmpty)
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(HeaderLength), (uint)stickers.Length);
        // Layout after the header: metadata, then compressed image, then the sticker section,
        // which must be last because TryRead locates it from the payload's end.
        metadata.CopyTo(payload.AsSpan(body));
        compressed.CopyTo(payload.AsSpan(body + metadata.Length));
        stickers.CopyTo(payload.AsSpan(body + metadata.Length + compressed.Length));
        // The hash covers the image chunks first, then payload bytes 0..35 and 68..end, skipping
        // the still-zero slot. TryRead must append in exactly this order.
        incremental.AppendData(payload, 0, HashOffset);
        incremental.AppendData(payload, HeaderLength, payload.Length - HeaderLength);
        // Writes the digest into bytes 36..67 of the payload.
        incremental.GetHashAndReset(payload.AsSpan(HashOffset, HashLength));

        // The new chunk adds 12 framing bytes plus the payload to the original PNG length.
        var output = new byte[png.Length + 12 + payload.Length];
        png[..iend].CopyTo(output);
        // Writes the payload length as the new chunk's length field.
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(iend), (uint)payload.Length);
        "csPJ"u8.CopyTo(output.AsSpan(iend + 4));
        payload.CopyTo(output.AsSpan(iend + 8));
        // CRC covers the chunk type and its data.
        BinaryPrimitives.WriteUInt32BigEndian(
            output.AsSpan(iend + 8 + payload.Length),
            Crc32(output.AsSpan(iend + 4, 4 + payload.Length)));
        // IEND and anything after it follow the new chunk unchanged.
        png[iend..].CopyTo(output.AsSpan(iend + 12 + payload.Length));
        return output;
    }

    /// <summary>
    /// Reads and validates an embedded copy, or returns null for an ordinary PNG/corrupt chunk.
    /// One streaming hash pass covers the image chunks.
    /// </summary>
    public static ProjectPayload? TryRead(Stream png, long availableBytes)
    {
        ArgumentNullException.ThrowIfNull(png);
        try
        {
            Span<byte> head = stackalloc byte[8];
            // Requires a seekable stream. Setting Position on a non-seekable one raises
            // NotSupportedException, which the filter below turns into null.
            png.Position = 0;
            if (png.ReadAtLeast(head, 8, throwOnEndOfStream: false) < 8 || !head.SequenceEqual(PngSignature))
                return null;
            // Data ranges of IHDR and IDAT, hashed after the chunk walk ends.
            var source = new List<(long Offset, int Length)>();
            (long Offset, int Length)? payload = null;
            while (true)
            {
                // Reuses the 8-byte span for each chunk's length and type.
                if (png.ReadAtLeast(head, 8, throwOnEndOfStream: false) < 8) return null;
                var length = BinaryPrimitives.ReadUInt32BigEndian(head);
                // Header and CRC are mandatory and must fit. A lying length cannot consume the
                // remainder or trigger an unreviewable allocation.
                if (length > int.MaxValue || png.Position + length + 4 > png.Length) return null;
                var type = head.Slice(4, 4);
                if (type.SequenceEqual("IEND"u8)) break;
                if (type.SequenceEqual("csPJ"u8))
                {
                    // A second csPJ chunk, or a length outside 68 to 68+4+16 MiB+1 MiB+8 MiB,
                    // rejects the whole file.
                    if (payload is not null || length < HeaderLength ||
                        length > HeaderLength + 4 + WriteCap + MetadataCap + StickerSectionCap)
                        return null;
                    payload = (png.Position, (int)length);
                }
                else if (type.SequenceEqual("IHDR"u8) || type.SequenceEqual("IDAT"u8))
                    source.Add((png.Position, (int)length));
                // Skips the data and 4-byte CRC. The loop leaves only at IEND; a stream that ends
                // first returns null.
                png.Seek(length + 4, SeekOrigin.Current);
            }
            if (payload is not { } chunk) return null;
            var image = new byte[chunk.Length];
            var crc = new byte[4];
            png.Position = chunk.Offset;
            // The payload's stored CRC must match one computed over the type and data.
            if (png.ReadAtLeast(image, image.Length, throwOnEndOfStream: false) < image.Length ||
                png.ReadAtLeast(crc, 4, throwOnEndOfStream: false) < 4 ||
                BinaryPrimitives.ReadUInt32BigEndian(crc) != Crc32("csPJ"u8, image))
                return null;

            using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // An 80 KiB buffer streams IDAT data through the hash without loading it whole.
            var buffer = new byte[80 << 10];
            foreach (var (offset, length) in source)
            {
                png.Position = offset;
                for (var remaining = length; remaining > 0;)
                {
                    var read = png.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                    // A stream that ends inside a recorded range returns null.
                    if (read <= 0) return null;
                    incremental.AppendData(buffer, 0, read);
                    remaining -= read;
                }
            }
            incremental.AppendData(image, 0, HashOffset);
            incremental.AppendData(image, HeaderLength, image.Length - HeaderLength);
            // Compared in constant time against the stored slot.
            if (!CryptographicOperations.FixedTimeEquals(incremental.GetHashAndReset(), image.AsSpan(HashOffset, HashLength)))
                return null;
            // ReadHeader has already checked that the lengths sum to the payload size before
            // Admits uses them.
            if (ReadHeader(image) is not { } header || !Admits(header.RawLength, header.CompressedLength,
                    (long)header.MetadataLength + header.StickerLength, availableBytes))
                return null;
            var overhead = header.StickerLength == 0 ? HeaderLength : HeaderLength + 4;
            // The sticker section is the last StickerLength bytes. A malformed section makes the
            // whole read return null.
            var stickers = header.StickerLength == 0 ? [] : ReadStickers(image.AsMemory(image.Length - header.StickerLength));
            // Metadata and compressed bytes are returned as views over the payload array, without
            // copying.
            return stickers is null ? null : new(
                header,
                image.AsMemory(overhead, header.MetadataLength),
                image.AsMemory(overhead + header.MetadataLength, header.CompressedLength))
            { Stickers = stickers };
        }
        // The format parser can abort at any malformed byte; corruption is normal absence, not a crash.
        catch (Exception exception) when (exception is IOException or NotSupportedException or ObjectDisposedException) { return null; }
    }

    /// <summary>
    /// Builds the JSON that DecodeMetadata reads: version, style, marks, non-sticker annotations
    /// and an optional crop.
    /// </summary>
    public static byte[] EncodeMetadata(
        StudioStyle style, IEnumerable<RedactionMark> marks,
        IEnumerable<Annotation> annotations, PixelRect crop = default)
    {
        ArgumentNullException.ThrowIfNull(style); ArgumentNullException.ThrowIfNull(marks); ArgumentNullException.ThrowIfNull(annotations);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", Version);
            // The style is clamped before writing, so stored values stay within StudioStyle's
            // ranges.
            SettingsStore.WriteStyle(writer, style.Clamped());
            writer.WriteStartArray("marks");
            foreach (var mark in marks)
            {
                writer.WriteStartObject();
                writer.WriteNumber("x", mark.Rect.X); writer.WriteNumber("y", mark.Rect.Y);
                writer.WriteNumber("w", mark.Rect.Width); writer.WriteNumber("h", mark.Rect.Height);
                // Mode is written by enum name, the only form Named accepts.
                writer.WriteString("mode", mark.Mode.ToString()); writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("annotations");
            // Stickers are left out here; EncodeStickers carries them.
            foreach (var annotation in annotations.Where(annotation => annotation.Kind != AnnotationKind.Sticker))
            { writer.WriteStartObject(); WriteAnnotation(writer, annotation); writer.WriteEndObject(); }
            writer.WriteEndArray();
            // An empty crop is omitted, and DecodeMetadata then restores the default.
            if (!crop.IsEmpty)
            {
                writer.WriteStartObject("crop"); writer.WriteNumber("x", crop.X); writer.WriteNumber("y", crop.Y);
                writer.WriteNumber("w", crop.Width); writer.WriteNumber("h", crop.Height); writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        return buffer.ToArray();
    }

    public static ProjectMetadata? DecodeMetadata(ReadOnlyMemory<byte> bytes)
    {
        try
        {
            // A depth limit of 8 rejects deeply nested input before the field walk.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("v", out var version) ||
                !version.TryGetInt32(out var value) || value != Version)
                return null;
            var marks = new List<(PixelRect Rect, RedactMode Mode)>();
            // Marks beyond MaxMarkCount are ignored. An entry missing any field or with an unknown
            // mode is skipped, not fatal.
            foreach (var item in Items(document.RootElement, "marks").Take(StudioDocument.MaxMarkCount))
            {
                if (Int(item, "x") is not { } x || Int(item, "y") is not { } y ||
                    Int(item, "w") is not { } width || Int(item, "h") is not { } height ||
                    Named<RedactMode>(item, "mode") is not { } mode) continue;
                // Zero or negative sizes are dropped silently.
                if (width > 0 && height > 0) marks.Add((new(x, y, width, height), mode));
            }
            var annotations = new List<Annotation>();
            foreach (var item in Items(document.RootElement, "annotations").Take(AnnotationMath.MaxCount))
                if (ReadAnnotation(item) is { } annotation) annotations.Add(annotation);
            // The crop needs all four integers, a non-negative origin and a positive size;
            // otherwise it is the default.
            PixelRect crop = document.RootElement.TryGetProperty("crop", out var source) && source.ValueKind == JsonValueKind.Object &&
                Int(source, "x") is { } cropX && Int(source, "y") is { } cropY &&
                Int(source, "w") is { } cropWidth && Int(source, "h") is { } cropHeight &&
                cropX >= 0 && cropY >= 0 && cropWidth > 0 && cropHeight > 0 ? new(cropX, cropY, cropWidth, cropHeight) : default;
            // A missing or unreadable style falls back to StudioStyle.Default.
            return new(SettingsStore.ReadStyle(document.RootElement) ?? StudioStyle.Default, marks, annotations) { Crop = crop };
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Running the CRC over the type then the data equals one pass over their concatenation. The
    /// register starts at all ones and the result is complemented, as PNG requires.
    /// </summary>
    public static uint Crc32(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data) =>
        ~Update(Update(0xffff_ffffu, type), data);

    /// <summary>One contiguous type+data buffer, so it needs no second terminal pass.</summary>
    private static uint Crc32(ReadOnlySpan<byte> typeAndData) => ~Update(0xffff_ffffu, typeAndData);

    private static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        // Table-driven update of the reflected CRC, one byte at a time, low bits first.
        foreach (var value in data) crc = CrcTable[(crc ^ value) & 0xff] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// Each entry is the CRC register after shifting its index through eight bits of the standard
    /// CRC-32 polynomial in reflected form.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (var index = 0u; index < 256; index++)
        {
            var value = index;
            for (var bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? 0xedb88320 ^ (value >> 1) : value >> 1;
            table[index] = value;
        }
        return table;
    }

    private static ProjectHeader? ReadHeader(ReadOnlySpan<byte> payload)
    {
        // Compression and alpha must be 0 or 1, and byte 7 must be zero.
        if (!payload[..4].SequenceEqual(Magic) || payload[4] is not (Version or StickerVersion) ||
            payload[5] > 1 || payload[6] > 1 || payload[7] != 0)
            return null;
        // Version 1 has no stickers. A version 2 payload too short for the length word yields
        // uint.MaxValue, which the cap check on the next line rejects.
        var stickers = payload[4] == Version ? 0u : payload.Length >= HeaderLength + 4 ? BinaryPrimitives.ReadUInt32BigEndian(payload[HeaderLength..]) : uint.MaxValue;
        if (payload[4] == StickerVersion && stickers is > StickerSectionCap or 0) return null;
        var width = BinaryPrimitives.ReadUInt32BigEndian(payload[8..]);
        var height = BinaryPrimitives.ReadUInt32BigEndian(payload[12..]);
        var stride = BinaryPrimitives.ReadUInt32BigEndian(payload[16..]);
        var dpi = BinaryPrimitives.ReadUInt32BigEndian(payload[20..]);
        var rawLength = BinaryPrimitives.ReadUInt32BigEndian(payload[24..]);
        var compressedLength = BinaryPrimitives.ReadUInt32BigEndian(payload[28..]);
        var metadataLength = BinaryPrimitives.ReadUInt32BigEndian(payload[32..]);
        // raw is compared in ulong so the product cannot wrap. Example: 100×50 needs stride 400
        // and raw 20,000. The parts must sum exactly to the payload: a v2 with 3,000 sticker,
        // 1,000 metadata and 50,000 compressed bytes must be 54,072 long.
        if (width is > MaxEdge or 0 || height is > MaxEdge or 0 || dpi == 0 || stride != width * 4u ||
            rawLength != width * (ulong)height * 4UL || metadataLength > MetadataCap ||
            compressedLength is > WriteCap or 0 || HeaderLength + (stickers == 0 ? 0u : 4u + stickers) + metadataLength + compressedLength != payload.Length)
            return null;
        // DPI returns from thousandths, so 96000 becomes 96.0.
        return new((ProjectCompression)payload[5], (int)width, (int)height,
            payload[6] == 1, dpi / 1000d, (int)rawLength, (int)compressedLength, (int)metadataLength) { StickerLength = (int)stickers };
    }

    /// <summary>
    /// Section layout: a 4-byte JSON length, the JSON, then each sticker PNG back to back in array
    /// order.
    /// </summary>
    private static List<ProjectSticker>? ReadStickers(ReadOnlyMemory<byte> section)
    {
        // Short sections give -1, and an oversized uint cast to int turns negative. The next line
        // rejects both.
        var jsonLength = section.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32BigEndian(section.Span) : -1;
        if (jsonLength is > StickerJsonCap or < 0 || 4L + jsonLength > section.Length) return null;
        try
        {
            using var document = JsonDocument.Parse(section.Slice(4, jsonLength), new() { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("stickers", out var items) ||
                items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > MaxStickers) return null;
            // First pass: every entry must have a positive png length, and the lengths must sum
            // exactly to the rest of the section.
            var lengths = new List<int>(items.GetArrayLength());
            var expected = 4L + jsonLength;
            foreach (var item in items.EnumerateArray())
            {
                if (Int(item, "png") is not { } length || length <= 0) return null;
                lengths.Add(length); expected += length;
            }
            if (expected != section.Length) return null;
            var stickers = new List<ProjectSticker>();
            // Second pass: an entry whose "at" does not strictly increase or is 100 or more, whose
            // image is over StickerPngCap, or whose annotation fails is skipped. The cursor still
            // advances so later images stay aligned.
            var cursor = 4 + jsonLength; var index = 0; var previous = -1;
            foreach (var item in items.EnumerateArray())
            {
                var length = lengths[index];
                if (Int(item, "at") is not { } at || at <= previous || at >= MaxStickers || length > StickerPngCap ||
                    ReadAnnotation(item, AnnotationKind.Sticker) is not { } annotation)
                { index++; cursor += length; continue; }
                // Ordinal is the entry's position in the JSON array, counting skipped entries.
                stickers.Add(new(index, at, annotation, section.Slice(cursor, length))); previous = at; cursor += length; index++;
            }
            return stickers;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The callback maps a sticker's Text to its PNG bytes. Only the first MaxStickers annotation
    /// indices are examined, and null means no sticker was kept.
    /// </summary>
    public static byte[]? EncodeStickers(IReadOnlyList<Annotation> annotations, Func<string, byte[]?> png)
    {
        ArgumentNullException.ThrowIfNull(annotations); ArgumentNullException.ThrowIfNull(png);
        var images = new List<(int Index, Annotation Annotation, byte[] Png)>();
        var cost = 4L;
        var skipped = 0;
        for (var index = 0; index < annotations.Count && index < MaxStickers && images.Count < MaxStickers; index++)
        {
            var image = annotations[index].Kind == AnnotationKind.Sticker ? png(annotations[index].Text) : null;
            // Each kept image is budgeted at its length plus 512 bytes for its JSON entry, on top
            // of the 4-byte prefix.
            if (image is not { Length: > 0 and <= StickerPngCap } || cost + image.Length + 512L > StickerSectionCap)
            {
                if (annotations[index].Kind == AnnotationKind.Sticker) skipped++;
                continue;
            }
            // "at" counts earlier annotations minus rejected stickers. For [Arrow, bad Sticker,
            // good Sticker] it is 2 - 1 = 1. WithStickers subtracts the Ordinal 0 and reinserts
            // the sticker after Arrow.
            images.Add((index - skipped, annotations[index], image));
            cost += image.Length + 512L;
        }
        if (images.Count == 0) return null;
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject(); writer.WriteStartArray("stickers");
            foreach (var (at, annotation, image) in images)
            {
                writer.WriteStartObject();
                // Text is written empty, so the callback's lookup key is not stored. WithStickers
                // later supplies the project text.
                WriteAnnotation(writer, annotation with { Text = string.Empty });
                writer.WriteNumber("at", at); writer.WriteNumber("png", image.Length);
                writer.WriteEndObject();
            }
            writer.WriteEndArray(); writer.WriteEndObject();
        }
        var json = buffer.ToArray();
        var section = new byte[4 + json.Length + images.Sum(image => image.Png.Length)];
        BinaryPrimitives.WriteUInt32BigEndian(section, (uint)json.Length);
        json.CopyTo(section, 4);
        var offset = 4 + json.Length;
        foreach (var (_, _, image) in images) { image.CopyTo(section, offset); offset += image.Length; }
        // Returns null if the JSON exceeds 64 KiB or the section exceeds its cap, even though
        // stickers were kept.
        return json.Length <= StickerJsonCap && section.Length <= StickerSectionCap ? section : null;
    }

    private static void WriteAnnotation(Utf8JsonWriter writer, Annotation annotation)
    {
        // Non-finite values become JSON null. Real rejects null, so a NaN in x0..y1, size or unit
        // makes the annotation unreadable, while cx, cy and angle fall back on read.
        void Real(string name, double value)
        { if (double.IsFinite(value)) writer.WriteNumber(name, value); else writer.WriteNull(name); }
        writer.WriteString("kind", annotation.Kind.ToString());
        Real("x0", annotation.X0); Real("y0", annotation.Y0); Real("x1", annotation.X1); Real("y1", annotation.Y1);
        // Packs RGBA big-endian. Example: R 255, G 0, B 0, A 128 is 0xFF000080 = 4278190208.
        writer.WriteNumber("colour", (uint)annotation.Colour.R << 24 | (uint)annotation.Colour.G << 16 | (uint)annotation.Colour.B << 8 | annotation.Colour.A);
        Real("size", annotation.Size); Real("unit", annotation.Unit); writer.WriteString("text", annotation.Text);
        writer.WriteNumber("options", (int)annotation.Options); writer.WriteNumber("level", annotation.Level);
        Real("cx", annotation.ControlX); Real("cy", annotation.ControlY); Real("angle", annotation.Angle);
    }

    /// <summary>
    /// Without the sticker argument, any kind except Sticker is accepted. With
    /// AnnotationKind.Sticker, only stickers are accepted.
    /// </summary>
    private static Annotation? ReadAnnotation(JsonElement item, AnnotationKind? sticker = null)
    {
        // options must lie in 0..511, and text must be a string no longer than MaxTextLength.
        if (Named<AnnotationKind>(item, "kind") is not { } kind || sticker != kind &&
            (sticker is not null || kind == AnnotationKind.Sticker) ||
            Real(item, "x0") is not { } x0 || Real(item, "y0") is not { } y0 ||
            Real(item, "x1") is not { } x1 || Real(item, "y1") is not { } y1 ||
            Real(item, "size") is not { } size || Real(item, "unit") is not { } unit ||
            !item.TryGetProperty("colour", out var colourElement) || colourElement.ValueKind != JsonValueKind.Number ||
            !colourElement.TryGetUInt32(out var colour) ||
            !item.TryGetProperty("text", out var text) || text.ValueKind != JsonValueKind.String ||
            text.GetString()!.Length > AnnotationMath.MaxTextLength || Int(item, "options") is not { } options || options is < 0 or > 511 ||
            Int(item, "level") is not { } level)
            return null;
        // Id 0 is written here. Missing cx and cy become NaN and a missing angle becomes 0.
        return new Annotation(0, kind, x0, y0, x1, y1,
            new((byte)(colour >> 24), (byte)(colour >> 16), (byte)(colour >> 8), (byte)colour), size, unit,
            text.GetString()!, (AnnotationOptions)options, level,
            Real(item, "cx") ?? double.NaN, Real(item, "cy") ?? double.NaN, Real(item, "angle") ?? 0);
    }

    /// <summary>
    /// A missing or non-array field yields an empty sequence, not an error.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root, string field) =>
        root.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray() : [];

    /// <summary>
    /// A fraction, a value outside int range or a non-number gives null.
    /// </summary>
    private static int? Int(JsonElement item, string field) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(field, out var value) &&
            value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result)
            ? result
            : null;

    /// <summary>
    /// Infinity and NaN never pass, so callers get only finite numbers.
    /// </summary>
    private static double? Real(JsonElement item, string field) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(field, out var value) &&
            value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var result) && double.IsFinite(result)
            ? result
            : null;

    /// <summary>Only canonical PascalCase enum names parse; never indices, trimming, or flags.</summary>
    private static T? Named<T>(JsonElement item, string field) where T : struct, Enum =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(field, out var value) &&
            value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } name &&
            name.All(char.IsAsciiLetter) && Enum.TryParse<T>(name, out var result) && Enum.IsDefined(result)
            ? result
            : null;
}
