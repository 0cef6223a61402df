/*
 * Rebuilds the original program from a packed .prg by loading it into a 64 KB memory image at its
 * load address and replaying what the decrunch stub would do. TryDecompress scans the stub for its
 * zero-page copy, its page-copy loop and the LDX #w / JSR calls that give the bit-field widths,
 * then replays the zero-page copy. Seven- and nine-width grammars are decoded backwards in
 * TryDecompress through the local GetBits and Emit, which share pointer and bit-buffer state.
 * Thirteen-width grammars go to TryDecompressV30 and then to TryDecompressS451, which work on the
 * same memory image and decode forwards from $0801. Decompress wraps TryDecompress and throws on
 * failure.
 */
using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.TimeCruncher
{
    // Time Cruncher v3.x - read-only decompressor.
    //   - The stub copies a block into zero page ($F8/$F9) and relocates its
    //     main loop. The getbits widths are taken from the stub's LDX #w / JSR
    //     calls to its bit reader.
    //   - 7- and 9-width streams are decoded backwards from the end pointer.
    //     The lead token is 3 bits: 0 means no literal, 1..6 is a literal run
    //     of that length, and 7 is an extended run.
    //   - 13-width stubs are handed to the v3.0 and S4.5.1 forward decoders.
    public static class TimeCruncher3Decompressor
    {
        /// <summary>
        /// Throws NotSupportedException carrying TryDecompress's error text when no handled variant
        /// decodes.
        /// </summary>
        public static byte[] Decompress(byte[] prg)
        {
            if (TryDecompress(prg, out byte[] plain, out string err))
                return plain;
            throw new NotSupportedException(err);
        }

        /// <summary>
        /// Returns false with a message instead of throwing; on success plain is a new .prg whose
        /// first two bytes are the load address of the recovered data.
        /// </summary>
        public static bool TryDecompress(byte[] prg, out byte[] plain, out string error)
        {
            plain = null; error = null;
            if (prg == null || prg.Length < 3) { error = "not a .prg (too short)."; return false; }
            // Little-endian load address from the .prg header; the remaining bytes are placed at
            // this address in m.
            int start = prg[0] | (prg[1] << 8);
            // m models the whole 64 KB address space; most computed addresses below are masked
            // with 0xFFFF so they wrap like 6502 addresses.
            var m = new byte[0x10000];
            // Reads four bytes little-endian, so each signature constant below holds the byte at
            // the lowest address in its lowest byte.
            uint U32(int a) => (uint)(m[a] | (m[a + 1] << 8) | (m[a + 2] << 16) | (m[a + 3] << 24));
            // State shared by the local GetBits and Emit: fa/fb are the current bit byte and its
            // remaining bit count, src is the backward stream pointer, dest is the lowest output
            // address written so far (the next bytes go just below it), and hiByte is the high
            // byte of the last GetBits result.
            int fb = 0, fa = 0, src = 0, relocDst = 0, dest = 0, hiByte = 0;
            bool done = false, cleanPageStep = true;

            // Bits are read MSB-first from bytes fetched backwards. Bits shifted
            // out of the low result byte collect in hiByte.
            int GetBits(int w)
            {
                // value and hi form a 16-bit shift register split into two bytes; for w = 10 the
                // first two bits read end up in hi and the last eight in value, so wide fields
                // return their low byte and leave the rest in hiByte.
                int value = 0, hi = 0;
                for (int k = 0; k < w; k++)
                {
                    if (fb == 0)
                    {
                        // A new byte is only fetched while src is at or above relocDst; going
                        // below that floor marks the stream finished and returns the bits gathered
                        // so far, which callers detect through done.
                        if (src < relocDst) { done = true; break; }
                        // Bytes are consumed from high to low addresses: the byte at src is loaded
                        // and src moves down one.
                        fa = m[src & 0xFFFF]; fb = 8; src = (src - 1) & 0xFFFF;
                    }
                    int bit = (fa >> 7) & 1; fa = (fa << 1) & 0xFF;
                    int carry = (value >> 7) & 1;
                    value = ((value << 1) | bit) & 0xFF;
                    hi = ((hi << 1) | carry) & 0xFF;
                    fb--;
                }
                hiByte = hi;
                return value;
            }

            // Copies `total` bytes that end at srcPtr down to the bytes that end
            // at dest, the same way the stub does: first the odd part, then whole
            // pages.
            void Emit(int total, int srcPtr)
            {
                // Example: total 0x103 copies the 0x103 bytes ending at srcPtr (inclusive) to the
                // bytes ending at dest - 1; the three odd bytes go first, then one page, and dest
                // drops by 0x103.
                int lo = total & 0xFF, pages = total >> 8;
                int from = srcPtr, to = dest;
                if (lo != 0)
                {
                    from = (from - lo) & 0xFFFF; to = (to - lo) & 0xFFFF;
                    int y = lo;
                    do { int v = m[(from + y) & 0xFFFF]; y = (y - 1) & 0xFF; m[(to + y) & 0xFFFF] = (byte)v; } while (y != 0);
                }
                while (pages != 0)
                {
                    to = (to - 256) & 0xFFFF; from = (from - 256) & 0xFFFF;
                    pages = (pages - 1) & 0xFF;
                    // Acts like an 8-bit branch on the sign bit: once the decremented page count
                    // has bit 7 set, the loop stops, so a page is copied only while the
                    // decremented count stays below 0x80.
                    if ((pages & 0x80) != 0) break;
                    // With cleanPageStep, the page's top byte comes from the source byte just
                    // above the page, so it lines up with the odd part; otherwise it is read from
                    // the lowest byte of the source page.
                    m[(to + 255) & 0xFFFF] = m[(cleanPageStep ? from + 256 : from) & 0xFFFF];
                    int y = 255;
                    while (y != 0) { int v = m[(from + y) & 0xFFFF]; y = (y - 1) & 0xFF; m[(to + y) & 0xFFFF] = (byte)v; }
                }
                // dest moves down by the full total however the loops ended, so the next Emit
                // writes directly below this block.
                dest = (dest - total) & 0xFFFF;
            }

            // Clips the copy so that a long file loaded high never runs past $FFFF.
            int n = Math.Min(prg.Length - 2, m.Length - start);
            Array.Copy(prg, 2, m, start, n);
            // altEnd marks stubs whose code at $0818, $081C, $0820 and $0838 matches fixed byte
            // signatures (part of one byte masked) with $01 at $083C; for them the backward
            // decode's output starts at dest instead of dest + 1.
            bool altEnd = ((U32(2072) & 0xFFF0FFFF) == 0x8530A978 || U32(2072) == 0x8578D020) &&
                U32(2076) == 0xB9C4A001 && U32(2080) == 0xF899083C &&
                (U32(2104) == 0x004C2E85 || U32(2104) == 0x004CAF85) && m[2108] == 1;

            // zero-page / main-loop copy: LDA abs,X + STA abs,X or LDA abs,Y + STA abs,Y into $F8/$F9
            int zpSrc = -1, zpDst = -1;
            // Scans the stub body for an absolute indexed load followed directly by an indexed
            // store to $F8 or $F9; if several match, the last one wins.
            for (int i = 0x0805; i < 0x0880; i++)
            {
                bool absX = m[i] == 0xBD && m[i + 3] == 0x9D;
                bool absY = m[i] == 0xB9 && m[i + 3] == 0x99;
                if (absX | absY)
                {
                    int from = m[i + 1] | (m[i + 2] << 8), to = m[i + 4] | (m[i + 5] << 8);
                    if (to == 0xF8 || to == 0xF9) { zpSrc = from; zpDst = to; }
                }
            }
            if (zpSrc < 0) { error = "not a mainstream Time Cruncher v3 stub (no ZP/main-loop copy loop)."; return false; }
            // Replays that copy: 256 bytes from the found source land from $F8 or $F9 upward,
            // filling the zero-page block and the start of the stack page that the reads below
            // rely on.
            for (int i = 0; i < 256; i++) m[(zpDst + i) & 0xFFFF] = m[(zpSrc + i) & 0xFFFF];
            // loopSrc and relocDst are words inside the block just copied; loopSrc feeds the
            // relocation copy below, and relocDst is also the floor below which GetBits stops
            // reading.
            int loopSrc = m[257] | (m[258] << 8);
            relocDst = m[260] | (m[261] << 8);

            // The stub's page copy either re-reads the byte one page up or not.
            cleanPageStep = true;
            // Looks within the first 1 KB after the load address for the page-copy loop LDA
            // ($F7),Y / DEY / STA ($FC),Y / TYA / BNE / CPY zp, then checks whether the
            // instruction 12 bytes in is another LDA ($F7),Y; if no loop is found, cleanPageStep
            // stays true.
            for (int i = start; i < Math.Min(start + 1024, 0xFFF0); i++)
            {
                if (m[i] == 0xB1 && m[i + 1] == 0xF7 && m[i + 2] == 0x88 && m[i + 3] == 0x91 && m[i + 4] == 0xFC &&
                    m[i + 5] == 0x98 && m[i + 6] == 0xD0 && m[i + 8] == 0xC4)
                {
                    cleanPageStep = m[i + 12] == 0xB1 && m[i + 13] == 0xF7;
                    break;
                }
            }

            // getbits widths: LDX #w / JSR getbits (the most called target, or up to 4 bytes before it)
            var calls = new Dictionary<int, int>();
            // Counts LDX #imm followed by JSR abs in $0100-$01FF, keyed by call target; the most
            // frequent target is taken as the bit reader, and fewer than seven calls rejects the
            // file.
            for (int i = 0x100; i < 0x200; i++)
            {
                if (m[i] == 0xA2 && m[i + 2] == 0x20)
                {
                    int target = m[i + 3] | (m[i + 4] << 8);
                    calls[target] = calls.TryGetValue(target, out int c) ? c + 1 : 1;
                }
            }
            int getBitsAddr = -1, best = 0;
            foreach (var kv in calls)
                if (kv.Value > best) { best = kv.Value; getBitsAddr = kv.Key; }
            if (getBitsAddr < 0 || best < 7) { error = "not a mainstream Time Cruncher v3 stub (no getbits width table)."; return false; }
            var widths = new List<int>();
            // Collects the immediate widths, in address order, of calls to getBitsAddr or to up to
            // four bytes below it, so entry points just before the reader also count; the number
            // of widths selects the grammar.
            for (int i = 0x100; i < 0x200; i++)
            {
                if (m[i] == 0xA2 && m[i + 2] == 0x20)
                {
                    int target = m[i + 3] | (m[i + 4] << 8);
                    if (target <= getBitsAddr && target >= getBitsAddr - 4) widths.Add(m[i + 1]);
                }
            }

            // Thirteen widths mean a forward grammar: TryDecompressV30 is tried first and
            // TryDecompressS451 second, and when both fail the latter's error is the one returned.
            if (widths.Count == 13)
            {
                if (TryDecompressV30(m, widths, out plain, out error))
                    return true;
                if (TryDecompressS451(m, widths, out plain, out error))
                    return true;
                return false;
            }
            bool sevenWidth = widths.Count == 7;
            if (widths.Count != 9 && !sevenWidth)
            { error = $"unsupported Time Cruncher v3 grammar ({widths.Count} width fields)."; return false; }
            // The 9-width form starts its output at dest itself unless its long-literal width is 10
            // and its long-length width is 8 (the TC3.3 core), which starts at dest + 1.
            bool noDestStep = !sevenWidth && (widths[3] != 10 || widths[8] != 8);
            // widths[2] and widths[3] size the extended literal lengths in both grammars; the
            // 7-width form has one distance field, while the 9-width form has short, far and near
            // ones.
            int wLitShort = widths[2], wLitLong = widths[3];
            int wShort = 0, wFar = 0, wNear = 0, wDist = 0, wLenMid, wLenLong;
            if (sevenWidth)
            {
                wDist = widths[4]; wLenMid = widths[5]; wLenLong = widths[6];
            }
            else
            {
                wShort = widths[4]; wFar = widths[5]; wNear = widths[6]; wLenMid = widths[7]; wLenLong = widths[8];
            }

            // The zero-page block now holds the decoder's starting state: the page count of the
            // relocated loop, the preloaded bit byte and its remaining bit count, top (the address
            // just past the output) and the stream pointer.
            int relocPages = m[249];
            fa = m[250]; fb = m[251];
            int top = m[252] | (m[253] << 8);
            src = m[254] | (m[255] << 8);
            // Copies relocPages whole pages from loopSrc up to relocDst in ascending order before
            // decoding starts.
            for (int i = 0; i < relocPages * 256; i++) m[(relocDst + i) & 0xFFFF] = m[(loopSrc + i) & 0xFFFF];

            dest = top;
            hiByte = 0;
            done = false;
            while (!done)
            {
                // Example of an extended run: token 7, flag 1 and a 10-bit field whose top two
                // bits are 01 and whose low byte is 0x20 give np = 0x20 + (1 << 8) = 0x120.
                int token = GetBits(3);
                if (done) break;
                if (token != 0)
                {
                    int np;
                    if (token != 7) np = token;
                    else if (GetBits(1) == 0) np = GetBits(wLitShort) + 7;
                    else np = GetBits(wLitLong) + (hiByte << 8);
                    if (done) break;
                    // Literal bytes sit in the stream itself: the np bytes ending at src are
                    // copied below dest, and src skips over them, so the next bit byte is fetched
                    // from just below the literal run.
                    Emit(np, src);
                    src = (src - np) & 0xFFFF;
                }
                int len, dist, distHi;
                if (sevenWidth)
                {
                    // Length ladder: 0 gives 2, 10 gives 3, 110x gives 4 or 5, 1110 plus wLenMid
                    // bits gives 6 upward, and 1111 reads wLenLong bits, where 0 is the end
                    // marker.
                    if (GetBits(1) == 0) len = 2;
                    else if (GetBits(1) == 0) len = 3;
                    else if (GetBits(1) == 0) len = GetBits(1) + 4;
                    else if (GetBits(1) == 0) len = GetBits(wLenMid) + 6;
                    else
                    {
                        len = GetBits(wLenLong);
                        if (len == 0) { done = true; break; }
                    }
                    // Only the low byte of the wDist field is used; distHi stays zero.
                    dist = GetBits(wDist); distHi = 0;
                }
                else if (GetBits(1) == 0)
                {
                    // A leading 0 is a two-byte match whose distance is one wShort field.
                    dist = GetBits(wShort); len = 2; distHi = 0;
                }
                else
                {
                    // This ladder has no zero-length end marker, so the 9-width grammar stops only
                    // when GetBits reads below relocDst.
                    if (GetBits(1) == 0) len = 3;
                    else if (GetBits(1) == 0) len = GetBits(1) + 4;
                    else if (GetBits(1) == 0) len = GetBits(wLenMid) + 6;
                    else len = GetBits(wLenLong);
                    // Near distances use hiByte + 1 as their high byte, so their offset is at
                    // least 256; for example hiByte 0 and low byte 0x10 give 0x110. Far distances
                    // keep only the low byte of the wFar field.
                    if (GetBits(1) == 0) { dist = GetBits(wNear); distHi = (hiByte + 1) & 0xFF; }
                    else { dist = GetBits(wFar); distHi = 0; }
                }
                // Stops before copying when any read in this step ran out of input, so a partial
                // match is never written.
                if (done) break;
                // The match source ends at dest plus the offset, inside output already written
                // above dest.
                Emit(len, (dest + ((distHi << 8) | dist)) & 0xFFFF);
            }
            // A clean finish leaves dest within two bytes of $0800 and src at relocDst or at most
            // two bytes below it; anything else is reported as an unsupported variant.
            if (dest < 0x07FE || dest > 0x0802 || src - relocDst < -2 || src - relocDst > 0)
            {
                error = $"Time Cruncher v3 decode did not complete cleanly (dest=${dest:X4}); unsupported sub-variant.";
                return false;
            }
            // | binds tighter than ?:, so any of the three flags saves from dest; only a 9-width
            // stream with widths 10 and 8 and without altEnd saves from dest + 1.
            int outStart = sevenWidth | altEnd | noDestStep ? dest : (dest + 1) & 0xFFFF;
            // top is exclusive, so outLen covers outStart..top-1, and outStart becomes the load
            // address of the result.
            int outLen = top - outStart;
            if (outLen < 0) { error = "Time Cruncher v3 decode produced no output."; return false; }
            var result = new byte[2 + outLen];
            result[0] = (byte)(outStart & 0xFF); result[1] = (byte)(outStart >> 8);
            Array.Copy(m, outStart, result, 2, outLen);
            plain = result;
            return true;
        }

        // Time Cruncher v3.0: a forward stream read from src upwards. The
        // relocation copy runs page by page downwards, and the decoder's
        // destination is $0801.
        private static bool TryDecompressV30(byte[] m, List<int> widths, out byte[] plain, out string error)
        {
            plain = null; error = null;
            uint U32(int a) => (uint)(m[a] | (m[a + 1] << 8) | (m[a + 2] << 16) | (m[a + 3] << 24));
            // Accepts only the loader whose code at $0818-$0827 and $08C1 matches these fixed
            // words; m already holds the zero-page copy replayed by the caller.
            if (U32(2072) != 0x8534A978 || U32(2076) != 0xBDD2A201 ||
                U32(2080) != 0xF99D0850 || U32(2084) != 0xB079E000 || U32(2241) != 0xA0033420)
            { error = "13-width Time Cruncher v3 stub but not the recognized v3.0 loader."; return false; }

            // wB is the lead-token width; wC and wD size the literal lengths, wE is the match
            // selector, wF to wL are distance fields, and wN and wO are long lengths.
            int wB = widths[0], wC = widths[2], wD = widths[3], wE = widths[4],
                wF = widths[5], wG = widths[6], wI = widths[7], wJ = widths[8],
                wK = widths[9], wL = widths[10], wN = widths[11], wO = widths[12];

            // The start state comes from the same zero-page block as in the backward form; p0 and
            // p1 are the low and high bytes of the relocation source pointer.
            int fa = m[250], fb = m[251];
            int p0 = m[252], p1 = m[253];
            int src = m[254] | (m[255] << 8);

            // The relocation destination and stop page are operand bytes of the loader at
            // $083E/$083F and $0846.
            int relDstHi = m[2111], relDstLo = m[2110], relLim = m[2118];
            int g = 0;
            do
            {
                // Each pass steps both high bytes down one page before copying, so the first page
                // copied is the one just below p1:p0; the page whose high byte equals relLim is
                // copied last, and more than 512 passes aborts.
                p1 = (p1 - 1) & 0xFF; relDstHi = (relDstHi - 1) & 0xFF;
                int sA = (p1 << 8) | p0, dA = (relDstHi << 8) | relDstLo;
                for (int i = 0; i < 256; i++) m[(dA + i) & 0xFFFF] = m[(sA + i) & 0xFFFF];
                if (p1 == relLim) break;
                if (++g > 512) { error = "Time Cruncher v3.0 relocation runaway."; return false; }
            } while (true);

            // Output grows upward from $0801; consumed holds bits 8-15 of the last complete
            // GetBits value.
            int dest = 0x0801; int consumed = 0; bool done = false;

            int GetBits(int w)
            {
                int tA = 0;
                for (int i = 0; i < w; i++)
                {
                    if (fb == 0)
                    {
                        fa = m[src & 0xFFFF]; fb = 8; src = (src + 1) & 0xFFFF;
                        // After a fetch, a pointer that wrapped into $0001-$00FF means the stream
                        // ran off the top of memory; done is set and the partial value is returned
                        // without updating consumed.
                        if ((src >> 8) == 0 && (src & 0xFF) != 0) { done = true; return tA & 0xFF; }
                    }
                    int o = (fa >> 7) & 1; fa = (fa << 1) & 0xFF; tA = (tA << 1) | o; fb--;
                }
                // tA keeps every bit, so for a 12-bit field the first four bits land in consumed
                // and the last eight are returned.
                consumed = (tA >> 8) & 0xFF;
                return tA & 0xFF;
            }

            // Copies upward one byte at a time, so a source just below the target repeats bytes:
            // offset 1 with count 4 writes the previous byte four times.
            void CopyF(int to, int from, int count)
            { for (int i = 0; i < count; i++) m[(to + i) & 0xFFFF] = m[(from + i) & 0xFFFF]; }

            while (!done)
            {
                int ft = GetBits(wB); if (done) break;
                if (ft != 0)
                {
                    int np;
                    // Lead values 1-6 are literal lengths; 7 escapes: flag 0 adds 7 to a wC field,
                    // and flag 1 takes a wD field with consumed as the high byte.
                    if (ft < 7) np = ft;
                    else if (GetBits(1) == 0) np = GetBits(wC) + 7;
                    else { int lo = GetBits(wD); np = (consumed << 8) | lo; }
                    if (done) break;
                    // Literal bytes follow their bits in the stream, so they are copied from src,
                    // and src skips past them.
                    CopyF(dest, src, np);
                    dest = (dest + np) & 0xFFFF; src = (src + np) & 0xFFFF;
                }
                int Mt = GetBits(wE);
                // Bits 0 and 1 of the wE selector choose the case: both clear is a two-byte match,
                // only bit 1 set is a three-byte match, and with bit 0 set, bit 1 picks length 4
                // or the longer ladder.
                int Bt = (Mt >> 1) & 1;
                int n; int dist; int distHi;
                if (((Mt & 1) | Bt) == 0) { n = 2; dist = GetBits(wF); distHi = consumed; }
                else if ((Mt & 1) == 0 && Bt == 1)
                {
                    n = 3;
                    if (GetBits(1) != 0) { dist = GetBits(wG); distHi = consumed; }
                    else { dist = GetBits(wI); distHi = consumed; }
                }
                else
                {
                    // Longer ladder: 0x gives 5 or 6, 10 plus wN bits gives 7 upward, and 11 reads
                    // wO bits, where 0 ends the stream.
                    if ((Bt & 1) == 0) n = 4;
                    else if (GetBits(1) == 0) n = GetBits(1) + 5;
                    else if (GetBits(1) == 0) n = GetBits(wN) + 7;
                    else
                    {
                        n = GetBits(wO);
                        if (n == 0) { done = true; break; }
                    }
                    if (done) break;
                    // Distance selectors 0, 10 and 11 pick wJ, wK or wL, each with consumed as the
                    // high byte, which is 0 for fields of eight bits or fewer.
                    if (GetBits(1) == 0) { dist = GetBits(wJ); distHi = consumed; }
                    else if (GetBits(1) == 0) { dist = GetBits(wK); distHi = consumed; }
                    else { dist = GetBits(wL); distHi = consumed; }
                }
                if (done) break;
                // Example: consumed 0x02 and dist 0x30 give offset 0x230, so the copy starts 0x230
                // bytes below dest.
                int doff = (distHi << 8) | dist;
                CopyF(dest, (dest - doff) & 0xFFFF, n);
                dest = (dest + n) & 0xFFFF;
            }
            if (dest <= 0x0801) { error = "Time Cruncher v3.0 decode produced no output."; return false; }
            // The saved .prg loads at $0801 and covers $0801 up to dest - 1.
            int lenV30 = (dest - 0x0801) & 0xFFFF;
            var outV30 = new byte[2 + lenV30];
            outV30[0] = 0x01; outV30[1] = 0x08;
            Array.Copy(m, 0x0801, outV30, 2, lenV30);
            plain = outV30;
            return true;
        }

        // S4.5.1 family: a 2-bit lead token (3 = extended literal run), a
        // forward stream, and output written from $0801 but saved from $0800.
        private static bool TryDecompressS451(byte[] m, List<int> widths, out byte[] plain, out string error)
        {
            plain = null; error = null;

            // Only grammars with a 2-bit lead field are handled; the field names follow the same
            // width positions as in TryDecompressV30 but play different roles below.
            if (widths[0] != 2) { error = "unrecognized 13-width Time Cruncher v3 grammar."; return false; }
            int wB = widths[0], wC = widths[2], wD = widths[3], wE = widths[4], wF = widths[5], wG = widths[6],
                wI = widths[7], wJ = widths[8], wK = widths[9], wL = widths[10], wN = widths[11], wO = widths[12];

            int fa = m[250], fb = m[251];
            int p0 = m[252], p1 = m[253];
            int src = m[254] | (m[255] << 8);

            // Relocation copy: LDA ($FC),Y / STA abs,Y (last occurrence), where
            // the stop page comes from the following CPX #imm.
            int copyOperand = -1;
            // Searches $0830-$084F; the STA operand of the last LDA ($FC),Y / STA abs,Y pair gives
            // the relocation destination.
            for (int i = 2096; i < 2128; i++)
                if (m[i] == 0xB1 && m[i + 1] == 0xFC && m[i + 2] == 0x99) copyOperand = i + 3;
            if (copyOperand < 0) { error = "not an S451 loader (no relocation copy)."; return false; }
            int relDstLo = m[copyOperand], relDstHi = m[copyOperand + 1];
            int relLim = 8;
            // relLim is the operand of the first CPX #imm in $0840-$084F, or 8 when none appears
            // there.
            for (int i = 2112; i < 2128; i++) if (m[i] == 0xE0) { relLim = m[i + 1]; break; }
            int g = 0;
            do
            {
                // Same downward page-by-page replay as in TryDecompressV30.
                p1 = (p1 - 1) & 0xFF; relDstHi = (relDstHi - 1) & 0xFF;
                int sA = (p1 << 8) | p0, dA = (relDstHi << 8) | relDstLo;
                for (int i = 0; i < 256; i++) m[(dA + i) & 0xFFFF] = m[(sA + i) & 0xFFFF];
                if (p1 == relLim) break;
                if (++g > 512) { error = "Time Cruncher S451 relocation runaway."; return false; }
            } while (true);

            int dest = 0x0801; int consumed = 0; bool done = false;

            int GetBits(int w)
            {
                int tA = 0;
                for (int i = 0; i < w; i++)
                {
                    if (fb == 0)
                    {
                        fa = m[src & 0xFFFF]; fb = 8; src = (src + 1) & 0xFFFF;
                        // Here only a fetch from $FFFF, which leaves src at exactly $0000, ends
                        // the stream.
                        if (src == 0) { done = true; return tA & 0xFF; }
                    }
                    int o = (fa >> 7) & 1; fa = (fa << 1) & 0xFF; tA = (tA << 1) | o; fb--;
                }
                consumed = (tA >> 8) & 0xFF;
                return tA & 0xFF;
            }
            void CopyF(int to, int from, int count)
            { for (int i = 0; i < count; i++) m[(to + i) & 0xFFFF] = m[(from + i) & 0xFFFF]; }

            while (!done)
            {
                int Mt = GetBits(wB);
                if (done) break;
                if (Mt != 0)
                {
                    int np;
                    // Lead values 1 and 2 are literal lengths; 3 escapes to flag 0 plus wC bits +
                    // 3, or to flag 1 plus a wD field with consumed as the high byte. Example: 3,
                    // flag 0 and a wC value of 5 give eight literal bytes.
                    if (Mt < 3) np = Mt;
                    else if (GetBits(1) == 0) np = GetBits(wC) + 3;
                    else { int lo = GetBits(wD); np = (consumed << 8) | lo; }
                    if (done) break;
                    CopyF(dest, src, np);
                    dest = (dest + np) & 0xFFFF; src = (src + np) & 0xFFFF;
                }
                // A zero wE field is a two-byte match; otherwise flag 0 is a three-byte match, and
                // flag 1 leads to the ladder where 0x gives 4 or 5, 10 plus wJ bits gives 6
                // upward, and 11 reads wK bits.
                int Bit = GetBits(wE);
                int distHi, dist, n;
                if (Bit == 0)
                {
                    n = 2; dist = GetBits(wF); distHi = consumed;
                }
                else if (GetBits(1) == 0)
                {
                    n = 3;
                    if (GetBits(1) != 0) { dist = GetBits(wG); distHi = consumed; }
                    else { dist = GetBits(wI); distHi = consumed; }
                }
                else
                {
                    if (GetBits(1) == 0) n = GetBits(1) + 4;
                    else if (GetBits(1) == 0) n = GetBits(wJ) + 6;
                    else n = GetBits(wK);
                    // No zero-length end marker is checked in this grammar; decoding stops only
                    // when GetBits sets done.
                    if (GetBits(1) == 0) { dist = GetBits(wL); distHi = consumed; }
                    else if (GetBits(1) == 0) { dist = GetBits(wN); distHi = consumed; }
                    else { dist = GetBits(wO); distHi = consumed; }
                }
                if (done) break;
                int off = (distHi << 8) | dist;
                CopyF(dest, (dest - off) & 0xFFFF, n);
                dest = (dest + n) & 0xFFFF;
            }
            if (dest <= 0x0801) { error = "Time Cruncher S451 decode produced no output."; return false; }

            // Output is written from $0801 but saved from $0800, so the byte already at $0800 in m
            // becomes the first data byte.
            int len = (dest - 0x0800) & 0xFFFF;
            var outv = new byte[2 + len]; outv[0] = 0x00; outv[1] = 0x08;
            Array.Copy(m, 0x0800, outv, 2, len);
            plain = outv;
            return true;
        }
    }
}
