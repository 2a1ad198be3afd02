using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace CalsaZa.Core.Licensing;

/// <summary>
/// The per-user installation identity: a GUID persisted to a registry subkey that only
/// this product reads and writes, shadowed by a DPAPI-sealed copy on disk.
/// </summary>
public sealed class InstallationAnchor
{
    internal const string ValueName = "InstallationId";

    private readonly string _subkey;
    private readonly string _tokenPath;

    /// <param name="subkey">The HKCU registry subkey holding the identity value.</param>
    /// <param name="tokenPath">The DPAPI-sealed identity file (its directory is created on demand).</param>
    public InstallationAnchor(string subkey, string tokenPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(subkey);
        ArgumentException.ThrowIfNullOrEmpty(tokenPath);

        _subkey = subkey;
        _tokenPath = tokenPath;
    }

    /// <summary>Where the DPAPI shadow lives: <c>%APPDATA%\CraftSnap\installation.dat</c>.</summary>
    public static string DefaultTokenPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CalsaZa", "installation.dat");

    /// <summary>
    /// Resolves the identity, minting and persisting one on first run or after either
    /// source is lost.
    /// </summary>
    /// <remarks>
    /// When the two sources disagree, the registry value wins and is written to both.
    /// </remarks>
    public InstallationState Check()
    {
        var fromRegistry = ReadRegistry();
        var fromToken = ReadToken();
        Guid id;

        // Only when both sources agree is nothing written.
        if (fromRegistry is { } native && fromToken == native)
        {
            return InstallationState.Intact;
        }

        // The registry value wins over the token, and a new GUID is minted only when both are
        // gone.
        id = fromRegistry ?? fromToken ?? Guid.NewGuid();

        using (var key = Registry.CurrentUser.CreateSubKey(_subkey))
        {
            // It is written in "D" form because ReadRegistry accepts only that format.
            key!.SetValue(ValueName, id.ToString("D"), RegistryValueKind.String);
        }

        // Both copies are rewritten even when one of them was already right, so they match on the
        // next Check.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_tokenPath))!);
        File.WriteAllBytes(_tokenPath, DpapiEnvelope.Protect(id.ToByteArray()));

        // Any surviving source, including two that disagree, reports Reinstalled.
        return fromRegistry is null && fromToken is null
            ? InstallationState.FirstRun
            : InstallationState.Reinstalled;
    }

    /// <summary>The registry value in the hyphenated "D" form, or null when it is missing,
    /// malformed, or unreadable.</summary>
    private Guid? ReadRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_subkey);

            // A GUID stored in any other format counts as missing, so Check rewrites it.
            return key?.GetValue(ValueName) is string text
                && Guid.TryParseExact(text, "D", out var id)
                    ? id
                    : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private Guid? ReadToken()
    {
        try
        {
            var file = new FileInfo(_tokenPath);

            if (!file.Exists || file.Length > LicenseStore.MaxFileBytes)
            {
                return null;
            }

            // Exactly 16 bytes are accepted, the same width that ToByteArray produced in Check.
            return DpapiEnvelope.TryUnprotect(File.ReadAllBytes(_tokenPath), out var raw) && raw.Length == 16
                    ? new Guid(raw)
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
