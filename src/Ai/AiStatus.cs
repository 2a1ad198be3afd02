namespace CalsaZa.Core.Ai;

/// <summary>How an AI request ended, as every caller branches on it.</summary>
public enum AiStatus
{
    Ok,
    BadRequest,
    ProRequired,
    NoCredits,
    TooLarge,
    Refused,
    RateLimited,
    Unavailable,
    KeyRejected,
}
