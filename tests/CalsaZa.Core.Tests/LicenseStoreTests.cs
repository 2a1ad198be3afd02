/*
 * Checks that LicenseStore writes the token to a file inside a subfolder it must create, that the
 * token bytes never appear as plain text in the file, and that a later save replaces the earlier
 * one without leaving extra files. It also checks that Delete removes the file, and that a
 * missing, altered, empty or oversized file makes TryLoad return false.
 */
using CalsaZa.Core.Licensing;

namespace CalsaZa.Core.Tests;

public sealed class LicenseStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, and Dispose deletes it recursively, so no
    /// file survives between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _path;
    private readonly LicenseStore _store;

    public LicenseStoreTests()
    {
        _path = Path.Combine(_folder, "CalsaZa", "license.lic");
        _store = new LicenseStore(_path);
    }

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SavedTokenLoadsBackUntilDeleted()
    {
        _store.Save("first.token"u8);
        Assert.False(File.ReadAllBytes(_path).AsSpan().IndexOf("first.token"u8) >= 0);
        _store.Save("second.token"u8);
        Assert.True(_store.TryLoad(out var token));
        Assert.Equal("second.token"u8.ToArray(), token);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(_path)!));

        _store.Delete();
        Assert.False(File.Exists(_path));
        Assert.False(_store.TryLoad(out token));
        Assert.Null(token);
    }

    [Fact]
    public void UnreadableFilesLoadNothing()
    {
        Assert.False(_store.TryLoad(out _));

        _store.Save("token"u8);
        var sealedBytes = File.ReadAllBytes(_path);
        // Flipping one bit of the stored bytes must make the load fail, not return altered token
        // bytes.
        sealedBytes[^1] ^= 1;
        File.WriteAllBytes(_path, sealedBytes);
        Assert.False(_store.TryLoad(out _));

        File.WriteAllBytes(_path, []);
        Assert.False(_store.TryLoad(out _));

        // A 16 KiB token can still be saved, but a file that large is refused when read back.
        _store.Save(new byte[16 * 1024]);
        Assert.True(File.ReadAllBytes(_path).Length > 16 * 1024);
        Assert.False(_store.TryLoad(out _));
    }
}
