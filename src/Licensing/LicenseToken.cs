using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;

namespace CalsaZa.Core.Licensing;

/// <summary>The license wire format: <c>base64url(payload) "." base64url(signature)</c>, framing-only here.</summary>
public static class LicenseToken
{
    /// <summary>The largest token this parser accepts at all.</summary>
    public const int MaxTokenBytes = 2048;

    /// <summary>The largest decoded payload.</summary>
    public const int MaxPayloadBytes = 1024;

    /// <summary>Raw signature width; the segment is therefore exactly 86 unpadded base64url characters.</summary>
    public const int SignatureBytes = 64;

    private static readonly SearchValues<byte> Alphabet =
        SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_"u8);

    /// <summary>
    /// Byte-level framing: one separator, an unpadded base64url payload, and the exact
    /// signature width. The parser's only allocations are the two decoded segments, which
    /// are each bounded above by the frame checks.
    /// </summary>
    public static bool TrySplit(ReadOnlySpan<byte> token, [NotNullWhen(true)] out byte[]? payload, [NotNullWhen(true)] out byte[]? signature)
    {
        payload = null;
        signature = null;

        // The whole-input bound first: nothing below may touch an oversized buffer.
        if (token.Length is > MaxTokenBytes or 0)
        {
            return false;
        }

        // The first separator ends the payload, so one inside the signature text fails
        // the alphabet check below.
        var separator = token.IndexOf((byte)'.');

        // A separator at index 0 means an empty payload, and one at the last index means an empty
        // signature.
        if (separator <= 0 || separator == token.Length - 1)
        {
            return false;
        }

        var payloadText = token[..separator];
        var signatureText = token[(separator + 1)..];

        // The alphabet check runs first and rejects '=' padding, whitespace, '+', '/' and any
        // second '.'.
        if (payloadText.IndexOfAnyExcept(Alphabet) >= 0
            || signatureText.IndexOfAnyExcept(Alphabet) >= 0
            || !Base64Url.IsValid(payloadText, out var payloadChars)
            || !Base64Url.IsValid(signatureText, out var signatureChars)
            || payloadChars > MaxPayloadBytes || payloadChars == 0
            || signatureChars != SignatureBytes)
        {
            return false;
        }

        // Both decodes are bounded by the checks above: at most 1024 bytes and exactly 64 bytes.
        payload = Base64Url.DecodeFromUtf8(payloadText);
        signature = Base64Url.DecodeFromUtf8(signatureText);

        return true;
    }
}
