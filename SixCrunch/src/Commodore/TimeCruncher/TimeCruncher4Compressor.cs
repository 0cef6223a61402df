/*
 * Packs a .prg that loads at $0801 into a self-decrunching file. Compress parses the image
 * backwards into literal and match tokens, EmitTokens turns them into a bitstream through Emitter,
 * and Pack interleaves bit bytes with raw literal bytes. Build places a fixed stub at $0801,
 * patches addresses into it and appends the packed stream reversed at $09BA. Compress tries each
 * relocation destination in turn and returns the first build that TimeCruncher4Decompressor
 * restores to the exact input, throwing when none does.
 */
using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.TimeCruncher
{
    // Time Cruncher v4.0 encoder. A fixed decrunch stub is followed by the
    // packed stream, which is stored reversed. Several relocation addresses are
    // tried, and the first whose result decompresses back to the input is used.
    // The output always inflates to $0801.
    public static class TimeCruncher4Compressor
    {
        const int OutputStart = 0x0801;
        const int RelocSrc = 0x09BA;
        const int BigLit = 10;             // 3-bit escape then 10-bit length
        /// <summary>
        /// Offsets 32-287 are stored minus CaBase in 8 bits, since 32 + 255 = 287.
        /// </summary>
        const int CaBits = 8, CaBase = 32;
        /// <summary>
        /// Offsets up to 31 fit in CbBits; 288-4383 are stored minus CcBase in 12 bits (288 + 4095
        /// = 4383), the same limit Parse enforces.
        /// </summary>
        const int CbBits = 5, CcBits = 12, CcBase = 288;
        /// <summary>
        /// Decoded once into Stub, which Build copies unchanged to $0801 before patching.
        /// </summary>
        private const string StubB64 =
            "CwjXB54yMDYxAAAAeO4w0OYBogC9Mwid+gDgqLAGvSUJnTQD6NDtqWiFLakchS5MrQMR4GgcYRcgd" +
            "wOQTCB3A7AEqQHQLiA0A8kD8AUYaQLQIiA0A8kD8AUYaQXQFuggNAPJB/AFGGkI0AmiCiA0A6SnhKmFqKX+h" +
            "fel/4X4IHwDpfeF/qX4hf8gdwOwOSB3A7AHogYgNAMQDKIJIDQDGGlAkALmp6AChKiFpqX8GGWmhfel/WWnh" +
            "fil99ACxvjG9yCHA0wAASB3A7A2qQOFqCB3A7AaogipIKAAhQKEAyA0AxhlAoWmpadlA4WnkL0gdwOwBqkAog" +
            "XQ36kgoAGiDNDZIHcDsAkgdwOpAGkE0L4gdwOwCCA0AxhpBtCxogggNAPQqqkAhacG+/AJKianytD2ogJgoDws" +
            "oHuMZANIoACx/qT+0ALG/8b+wOfwCDgqhftoTDwDpP/AB9DyqTeFAVjOMNBMAQgG+/DNYKX3OOWohfewAsb4pK" +
            "jwGKX8OOWohfywAsb9sfeIkfyY0PjEqdABYLH3xv3G+MapEOu9ugmd6Afo0PfurwPusgPG+tDthqnKmqICTAAB";
        // v4.0 decrunch stub + decoder.
        private static readonly byte[] Stub = Convert.FromBase64String(StubB64);

        public static byte[] Compress(byte[] prg)
        {
            if (prg == null || prg.Length < 3)
                throw new ArgumentException("not a valid .prg (need load address + at least one byte).", nameof(prg));
            int loadAddr = prg[0] | (prg[1] << 8);
            if (loadAddr != OutputStart)
                throw new NotSupportedException(
                    $"Time Cruncher v4.0 inflates to $0801; input loads at ${loadAddr:X4}.");

            int imgLen = prg.Length - 2;
            var img = new byte[imgLen];
            Array.Copy(prg, 2, img, 0, imgLen);

            // Example: a 1000-byte image gives dest0 = $0BE9.
            int dest0 = OutputStart + imgLen; // waterline: origin + image length
            var toks = Parse(img);
            var em = new Emitter();
            EmitTokens(em, toks);
            var packed = em.Pack();
            // Candidates run from the highest address to the lowest; each is built and
            // round-tripped, so only a file whose decompression matches the input byte for byte is
            // returned.
            foreach (int relocDst in new[] { 0x07E8, 0x0500, 0x0400, 0x0300, 0x0220 })
            {
                var reversed = Build(packed, dest0, relocDst);
                if (Equal(TimeCruncher4Decompressor.Decompress(reversed), prg))
                    return reversed;
            }
            throw new NotSupportedException(
                "input does not compress enough for Time Cruncher v4.0's in-place layout (packed exceeds the read-ahead margin).");
        }

        // ------------------------------------------------------------------
        // Greedy LZ parse from the end of the image backwards over 2-byte
        // hash chains; take the longest match.
        // ------------------------------------------------------------------
        private enum K { Lit, Match }
        /// <summary>
        /// A holds the literal byte, or a match's distance; B holds a match's length.
        /// </summary>
        private readonly struct Tok { public readonly K Kind; public readonly int A, B;
            public Tok(K k, int a, int b) { Kind = k; A = a; B = b; } }

        /// <summary>
        /// Indexes every 2-byte pair by its ascending start positions, then walks d from the last
        /// byte down to 0. A match covers t[d-len+1..d] and copies bytes further up the image, and
        /// d then drops by len.
        /// </summary>
        private static List<Tok> Parse(byte[] t)
        {
            int n = t.Length;
            var heads = new Dictionary<int, List<int>>();
            for (int i = 0; i < n - 1; i++)
            {
                int key = t[i] | (t[i + 1] << 8);
                if (!heads.TryGetValue(key, out var h)) heads[key] = h = new List<int>();
                h.Add(i);
            }
            var toks = new List<Tok>();
            int d = n - 1;
            while (d >= 0)
            {
                int bestLen = 0, bestDist = 0;
                // Needs d >= 1 because the pair includes t[d-1]; at d = 0 a literal is always
                // emitted.
                if (d >= 1 && heads.TryGetValue(t[d - 1] | (t[d] << 8), out var h0))
                {
                    // LowerBound skips positions below d, leaving candidates in order of growing
                    // distance; at most 512 are examined.
                    int it = LowerBound(h0, d);
                    for (int steps = 0; it < h0.Count && steps < 512; it++, steps++)
                    {
                        // A pair starting at p matches when t[p] = t[d-1] and t[p+1] = t[d], so
                        // dist = p + 1 - d; for example, d = 100 and p = 104 give dist 5.
                        int dist = h0[it] + 1 - d;
                        if (dist < 2 || d + dist > n - 1) continue;
                        int len = 2;
                        while (d - len >= 0 && d - len + dist <= n - 1 && t[d - len] == t[d - len + dist] && len < 255)
                            len++;
                        // Rejects sources that overlap the bytes they replace; off is the gap
                        // between them, so dist 5 with len 3 gives off 2.
                        if (dist < len) continue;
                        int off = dist - len;
                        if (len == 2 && off > 575) continue;          // short match offset limit
                        if (len >= 3 && off > 4383) continue;        // long match offset limit
                        // Strict > keeps the nearest candidate among those of equal length.
                        if (len > bestLen) { bestLen = len; bestDist = dist; }
                    }
                }
                if (bestLen >= 2)
                {
                    toks.Add(new Tok(K.Match, bestDist, bestLen));
                    d -= bestLen;
                }
                else
                {
                    toks.Add(new Tok(K.Lit, t[d], 0));
                    d--;
                }
            }
            return toks;
        }
        private static int LowerBound(List<int> s, int v)
        {
            int lo = 0, hi = s.Count;
            while (lo < hi) { int m = (lo + hi) >> 1; if (s[m] < v) lo = m + 1; else hi = m; }
            return lo; // first index >= v
        }
        /// <summary>
        /// Groups consecutive literal tokens into one run. Each match is preceded by that run or,
        /// when there is none, by a single 0 flag, and the stream ends with a run or a 0 flag
        /// followed by the end marker.
        /// </summary>
        private static void EmitTokens(Emitter em, List<Tok> toks)
        {
            int i = 0, n = toks.Count;
            while (i < n)
            {
                var lits = new List<byte>();
                while (i < n && toks[i].Kind == K.Lit) lits.Add((byte)toks[i++].A);
                if (i >= n) { if (lits.Count > 0) EmitLiteral(em, lits); else em.Bits(0, 1); EmitEof(em); return; }
                var m = toks[i++];
                if (lits.Count > 0) EmitLiteral(em, lits);
                else em.Bits(0, 1);
                EmitMatch(em, m.A, m.B);
            }
            em.Bits(0, 1); EmitEof(em);
        }
        private static void EmitLiteral(Emitter em, List<byte> lits)
        {
            // After the 1 flag, 0 means one byte; 1 plus 2 bits gives 2-4, with value 3 escaping
            // to 2 more bits for 5-7, then 3 bits for 8-14, where 7 escapes to a BigLit length.
            // Example: six bytes emit 1, 1, 11, 01.
            int l = lits.Count;
            em.Bits(1, 1);
            if (l == 1) em.Bits(0, 1);
            else
            {
                em.Bits(1, 1);
                if (l <= 4) em.Bits(l - 2, 2);
                else
                {
                    em.Bits(3, 2);
                    if (l <= 7) em.Bits(l - 5, 2);
                    else
                    {
                        em.Bits(3, 2);
                        if (l <= 14) em.Bits(l - 8, 3);
                        else { em.Bits(7, 3); em.Bits(l, BigLit); }
                    }
                }
            }
            // Literal bytes are queued whole, so Pack stores them as plain bytes between bit
            // bytes.
            foreach (byte b in lits) em.Lit(b);
        }
        private static void EmitMatch(Emitter em, int d, int mlen)
        {
            // Parse's offset and length limits keep rem and mlen inside every field below.
            int rem = d - mlen;   // stored offset
            if (mlen == 2)
            {
                em.Bits(0, 1);                      // short match
                if (rem <= 63) { em.Bits(0, 1); em.Bits(rem, 6); }   // 6-bit offset
                else { em.Bits(1, 1); em.Bits(rem - 64, 9); }        // 9-bit offset
                return;
            }
            // After the 1 flag, the length code is 0 for 3, 10x for 4 or 5, 110xx for 6-9, and 111
            // plus 8 bits holding lengths 10-255 directly.
            em.Bits(1, 1);
            if (mlen == 3) em.Bits(0, 1);
            else if (mlen == 4 || mlen == 5) { em.Bits(1, 1); em.Bits(0, 1); em.Bits(mlen - 4, 1); }
            else if (mlen >= 6 && mlen <= 9) { em.Bits(1, 1); em.Bits(1, 1); em.Bits(0, 1); em.Bits(mlen - 6, 2); }
            else { em.Bits(1, 1); em.Bits(1, 1); em.Bits(1, 1); em.Bits(mlen, 8); }  // >=10: 8-bit length
            // The offset selector is 10 plus 5 bits for 0-31, 0 plus 8 bits for 32-287, and 11
            // plus 12 bits for 288-4383; for example, rem 40 emits 0 then 00001000.
            if (rem <= 31) { em.Bits(1, 1); em.Bits(0, 1); em.Bits(rem, CbBits); }
            else if (rem <= 287) { em.Bits(0, 1); em.Bits(rem - CaBase, CaBits); }
            else { em.Bits(1, 1); em.Bits(1, 1); em.Bits(rem - CcBase, CcBits); }
        }
        private static void EmitEof(Emitter em)
        {
            // The end marker is a long-length match whose length is zero; like any match, it
            // follows a literal run or a 0 flag.
            em.Bits(1, 1); em.Bits(1, 1); em.Bits(1, 1); em.Bits(1, 1); em.Bits(0, 8);
        }

        // ------------------------------------------------------------------
        // Build the packed file: stub at $0801, decoder variables patched in,
        // packed stream stored reversed at RelocSrc.
        // ------------------------------------------------------------------
        private static byte[] Build(byte[] raw, int dest0, int relocDst)
        {
            // imgLen here is the packed stream length; relocEnd is the last byte of that stream
            // once it is moved to relocDst.
            int imgLen = raw.Length;
            int relocEnd = relocDst + imgLen - 1;
            var m = new byte[0x10000];

            Array.Copy(Stub, 0, m, OutputStart, Stub.Length);
            // Rounds up, so 300 packed bytes give 2 pages.
            int pages = (imgLen + 255) / 256;
            m[2099] = (byte)pages; m[2100] = 0x80;
            m[2101] = (byte)(dest0 & 0xFF); m[2102] = (byte)(dest0 >> 8);
            m[2103] = (byte)(relocEnd & 0xFF); m[2104] = (byte)(relocEnd >> 8);
            // Stores RelocSrc ($09BA) little-endian.
            m[2463] = 0xBA; m[2464] = 0x09;
            m[2466] = (byte)(relocDst & 0xFF); m[2467] = (byte)(relocDst >> 8);
            // The decruncher stops when it would read below relocDst, and the stub sets BASIC's
            // end of program ($2D/$2E) to dest0.
            m[2380] = (byte)(relocDst - 1); m[2394] = (byte)((relocDst - 1) >> 8);
            m[2089] = (byte)(dest0 & 0xFF); m[2093] = (byte)(dest0 >> 8);

            // The last packed byte lands at RelocSrc and the first at RelocSrc + imgLen - 1.
            for (int i = 0; i < imgLen; i++) m[(RelocSrc + i) & 0xFFFF] = raw[imgLen - 1 - i];

            // The saved range always reaches at least $099E, even when the stream is short.
            int end = Math.Max(RelocSrc + imgLen - 1, 0x099E);
            var res = new byte[2 + (end - OutputStart + 1)];
            res[0] = 0x01; res[1] = 0x08;
            Array.Copy(m, OutputStart, res, 2, end - OutputStart + 1);
            return res;
        }

        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // ------------------------------------------------------------------
        // Write-side bit buffer: bits are packed MSB-first into bit bytes that
        // are allocated when needed; literal bytes keep their place in the
        // stream.
        // ------------------------------------------------------------------
        private sealed class Emitter
        {
            /// <summary>
            /// Parallel lists: each entry is either a bit field of width _w or a literal byte
            /// marked by width -1.
            /// </summary>
            private readonly List<int> _val = new List<int>(), _w = new List<int>();
            public void Bits(int v, int w) { _val.Add(v); _w.Add(w); }
            public void Lit(byte b) { _val.Add(b); _w.Add(-1); }
            public byte[] Pack()
            {
                var bytes = new List<byte>();
                var store = new List<int>(); // bit-byte value, or -1 for a literal byte
                List<int> cap = new List<int>(), wrote = new List<int>();
                int cur = -1;
                // A new bit byte is appended at the current end of the byte list, so it sits
                // before any literal bytes queued after it while later bits keep filling it.
                // Example: 3 bits, one literal, then 2 bits give [bit byte holding 5 bits,
                // literal].
                int NewBB() { bytes.Add(0); store.Add(0); cap.Add(8); wrote.Add(0); return bytes.Count - 1; }
                void WBit(int bit)
                {
                    if (cur < 0 || wrote[cur] == cap[cur]) cur = NewBB();
                    // MSB-first: the first bit written to a byte lands in bit 7.
                    int shift = 7 - wrote[cur];
                    if (bit != 0) store[cur] |= (1 << shift);
                    wrote[cur]++;
                }
                for (int i = 0; i < _w.Count; i++)
                {
                    if (_w[i] > 0)
                        for (int b = _w[i] - 1; b >= 0; b--) WBit((_val[i] >> b) & 1);
                    else
                    {
                        bytes.Add((byte)_val[i]); store.Add(-1); cap.Add(0); wrote.Add(0);
                    }
                }
                var out1 = new byte[bytes.Count];
                for (int i = 0; i < bytes.Count; i++)
                    out1[i] = store[i] == -1 ? bytes[i] : (byte)(store[i] & 0xFF);
                return out1;
            }
        }
    }
}
