using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalsaZa.Core.Licensing;

/// <summary>
/// The device fingerprint: the CPU signature, the SMBIOS system UUID, and the Windows
/// MachineGuid, folded into 32 lowercase hex digits.
/// </summary>
public static class Hwid
{
    /// <summary>
    /// The tag fed in place of a CPU signature when the processor reports none.
    /// </summary>
    internal const uint NoCpuIdTag = 0x5550_434E; // "NCPU", little-endian

    /// <summary>Firmware table signature for the streamed SMBIOS table: "RSMB".</summary>
    private const uint FirmwareTableRsmb = 0x5253_4D42;

    /// <summary>The RSMB header preceding the raw table bytes.</summary>
    private const int RawSmbiosHeaderBytes = 8;

    /// <summary>SMBIOS system-information structure type.</summary>
    private const byte SystemInformationType = 1;

    /// <summary>SMBIOS end-of-table structure type.</summary>
    private const byte EndOfTableType = 127;

    /// <summary>Offset of the UUID within a type-1 structure, past the header and the four string indices.</summary>
    private const int UuidOffset = 8;

    /// <summary>Byte length of a SMBIOS UUID.</summary>
    private const int UuidBytes = 16;

    /// <summary>
    /// The raw firmware-table read.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature,
        uint firmwareTableId,
        byte[]? firmwareTableBuffer,
        uint bufferSize);

    /// <summary>
    /// Domain separator for the digest's SHA-256 input.
    /// </summary>
    private static ReadOnlySpan<byte> Pepper => "calsaza-hwid-v1"u8;

    /// <summary>
    /// The 32 lowercase hex digits, computed once per process.
    /// </summary>
    private static readonly Lazy<string> Cached = new(static () =>
        Compose(CpuSignature(), ReadSmbiosUuid(), ReadMachineGuid()));

    /// <summary>The device fingerprint: 32 lowercase hex digits.</summary>
    public static string Compute() => Cached.Value;

    /// <summary>
    /// The composition rule, pure so its determinism tests run without touching the
    /// machine: SHA-256 over the little-endian signature word, the sixteen raw UUID bytes
    /// when <paramref name="smbiosUuid"/> is exactly sixteen bytes (otherwise zeros), the
    /// UTF-8 MachineGuid at offset twenty, and the pepper; the digest's first sixteen bytes
    /// become thirty-two lowercase hex digits.
    /// </summary>
    internal static string Compose(uint? cpuSignature, ReadOnlySpan<byte> smbiosUuid, string? machineGuid)
    {
        // A null MachineGuid contributes no bytes, so the pepper then follows the UUID slot
        // directly. With a 36-character GUID string the input is 4 + 16 + 36 + 15 = 71 bytes.
        var guid = Encoding.UTF8.GetBytes(machineGuid ?? string.Empty);
        var input = new byte[4 + UuidBytes + guid.Length + Pepper.Length];

        // Without CPUID the fixed tag still fills the first word, so the layout stays the same on
        // every machine.
        BinaryPrimitives.WriteUInt32LittleEndian(input, cpuSignature ?? NoCpuIdTag);

        // The array starts zeroed, so a missing UUID and one of any other length both hash as
        // sixteen zero bytes.
        if (smbiosUuid.Length == UuidBytes)
        {
            smbiosUuid.CopyTo(input.AsSpan(4));
        }

        guid.CopyTo(input, 4 + UuidBytes);
        Pepper.CopyTo(input.AsSpan(4 + UuidBytes + guid.Length));

        Span<byte> digest = stackalloc byte[SHA256.HashSizeInBytes];

        SHA256.HashData(input, digest);

        // Only the first 16 of the 32 digest bytes are kept, which gives 32 hex digits.
        return Convert.ToHexStringLower(digest[..UuidBytes]);
    }

    /// <summary>The leaf-one family/model/stepping signature, or null when CPUID is unavailable.</summary>
    internal static uint? CpuSignature() =>
        X86Base.IsSupported ? (uint)X86Base.CpuId(1, 0).Eax : null;

    /// <summary>
    /// First SMBIOS type-1 system UUID in a raw SMBIOS table as returned for firmware
    /// table 'RSMB'.
    /// </summary>
    /// <remarks>
    /// Returns null when the type-1 structure declares no UUID (all zeros or all ones),
    /// when the structure is malformed, or when the table runs out without one.
    /// </remarks>
    internal static byte[]? FindType1Uuid(ReadOnlySpan<byte> raw)
    {
        if (raw.Length < RawSmbiosHeaderBytes)
        {
            return null;
        }

        // The length word at offset 4 can only shorten the table. A declared length past the
        // buffer is ignored, so the cast below always fits.
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(raw[4..]);
        var table = raw[RawSmbiosHeaderBytes..];

        if (length < table.Length)
        {
            table = table[..(int)length];
        }

        var offset = 0;

        // Every structure needs its 4-byte header: type, length and a two-byte handle.
        while (offset + 4 <= table.Length)
        {
            var type = table[offset];
            var formattedLength = table[offset + 1];

            // A structure shorter than its header or running past the table, or the
            // end-of-table marker, ends the search.
            if (formattedLength < 4 || offset + formattedLength > table.Length || type == EndOfTableType)
            {
                return null;
            }

            if (type == SystemInformationType)
            {
                // A type-1 structure shorter than 24 bytes cannot hold the UUID, so the search
                // stops there.
                if (formattedLength < UuidOffset + UuidBytes)
                {
                    return null;
                }

                var uuid = table.Slice(offset + UuidOffset, UuidBytes);

                // An all-zero or all-0xFF UUID means the firmware set none.
                return uuid.IndexOfAnyExcept((byte)0x00) >= 0 && uuid.IndexOfAnyExcept((byte)0xFF) >= 0
                    ? uuid.ToArray()
                    : null;
            }

            // The double NUL closes the string set that follows the formatted area. A structure
            // with no strings has it right away, giving next = 0.
            var next = table[(offset + formattedLength)..].IndexOf("\0\0"u8);

            if (next < 0)
            {
                return null;
            }

            offset += formattedLength + next + 2;
        }

        return null;
    }

    /// <summary>The raw 'RSMB' table through <see cref="GetSystemFirmwareTable"/>, size-then-fill.</summary>
    internal static byte[]? ReadSmbiosUuid()
    {
        // A null buffer with size 0 asks only for the size needed. Zero means there is no table or
        // the call failed.
        var size = GetSystemFirmwareTable(FirmwareTableRsmb, 0, null, 0);

        if (size == 0)
        {
            return null;
        }

        var raw = new byte[size];
        var filled = GetSystemFirmwareTable(FirmwareTableRsmb, 0, raw, size);

        // The size is read again because the fill can report zero, or more than the buffer holds
        // if the table changed between calls.
        return filled != 0 && filled <= raw.Length
            ? FindType1Uuid(raw.AsSpan(0, (int)filled))
            : null;
    }

    /// <summary>
    /// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid in the 64-bit view, passed through
    /// verbatim.
    /// </summary>
    internal static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view keeps a 32-bit process off the WOW6432Node redirect, so both
            // bitnesses read the same value.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

            // A missing key or a value that is not a string both count as no MachineGuid.
            return cryptography?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
