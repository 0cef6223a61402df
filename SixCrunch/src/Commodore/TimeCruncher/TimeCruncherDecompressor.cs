/*
 * Decodes a v5 self-extracting image by loading it into a 64 KB memory image, finding the stub
 * body through its body-copy loop, and reading the stream parameters at fixed offsets from that
 * body. It moves the packed bytes to their run-time place, then runs a token loop in which
 * GetBits, Adc, Sbc and Emit follow the 6502 arithmetic step by step, carries included, while
 * sharing the read pointer, bit buffer, high byte and write pointer. Literal runs and matches are
 * written from the top address downward. The result is returned as a .prg that loads at the lowest
 * byte written, and TimeCruncherCompressor calls it to check each image it builds.
 */
using System;

namespace SixCrunch.Commodore.TimeCruncher
{
    public static class TimeCruncherDecompressor
    {
        private const int OutputStart = 2049;   // $0801

        public static byte[] Decompress(byte[] prg)
        {
            byte[] plain; string err;
            if (!TryDecompress(prg, out plain, out err))
                throw new NotSupportedException(err);
            return plain;
        }

        public static bool TryDecompress(byte[] prg, out byte[] plain, out string error)
        {
            plain = null; error = null;
            if (prg == null || prg.Length < 3)
            {
                error = "not a Time Cruncher .prg (too short).";
                return false;
            }

            int load = prg[0] | (prg[1] << 8);
            // Rejects files that would run past $FFFF, since the copy below would otherwise throw.
            if (load + (prg.Length - 2) > 0x1_0000)
            {
                error = "not a valid C64 .prg: load address $" + load.ToString("x4") +
                        " + " + (prg.Length - 2) + " bytes overruns memory.";
                return false;
            }
            var mem = new byte[0x10000];
            Array.Copy(prg, 2, mem, load, prg.Length - 2);

            // 1) locate the decruncher body-copy loop (LDA $08xx,X / STA $00F8,X)
            int nl = -1;
            // Storing $08xx+X into $F8+X means stub offset $F9 sits at $08xx+1; for LDA $0837,X
            // that is nl $0838 and bodyOff $073F.
            for (int a = 0x810; a < 0x860; a++)
                if (mem[a] == 0xbd && mem[a + 2] == 0x8 && mem[a + 3] == 0x9d && mem[a + 4] == 0xf8 && mem[a + 5] == 0x0)
                { nl = (mem[a + 1] | 0x800) + 1; break; }
            if (nl < 0) { error = "not a Time Cruncher v5 stub (no decruncher body-copy loop at $0810-$085f)."; return false; }

            int bodyOff = nl - 0x0F9;
            // Reads a stub parameter by its offset, wrapping at 64 KB.
            byte R(int r) { return mem[(r + bodyOff) & 0xffff]; }
            int tablePtr = R(0x19B) | (R(0x19C) << 8);
            int relocSrc = R(0x101) | (R(0x102) << 8);
            int inPack = R(0x104) | (R(0x105) << 8);
            int end = R(0x0FE) | (R(0x0FF) << 8);
            int dest = end;
            var tab = new int[4];
            // GetBits(n) reads n+1 bits, so each entry is one less than its field width.
            for (int t = 0; t < 4; t++) tab[t] = R(tablePtr + t);
            int srcPtr = R(0x0FC) | (R(0x0FD) << 8);
            int bitBuf = R(0x0FA), bitCnt = R(0x0FB);
            int skipCount = R(0x0F9);
            int srcTop = srcPtr;

            if (end < OutputStart) { error = "Time Cruncher v5 stub has no output window (top $" + end.ToString("x4") + " is below $" + OutputStart.ToString("x4") + ")."; return false; }
            if (srcTop < inPack) { error = "Time Cruncher v5 stub has an empty source span ($" + srcTop.ToString("x4") + " down to $" + inPack.ToString("x4") + ")."; return false; }

            // 2) copy the packed data into place
            int copyCount = srcTop - inPack + 1;
            {
                // Rounds up to whole pages and copies at least one, moving relocSrc to inPack in
                // ascending order.
                int pages = Math.Max(1, (copyCount + 0xFF) / 256);
                for (int i = 0; i < pages * 256; i++)
                    mem[(inPack + i) & 0xffff] = mem[(relocSrc + i) & 0xffff];
            }

            // End marker from the stub, else just below the packed data.
            bool hasEnd = R(0x1C5) == 0xC0 && R(0x1CB) == 0xC0;
            // Without the marker, the stream ends when the read pointer reaches the byte just
            // below inPack.
            int termAddr = hasEnd ? ((R(0x1CC) << 8) | R(0x1C6)) : ((inPack - 1) & 0xffff);

            // hi8 receives bits pushed out of the low byte in GetBits; lastCarry is the bit pushed
            // out of hi8, and later Adc steps use it as carry-in.
            int hi8 = 0, lastCarry = 0;
            bool done = false, overran = false;

            // ---- get_bits (reversed frame) ----
            int GetBits(int countX)
            {
                int bits = 0; hi8 = 0;
                int carry = 0;
                int x = countX;
                do
                {
                    if (bitCnt == 0)
                    {
                        if (srcPtr < termAddr) { overran = true; done = true; return 0; }
                        if (srcPtr == termAddr || srcPtr > srcTop) { done = true; return 0; }
                        bitBuf = mem[srcPtr & 0xffff];
                        bitCnt = 8;
                        srcPtr = (srcPtr - 1) & 0xffff;
                    }
                    carry = (bitBuf >> 7) & 1;
                    bitBuf = (bitBuf << 1) & 0xff;
                    int rlo = ((bits << 1) | carry) & 0xff;
                    carry = (bits >> 7) & 1;
                    bits = rlo;
                    int rhi = ((hi8 << 1) | carry) & 0xff;
                    carry = (hi8 >> 7) & 1;
                    hi8 = rhi;
                    bitCnt--;
                    x--;
                } while (x >= 0);
                lastCarry = carry;
                return bits;
            }

            // Follow 6502 add and subtract with carry: Sbc subtracts one extra when carry-in is 0,
            // and its carry-out is 1 when no borrow occurred.
            static (int Sum, int Carry) Adc(int a, int b, int c)
            { int s = a + b + c; return (s & 0xff, s > 255 ? 1 : 0); }
            static (int Diff, int Carry) Sbc(int a, int b, int c)
            { int s = a - b - (1 - c); return (s & 0xff, s >= 0 ? 1 : 0); }

            // Lowers dest by length, one more when cIn is 0, borrowing into the high byte, then
            // copies srcPtrIn+length..srcPtrIn+1 into dest+length..dest+1, highest first. For dest
            // $0900, length 3 and cIn 1, dest becomes $08FD and $08FE–$0900 are written.
            void Emit(int length, int srcPtrIn, int cIn)
            {
                var (dlo, cout) = Sbc(dest & 0xff, length, cIn);
                int dhi = dest >> 8;
                if (cout == 0) dhi = (dhi - 1) & 0xff;
                dest = dlo | (dhi << 8);
                for (int i = length; i >= 1; i--)
                    mem[(dest + i) & 0xffff] = mem[(srcPtrIn + i) & 0xffff];
            }

            // ---- decompress ----
            long iter = 0;
            // The limit grows with the packed size so a stream that never reaches its end stops
            // with an error; 1000 packed bytes allow 268,096 passes.
            long ceiling = 8L * copyCount + 256L * copyCount + 4096;
            error = null;

            while (!done)
            {
                if (++iter > ceiling) { error = "Time Cruncher v5 decode did not converge (token ceiling reached)."; break; }
                // A 3-bit literal code: 0 means no literal, 1–5 are lengths, and 6 or 7 read an
                // extension of tab[0]+1 or tab[1]+1 bits.
                int prefix = GetBits(2);
                int pc = lastCarry;
                if (done) break;

                if (prefix != 0)
                {
                    int xVal;
                    if (prefix < 6) { xVal = prefix; }
                    else
                    {
                        int lenType = prefix & 1;
                        int t = GetBits(tab[lenType]);
                        int c = lastCarry;
                        (t, c) = Adc(t, 6, c);
                        if (c == 1)
                        {
                            t = GetBits(t);
                            skipCount = t;
                            // A count with bit 7 clear sets how many following literal runs come
                            // without a match and restarts the loop; a count with bit 7 set is
                            // also used as this run's length.
                            if ((t & 0x80) == 0) continue;
                            xVal = t;
                        }
                        else xVal = t;
                    }
                    // The run is the xVal bytes just below the read pointer. srcPtr moves down
                    // first so Emit can copy from srcPtr+1 upward, and the high byte's borrow is
                    // passed to Emit as its carry.
                    var (srcLo, c1) = Sbc(srcPtr & 0xff, xVal, 1);
                    var (srcHi, c2) = Sbc(srcPtr >> 8, 0, c1);
                    srcPtr = srcLo | (srcHi << 8);
                    Emit(xVal, srcPtr, c2);
                    if (dest > end) { error = "Time Cruncher v5 literal run wrapped past the output top (dest $" + dest.ToString("x4") + " > $" + end.ToString("x4") + ")."; break; }
                }

                // While a skip count is pending, each literal run is followed by another literal
                // code instead of a match.
                if (skipCount != 0) { skipCount--; continue; }

                // match token
                int xm, offs;
                // 1 gives length 2 with an offset of tab[1]+1 bits. 0,0 gives 3, and 0,1,c gives
                // tab[c]+1 bits plus 4. Longer matches then use 0 or 1 to select an offset of
                // tab[1]+1 or tab[2]+1 bits.
                prefix = GetBits(0);
                pc = lastCarry;
                if (prefix != 0)
                {
                    // X=2
                    prefix = GetBits(tab[prefix]);
                    pc = lastCarry;
                    xm = 2;
                }
                else
                {
                    prefix = GetBits(0);
                    pc = lastCarry;
                    if (prefix != 0)
                    {
                        prefix = GetBits(0);
                        pc = lastCarry;
                        int cls = prefix;
                        prefix = GetBits(tab[cls]);
                        pc = lastCarry;
                        (prefix, pc) = Adc(prefix, 1, pc);
                        (prefix, pc) = Adc(prefix, 3, pc);
                        xm = prefix;
                    }
                    else
                    {
                        (prefix, pc) = Adc(prefix, 3, pc);
                        xm = prefix;
                    }
                    prefix = GetBits(0);
                    pc = lastCarry;
                    // delta is 1 or 2 for offset selector bits 0 or 1.
                    int delta = (prefix + 1) & 0xff;
                    prefix = GetBits(tab[delta]);
                    pc = lastCarry;
                }

                if (done) break;
                // The source is dest plus the 16-bit offset with hi8 as its high byte; Emit reads
                // from one above it, so an offset of dist - len places the source dist bytes above
                // the match's target.
                var (lo, c0) = Adc(prefix, dest & 0xff, 0);
                var (hiCur, _) = Adc(hi8, dest >> 8, c0);
                int srcAddr = lo | (hiCur << 8);
                Emit(xm, srcAddr, 1);
                if (dest > end) { error = "Time Cruncher v5 match wrapped past the output top (dest $" + dest.ToString("x4") + " > $" + end.ToString("x4") + ")."; break; }
            }

            if (error != null) return false;
            if (overran) { error = "Time Cruncher v5 source pointer ran past the stub's end marker ($" + termAddr.ToString("x4") + ") without reading it — the packed stream is malformed."; return false; }

            // start is the lowest written byte; a start above $0801 means the stream ended before
            // filling the output window.
            int start = (dest + 1) & 0xffff;
            if (start > OutputStart)
            {
                error = "Time Cruncher v5 decode stopped at $" + dest.ToString("x4") +
                        ", above the output start $" + OutputStart.ToString("x4") +
                        " (stream exhausted with the window unfilled — unsupported stub layout).";
                return false;
            }

            // The output covers start through end inclusive, so start $0801 and end $0900 give 256
            // bytes.
            int outLen = end - start + 1;
            if (outLen < 0)
            {
                error = "Time Cruncher v5 decode produced no output.";
                return false;
            }

            var outPrg = new byte[2 + outLen];
            outPrg[0] = (byte)(start & 0xff);
            outPrg[1] = (byte)(start >> 8);
            Array.Copy(mem, start, outPrg, 2, outLen);
            plain = outPrg;
            return true;
        }
    }
}
