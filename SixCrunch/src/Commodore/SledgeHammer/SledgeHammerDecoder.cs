namespace SixCrunch.Commodore.SledgeHammer;

/// <summary>Decode a SledgeHammer-packed C64 <c>.prg</c> (v1.0–v3.0) back to the plain
/// loaded program.</summary>
internal static class SledgeHammerDecoder
{
    /// <summary>Emit the inflated program as a fresh C64 <c>.prg</c>: 2-byte LE load address + body.</summary>
    internal static byte[] Decode(byte[] prg)
    {
        // Detect runs again here, so Decode accepts any prg and throws for unsupported ones.
        return SledgeHammerFormat.Detect(prg) switch
        {
            SledgeVariant.V10 or SledgeVariant.V11 => DecodeCommandRle(prg),
            SledgeVariant.V20 => DecodeMarkerRle(
                prg,
                start: 2188,
                markerOff: 2115,
                relocTopOff: 2078,
                strInitOff: StrInitV20(prg)),
            SledgeVariant.V23 => DecodeMarkerRle(
                prg,
                start: 2274,
                markerOff: 2154,
                relocTopOff: 2117,
                strInitOff: 2176),
            SledgeVariant.Trap => DecodeMarkerRle(
                prg,
                start: 2175,
                markerOff: 2111,
                relocTopOff: 2083,
                strInitOff: 2136),
            SledgeVariant.V30 => DecodeDualMarker(prg),
            _ => throw new System.IO.InvalidDataException("not a supported SledgeHammer file."),
        };
    }

    /// <summary>v2.0 loaders come in two layouts; the bytes <c>$02 $8D</c> at $0831 select the one
    /// whose output start cell is at 2099, otherwise it is at 2137.</summary>
    private static int StrInitV20(byte[] prg)
    {
        int load = prg[0] | (prg[1] << 8);
        byte a = At(prg, load, 0x831);
        byte b = At(prg, load, 0x832);
        // Example: bytes $02 $8D at $0831/$0832 give 2099, anything else, including bytes outside
        // the file, gives 2137.
        return (a == 0x02 && b == 0x8D) ? 2099 : 2137;
    }

    // the file byte that loads at addr, 0 outside the file
    private static byte At(byte[] prg, int load, int addr)
    {
        // Plus 2 skips the load-address bytes of the file.
        int i = addr - load + 2;
        return (i >= 0 && i < prg.Length) ? prg[i] : (byte)0;
    }

    // ── command-RLE family (v1.0 / v1.1) ───────────────────────────────────────────────────────
    // The loader header holds the output address ($08EA), the stream end cell ($08EC) and the
    // stream's relocated start ($08EE). The stream is moved to the top of memory and decoded until
    // its pointer wraps past $FFFF. Each command byte carries a count (bits 2-7) and a mode (bits 0-1).
    private static byte[] DecodeCommandRle(byte[] prg)
    {
        byte[] m = SledgeHammerFormat.LoadImage(prg, out _, out _);
        int dest = m[0x8EA] | (m[0x8EB] << 8);       // output address
        int srcEnd = m[0x8EC] | (m[0x8ED] << 8);     // stream end cell
        int runStart = m[0x8EE] | (m[0x8EF] << 8);   // relocated stream start
        // Lower bound of the stream in the loaded image, chosen so that it lands at runStart and
        // its end lands at $FFFF after relocation.
        int lo = (runStart - 0xFF00 + srcEnd) & 0xFFFF;
        byte[] img = Relocated(m, lo, lo + (0x10000 - runStart), runStart);

        int src = runStart;
        int outStart = dest;
        long written = 0;

        byte Fetch() { byte b = img[src]; src = (src + 1) & 0xFFFF; return b; }
        void Put(byte b) { img[dest] = b; dest = (dest + 1) & 0xFFFF; written++; }

        // The high byte of src is zero only after Fetch wraps past $FFFF; the written cap stops a
        // stream that never ends.
        while (src >> 8 != 0 && written <= 0x10000)
        {
            byte x = Fetch();
            int countField = x >> 2;
            int mode = x & 3;
            switch (mode)
            {
                case 2:
                    // A zero count in the short forms means 256.
                    int n = countField != 0 ? countField : 0x100;
                    for (int i = 0; i < n; i++) { Put(Fetch()); }
                    break;
                case 0:
                    int r = countField != 0 ? countField : 0x100;
                    byte fill = Fetch();
                    for (int i = 0; i < r; i++) { Put(fill); }
                    break;
                case 3:
                    // The long forms take a 14-bit count from six command bits and the next byte.
                    int count = (countField << 8) | Fetch();
                    for (int i = 0; i < count; i++) { Put(Fetch()); }
                    break;
                default:
                    int longRun = (countField << 8) | Fetch();
                    byte longFill = Fetch();
                    for (int i = 0; i < longRun; i++) { Put(longFill); }
                    break;
            }
        }

        // The output runs from the first dest; the final dest may have wrapped and is not used.
        return Emit(img, outStart, outStart + written);
    }

    /// <summary>Copy <c>[fileStart, fileEndExclusive)</c> of the image into a clone so that it begins
    /// at <paramref name="runStart"/> (wrapping at 64 KB), top byte first.</summary>
    private static byte[] Relocated(byte[] m, int fileStart, int fileEndExclusive, int runStart)
    {
        var img = (byte[])m.Clone();
        int delta = (runStart - fileStart) & 0xFFFF;
        // Copies top byte first, so an upward move over an overlapping range reads each byte
        // before it is overwritten.
        for (int addr = fileEndExclusive - 1; addr >= fileStart; addr--)
        {
            img[(addr + delta) & 0xFFFF] = m[addr & 0xFFFF];
        }
        return img;
    }

    // Cut [start, end) out of the image as a .prg; end is clamped to the top of memory.
    private static byte[] Emit(byte[] img, int start, long end)
    {
        // written is a long and may exceed the image; clamp before the int cast.
        if (end > 0x10000)
        {
            end = 0x10000;
        }
        int length = (int)(end - start);
        if (length < 0)
        {
            length = 0;
        }
        byte[] body = new byte[length];
        System.Array.Copy(img, start, body, 0, length);
        return Prg(start, body);
    }

    // ── marker-RLE family (v2.0, v2.3, Trap) ───────────────────────────────────────────────────
    // The stream [start, relocTop) is moved so that it ends at the top of memory. A marker byte
    // introduces a run: marker, count, value — or marker, 0, high count, low count, value; every
    // other byte is copied. Decoding stops once the stream pointer wraps past $FFFF.
    private static byte[] DecodeMarkerRle(
        byte[] prg, int start, int markerOff, int relocTopOff, int strInitOff)
    {
        byte[] m = SledgeHammerFormat.LoadImage(prg, out _, out _);
        byte marker = m[markerOff];
        // The cell holds a page-aligned top minus 256; the exclusive stream end is one page above
        // it.
        int relocTop = (m[relocTopOff] | (m[relocTopOff + 1] << 8)) + 256;
        int outStart = m[strInitOff] | (m[strInitOff + 1] << 8);
        int emitStart = Desledge(m, start, marker, outStart);
        byte[] img = Relocated(m, start, relocTop, (start + (0x10000 - relocTop)) & 0xFFFF);

        // Same start address passed to Relocated, so the stream ends exactly at $FFFF.
        int src = (start + (0x10000 - relocTop)) & 0xFFFF;
        int dest = outStart;
        long written = 0;

        byte Fetch() { byte b = img[src]; src = (src + 1) & 0xFFFF; return b; }
        void Put(byte b) { img[dest] = b; dest = (dest + 1) & 0xFFFF; written++; }

        do
        {
            byte c = Fetch();
            if (c != marker)
            {
                Put(c);
            }
            else
            {
                byte count = Fetch();
                int low, high;
                if (count != 0)
                {
                    low = count;
                    // high = 1 makes the loop below run exactly low times; with a 16-bit count,
                    // high is the loop count over low wraps.
                    high = 1;
                }
                else
                {
                    high = Fetch();
                    low = Fetch();
                }
                byte v = Fetch();
                while (true)
                {
                    Put(v);
                    // A low of 0 wraps to 255, so high=2, low=0 emits 512 bytes as the 6502 loop
                    // would.
                    low = (low - 1) & 0xFF;
                    if (low == 0)
                    {
                        high = (high - 1) & 0xFF;
                        if (high == 0)
                        {
                            break;
                        }
                    }
                }
            }
        }
        while (src >> 8 != 0 && written <= 0x10000);

        return Emit(img, emitStart, outStart + written);
    }

    // When the stream opens with a run, the emitted program starts behind that run's length
    // (capped at $0800).
    private static int Desledge(byte[] m, int start, byte marker, int emitStart)
    {
        if (m[start] == marker)
        {
            int a = start + 1;
            if (m[a] == 0)
            {
                // For the long form the count bytes are high then low; one page is dropped because
                // the loop counts high-1 full passes, e.g. high 2, low 16 gives 272.
                if (m[a + 3] == 0)
                {
                    emitStart += ((m[a + 1] - 1) << 8) | m[a + 2];
                }
            }
            else if (m[a + 1] == 0)
            {
                emitStart += m[a];
            }
            // The result is capped at $0800 before masking.
            if (emitStart > 0x800)
            {
                emitStart = 0x800;
            }
        }
        return emitStart & 0xFFFF;
    }

    /// <summary>v3.0: a list of chunks, each with its own target address. Inside a chunk, the marker
    /// byte followed by a count (0 = 256) and a value is a run, three escape bytes (marker + 1) end
    /// the chunk, a single escape byte stands for itself and every other byte is copied.</summary>
    private static byte[] DecodeDualMarker(byte[] prg)
    {
        byte[] m = SledgeHammerFormat.LoadImage(prg, out _, out _);
        byte marker = m[0x94A];
        byte escape = (byte)((marker + 1) & 0xFF);
        int chunks = m[0x94C];
        int pos = 0x94D;
        int outStart = m[0x94D] | (m[0x94E] << 8);
        int streamEnd = m[0x879] | (m[0x87A] << 8);

        // Output goes into a copy so the marker scan can keep reading the unrelocated stream in m.
        byte[] img = new byte[0x10000];
        System.Array.Copy(m, 0, img, 0, 0x10000);
        Relocate(img, streamEnd);

        int outPos = outStart;
        int maxEnd = outStart;
        for (int chunk = 0; chunk < chunks; chunk++)
        {
            // Each chunk opens with its own 2-byte LE target address; pos first points at the
            // first chunk's address, which also serves as outStart.
            outPos = m[pos++] | (m[pos++] << 8);
            while (pos < streamEnd && pos < 0x10000)
            {
                byte c = m[pos];
                if (c == marker)
                {
                    pos++;
                    int count = m[pos++];
                    byte v = m[pos];
                    int n = count != 0 ? count : 256;
                    for (int i = 0; i < n; i++)
                    {
                        img[outPos++ & 0xFFFF] = v;
                    }
                    pos++;
                }
                else if (c == escape)
                {
                    pos++;
                    // Three escapes in a row end the chunk; a lone escape is written as a literal
                    // and the following byte is read next.
                    if (m[pos & 0xFFFF] == escape && m[(pos + 1) & 0xFFFF] == escape)
                    {
                        pos += 2;
                        break;
                    }
                    img[outPos++ & 0xFFFF] = escape;
                }
                else
                {
                    img[outPos++ & 0xFFFF] = c;
                    pos++;
                }
            }

            // The program end is the highest end of any chunk, so chunks may be written in any
            // order.
            if ((outPos & 0xFFFF) > maxEnd)
            {
                maxEnd = outPos & 0xFFFF;
            }
        }

        int end = maxEnd;
        if (end < outStart)
        {
            end = outStart;
        }
        // Chunks below outStart are dropped from the output.
        byte[] body = new byte[end - outStart];
        System.Array.Copy(img, outStart, body, 0, body.Length);
        return Prg(outStart, body);
    }

    // Copy 256-byte pages down from streamEnd - 256 to $FF00 and below, until the source page is
    // $06xx (at most 256 pages).
    private static void Relocate(byte[] image, int streamEnd)
    {
        int src = (streamEnd - 256) & 0xFFFF;
        int dst = 0xFF00;
        // Stops when the source reaches page $06 or after 256 pages, whichever comes first.
        for (int block = 0; block < 256 && (src >> 8) != 0x06; block++)
        {
            for (int j = 0; j < 256; j++)
            {
                image[(dst + j) & 0xFFFF] = image[(src + j) & 0xFFFF];
            }
            src = (src - 256) & 0xFFFF;
            dst = (dst - 256) & 0xFFFF;
        }
    }

    // 2-byte LE load address + body
    private static byte[] Prg(int load, byte[] body)
    {
        byte[] prg = new byte[body.Length + 2];
        prg[0] = (byte)(load & 0xFF);
        prg[1] = (byte)((load >> 8) & 0xFF);
        System.Array.Copy(body, 0, prg, 2, body.Length);
        return prg;
    }
}
