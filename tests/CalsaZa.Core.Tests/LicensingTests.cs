/*
 * Exercises the licence building blocks: splitting a signed token into its two parts, strict
 * parsing of the seven-field JSON payload, deriving a seed and turning it into a gradient stop and
 * a render material, and composing a hardware id from a CPU id, a firmware UUID and a GUID string.
 * It also covers finding that UUID in a raw firmware table built by the Table and System helpers.
 */
using System.Buffers.Text;
using System.Text;
using CalsaZa.Core.Licensing;
using CalsaZa.Core.Studio;

namespace CalsaZa.Core.Tests;

public class LicensingTests
{
    /// <summary>
    /// A base64url encoding of a zero-filled signature of the required size. Only its framing
    /// matters to these tests.
    /// </summary>
    private static readonly string Signature = Base64Url.EncodeToString(new byte[LicenseToken.SignatureBytes]);

    private static bool Split(string token) => LicenseToken.TrySplit(Encoding.ASCII.GetBytes(token), out _, out _);

    [Fact]
    public void TokenSplitsIntoPayloadAndSignatureOnlyWhenFramedExactly()
    {
        var payload = Base64Url.EncodeToString("{\"v\":1}"u8);
        // A token is ASCII "payload.signature", both parts base64url. TrySplit returns the decoded
        // payload and a 64-byte signature.
        Assert.True(LicenseToken.TrySplit(Encoding.ASCII.GetBytes(payload + "." + Signature), out var decoded, out var signature));
        Assert.Equal("{\"v\":1}"u8.ToArray(), decoded);
        Assert.Equal(new byte[64], signature);

        // Rejected framings: standard Base64 with padding, a second dot, a 63-byte signature, an
        // empty payload or signature, and a payload of 2000 characters.
        Assert.False(Split(Convert.ToBase64String("{\"v\":1}"u8) + "." + Signature));
        Assert.False(Split(payload + "." + Signature[..40] + "." + Signature[41..]));
        Assert.False(Split(payload + "." + Base64Url.EncodeToString(new byte[63])));
        Assert.False(Split("." + Signature));
        Assert.False(Split(payload + "."));
        Assert.False(Split(new string('A', 2000) + "." + Signature));
    }

    [Fact]
    public void PayloadParsesTheSevenFieldsStrictly()
    {
        const string fields = "\"lic_id\":\"L-1\",\"owner\":\"Ann\",\"tier\":\"pro\",\"issued_at\":1700000000,\"hwid\":\"ab12\",\"flags\":3";
        // The parser is strict. The valid document has exactly these seven fields, and an extra or
        // duplicated field, a missing, null or object "v", a 129-character owner, an empty lic_id,
        // or a non-object root each make it fail.
        Assert.True(LicensePayload.TryParse(Encoding.UTF8.GetBytes("{\"v\":1," + fields + "}"), out var payload));
        Assert.Equal(new LicensePayload(1, "L-1", "Ann", "pro", 1700000000, "ab12", 3), payload);

        foreach (var json in new[]
        {
            "{\"v\":1," + fields + ",\"extra\":0}",
            "{\"v\":1,\"v\":1," + fields + "}",
            "{" + fields + "}",
            "{\"v\":null," + fields + "}",
            "{\"v\":{}," + fields + "}",
            "{\"v\":1," + fields.Replace("\"Ann\"", "\"" + new string('a', 129) + "\"") + "}",
            "{\"v\":1," + fields.Replace("\"L-1\"", "\"\"") + "}",
            "[]",
        })
            Assert.False(LicensePayload.TryParse(Encoding.UTF8.GetBytes(json), out _), json);
    }

    [Fact]
    public void SeedWeightSelectsTheEndStopAndTheMaterial()
    {
        // Derive is deterministic, returns Length bytes, and a one-byte change in its input
        // changes the seed.
        var seed = LicenseSeed.Derive("payload"u8);
        Assert.Equal(LicenseSeed.Length, seed.Length);
        Assert.NotEqual(seed, LicenseSeed.Derive("payload!"u8));
        Assert.Equal(seed, LicenseSeed.Derive("payload"u8));
        var zero = new byte[16];
        Assert.Equal((0, 1), (LicenseSeed.Weight(zero), LicenseSeed.Weight(seed)));
        // EndStop returns the start or the end colour whole, never a blend, chosen by the seed's
        // weight.
        Rgba start = new(10, 20, 30), end = new(200, 100, 50, 128);
        Assert.Equal(start, LicenseSeed.EndStop(start, end, zero));
        Assert.Equal(end, LicenseSeed.EndStop(start, end, seed));

        Assert.Equal(RenderMaterial.None, RenderMaterial.Fold(zero));
        Assert.Equal(new RenderMaterial(1, 1, 1), RenderMaterial.Fold(seed));
        // Of the callbacks tried, only one that fills every word with zero and returns true gives
        // (0, 0, 0). Throwing, returning false, stray values, or a single One word all give the
        // unit material.
        Assert.Equal(new RenderMaterial(0, 0, 0), RenderMaterial.Fold(seed, (_, words) => { words.Fill(0); return true; }));
        Assert.Equal(new RenderMaterial(1, 1, 1), RenderMaterial.Fold(seed, (_, words) => { words.Fill(RenderMaterial.One); return true; }));
        Assert.Equal(new RenderMaterial(1, 1, 1), RenderMaterial.Fold(seed, (_, _) => throw new InvalidOperationException()));
        Assert.Equal(new RenderMaterial(1, 1, 1), RenderMaterial.Fold(seed, (_, words) => { words.Fill(0); words[1] = RenderMaterial.One; return true; }));
        Assert.Equal(new RenderMaterial(1, 1, 1), RenderMaterial.Fold(seed, (_, words) => { words.Fill(0); return false; }));
        Assert.Equal(new RenderMaterial(1, 1, 1), RenderMaterial.Fold(seed, (_, words) => { words.Fill(7); return true; }));
    }

    [Fact]
    public void HwidComposesDeterministicallyAndFoldsMissingValues()
    {
        var uuid = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        // The id is 32 lowercase hex digits. It is repeatable, and changing any one of the three
        // inputs gives a distinct value.
        var id = Hwid.Compose(0x906EA, uuid, "guid-1");
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, Hwid.Compose(0x906EA, uuid, "guid-1"));
        Assert.Equal(4, new[] { id, Hwid.Compose(0x906EB, uuid, "guid-1"), Hwid.Compose(0x906EA, uuid[..15].Append((byte)0).ToArray(), "guid-1"),
            Hwid.Compose(0x906EA, uuid, "guid-2") }.Distinct().Count());
        // A null CPU id equals NoCpuIdTag, a UUID of the wrong length hashes as if it were sixteen
        // zero bytes, and a null GUID equals an empty one.
        Assert.Equal(Hwid.Compose(Hwid.NoCpuIdTag, uuid, "g"), Hwid.Compose(null, uuid, "g"));
        Assert.Equal(Hwid.Compose(1, new byte[16], "g"), Hwid.Compose(1, uuid[..15], "g"));
        Assert.Equal(Hwid.Compose(1, uuid, ""), Hwid.Compose(1, uuid, null));
    }

    /// <summary>
    /// Builds a raw table: an 8-byte header with the table length as a uint at offset 4, followed
    /// by the structures back to back.
    /// </summary>
    private static byte[] Table(params byte[][] structures)
    {
        var table = structures.SelectMany(structure => structure).ToArray();
        var raw = new byte[8 + table.Length];
        BitConverter.GetBytes((uint)table.Length).CopyTo(raw, 4);
        table.CopyTo(raw, 8);
        return raw;
    }

    /// <summary>
    /// The 16 fill bytes sit at offsets 8–23 of the structure, which is where FindType1Uuid reads
    /// the UUID.
    /// </summary>
    private static byte[] System(byte fill) =>
        [1, 27, 1, 0, 1, 2, 3, 4, .. Enumerable.Repeat(fill, 16), 6, 0, 0, (byte)'S', 0, 0];

    [Fact]
    public void FindType1UuidReadsTheSystemStructure()
    {
        byte[] bios = [0, 6, 0, 0, 1, 2, (byte)'V', (byte)'e', 0, (byte)'x', 0, 0];
        byte[] end = [127, 4, 0, 0, 0, 0];
        var system = System(0xAB);
        // Setting one byte breaks the uniform fill, so the UUID is not all one value.
        system[10] = 0x00;
        Assert.Equal(system[8..24], Hwid.FindType1Uuid(Table(bios, system, end)));
        // A UUID of all 0x00 or all 0xFF counts as absent, as does a structure cut to 20 bytes or
        // one placed after the end structure.
        Assert.Null(Hwid.FindType1Uuid(Table(bios, System(0x00), end)));
        Assert.Null(Hwid.FindType1Uuid(Table(bios, System(0xFF), end)));
        Assert.Null(Hwid.FindType1Uuid(Table(bios, system[..20])));
        Assert.Null(Hwid.FindType1Uuid(Table(end, system)));
    }
}
