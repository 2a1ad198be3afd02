namespace CalsaZa.Core.Redaction;

/// <summary>The writing system a run of recognized text suggests to OCR.</summary>
public enum ScriptHint
{
    None,
    Japanese,
    Korean,
}
