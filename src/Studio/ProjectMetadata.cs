using System.Collections.Immutable;
using CalsaZa.Core.Redaction;

namespace CalsaZa.Core.Studio;

public sealed record ProjectHeader(ProjectCompression Compression, int Width, int Height, bool HasAlpha, double Dpi, int RawLength,
    int CompressedLength, int MetadataLength)
{
    public int StickerLength { get; init; }
}

/// <summary>Decoded document envelope: header, metadata bytes, compressed image bytes and any captured stickers.</summary>
public sealed record ProjectPayload(ProjectHeader Header, ReadOnlyMemory<byte> Metadata, ReadOnlyMemory<byte> Compressed)
{
    public IReadOnlyList<ProjectSticker> Stickers { get; init; } = [];
}

/// <summary>A captured sticker: its creation ordinal, its insertion position, the annotation it stands for and its PNG image.</summary>
public sealed record ProjectSticker(int Ordinal, int At, Annotation Sticker, ReadOnlyMemory<byte> Png);

/// <summary>Editable project metadata: style, redaction marks, annotations, crop and stickers.</summary>
public sealed record ProjectMetadata(
    StudioStyle Style,
    IReadOnlyList<(PixelRect Rect, RedactMode Mode)> Marks,
    IReadOnlyList<Annotation> Annotations)
{
    public PixelRect Crop { get; init; }
    public IReadOnlyList<ProjectSticker> Stickers { get; init; } = [];

    /// <summary>Returns a copy of this metadata with each restored sticker's annotation inserted into the annotation
    /// list, its text replaced by the given project text. <paramref name="restored"/> is walked in order; a sticker is
    /// placed before the annotation at index <c>At - Ordinal</c>, clamped to <c>0..Annotations.Count</c>. The returned
    /// copy has no stickers left.</summary>
    public ProjectMetadata WithStickers(IReadOnlyList<(ProjectSticker Sticker, string ProjectText)> restored)
    {
        ArgumentNullException.ThrowIfNull(restored);
        var result = new List<Annotation>(Annotations.Count + restored.Count);
        var stickerIndex = 0;
        // Runs one pass past the last annotation so stickers whose index clamps to Count are
        // appended at the end; the add below is skipped on that extra pass.
        for (var i = 0; i <= Annotations.Count; i++)
        {
            // A sticker with At 5 and Ordinal 2 goes before Annotations[3]. The loop stops at the
            // first sticker whose index is still ahead, so later entries wait behind it even when
            // their own index is lower.
            while (stickerIndex < restored.Count &&
                   Math.Clamp(restored[stickerIndex].Sticker.At - restored[stickerIndex].Sticker.Ordinal, 0, Annotations.Count) <= i)
            {
                result.Add(restored[stickerIndex].Sticker.Sticker with { Text = restored[stickerIndex].ProjectText });
                stickerIndex++;
            }
            if (i < Annotations.Count) result.Add(Annotations[i]);
        }
        return this with { Annotations = result, Stickers = [] };
    }

    /// <summary>Creates fresh overlays on the document from this decoded metadata.</summary>
    public void ApplyTo(StudioDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Take runs before the empty-rect filter, so marks that CreateMark returns empty still
        // count toward MaxMarkCount.
        var marks = Marks.Take(StudioDocument.MaxMarkCount).Select(mark => document.CreateMark(mark.Rect, mark.Mode))
            .Where(mark => !mark.Rect.IsEmpty).ToImmutableArray();
        // Marks, annotations and crop are committed separately in this order, each only when there
        // is something to commit.
        if (marks.Length > 0) document.Commit(marks, OpenTitle);
        // OfType drops the annotations CreateAnnotation returned as null.
        var annotations = Annotations.Take(AnnotationMath.MaxCount).Select(document.CreateAnnotation).OfType<Annotation>().ToImmutableArray();
        if (annotations.Length > 0) document.Commit(annotations, OpenTitle);
        if (!Crop.IsEmpty) document.CommitCrop(Crop, OpenTitle);
    }

    private const string OpenTitle = "Open editable copy";
}
