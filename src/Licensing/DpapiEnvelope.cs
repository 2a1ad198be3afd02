using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace CalsaZa.Core.Licensing;

/// <summary>Seals bytes to the current Windows user with DPAPI, the store's salt as entropy.</summary>
internal static class DpapiEnvelope
{
    public static byte[] Protect(ReadOnlySpan<byte> data) =>
        ProtectedData.Protect(data.ToArray(), LicenseSeed.StoreSeed.ToArray(), DataProtectionScope.CurrentUser);

    /// <summary>The sealed bytes opened, or false when the blob does not open for this user.</summary>
    public static bool TryUnprotect(byte[] sealedData, [NotNullWhen(true)] out byte[]? data)
    {
        try
        {
            data = ProtectedData.Unprotect(sealedData, LicenseSeed.StoreSeed.ToArray(), DataProtectionScope.CurrentUser);
            return true;
        }
        catch (CryptographicException)
        {
            data = null;
            return false;
        }
    }
}
