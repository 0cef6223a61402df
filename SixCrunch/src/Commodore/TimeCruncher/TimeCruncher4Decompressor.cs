/*
 * Rebuilds a program from a self-extracting cruncher .prg by loading the file into a 64 KB memory
 * image and replaying the work of its machine-code stub. It finds the stub's copy loops by byte
 * pattern and performs the zero-page and relocation copies. It then reads the stream parameters
 * from the copied code and zero page, and decodes a backward bit stream whose literal runs and
 * matches are written downward from the payload end. The local functions share the bit buffer,
 * read pointer, write pointer and high-byte register, so they must run in the order the token loop
 * calls them.
 */
using System;

namespace SixCrunch.Commodore.TimeCruncher
{
    public static class TimeCruncher4Decompressor
    {
        private const int OutputStart = 2049;

        /// <summary>
        /// Recognises one stub variant by comparing a masked word and three little-endian dwords at
        /// fixed stub addresses; the result only decides where the output start is taken from.
        /// </summary>
        private static bool IsV44Stub(byte[] m)
        {
            int W(int a) { return m[a] | (m[a + 1] << 8); }
            uint D(int a) { return (uint)(m[a] | (m[a + 1] << 8) | (m[a + 2] << 16) | (m[a + 3] << 24)); }
            return (W(0x80B) & 0xfff0) == 0x00a0
                && D(0x811) == 0xfa9d082eu
                && D(0x82A) == 0x03ae4c00
                && D(0x83A) == 0x04b00374;
        }

        /// <summary>Decompress a Time Cruncher v4 .prg back to its original bytes.</summary>
        public static byte[] Decompress(byte[] prg)
        {
            // Wraps TryDecompress and turns its reason into a NotSupportedException.
            byte[] plain;
            string error;
            if (!TryDecompress(prg, out plain, out error))
                throw new NotSupportedException(error);
            return plain;
        }

        /// <summary>Returns false with a reason on a layout that is not recognised.</summary>
        public static bool TryDecompress(byte[] prg, out byte[] plain, out string error)
        {
            plain = null; error = null;
            if (prg == null || prg.Length < 3)
            {
                error = "not a .prg (too short).";
                return false;
            }

            int load = prg[0] | (prg[1] << 8);
            var m = new byte[0x10000];
            // Bytes that would land past $FFFF are dropped, so a high-loading or oversized file is
            // cut short rather than throwing.
            int n = Math.Min(prg.Length - 2, m.Length - load);
            Array.Copy(prg, 2, m, load, n);

            bool v44Stub = IsV44Stub(m);

            int zpCopySrc = -1, relocCopySrc = -1, relocCopyDst = -1;
            // A store to $FA marks the zero-page copy loop and a store into $0300–$0400 marks the
            // decruncher copy loop; a later matching pair overrides an earlier one.
            for (int a = 0x805; a < 0x860; a++)
            {
                if (m[a] != 0xBD || m[a + 3] != 0x9D) continue;   // LDA abs,X ; STA abs,X
                int s = m[a + 1] | (m[a + 2] << 8), d = m[a + 4] | (m[a + 5] << 8);
                if (d == 0xFA) zpCopySrc = s;                     // zero page $FA
                else if (d >= 0x300 && d <= 0x400) { relocCopySrc = s; relocCopyDst = d; }
            }
            if (zpCopySrc < 0 || relocCopySrc < 0)
            {
                error = "not a mainstream Time Cruncher v4 stub (no ZP/decruncher copy loops).";
                return false;
            }
            // Performs both 256-byte copies the stub would run, so later scans read memory as it
            // is after those loops; the zero-page copy fills $FA–$01F9, which is where the
            // parameter patterns below are looked for.
            for (int i = 0; i < 256; i++) m[(0xFA + i) & 0xffff] = m[(zpCopySrc + i) & 0xffff];
            for (int i = 0; i < 256; i++) m[(relocCopyDst + i) & 0xffff] = m[(relocCopySrc + i) & 0xffff];

            int payloadStart = -1, relocDst = -1;
            // Searches the relocated decruncher for an LDA abs,X / STA abs,X pair followed by two
            // fixed opcode bytes; its two operands give where the packed payload sits and where it
            // is moved to.
            for (int a = relocCopyDst; a < relocCopyDst + 256; a++)
            {
                if (m[a] == 0xBD && m[a + 3] == 0x9D && m[a + 6] == 0xE8 && m[a + 7] == 0xD0)
                {
                    payloadStart = m[a + 1] | (m[a + 2] << 8);
                    relocDst = m[a + 4] | (m[a + 5] << 8);
                    break;
                }
            }
            if (payloadStart < 0)
            {
                error = "no Time Cruncher v4 relocation loop.";
                return false;
            }

            // ebCopy, cfCopy and the three offset widths are operands of immediate loads found by
            // byte pattern in the copied code; when a pattern is absent the default value stays.
            int ebCopy = 10;
            for (int a = 0x100; a < 0x160; a++)
                if (m[a] == 0xA2 && m[a + 2] == 0x20 && m[a + 3] == 0x34 && m[a + 4] == 0x03
                    && m[a + 5] == 0xA4 && m[a + 6] == 0xA7) { ebCopy = m[a + 1]; break; }

            int cfCopy = 8;
            for (int a = 0x100; a < 0x200; a++)
                if (m[a] == 0xA2 && m[a + 2] == 0x20 && m[a + 3] == 0x34 && m[a + 4] == 0x03
                    && m[a + 5] == 0xD0 && m[a + 7] == 0xA9 && m[a + 8] == 0x00) { cfCopy = m[a + 1]; break; }

            int caBits = 8, caBase = 32, cbBits = 5, cbBase = 0, ccBits = 12, ccBase = 288;
            for (int a = 0x190; a < 0x1d0; a++)
            {
                if (m[a] == 0xA2 && m[a + 2] == 0xA9 && m[a + 3] == 0x20 && m[a + 4] == 0xA0 && m[a + 5] == 0x00)
                    caBits = m[a + 1];
                if (m[a] == 0xA9 && m[a + 1] == 0x00 && m[a + 2] == 0xA2)
                    cbBits = m[a + 3];
                if (m[a] == 0xA9 && m[a + 1] == 0x20 && m[a + 2] == 0xA0 && m[a + 3] == 0x01 && m[a + 4] == 0xA2)
                    ccBits = m[a + 5];
            }

            // These zero-page bytes, filled by the copy above, hold the page count to move, the
            // initial bit buffer, the output end and the first read address.
            int pages = m[0x0FA], bitBuf = m[0x0FB];
            int payloadEnd = m[0x0FC] | (m[0x0FD] << 8);
            int src = m[0x0FE] | (m[0x0FF] << 8);

            // Moves whole pages in ascending address order, as many as the stub's page count says.
            for (int i = 0; i < pages * 256; i++)
                m[(relocDst + i) & 0xffff] = m[(payloadStart + i) & 0xffff];

            // Bytes below dest are still unwritten; each Emit fills the length bytes just below
            // dest and lowers dest to the first of them.
            int dest = payloadEnd;
            // a7 collects the bits that overflow the 8-bit result of the latest GetBits and serves
            // as its high byte.
            int a7 = 0;
            bool done = false;

            // The bit buffer carries a 1 sentinel below its data bits: when a shift leaves it
            // zero, the bit just shifted out was the sentinel. A new byte is then read from src,
            // moving downward, its top bit returned, and the rest kept with a fresh sentinel in
            // bit 0. For example, a buffer of $80 shifts to 0 and triggers that reload.
            int AslFb()
            {
                int c = (bitBuf >> 7) & 1;
                bitBuf = (bitBuf << 1) & 0xff;
                if (bitBuf == 0)
                {
                    // A read pointer below relocDst means the payload is used up; done is set and
                    // a 0 bit returned, so callers must check done before using what they read.
                    if (src < relocDst) { done = true; return 0; }
                    int nb = m[src & 0xffff];
                    src = (src - 1) & 0xffff;
                    bitBuf = ((nb << 1) | 1) & 0xff;
                    return (nb >> 7) & 1;
                }
                return c;
            }

            // Shifts count bits into r, MSB first; bits pushed out of r's top go into a7. For
            // count 12 the first four bits end up in a7 and the last eight in r, so (a7 << 8) | r
            // is the 12-bit value.
            int GetBits(int count)
            {
                int r = 0;
                a7 = 0;
                for (int i = 0; i < count; i++)
                {
                    int bit = AslFb();
                    int v = ((r << 1) | bit) & 0xff;
                    int cout = (r >> 7) & 1;
                    r = v;
                    a7 = ((a7 << 1) | cout) & 0xff;
                }
                return r;
            }

            // Copies m[srcPtr+length] down to m[srcPtr+1] into the length bytes just below dest,
            // highest address first.
            void Emit(int length, int srcPtr)
            {
                int d = (dest - length) & 0xffff;
                for (int i = length; i >= 1; i--)
                    m[(d + i - 1) & 0xffff] = m[(srcPtr + i) & 0xffff];
                dest = d;
            }

            // One or two selector bits pick a width and base. With the default widths 8/32, 5/0
            // and 12/288, the classes cover 32–287, 0–31 and 288–4383, so the ranges meet without
            // gaps.
            int OffClass()
            {
                if (AslFb() == 0) { int v = GetBits(caBits); return ((a7 << 8) | v) + caBase; }
                if (AslFb() == 0) { int v = GetBits(cbBits); return ((a7 << 8) | v) + cbBase; }
                { int v = GetBits(ccBits); return ((a7 << 8) | v) + ccBase; }
            }

            // Each pass reads an optional literal run flagged by a 1 bit, then one match; the loop
            // ends when the stream runs out or a zero long length is read.
            while (!done)
            {
                if (AslFb() == 1)   // literal run
                {
                    int x;
                    // A 0 bit gives length 1. Otherwise each field that reads its maximum escapes
                    // to the next tier: 2–4, then 5–7, then 8–14, then an ebCopy-bit count with a7
                    // as its high byte. For example, bits 1, 11, 01 give 5 + 1 = 6.
                    if (AslFb() == 0) x = 1;
                    else
                    {
                        int t = GetBits(2);
                        if (t < 3) x = t + 2;
                        else
                        {
                            t = GetBits(2);
                            if (t < 3) x = t + 5;
                            else
                            {
                                t = GetBits(3);
                                if (t < 7) x = t + 8;
                                else
                                {
                                    t = GetBits(ebCopy);
                                    x = ((a7 << 8) | t);
                                }
                            }
                        }
                    }
                    // done may have been set partway through the length bits, so the partial
                    // length is discarded.
                    if (done) break;
                    // The literal bytes are the x bytes just below the read pointer; copying them
                    // and moving src past them keeps literal data and bit bytes in one descending
                    // stream.
                    int ls = (src - x) & 0xffff;
                    Emit(x, ls);
                    src = ls;
                }
                if (done) break;

                int X, off;
                // After a 0: a 1 and 9 bits give offsets 64–575, while a 0 and 6 bits give 0–63,
                // both with length 2. After a 1: 0 gives 3, 10x gives 4 or 5, 110xx gives 6–9, and
                // 111 reads a cfCopy-bit length.
                if (AslFb() == 0)
                {
                    if (AslFb() == 1)
                    {
                        int v = GetBits(9);
                        off = ((a7 << 8) | v) + 64;
                    }
                    else off = GetBits(6);
                    X = 2;
                }
                else
                {
                    if (AslFb() == 0) { X = 3; off = OffClass(); }
                    else if (AslFb() == 0) { X = 4 + AslFb(); off = OffClass(); }
                    else if (AslFb() == 0) { X = GetBits(2) + 6; off = OffClass(); }
                    else
                    {
                        X = GetBits(cfCopy);
                        if (X == 0) break;   // end marker
                        off = OffClass();
                    }
                }
                if (done) break;
                // Emit reads from cs+1 upward, so the copy starts at dest+off; with off 0 it
                // repeats the bytes just written above dest.
                int cs = (dest + off - 1) & 0xffff;
                Emit(X, cs);
            }

            // For the recognised variant the output begins one above the final dest, otherwise at
            // $0801; a dest still above start means the output window was not filled.
            int start = v44Stub ? ((dest + 1) & 0xffff) : OutputStart;
            if (dest > start)
            {
                error = "Time Cruncher v4 decode stopped at $" + dest.ToString("x4") +
                        ", above the output start $" + start.ToString("x4") +
                        " (stream exhausted with the window unfilled — unsupported stub layout).";
                return false;
            }

            // The result spans start up to the byte before payloadEnd and is saved with start as
            // its load address.
            int outLen = payloadEnd - start;
            if (outLen < 0)
            {
                error = "Time Cruncher v4 decode produced no output.";
                return false;
            }
            var outPrg = new byte[2 + outLen];
            outPrg[0] = (byte)(start & 0xff);
            outPrg[1] = (byte)(start >> 8);
            Array.Copy(m, start, outPrg, 2, outLen);
            plain = outPrg;
            return true;
        }
    }
}
