// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist off
// Windows. It seals for real: AES-GCM under a random per-user key kept in a file it creates under the
// user's home folder, with the entropy bound in as associated data. Only what DpapiEnvelope calls.
namespace System.Security.Cryptography;

/// <summary>The scope a blob is sealed to; only the current user's here.</summary>
public enum DataProtectionScope
{
    CurrentUser,
}

/// <summary>Seals and opens bytes for the current user.</summary>
public static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private static readonly Lazy<byte[]> UserKey = new(LoadOrCreateKey);

    /// <summary>The blob: nonce, tag, then the ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[NonceBytes + TagBytes + userData.Length];
        var nonce = blob.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey.Value, TagBytes);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceBytes + TagBytes), blob.AsSpan(NonceBytes, TagBytes), optionalEntropy);
        return blob;
    }

    /// <summary>The opened bytes; a blob that is too short, tampered with or sealed with other entropy throws.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceBytes + TagBytes)
        {
            throw new CryptographicException("The data is not a sealed blob.");
        }

        var data = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(UserKey.Value, TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
            encryptedData.AsSpan(NonceBytes, TagBytes), data, optionalEntropy);
        return data;
    }

    private static byte[] LoadOrCreateKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-standin");
        var path = Path.Combine(folder, "user.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(folder);
            var temp = Path.Combine(folder, Path.GetRandomFileName());
            File.WriteAllBytes(temp, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            try
            {
                // Another process may have created the key first; its key wins.
                File.Move(temp, path, overwrite: false);
            }
            catch (IOException)
            {
                File.Delete(temp);
            }
        }

        return File.ReadAllBytes(path);
    }
}
