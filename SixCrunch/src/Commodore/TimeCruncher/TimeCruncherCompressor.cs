/*
 * Compresses a C64 program that loads at $0801 into a self-extracting image. Parse splits the
 * input into literals and matches, working from its last byte to its first. EmitUnits turns the
 * tokens into Emitter entries, and Emitter.Pack lays the bits and literal bytes out in the order
 * the decoder reads them. Build writes the stub parameters and the reversed payload into a memory
 * image. Compress decodes each candidate image with TimeCruncherDecompressor and returns the first
 * that reproduces the input exactly, trying several relocation targets in turn.
 */
using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.TimeCruncher
{
    /// <summary>
    /// Time Cruncher v5.0 compressor: packs a .prg loading at $0801 backwards
    /// and emits the self-extracting .prg, checked by a round trip through
    /// the decompressor.
    /// </summary>
    public static class TimeCruncherCompressor
    {
        /// <summary>
        /// For Lit, A is the byte value; for Match, A is the distance and B the length.
        /// </summary>
        private struct Tok
        {
            public readonly Kind K; public readonly int A, B;
            public Tok(Kind k, int a, int b) { K = k; A = a; B = b; }
            public static Tok Lit(int v) { return new Tok(Kind.Lit, v, 0); }
            public static Tok M(int dist, int len) { return new Tok(Kind.Match, dist, len); }
        }

        private enum Kind
        {
            Lit = 0,
            Match = 1,
        }

        /// <summary>
        /// Records the stream as ordered entries, each either a bit field of a given width or a
        /// whole literal byte marked by width -1, so Pack can place them once the total bit count
        /// is known.
        /// </summary>
        private sealed class Emitter
        {
            private readonly List<int> _val = new List<int>();
            private readonly List<int> _width = new List<int>();

            public void PutBits(int value, int width) { _val.Add(value); _width.Add(width); }

            public void PutLit(byte b) { _val.Add(b); _width.Add(-1); }

            /// <summary>
            /// The first bit byte bb holds only bc = totalBits mod 8 bits (8 when that is 0), so
            /// every later bit byte is completely filled and the bits end on a byte boundary. For
            /// example, 21 bits give bc 5 followed by two full bit bytes. Bits are stored from bit
            /// 7 downward to suit a decoder that shifts left.
            /// </summary>
            public void Pack(out byte bb, out int bc, out byte[] bOut)
            {
                int totalBits = 0;
                foreach (int w in _width) if (w > 0) totalBits += w;
                bc = totalBits % 8;
                if (bc == 0) bc = 8;

                var b = new List<byte>();
                var isLit = new List<bool>();
                var cap = new List<int>();
                var wrote = new List<int>();
                int bbVal = 0, bbCap = bc, bbWrote = 0;
                int cur = -1;

                int NewBitByte()
                {
                    b.Add(0);
                    isLit.Add(false);
                    cap.Add(8);
                    wrote.Add(0);
                    return b.Count - 1;
                }

                // When the current bit byte is full, a fresh one is appended at the end of b,
                // after any literal bytes added since; this is the point at which the decoder runs
                // out of bits and fetches its next byte.
                void WriteBit(int bit)
                {
                    int capacity = cur < 0 ? bbCap : cap[cur];
                    if ((cur < 0 ? bbWrote : wrote[cur]) == capacity) cur = NewBitByte();
                    int shift = 7 - (cur < 0 ? bbWrote : wrote[cur]);
                    if (bit != 0)
                    {
                        if (cur < 0) bbVal |= 1 << shift;
                        else b[cur] = (byte)(b[cur] | (1 << shift));
                    }
                    if (cur < 0) bbWrote++;
                    else wrote[cur]++;
                }

                for (int i = 0; i < _width.Count; i++)
                {
                    int w = _width[i], v = _val[i];
                    if (w > 0)
                    {
                        for (int s = w - 1; s >= 0; s--) WriteBit((v >> s) & 1);
                    }
                    else
                    {
                        // Literal bytes go straight into b in stream order; the isLit, cap and
                        // wrote entries keep the parallel lists aligned with b, because cur
                        // indexes all of them.
                        b.Add((byte)v);
                        isLit.Add(true);
                        cap.Add(0);
                        wrote.Add(0);
                    }
                }

                bb = (byte)bbVal;
                bOut = b.ToArray();
            }
        }

        private const int OutputStart = 2049;   // $0801
        /// <summary>
        /// Address in the output image where the reversed payload is placed; Build also stores it
        /// in the stub as the copy source.
        /// </summary>
        private const int RelocSrc = 0x092C;
        /// <summary>
        /// Load address of the output file; its two bytes head the image.
        /// </summary>
        private const int FileLoad = 0x0748;
        private const int MinMatch = 2;
        private const int MaxMatch = 255;
        private const int CandidateCap = 512;
        /// <summary>
        /// Bit-width table copied into the stub; the decoder reads Table[k]+1 bits, so 3, 7 and 15
        /// give 4-, 8- and 16-bit fields.
        /// </summary>
        private static readonly int[] Table = { 3, 7, 15, 0 };

        public static byte[] Compress(byte[] prg)
        {
            if (prg == null || prg.Length < 3)
                throw new ArgumentException("not a valid .prg (need load address + at least one byte).", "prg");
            int start = prg[0] | (prg[1] << 8);
            if (start != OutputStart)
                throw new NotSupportedException("Time Cruncher v5.0 inflates to $0801; input loads at $" + start.ToString("X4") + ".");

            int plainLen = prg.Length - 2;
            var plain = new byte[plainLen];
            Array.Copy(prg, 2, plain, 0, plainLen);
            // Address of the last plain byte, where the decoder starts writing downward.
            int end = OutputStart + plainLen - 1;

            var toks = Parse(plain);
            var em = new Emitter();
            EmitUnits(em, toks);
            byte bb; int bc; byte[] b;
            em.Pack(out bb, out bc, out b);

            // Rounds up to whole pages, e.g. 300 packed bytes give 2.
            int payloadPages = (b.Length + 0xFF) / 256;
            // Targets for the packed bytes, tried in this order. The decoder reads the packed data
            // from its top down while writing the output from end downward, so a placement works
            // only if its writes never reach bytes it has not yet read; the round trip below
            // checks this.
            int[] relocs = { 0x07E8, 0x500, 0x400, 0x300, 0x260 };
            foreach (int relocDst in relocs)
            {
                var cand = Build(b, bb, bc, payloadPages, relocDst, end);
                byte[] rt; string err;
                if (TimeCruncherDecompressor.TryDecompress(cand, out rt, out err) && rt != null && Equal(rt, prg))
                    return cand;
            }
            throw new NotSupportedException(
                "input does not compress enough for Time Cruncher v5.0's in-place layout " +
                "(packed exceeds the read-ahead margin).");
        }

        // ================= parse =================

        private static List<Tok> Parse(byte[] t)
        {
            int n = t.Length;
            // Maps each two-byte pair, low byte first, to its start positions in ascending order.
            var index = new Dictionary<int, List<int>>();
            for (int p = 0; p < n - 1; p++)
            {
                int k = t[p] | (t[p + 1] << 8);
                List<int> lst;
                if (!index.TryGetValue(k, out lst)) { lst = new List<int>(); index[k] = lst; }
                lst.Add(p);
            }

            var toks = new List<Tok>();
            // Walks from the last byte toward the first, as the decoder rebuilds the output from
            // the top down. A match at j covers t[j-len+1..j] and copies it from dist bytes
            // higher.
            int j = n - 1;
            while (j >= 0)
            {
                int bestLen = 0, bestDist = 0;
                if (j >= 1)
                {
                    List<int> lst;
                    if (index.TryGetValue(t[j - 1] | (t[j] << 8), out lst))
                    {
                        // Candidates start at the first pair position not below j and move farther
                        // away; at most CandidateCap of the nearest are tried.
                        int idx = LowerBound(lst, j);
                        int tried = 0;
                        for (int k = idx; k < lst.Count && tried < CandidateCap; k++, tried++)
                        {
                            int i = lst[k];
                            // The candidate pair starts at j-1+dist, dist bytes above the pair
                            // ending at j; dist 1 would be that pair itself.
                            int dist = i + 1 - j;
                            if (dist < 2) continue;
                            // The source's top byte j+dist must lie inside the input; positions
                            // only grow from here, so later candidates would fail too.
                            if (j + dist > n - 1) break;
                            int extent = 2;
                            while (j - extent >= 0 && j - extent + dist <= n - 1
                                   && t[j - extent] == t[j - extent + dist] && extent < MaxMatch)
                                extent++;
                            // The source must not overlap the bytes being produced, so the match is cut to dist.
                            if (dist < extent) extent = dist;
                            // Length 2 has only the short form with an 8-bit dist-len, so a
                            // farther length-2 match cannot be encoded.
                            if (extent == 2 && dist - 2 > 255) continue;
                            // The strict comparison keeps the nearest of equally long matches.
                            if (extent > bestLen) { bestLen = extent; bestDist = dist; }
                        }
                    }
                }

                // When no candidate gives at least two bytes, a single literal is taken.
                if (bestLen >= MinMatch && bestDist >= bestLen)
                {
                    toks.Add(Tok.M(bestDist, bestLen));
                    j -= bestLen;
                }
                else
                {
                    toks.Add(Tok.Lit(t[j]));
                    j -= 1;
                }
            }
            return toks;
        }

        /// <summary>
        /// Binary search for the first index whose value is not below value; it returns Count when
        /// every element is smaller.
        /// </summary>
        private static int LowerBound(List<int> sorted, int value)
        {
            int lo = 0, hi = sorted.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sorted[mid] < value) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        // ================= stream =================

        private static void EmitUnits(Emitter em, List<Tok> toks)
        {
            // Groups each maximal literal run with the match after it. The literals are split into
            // chunks of at most 255. All chunks but the last go under skip counts so the decoder
            // reads no match after them, and the last goes right before the match. With no
            // literals, a zero 3-bit length code stands in. Trailing literals without a match all
            // go under skip counts.
            int i = 0, T = toks.Count;
            while (i < T)
            {
                var lits = new List<byte>();
                while (i < T && toks[i].K == Kind.Lit) { lits.Add((byte)toks[i].A); i++; }
                bool hasMatch = i < T && toks[i].K == Kind.Match;

                var chunks = Chunkify(lits);
                if (hasMatch)
                {
                    int dist = toks[i].A, len = toks[i].B;
                    i++;
                    EmitSkipLitruns(em, chunks, chunks.Count - 1);
                    if (chunks.Count > 0) EmitLitrunToken(em, chunks[chunks.Count - 1]);
                    else em.PutBits(0, 3);
                    EmitMatch(em, dist, len);
                }
                else
                {
                    EmitSkipLitruns(em, chunks, chunks.Count);
                }
            }
        }

        private static List<List<byte>> Chunkify(List<byte> lits)
        {
            var chunks = new List<List<byte>>();
            for (int s = 0; s < lits.Count; s += 255)
                chunks.Add(lits.GetRange(s, Math.Min(255, lits.Count - s)));
            return chunks;
        }

        private static void EmitSkipLitruns(Emitter em, List<List<byte>> chunks, int count)
        {
            int idx = 0;
            while (idx < count)
            {
                // The skip count field is 6 bits, so one set covers at most 63 runs; 130 chunks
                // need counts 63, 63 and 4.
                int K = Math.Min(63, count - idx);
                EmitSetF9(em, K);
                for (int c = 0; c < K; c++) EmitLitrunToken(em, chunks[idx + c]);
                idx += K;
            }
        }

        /// <summary>
        /// Lengths 0–5 fit the 3-bit code, and 6 or 7 selects a 4- or 8-bit extension holding L-6,
        /// so 21 is 6 then 15 and 22 is 7 then 16. The decoder adds 6 to the extension; an 8-bit
        /// 255 would overflow that add and is reserved for EmitSetF9, while the largest chunk, 255,
        /// needs only 249.
        /// </summary>
        private static void EmitLitrunToken(Emitter em, List<byte> chunk)
        {
            int L = chunk.Count;
            if (L <= 5) em.PutBits(L, 3);
            else if (L <= 21) { em.PutBits(6, 3); em.PutBits(L - 6, 4); }
            else { em.PutBits(7, 3); em.PutBits(L - 6, 8); }
            foreach (byte bv in chunk) em.PutLit(bv);
        }

        /// <summary>
        /// Code 7 with extension 255 makes the decoder's add of 6 carry; it then reads k in 6 bits
        /// as the number of literal runs to take without a following match.
        /// </summary>
        private static void EmitSetF9(Emitter em, int k)
        {
            em.PutBits(7, 3);
            em.PutBits(255, 8);
            em.PutBits(k, 6);
        }

        /// <summary>
        /// low = dist - len is what the decoder adds to its write pointer to locate the source.
        /// Short form: 1 and an 8-bit low, for length 2 only. Long form: 0, then 0 for length 3, or
        /// 1 and a 4-bit (0) or 8-bit (1) field holding len-4, then 0 with an 8-bit low or 1 with a
        /// 16-bit low. For len 20 and dist 300 this gives 0,1,1, then 16 in 8 bits, then 1 and 280
        /// in 16 bits.
        /// </summary>
        private static void EmitMatch(Emitter em, int dist, int len)
        {
            int low = dist - len;
            if (len == 2 && low <= 255)
            {
                em.PutBits(1, 1);
                em.PutBits(low, 8);
                return;
            }

            em.PutBits(0, 1);
            if (len == 3) { em.PutBits(0, 1); }
            else
            {
                em.PutBits(1, 1);
                int rem = len - 4;
                if (rem <= 15) { em.PutBits(0, 1); em.PutBits(rem, 4); }
                else if (rem <= 251) { em.PutBits(1, 1); em.PutBits(rem, 8); }
                else throw new InvalidOperationException("match length " + len + " not encodable.");
            }

            if (low <= 255) { em.PutBits(0, 1); em.PutBits(low, 8); }
            else { em.PutBits(1, 1); em.PutBits(low, 16); }
        }

        // ================= container =================

        private static byte[] Build(byte[] b, int bbVal, int bc, int pages, int relocDst, int dest0)
        {
            int L = b.Length;
            // Top byte of the packed data once relocated; it is stored where the decoder takes its
            // starting read pointer.
            int inPack = relocDst + L - 1;
            var img = new byte[0x10000];

            // Stub offset r lands at r + $073F; the decoder finds the body through the LDA $0837,X
            // written below and derives the same offset, $0838 - $F9.
            void SetBody(int r, int val) { img[(r + 0x073F) & 0xffff] = (byte)val; }

            // Skip count 0, then the first bit byte and its bit count, the read-pointer top and
            // the output top dest0.
            SetBody(0x0F9, 0x00);
            SetBody(0x0FA, bbVal);
            SetBody(0x0FB, bc);
            SetBody(0x0FC, inPack & 0xff);
            SetBody(0x0FD, inPack >> 8);
            SetBody(0x0FE, dest0 & 0xff);
            SetBody(0x0FF, dest0 >> 8);
            SetBody(0x101, 0x2C);     // copy source $092C
            SetBody(0x102, 0x09);
            // relocDst becomes the bottom of the packed span and the target of the decoder's page
            // copy.
            SetBody(0x104, relocDst & 0xff);
            SetBody(0x105, relocDst >> 8);
            // The width table goes at stub offset $1EA, the address the pointer at $19B–$19C
            // refers to.
            for (int tk = 0; tk < 4; tk++) SetBody(0x1EA + tk, Table[tk]);
            img[0x0834] = (byte)pages;
            img[0x0816] = 0xBD; img[0x0817] = 0x37; img[0x0818] = 0x08;
            img[0x0819] = 0x9D; img[0x081A] = 0xF8; img[0x081B] = 0x00;   // LDA $0837,X / STA $00F8,X
            SetBody(0x19B, 0xEA);     // pointer to the length table
            SetBody(0x19C, 0x01);

            // reversed payload above the stub
            for (int i = 0; i < L; i++) img[(RelocSrc + i) & 0xffff] = b[L - 1 - i];
            // The file runs from FileLoad up to the higher of the payload's last byte and $0937,
            // so a short payload still includes the whole stub area; 0x48, 0x07 is FileLoad in
            // little-endian order.
            int end = Math.Max(RelocSrc + L - 1, 0x0937) - FileLoad + 1;
            var image = new byte[2 + end];
            image[0] = 0x48; image[1] = 0x07;
            Array.Copy(img, FileLoad, image, 2, end);
            return image;
        }

        /// <summary>
        /// True only for equal length and identical bytes.
        /// </summary>
        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
