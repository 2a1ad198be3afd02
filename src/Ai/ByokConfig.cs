namespace CalsaZa.Core.Ai;

/// <summary>The wire format of a bring-your-own-key provider.</summary>
public enum ByokProtocol
{
    /// <summary>Anthropic's messages endpoint.</summary>
    Anthropic,

    /// <summary>An OpenAI-style chat/completions endpoint.</summary>
    OpenAi,
}

/// <summary>The user's own provider: its protocol and the model the requests name.</summary>
public sealed record ByokConfig(ByokProtocol Protocol, string Model)
{
    /// <summary>Whether <paramref name="model"/> is a usable model id: non-empty, at most
    /// <see cref="AiTransform.MaxModelIdCharacters"/> characters, no white space or control character.</summary>
    public static bool IsModel(string? model) =>
        model is { Length: > 0 and <= AiTransform.MaxModelIdCharacters }
        && !model.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
}
