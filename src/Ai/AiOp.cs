namespace CalsaZa.Core.Ai;

/// <summary>The operations the AI service performs on a selection.</summary>
public enum AiOp
{
    Table,
    Code,
    Rule,
    Summary,
    Restore,
    Translate,
}
