using System.Diagnostics.CodeAnalysis;

namespace CalsaZa.Core.Licensing;

/// <summary>The license file's whole contract: one DPAPI-sealed token, atomically replaced.</summary>
public sealed class LicenseStore
{
    /// <summary>The largest file <c>TryLoad</c> opens at all: a bound checked off the file's length.</summary>
    internal const int MaxFileBytes = 16 * 1024;

    private readonly string _filePath;

    /// <param name="filePath">Where the token lives; its directory is created on demand.</param>
    public LicenseStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);

        _filePath = filePath;
    }

    /// <summary>Where the license lives by default: in the product's AppData folder.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CalsaZa", "license.lic");

    /// <summary>
    /// Loads the persisted token bytes, or <c>false</c> when the file is absent, empty,
    /// oversized, unreadable, or its envelope no longer opens.
    /// </summary>
    public bool TryLoad([NotNullWhen(true)] out byte[]? token)
    {
        token = null;

        try
        {
            // A missing file throws FileNotFoundException, an IOException, so it ends as false.
            // FileShare.Read lets other readers open the file at the same time.
            using var file = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Empty or oversized files are refused before anything is read.
            if (file.Length is > MaxFileBytes or 0)
            {
                return false;
            }

            // The cast is safe because the length is at most 16 KiB.
            var sealed_ = new byte[(int)file.Length];

            // If the file shrinks after the length check, this throws EndOfStreamException, an
            // IOException, which is caught.
            file.ReadExactly(sealed_);

            return DpapiEnvelope.TryUnprotect(sealed_, out token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Persists the token: seal into a unique temp file in the target directory, then
    /// replace. A same-directory move replaces the file in one step, so a reader sees the
    /// old file or the new one.
    /// </summary>
    public void Save(ReadOnlySpan<byte> token)
    {
        var sealed_ = DpapiEnvelope.Protect(token);
        var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath))!;

        Directory.CreateDirectory(directory);

        // The temp file sits in the target directory so the move below is a rename on the same
        // volume.
        var temp = Path.Combine(directory, Path.GetRandomFileName());

        try
        {
            // CreateNew fails on a name collision instead of overwriting another file.
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The stream is closed before the move, since the file cannot be moved while it is
                // still open with FileShare.None.
                file.Write(sealed_);
            }

            File.Move(temp, _filePath, overwrite: true);
        }
        finally
        {
            // Best-effort cleanup of a stranded temp (disk full, failed move, flush error);
            // after a successful move it no longer exists, and File.Delete tolerates that.
            File.Delete(temp);
        }
    }

    /// <summary>Deletes the license file outright.</summary>
    public void Delete() => File.Delete(_filePath);
}
