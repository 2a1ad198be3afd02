using System.Collections.Immutable;
using System.Linq;

namespace CalsaZa.Core.Redaction;

/// <summary>
/// The undo stack for one editing session. Each entry is a complete snapshot,
/// so a step back is just copying a tuple — no inverse operations to keep
/// correct, and no way for two edits to disagree about what came before them.
/// </summary>
public sealed class RedactionHistory
{
    /// <summary>
    /// Undo and redo together never hold more than MaxDepth entries: Commit caps the undo list and
    /// empties redo, and Step only moves entries between the two.
    /// </summary>
    public const int MaxDepth = 200;

    /// <summary>
    /// Each entry is the state before an edit, paired with that edit's title.
    /// </summary>
    private readonly List<(ImmutableArray<RedactionMark> Marks,
                           ImmutableArray<Studio.Annotation> Annotations,
                           PixelRect Crop,
                           string Title)>   _undo = new();
    private readonly List<(ImmutableArray<RedactionMark> Marks,
                           ImmutableArray<Studio.Annotation> Annotations,
                           PixelRect Crop,
                           string Title)>   _redo = new();

    public ImmutableArray<RedactionMark>      Current     { get; private set; } = ImmutableArray<RedactionMark>.Empty;
    public ImmutableArray<Studio.Annotation>  Annotations { get; private set; } = ImmutableArray<Studio.Annotation>.Empty;
    public PixelRect                          Crop        { get; private set; } = new(0, 0, 0, 0);

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Records `next` as the new state. Returns false when nothing changed,
    /// which keeps a tool drag that nets out to zero from adding an undo step.
    /// </summary>
    public bool Commit(ImmutableArray<RedactionMark> next, string title)
        => Commit(next, Annotations, title);

    public bool Commit(ImmutableArray<RedactionMark> marks,
                       ImmutableArray<Studio.Annotation> annotations,
                       string title)
        => Commit(marks, annotations, Crop, title);

    public bool Commit(ImmutableArray<RedactionMark> marks,
                       ImmutableArray<Studio.Annotation> annotations,
                       PixelRect crop,
                       string title)
    {
        // Normalise default arrays: SequenceEqual cannot enumerate a default ImmutableArray, and
        // this way default and empty count as the same state.
        if (marks.IsDefault) marks = ImmutableArray<RedactionMark>.Empty;
        if (annotations.IsDefault) annotations = ImmutableArray<Studio.Annotation>.Empty;
        if (Current.SequenceEqual(marks) &&
            Annotations.SequenceEqual(annotations) &&
            Crop == crop) return false;

        // The title saved is the new edit's, so Undo reports the step it reverses.
        _undo.Add((Current, Annotations, Crop, title));
        if (_undo.Count > MaxDepth) _undo.RemoveAt(0);
        // A fresh edit branches history, so anything undone before it can no longer be redone.
        _redo.Clear();
        Current = marks;
        Annotations = annotations;
        Crop = crop;
        return true;
    }

    public string? Undo() => Step(_undo, _redo);
    public string? Redo() => Step(_redo, _undo);

    private string? Step(List<(ImmutableArray<RedactionMark> Marks,
                               ImmutableArray<Studio.Annotation> Annotations,
                               PixelRect Crop,
                               string Title)> from,
                         List<(ImmutableArray<RedactionMark> Marks,
                               ImmutableArray<Studio.Annotation> Annotations,
                               PixelRect Crop,
                               string Title)> to)
    {
        // Null, not an empty title, signals there was nothing to step.
        if (from.Count == 0) return null;
        var (marks, annotations, crop, title) = from[^1];
        from.RemoveAt(from.Count - 1);
        // The title moves with the entry, so undoing and then redoing a step reports the same name
        // both times.
        to.Add((Current, Annotations, Crop, title));
        Current = marks;
        Annotations = annotations;
        Crop = crop;
        return title;
    }
}
