using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.TimeCruncher
{
    /// <summary>
    /// Time Cruncher v3 (TC3.3-core) cruncher, performed entirely in memory.
    ///
    /// Pipeline:
    ///   raw PRG -> strip the 2 load-address bytes -> backward LZ77 parse -> bitstream
    ///   -> byte-reverse -> assemble as a loadable PRG behind the embedded 6502 decruncher stub.
    /// Each candidate layout is unpacked again and only a byte-exact round trip is returned.
    /// </summary>
    public static class TimeCruncher3Compressor
    {
        // Load address of the embedded stub.
        private const int StubLoad = 0x0801;

        // Accepted load addresses of the input payload.
        private const int MinPayloadLoad = 0x07FF;
        private const int MaxPayloadLoad = 0x0803;

        // Where the reversed bitstream is placed in the output image.
        private const int RelocSrc = 0x096E;
        private const string StubB64 =
            "DwjEB54yMDY2ICAgIAAAAAB46urq6uqpNIUB6qDEuTwImfgA4IOwBrn9CJkzA4jQ7alyhS2pJ4UuTAABGeIGcicwH7luCZnoB8jQ9+4CAe4FAcb50O2iAyA0A/AzyQfQFqIBIDQD0AqiBCA0AxhpBxAFogogNAOFqKWnhaml/oX3pf+F+CBsA6X4hf+l94X+6CA0A9AeogggNAOgAoSohaYYpfxlpoX3pf1lp4X4IGwDTBMB6CA0A9AcoAOEqOggNAPwCKIIIDQDTFwBogwgNAPmp0xcAeggNAPQCuggNAMYaQSo0NboIDQD0AqiAiA0AxhpBtDtogggNAPQ5qkAhaek+/AMBvoqJqfG+8rQ8qhgSLH+hfqpCIX7aKT+0ALG/8b+wOfQ3qT/wAfQ2Kk3hQFYTBIIpKjwIqX3OOWosAPG+DiF96X85aiwAsb9hfyx94iR/JjQ+MSp8Aqx98b9xvjGqRDs5gHOIdDGAWA=";

        private static readonly byte[] Stub;
        // Resolved literal/match code widths, read from the stub.
        private static readonly int WLit4, WLitBig, WOff2, WOff3, WWide, WM69, WM8, WideMax;

        static TimeCruncher3Compressor()
        {
            Stub = Convert.FromBase64String(StubB64);
            // Resolve the decoder's width table from the stub image.
            var mem = new byte[0x10000];
            Array.Copy(Stub, 0, mem, StubLoad, Stub.Length);
            // Finds the absolute LDA/STA pair that copies the width table into $F8/$F9. If several
            // match, the last one wins.
            int tab = -1;
            for (int h = 0x0805; h < 0x0880; h++)
            {
                bool absX = mem[h] == 0xBD && mem[h+3] == 0x9D, absY = mem[h] == 0xB9 && mem[h+3] == 0x99;
                if ((absX || absY) && ((mem[h+4] | mem[h+5] << 8) == 0x00F8 || (mem[h+4] | mem[h+5] << 8) == 0x00F9))
                    tab = mem[h + 1] | mem[h + 2] << 8;
            }
            // Copy the table into zero page $F8.. as the stub does.
            for (int i = 0; i < 256; i++) mem[(0xF8 + i) & 0xFFFF] = mem[(tab + i) & 0xFFFF];
            var t = new List<int>(); // the 9 widths loaded before each bit-read call
            // Each "LDX #w; JSR $0334" in the stub's relocated code gives one bit width, in call
            // order. Exactly nine are expected.
            for (int i = 0x0100; i < 0x0200; i++)
                if (mem[i] == 0xA2 && mem[i + 2] == 0x20 && mem[i + 3] == 0x34 && mem[i + 4] == 0x03)
                    t.Add(mem[i + 1]);
            if (t.Count != 9) throw new InvalidOperationException("TC3 stub is not the TC3.3-core grammar.");
            WLit4 = t[2]; WLitBig = t[3]; WOff2 = t[4]; WOff3 = t[5]; WWide = t[6]; WM69 = t[7]; WM8 = t[8];
            // Wide offsets code back-256, so the largest back offset is 256 + 2^WWide - 1.
            WideMax = 0x100 + (1 << WWide) - 1;
        }

        /// <summary>
        /// Compresses a .prg into a Time Cruncher v3 (TC3.3-core) PRG. The output decompresses
        /// to the byte-exact original (2-byte load address + payload).
        /// </summary>
        /// <param name="prg">The raw PRG (first 2 bytes = little-endian load address).</param>
        /// <returns>The compressed PRG bytes.</returns>
        public static byte[] Compress(byte[] prg)
        {
            if (prg == null || prg.Length < 3)
                throw new ArgumentException("not a valid .prg (need load address + at least one byte).", nameof(prg));
            int load = prg[0] | prg[1] << 8;
            if (load < MinPayloadLoad || load > MaxPayloadLoad)
                throw new NotSupportedException(
                    $"Time Cruncher v3 inflates to ${MinPayloadLoad:X4}-${MaxPayloadLoad:X4}; input loads at ${load:X4}.");

            int n = prg.Length - 2;
            var t = new byte[n];
            Array.Copy(prg, 2, t, 0, n);
            // The stub unpacks backwards from this end address, which is why the parse and the
            // stream run from the last byte toward the first.
            int dest0 = load + n; // end of the unpacked payload

            // A literal run too long for the length field makes packing fail.
            var em = new Emitter();
            bool ok;
            try { ok = EmitTokens(em, Parse(t)); }
            catch (TooLong) { ok = false; }
            if (ok)
            {
                byte[] b = em.Pack();
                // Try each relocation target in turn; the first layout that round-trips is returned.
                foreach (int relocDst in new[] { 2024, 1280, 1024, 768, 544 })
                {
                    byte[] pb = Build(b, dest0, relocDst);
                    if (TimeCruncher3Decompressor.TryDecompress(pb, out var got, out _) && Equal(got, prg))
                        return pb;
                }
            }
            throw new NotSupportedException(
                "input does not compress enough for Time Cruncher v3's in-place layout (packed exceeds the read-ahead margin).");
        }

        // ---- parser ----
        // Backward LZ77 parse over a hash of byte pairs: up to 512 candidates per position,
        // the first longest non-overlapping match within the offset range wins.
        private static List<Tok> Parse(byte[] t)
        {
            int n = t.Length;
            var hash = new Dictionary<int, List<int>>();
            for (int i = 0; i < n - 1; i++)
            {
                int key = t[i] | t[i + 1] << 8;
                if (!hash.TryGetValue(key, out var l)) { l = new List<int>(); hash[key] = l; }
                l.Add(i);
            }
            var toks = new List<Tok>();
            // The parse runs from the end, and each match copies bytes that lie at higher
            // addresses (d ahead) and were already written.
            int idx = n - 1;
            while (idx >= 0)
            {
                int bestLen = 0, bestD = 0, limit = 512;
                if (idx >= 1 && hash.TryGetValue(t[idx - 1] | t[idx] << 8, out var cand))
                {
                    // Candidates are the pair-start positions at or after idx, in ascending order,
                    // so the nearest match is tried first and a longer one replaces it only if
                    // strictly longer.
                    int start = LowerBound(cand, idx);
                    for (int c = 0, k = start; k < cand.Count && c < limit; k++, c++)
                    {
                        int d = cand[k] + 1 - idx;
                        if (d < 1 || idx + d > n - 1) continue;
                        int len = 2;
                        while (idx - len >= 0 && idx - len + d <= n - 1 && t[idx - len] == t[idx - len + d] && len < 255)
                            len++;
                        // the match may not overlap the bytes it copies, so it is cut to d
                        if (d < len) len = d;
                        int back = d - 1;
                        // The 2-byte match form has only WOff2 bits, and it is checked against
                        // 255.
                        if (len == 2 && back > 255) continue;   // 2-byte match has a short offset only
                        if (len >= 3 && back > WideMax) continue; // beyond the wide offset range
                        if (len > bestLen) { bestLen = len; bestD = d; }
                    }
                }
                if (bestLen >= 2)
                {
                    toks.Add(new Tok(K.Match, bestD, bestLen));
                    idx -= bestLen;
                }
                else
                {
                    toks.Add(new Tok(K.Lit, t[idx], 0));
                    idx--;
                }
            }
            return toks;
        }

        private static int LowerBound(List<int> s, int v)
        {
            int lo = 0, hi = s.Count;
            while (lo < hi) { int mid = (lo + hi) / 2; if (s[mid] < v) lo = mid + 1; else hi = mid; }
            return lo;
        }

        private enum K { Lit, Match }
        private readonly struct Tok { public readonly K Kind; public readonly int A, B; public Tok(K k, int a, int b) { Kind = k; A = a; B = b; } }

        // ---- bitstream (TC3.3 grammar) ----
        private sealed class Emitter
        {
            private readonly List<int> _val = new List<int>();
            private readonly List<int> _w = new List<int>();
            public void Bits(int v, int w) { _val.Add(v); _w.Add(w); }
            public void Lit(byte b) { _val.Add(b); _w.Add(-1); }
            public byte[] Pack()
            {
                var b = new List<byte>(); var store = new List<int>();
                var cap = new List<int>(); var wrote = new List<int>();
                int cur = -1;
                // Every bit-buffer byte is reserved where its first bit is written. Literal bytes
                // that come later in the stream go after it, so the reader fetches each buffer
                // byte before those literals.
                int NewBB() { b.Add(0); store.Add(0); cap.Add(8); wrote.Add(0); return b.Count - 1; }
                void WBit(int bit)
                {
                    if (cur < 0 || wrote[cur] == cap[cur]) cur = NewBB();
                    int f = 7 - wrote[cur];
                    if (bit != 0) store[cur] |= 1 << f;
                    wrote[cur]++;
                }
                for (int i = 0; i < _w.Count; i++)
                {
                    if (_w[i] > 0)
                        for (int k = _w[i] - 1; k >= 0; k--) WBit((_val[i] >> k) & 1);
                    else
                    {
                        b.Add((byte)_val[i]); store.Add(-1); cap.Add(0); wrote.Add(0);
                    }
                }
                var o = new byte[b.Count];
                for (int i = 0; i < b.Count; i++) o[i] = store[i] == -1 ? b[i] : (byte)(store[i] & 0xFF);
                return o;
            }
        }

        // Writes the token stream; a literal run too long for the length field throws TooLong.
        private static bool EmitTokens(Emitter em, List<Tok> toks)
        {
            int i = 0, n = toks.Count;
            while (i < n)
            {
                var lit = new List<byte>();
                while (i < n && toks[i].Kind == K.Lit) { lit.Add((byte)toks[i].A); i++; }
                // A trailing literal run gets an extra 0 byte, which the stub reads as part of the
                // final literal block before EOF.
                if (i >= n) { lit.Add(0); EmitLiteral(em, lit); EmitEof(em); return true; }
                int d = toks[i].A, mlen = toks[i].B; i++;
                // Each match must be preceded by a literal count, so a zero count is written when
                // no literals come before it.
                if (lit.Count > 0) EmitLiteral(em, lit); else { em.Bits(0, 3); /* size 0: skip token */ }
                EmitMatch(em, d, mlen);
            }
            // Stream ends on a match: close with a single zero literal.
            em.Bits(1, 3); em.Lit(0); EmitEof(em);
            return true;
        }

        private static void EmitLiteral(Emitter em, List<byte> lits)
        {
            int v = lits.Count;
            // Runs of 23 or more use the WLitBig field, which is written with the raw count.
            // Counts of 7 to 22 are stored minus 7 in WLit4 bits.
            if (v >= (1 << WLitBig)) throw new TooLong();  // too long for the length field
            if (v <= 6) em.Bits(v, 3);
            else
            {
                em.Bits(7, 3);
                if (v <= 22) { em.Bits(0, 1); em.Bits(v - 7, WLit4); }
                else { em.Bits(1, 1); em.Bits(v, WLitBig); }
            }
            foreach (var x in lits) em.Lit(x);
        }

        private static void EmitMatch(Emitter em, int d, int mlen)
        {
            int back = d - 1;
            if (mlen == 2) { em.Bits(0, 1); em.Bits(back, WOff2); return; }
            em.Bits(1, 1);
            if (mlen == 3) em.Bits(0, 1);
            else if (mlen == 4 || mlen == 5) { em.Bits(1, 1); em.Bits(0, 1); em.Bits(mlen - 4, 1); }
            else if (mlen >= 6 && mlen <= 9) { em.Bits(1, 1); em.Bits(1, 1); em.Bits(0, 1); em.Bits(mlen - 6, WM69); }
            else { em.Bits(1, 1); em.Bits(1, 1); em.Bits(1, 1); em.Bits(mlen, WM8); }
            // The flag bit is 1 for short offsets and 0 for wide ones, the reverse of the mlen==2
            // path.
            if (back <= 255) { em.Bits(1, 1); em.Bits(back, WOff3); }
            else { em.Bits(0, 1); em.Bits(back - 256, WWide); }
        }

        private static void EmitEof(Emitter em)
        {
            em.Bits(1, 1); em.Bits(1, 1); em.Bits(1, 1); em.Bits(1, 1); // long-match prefix
            // Length 0 can never be a real match, because mlen >= 10 here.
            em.Bits(0, WM8);                                            // length 0 marks the end
        }

        // ---- image assembly ----
        private static byte[] Build(byte[] b, int dest0, int relocDst)
        {
            int m = b.Length, relocEnd = relocDst + m - 1;
            int pages = (m + 255) / 256;

            var mem = new byte[0x10000];
            Array.Copy(Stub, 0, mem, StubLoad, Stub.Length);
            // The image always reaches at least to $096D, so the stub is complete even when the
            // packed data is empty.
            int imgEnd = Math.Max(RelocSrc + m - 1, 0x096D);

            mem[0x083D] = (byte)pages;   // page count
            mem[0x083E] = 0;
            mem[0x083F] = 0;
            mem[0x0840] = (byte)(dest0 & 0xFF); // unpacked end lo
            mem[0x0841] = (byte)(dest0 >> 8);   // unpacked end hi
            mem[0x0842] = (byte)(relocEnd & 0xFF);
            mem[0x0843] = (byte)(relocEnd >> 8);
            mem[0x0845] = 0x6E; // $096E = RelocSrc
            mem[0x0846] = 0x09;
            mem[0x0848] = (byte)(relocDst & 0xFF);
            mem[0x0849] = (byte)(relocDst >> 8);
            // The stream is stored byte-reversed, because the stub reads it from the high end
            // downward.
            for (int i = 0; i < m; i++) mem[(RelocSrc + i) & 0xFFFF] = b[m - 1 - i];

            var image = new byte[2 + (imgEnd - StubLoad + 1)];
            // The output loads at the stub address $0801.
            image[0] = 0x01; image[1] = 0x08;
            Array.Copy(mem, StubLoad, image, 2, imgEnd - StubLoad + 1);
            return image;
        }

        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private sealed class TooLong : Exception { }
    }
}
