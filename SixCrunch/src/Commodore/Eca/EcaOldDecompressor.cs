using System;

namespace SixCrunch.Commodore.Eca;

/// <summary>
/// Exact inverse + VERIFIER for the OLDER in-place ECA format written by <see cref="EcaOldCompressor"/>.
/// The .prg is loaded into a 64K memory image. Its pages are then moved up so that the loaded data
/// ends at the top of memory, down to source page $07. Decoding starts at the stream pointer at
/// $0851/$0852 and writes to the address at $0853/$0854. It runs until a $00 control byte is read.
/// The result is returned as a .prg that starts at that address.
/// </summary>
public static class EcaOldDecompressor
{
    public static byte[] Decompress(byte[] prg)
    {
        if (prg == null || prg.Length < 343) throw new ArgumentException("not an old-ECA .prg (too short).", nameof(prg));
        int origLoad = prg[0] | (prg[1] << 8);
        var mem = new byte[0x10000];

        int srcLen = prg.Length - 2;
        // Bytes that would fall past $FFFF are dropped instead of wrapping.
        int toCopy = Math.Min(srcLen, mem.Length - origLoad);
        Array.Copy(prg, 2, mem, origLoad, toCopy);

        int src      = mem[0x851] | (mem[0x852] << 8);
        int outStart = mem[0x853] | (mem[0x854] << 8);
        int dest     = outStart;

        // br is the end address of the loaded data; its low byte stays fixed as the page offset
        // for every source page.
        int br = origLoad + srcLen;
        int pageLo = br & 0xFF, fromHi = (br >> 8) & 0xFF;
        int toHi   = 0;
        do
        {
            // Each pass copies one 256-byte page from the next lower source page to the next lower
            // page from the top of memory, starting with $FF00; it stops after source page $07 is
            // copied.
            fromHi = (fromHi - 1) & 0xFF; toHi = (toHi - 1) & 0xFF;
            int sBase = (fromHi << 8) | pageLo, dBase = toHi << 8;
            // Address masks let source and destination wrap round 64K just as the 6502 pointers
            // would.
            for (int i = 0; i < 0x100; i++) mem[(dBase + i) & 0xFFFF] = mem[(sBase + i) & 0xFFFF];
        } while (fromHi != 0x07);

        for (;;)
        {
            int ctl = mem[src];
            // The stop byte is left unconsumed, so src ends pointing at it.
            if (ctl == 0) break;                         // A=0: stop byte
            src = (src + 1) & 0xFFFF;
            if (ctl < 0x80)
            {                                              // literal run 1-127
                for (int i = 0; i < ctl; i++) { mem[dest] = mem[src]; dest = (dest + 1) & 0xFFFF; src = (src + 1) & 0xFFFF; }
            }
            else
            {
                int cl = (ctl >> 5) & 3, ones = ctl & 31;
                if (cl == 0)
                {
                    // long RLE: count byte (0 = 256) plus 256 per unit of the low control bits, then the value
                    int count = mem[src]; src = (src + 1) & 0xFFFF;
                    int v  = mem[src]; src = (src + 1) & 0xFFFF;
                    // A zero count byte means 256, so the long form spans 1 to 8192 bytes.
                    if (count == 0) count = 256;
                    for (int i = count + 256 * ones; i > 0; i--) { mem[dest] = (byte)v; dest = (dest + 1) & 0xFFFF; }
                }
                else
                {
                    // RLE of 0x00 ($A0), 0xFF ($C0) or the next byte ($E0): count = (ones==0?256:ones)
                    int v = cl == 1 ? 0x00 : cl == 2 ? 0xFF : mem[src]; if (cl == 3) src = (src + 1) & 0xFFFF;
                    for (int i = ones == 0 ? 256 : ones; i > 0; i--) { mem[dest] = (byte)v; dest = (dest + 1) & 0xFFFF; }
                }
            }
        }
        // Output length is taken modulo 64K, matching the 16-bit write pointer.
        var outBytes = new byte[2 + ((dest - outStart) & 0xFFFF)];
        outBytes[0] = (byte)(outStart & 0xFF); outBytes[1] = (byte)(outStart >> 8);
        Array.Copy(mem, outStart, outBytes, 2, outBytes.Length - 2);
        return outBytes;
    }
}
