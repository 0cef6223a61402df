/*
 * LoadImage and Detect each place a .prg body in a 64 KB array at its load address. Detect then
 * compares loader bytes at fixed offsets from $0801 against known signatures, trying V10, V11,
 * V20, V23, Trap and V30 in that order and returning the first variant that matches. Masked
 * compares ignore bytes that differ between packed files.
 */
namespace SixCrunch.Commodore.SledgeHammer;

/// <summary>Detect whether a <c>.prg</c> is a SledgeHammer-packed C64 program and name the packer version.</summary>
internal static class SledgeHammerFormat
{
    private const int MemLen = 0x10000;

    /// <summary>Lay a C64 <c>.prg</c> out as a flat 64 KB RAM image (load address at <c>prg[0..1]</c>
    /// = LE, body from <c>prg[2..]</c>). Returns the image plus the load address and the file end
    /// (<c>load + body.Length</c>, clamped to 65536).</summary>
    internal static byte[] LoadImage(byte[] prg, out int load, out int fileEnd)
    {
        // Null or short input yields an all-zero image with load and end set to 0.
        if (prg == null || prg.Length < 2)
        {
            load = 0;
            fileEnd = 0;
            return new byte[MemLen];
        }
        load = prg[0] | (prg[1] << 8);
        var m = new byte[MemLen];
        int bodyLen = prg.Length - 2;
        // A body that would run past $FFFF is truncated at the top of memory.
        if (load + bodyLen > MemLen)
        {
            bodyLen = MemLen - load;
        }
        System.Array.Copy(prg, 2, m, load, bodyLen);
        fileEnd = load + bodyLen;
        return m;
    }

    /// <summary>
    /// Little-endian read: bytes 85 01 A0 05 give 0x05A00185.
    /// </summary>
    private static uint U32(byte[] m, int a)
        => m[a] | ((uint)m[a + 1] << 8) | ((uint)m[a + 2] << 16) | ((uint)m[a + 3] << 24);

    internal static SledgeVariant Detect(byte[] prg)
    {
        // Files shorter than 64 bytes or loading anywhere but $0800 or $0801 are never reported as
        // packed.
        if (prg == null || prg.Length < 64)
        {
            return SledgeVariant.None;
        }
        int load = prg[0] | (prg[1] << 8);
        if (load != 0x801 && load != 0x800)
        {
            return SledgeVariant.None;
        }
        // Flat $0000-$FFFF image of the program at its load address.
        var m = new byte[MemLen];
        // With load at most $0801 this caps the copy at the top of memory.
        int bodyLen = System.Math.Min(prg.Length - 2, MemLen - load);
        System.Array.Copy(prg, 2, m, load, bodyLen);
        // V10 and V11 share the word at +$15, so V10's stricter test runs first and decides the
        // tie.
        if (U32(m, 0x801 + 0x15) == 0x05A00185u && U32(m, 0x801 + 0x19) == 0x9608EABEu
            && U32(m, 0x801 + 0x88) == 0xB104434Cu && (U32(m, 0x801 + 0xCA) & 0xFF0000FFu) == 0xE600004Cu)
        {
            return SledgeVariant.V10;
        }
        if (U32(m, 0x801 + 0x15) == 0x05A00185u && U32(m, 0x801 + 0xC1) == 0xAF86AE85u
            && (U32(m, 0x801 + 0x88) & 0xFF00FFFFu) == 0xB100434Cu
            && (U32(m, 0x801 + 0xC7) & 0xFF00FFFFu) == 0x4C000185u
            && m[0x801 + 0x0C] == 0x78)
        {
            return SledgeVariant.V11;
        }
        if (m[0x801 + 0x0C] == 0x78 && m[0x801 + 0x7C] == 0x4C
            && U32(m, 0x801 + 0x0F) == 0x018478A0u && U32(m, 0x801 + 0x13) == 0x990831B9u
            && U32(m, 0x801 + 0x2B) == 0x4CEED0CAu)
        {
            return SledgeVariant.V20;
        }
        if (U32(m, 0x801 + 0x0C) == 0x8D00A978u && U32(m, 0x801 + 0x4A) == 0x46CEF7D0u
            && U32(m, 0x801 + 0x54) == 0x050B4CEEu)
        {
            return SledgeVariant.V23;
        }
        if (U32(m, 0x801 + 0x11) == 0x8478A078u && U32(m, 0x801 + 0x15) == 0x0836B901u
            && U32(m, 0x801 + 0x19) == 0x8800FF99u && U32(m, 0x801 + 0x59) == 0xD00121EEu)
        {
            return SledgeVariant.Trap;
        }
        if (U32(m, 0x801 + 0x2D) == 0x8530A978u && U32(m, 0x801 + 0xA2) == 0xC804CFACu
            && U32(m, 0x801 + 0x74) == 0x04284CF1u)
        {
            return SledgeVariant.V30;
        }
        return SledgeVariant.None;
    }

    /// <summary>
    /// Every variant except None counts as supported.
    /// </summary>
    internal static bool IsSupported(SledgeVariant v) => v != SledgeVariant.None;
}
