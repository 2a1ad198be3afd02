/*
 * Parses a small UTF-8 JSON object into a LicensePayload, rejecting anything outside one fixed
 * shape. TryParse walks the tokens with Utf8JsonReader and maps each property name to a bit index
 * through FieldIndex. A bitmask of those bits catches duplicate keys, and ReadString applies a
 * length cap to each string field. Success needs all seven bits set, the closing brace and nothing
 * after it; every other outcome, reader exceptions included, returns false with a null payload.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace CalsaZa.Core.Licensing;

/// <summary>
/// The payload inside a license. Versioned and strict about unknown fields.
/// </summary>
public sealed record LicensePayload(
    int Version,
    string LicenseId,
    string Owner,
    string Tier,
    long IssuedAt,
    string Hwid,
    uint Flags)
{
    public const int MaxLicenseIdChars = 64;
    public const int MaxOwnerChars = 128;
    public const int MaxTierChars = 32;
    public const int MaxHwidChars = 64;

    /// <summary>
    /// Seven low bits, one for each index FieldIndex can return; seen must equal this for success.
    /// </summary>
    private const int AllFields = 0b1111111;

    /// <summary>
    /// Strict JSON: one nesting level, the seven known fields exactly once
    /// each, no nulls, string lengths bounded. A parse failure is a bool.
    /// </summary>
    public static bool TryParse(
        ReadOnlySpan<byte> json,
        [NotNullWhen(true)] out LicensePayload? payload)
    {
        payload = null;
        // Bounded before the reader ever sees the bytes.
        const int maxJsonBytes = 1024;
        // Empty input and anything over 1024 bytes fail without parsing.
        if (json.Length > maxJsonBytes || json.Length == 0)
        {
            return false;
        }

        try
        {
            // MaxDepth 1 admits only the top-level object, so a nested object or array value makes
            // the reader throw, which the catch turns into false.
            var reader = new Utf8JsonReader(json,
                new JsonReaderOptions { MaxDepth = 1 });

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            var seen = 0;
            var version = 0;
            var licenseId = (string?)null;
            var owner = (string?)null;
            var tier = (string?)null;
            var issuedAt = 0L;
            var hwid = (string?)null;
            var flags = 0u;

            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var field = FieldIndex(reader.ValueSpan);
                // An unknown key, a repeated key whose bit is already set, or a missing value
                // token after the name all fail. For example, a second "owner" finds bit 2 already
                // set.
                if (field < 0 || (seen & (1 << field)) != 0 || !reader.Read())
                {
                    return false;
                }

                seen |= 1 << field;
                // Only 0..6 reach here, so the default arm is "flags". Numbers must fit their
                // target type, so 3000000000 for "v" fails TryGetInt32. Only lic_id must be
                // non-empty.
                var validField = field switch
                {
                    0 => reader.TokenType == JsonTokenType.Number
                        && reader.TryGetInt32(out version),
                    1 => ReadString(ref reader, MaxLicenseIdChars, out licenseId)
                        && licenseId.Length > 0,
                    2 => ReadString(ref reader, MaxOwnerChars, out owner),
                    3 => ReadString(ref reader, MaxTierChars, out tier),
                    4 => reader.TokenType == JsonTokenType.Number
                        && reader.TryGetInt64(out issuedAt),
                    5 => ReadString(ref reader, MaxHwidChars, out hwid),
                    _ => reader.TokenType == JsonTokenType.Number
                        && reader.TryGetUInt32(out flags),
                };
                if (!validField)
                {
                    return false;
                }
            }

            // The loop stops at the first token that is not a property name. That token must be
            // EndObject, every field must have been seen, and no further token may follow.
            if (reader.TokenType != JsonTokenType.EndObject
                || seen != AllFields
                || reader.Read())
            {
                return false;
            }

            // The null-forgiving operators rest on seen == AllFields, since each string field's
            // ReadString returned true and so set a non-null value.
            payload = new LicensePayload(
                version, licenseId!, owner!, tier!, issuedAt, hwid!, flags);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>0..6 for the seven known keys, -1 for anything else.</summary>
    private static int FieldIndex(ReadOnlySpan<byte> name)
    {
        if (name.SequenceEqual("v"u8)) return 0;
        if (name.SequenceEqual("lic_id"u8)) return 1;
        if (name.SequenceEqual("owner"u8)) return 2;
        if (name.SequenceEqual("tier"u8)) return 3;
        if (name.SequenceEqual("issued_at"u8)) return 4;
        if (name.SequenceEqual("hwid"u8)) return 5;
        if (name.SequenceEqual("flags"u8)) return 6;
        return -1;
    }

    private static bool ReadString(
        ref Utf8JsonReader reader,
        int maxChars,
        [NotNullWhen(true)] out string? value)
    {
        // Any non-string token, JSON null included, gives null and fails. The cap counts UTF-16
        // chars, not bytes.
        value = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        return value is not null && value.Length <= maxChars;
    }
}
