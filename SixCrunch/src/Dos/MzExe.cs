namespace SixCrunch.Dos;

/// <summary>
/// Little helpers for dealing with the MZ executable header — a relocatable DOS
/// image whose first word is the 'MZ' signature and whose layout is defined by
/// the classic 16-bit-word record below. Shared by the DOS packer codecs.
/// </summary>
internal static class MzExe
{
    // MZ header field word-indices.
    /// <summary>The MZ signature value (<c>'MZ'</c> little-endian, <c>0x5A4D</c>).</summary>
    public const int Signature = 0x5A4D;

    /// <summary>Word 0 — the MZ signature word.</summary>
    public const int WSignature = 0;

    /// <summary>Word 1 — bytes in the physical last 512-byte page (0 = a full page).</summary>
    public const int WLastPage = 1;

    /// <summary>Word 2 — number of 512-byte pages in the file (headers included).</summary>
    public const int WPages = 2;

    /// <summary>Word 3 — count of relocation-table entries.</summary>
    public const int WRelocs = 3;

    /// <summary>Word 4 — load-module start in 16-byte paragraphs.</summary>
    public const int WHeaderPar = 4;

    /// <summary>Word 5 — minimum extra paragraphs the load image must have above the module.</summary>
    public const int WMinAlloc = 5;

    /// <summary>Word 6 — maximum extra paragraphs above the module.</summary>
    public const int WMaxAlloc = 6;

    /// <summary>Word 7 — initial stack segment (relocated by a packer's stub).</summary>
    public const int WInitSs = 7;

    /// <summary>Word 8 — initial stack pointer (relocated by a packer's stub).</summary>
    public const int WInitSp = 8;

    /// <summary>Word 9 — the header checksum.</summary>
    public const int WChecksum = 9;

    /// <summary>Word 10 — initial instruction pointer (relocated by a packer's stub).</summary>
    public const int WInitIp = 10;

    /// <summary>Word 11 — initial code segment (relocated by a packer's stub).</summary>
    public const int WInitCs = 11;

    /// <summary>Word 12 — offset of the relocation table from the header start (0x1c for a stock header).</summary>
    public const int WRelocOfs = 12;

    /// <summary>Word 13 — overlay number (0 = the main program).</summary>
    public const int WOverlay = 13;

    /// <summary>Reads a little-endian 16-bit word at byte <paramref name="at"/>.</summary>
    public static int U16(byte[] data, int at)
        => data[at] | (data[at + 1] << 8);

    /// <summary>Reads MZ header word number <paramref name="w"/> (byte offset <c>w · 2</c>).</summary>
    public static int Word(byte[] data, int w) => U16(data, w * 2);

    /// <summary>Writes a 16-bit little-endian word, appending to a growing list.</summary>
    public static void WriteU16(List<byte> dest, int value)
    {
        dest.Add((byte)value);
        dest.Add((byte)(value >> 8));
    }

    /// <summary>Writes a 16-bit little-endian word at byte <paramref name="at"/> of a fixed array.</summary>
    public static void WriteU16At(byte[] dest, int at, int value)
    {
        dest[at] = (byte)value;
        dest[at + 1] = (byte)(value >> 8);
    }

    /// <summary>
    /// Load-image size in bytes given a raw header: <c>(n_pages − 1)·512 + last_page</c>
    /// with a zero last-page word meaning a full 512 bytes.
    /// </summary>
    public static long ImageSize(byte[] header)
        => (Word(header, WPages) - 1) * 512L
           + (Word(header, WLastPage) == 0 ? 512 : Word(header, WLastPage));
}

/// <summary>One relocation entry: the address of a patched segment word as <c>(segment, offset)</c>.</summary>
internal readonly struct RelocEntry
{
    /// <summary>Segment part of the relocation address.</summary>
    public readonly int Segment;
    /// <summary>Offset part of the relocation address.</summary>
    public readonly int Offset;
    public RelocEntry(int segment, int offset)
    {
        Segment = segment;
        Offset = offset;
    }
}

/// <summary>
/// Assembles a stock MZ executable from reconstructed header words, a
/// relocation table and an uncompressed body.
/// </summary>
internal static class MzBuilder
{
    /// <summary>
    /// Emits the 28-byte stock header, the relocation table at offset 28
    /// (<c>0x1c</c>), zero padding up to the next 16-byte boundary, and <paramref name="body"/> after it.
    /// </summary>
    /// <param name="header16">The header words in stock order; the caller fills the entry point, stack and
    /// allocation words, and the layout words (signature, sizes, relocation count and offset, checksum, overlay)
    /// are set here.</param>
    /// <param name="relocs">The relocation entries to emit.</param>
    /// <param name="body">The uncompressed load image that follows the table.</param>
    public static byte[] Build(int[] header16, IReadOnlyList<RelocEntry> relocs, byte[] body)
    {
        var outp = new List<byte>();

        int relocCount = relocs.Count;
        // The header paragraphs are rounded up. For example, 3 relocations give 28 + 12 = 40
        // bytes, which is 3 paragraphs, so the body starts at 48.
        int hdrParas = (0x1c + relocCount * 4 + 0x0f) / 0x10;
        int bodyOffset = hdrParas * 0x10;                        // body starts at a paragraph boundary

        // Layout words: page count and last-page remainder cover header plus body.
        header16[MzExe.WSignature] = MzExe.Signature;
        header16[MzExe.WRelocs] = relocCount;
        header16[MzExe.WHeaderPar] = hdrParas;
        header16[MzExe.WRelocOfs] = 0x1c;
        header16[MzExe.WOverlay] = 0;
        header16[MzExe.WChecksum] = 0;

        long fileSize = bodyOffset + (long)body.Length;
        // Partial pages count as whole pages. For example, 1000 bytes gives 2 pages with a last
        // page of 1000 % 512 = 488.
        header16[MzExe.WPages] = (int)((fileSize + 0x1ffL) / 0x200);
        // An exact multiple of 512 gives 0 here, which by MZ convention means a full last page.
        header16[MzExe.WLastPage] = (int)(fileSize % 0x200);

        // Only words 0 to 13 are written, which makes the 28-byte stock header; words 14 and 15 of
        // the array are never emitted.
        for (int i = 0; i < 14; i++)
            MzExe.WriteU16(outp, header16[i]);
        foreach (var r in relocs)
        {
            // Each MZ relocation entry is stored offset first, then segment.
            MzExe.WriteU16(outp, r.Offset);
            MzExe.WriteU16(outp, r.Segment);
        }
        // The zero padding brings the body up to the paragraph boundary recorded in the
        // header-paragraphs word.
        while (outp.Count < bodyOffset)
            outp.Add(0);

        outp.AddRange(body);
        return outp.ToArray();
    }
}
