/*
 * Packs a .prg into the Cruel Crunch layout and returns only a result that decodes back to the
 * input. The body is copied into a 64K image at its load address. Parse then walks it backwards
 * from the end into tokens, each being optional literals followed by one match. Flatten turns the
 * tokens into control bits and raw literal bytes, and EventsToBytes packs them into one byte
 * stream. Compress then tries compact layouts over several floors and tail bytes, checking each
 * with CruelCrunchDecompressor, and falls back to a floating layout.
 */
using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.CruelCrunch;

/// <summary>
/// COMPRESSOR for Cruel Crunch, the inverse of <see cref="CruelCrunchDecompressor"/> using the tables
/// of <see cref="CruelCrunchFormat"/>.
/// The body is parsed backwards into literal runs and LZ matches. These are encoded as interleaved
/// control bits and literal bytes. The result is placed either in a compact layout, which tries a range
/// of floors and tail bytes, or in a floating layout. Only a layout that decompresses back to the input
/// byte for byte is returned.
///</summary>
public static class CruelCrunchCompressor
{
    /// <summary>
    /// The largest lengths EncLitLen and EncMatchLen accept; the LitOk and MatchOk tables are sized
    /// from them.
    /// </summary>
    private const int MaxMatch   = 174, MaxLit    = 156;
    /// <summary>
    /// Distances, not offsets (EncOffset receives dist - 1): length-2 matches may reach 0x478, and
    /// longer matches may reach 0x3700.
    /// </summary>
    private const int MaxDistShort = 0x478, MaxDistLong = 0x3700;
    /// <summary>
    /// MatchOk[L] and LitOk[L] say whether length L has a code, so Parse can test lengths without
    /// building bit lists.
    /// </summary>
    private static readonly bool[] MatchOk = BuildMatchOk();
    private static readonly bool[] LitOk   = BuildLitOk();

    /// <summary>
    /// Lits are in the order Parse collected them, which is descending address. Every token ends
    /// with a match of Len bytes copied from Dist bytes higher up.
    /// </summary>
    private readonly struct Token { public readonly byte[] Lits; public readonly int Dist, Len;
        public Token(byte[] lits, int dist, int len) { Lits = lits; Dist = dist; Len = len; } }

    public static byte[] Compress(byte[] prg)
    {
        if (prg == null || prg.Length < 4) throw new ArgumentException("not a valid .prg (need load address + body).", nameof(prg));
        // start is the little-endian load address and dend is one past the last body byte; for
        // example, load $0801 with a 100-byte file gives dend $0863.
        int start    = prg[0] | (prg[1] << 8);
        int dend     = start + (prg.Length - 2);
        var mem      = new byte[0x10000];
        Array.Copy(prg, 2, mem, start, prg.Length - 2);

        var tokens   = Parse(mem, start, dend);
        var ev       = Flatten(tokens);
        var stream   = EventsToBytes(ev);

        byte[] blob = null;
        int  budget = 0;
        bool placementFits;
        // Seven floors times 256 tail bytes is 1792 attempts, so the 2048 budget bounds the
        // search.
        for (int realFloor = 0x7E9; realFloor <= 0x7EF && budget < 2048; realFloor++)
            foreach (int tail in TailByteOrder())
            {
                if (++budget > 2048) break;
                var candidate = AssembleCompact(stream, start, dend, realFloor, tail, out placementFits);
                // Whether a layout fits does not depend on the tail byte, so one misfit ends this
                // floor and the next floor is tried.
                if (!placementFits) break;
                // The first candidate that round-trips is kept as a fallback. Later candidates
                // skip this check and only compete to pass the stricter DecodeRealTerm test.
                if (blob == null)
                {
                    byte[] orig;
                    try { orig = CruelCrunchDecompressor.Decompress(candidate, false); }
                    catch { continue; }
                    if (!ByteEquals(orig, prg)) continue;
                    blob = candidate;
                }
                var d = CruelCrunchDecompressor.DecodeRealTerm(candidate, out int decLen);
                // The preferred candidate must also decode through DecodeRealTerm with decLen
                // equal to start - 1 and yield the same bytes.
                if (d != null && decLen == start - 1 && ByteEquals(d, prg))
                {
                    // Even a candidate that passes DecodeRealTerm must also round-trip through
                    // Decompress before it is returned.
                    byte[] orig;
                    try { orig = CruelCrunchDecompressor.Decompress(candidate, false); }
                    catch { continue; }
                    if (ByteEquals(orig, prg)) return candidate;
                }
            }

        if (blob != null) return blob;

        var floatCandidate = AssembleFloat(stream, start, dend, out bool floatFits);
        if (floatFits)
        {
            byte[] orig;
            try { orig = CruelCrunchDecompressor.Decompress(floatCandidate, false); }
            catch { orig = Array.Empty<byte>(); }
            if (ByteEquals(orig, prg)) return floatCandidate;
        }
        throw new NotSupportedException("CruelCrunch: input could not be packed into a round-tripping layout.");
    }

    /// <summary>
    /// Greedy backward parse: at each ptr it takes the best match if the pending literal count is
    /// encodable; otherwise it adds one more literal.
    /// </summary>
    private static List<Token> Parse(byte[] mem, int start, int dend)
    {
        var tokens = new List<Token>();

        var idx = new Dictionary<int,List<int>>();   // 16-bit pair → positions (nearest last)
        // added is the lowest position indexed so far. AddDown indexes each position d at most
        // once, and only where the pair below it (d - 1) still lies inside the body.
        int added = dend;
        void AddDown(int newHi) { for (int d = added - 1; d >= newHi; d--)
                                   if (d - 1 >= start) { int pp = (mem[d]<<8) | mem[d-1];
                                                          if (!idx.TryGetValue(pp, out var l)) { l = new List<int>(); idx[pp] = l; }
                                                          l.Add(d); } added = newHi; }

        int ptr = dend;
        var lits = new List<byte>();

        while (ptr > start)
        {
            AddDown(ptr);
            int avail = ptr - start;

            // More than 0xB0 bytes remain, so the pair-index search is used. Closer to start,
            // LongestAt checks every distance.
            if (avail > 0xB0)
            {
                var (bl, bd) = LongestStarting(ptr);
                // A match that would leave exactly one body byte is shortened to the next
                // encodable length below it. For example, ptr = start + 11 and bl = 10 gives
                // RoundMatch(9) = 9, leaving two bytes. The shortened match then needs a distance
                // of at least 2, or at least 1 when it is only 2 long.
                if (bl >= 2 && ptr - bl == start + 1)
                {
                    int eff = RoundMatch(bl - 1);
                    bl = (eff >= 2 && bd >= (eff > 2 ? 2 : 1)) ? eff : 0;
                }
                // Literals are flushed only with an encodable count; for example, with 24 pending
                // (no code) another literal is taken instead.
                if (bl >= 2 && ptr - bl >= start && (lits.Count == 0 || LitOk[lits.Count]))
                {
                    tokens.Add(new Token(lits.ToArray(), bd, bl));
                    lits.Clear();
                    ptr -= bl;
                    continue;
                }
                lits.Add(mem[ptr - 1]);
                ptr--;
                if (lits.Count > MaxLit) throw new NotSupportedException($"CruelCrunch: incompressible region near ${ptr:X4}.");
            }
            else
            {
                var (rl, rd) = LongestAt(ptr);
                if (rl >= 2 && (lits.Count == 0 || LitOk[lits.Count]))
                {
                    tokens.Add(new Token(lits.ToArray(), rd, rl));
                    lits.Clear();
                    ptr -= rl;
                    continue;
                }
                // A literal is taken only if at least one byte remains after it, so the byte at
                // start always ends up inside a match.
                if (avail >= 2 && lits.Count + 1 <= MaxLit && LitOk[lits.Count + 1])
                {
                    lits.Add(mem[ptr - 1]);
                    ptr--;
                }
                else throw new NotSupportedException(
                    $"CruelCrunch: cannot tile last {avail} bytes near ${ptr:X4}.");
            }
        }
        // Each token must end with a match, so trailing literals cannot be expressed.
        if (lits.Count != 0)
            throw new NotSupportedException("CruelCrunch: stream ends with unmatched literals.");
        return tokens;

        // ----- longest-match search -----
        int MatchRun(int baseP, int dist, int maxlen)
        {
            // Counts downward from baseP - 1 how many bytes equal those dist higher. The source
            // may overlap the bytes being matched.
            int i = 0;
            while (i < maxlen && mem[baseP - 1 - i] == mem[baseP - 1 - i + dist]) i++;
            return i;
        }

        // Usable length for a raw match run at the given distance (0 = not encodable).
        int LengthFor(int raw, int dist)
        {
            // Turns a raw run into a usable length. Distance 1 allows only length 2. Otherwise the
            // run is rounded down, for example raw 45 becomes 41, since 42 to 46 have no code.
            // Runs over 2 need dist ≤ 0x3700, and a 2-byte match needs dist ≤ 0x478.
            if (raw < 2 || dist < 1) return 0;
            if (dist == 1) return dist <= MaxDistShort ? 2 : 0;
            int bestL = RoundMatch(raw);
            if (bestL > 2 && dist <= MaxDistLong) return bestL;
            return (bestL >= 2 && dist <= MaxDistShort) ? 2 : 0;
        }

        // Best (length, dist) starting at pos, found through the pair index; capped at MaxMatch and 160 tries.
        (int len, int dist) LongestStarting(int baseP)
        {
            if (baseP - 2 < start) return (0, 0);
            int maxLen = Math.Min(MaxMatch, baseP - start);
            int startPair = (mem[baseP - 1] << 8) | mem[baseP - 2];
            int bestLen = 0, bestDist = 0, tries = 0;
            if (idx.TryGetValue(startPair, out var lst))
                for (int i = lst.Count - 1; i >= 0; i--)
                {
                    // The list is scanned from its end, where the closest positions sit, so the
                    // first distance past MaxDistLong ends the scan.
                    int dist = lst[i] - (baseP - 1);
                    if (dist > MaxDistLong) break;
                    if (dist < 1) continue;
                    int run = MatchRun(baseP, dist, maxLen);
                    int len = LengthFor(run, dist);
                    if (len > bestLen) { bestLen = len; bestDist = dist; if (bestLen >= maxLen) break; }
                    if (++tries >= 160) break;
                }
            return (bestLen, bestDist);
        }

        // Exhaustive search over every distance, used near the start of the body.
        (int len, int dist) LongestAt(int baseP)
        {
            int maxLen = Math.Min(MaxMatch, baseP - start);
            // Sources must lie between baseP and dend.
            int maxDist = Math.Min(dend - baseP, MaxDistLong);
            int bestLen = 0, bestDist = 0;
            for (int dist = 1; dist <= maxDist; dist++)
            {
                int len = LengthFor(MatchRun(baseP, dist, maxLen), dist);
                // Lengths that would run below start or leave a single byte are skipped.
                if (len < 2 || baseP - len < start || baseP - len == start + 1) continue;
                if (len > bestLen) { bestLen = len; bestDist = dist; }
            }
            return (bestLen, bestDist);
        }
    }

    /// <summary>
    /// Largest encodable match length not above L, or 0; for example, 25 becomes 24, and 44 becomes
    /// 41.
    /// </summary>
    private static int RoundMatch(int L)
    {
        while (L >= 2 && !MatchOk[L]) L--;
        return L < 2 ? 0 : L;
    }

    // ---------- stream-value emitters ----------
    private static void Bits(List<int> o, int v, int n) { for (int i = 0; i < n; i++) o.Add((v >> (n - 1 - i)) & 1); }

    /// <summary>
    /// Prefix code for literal counts. For example, L = 7 gives 0, 11, 001. The 4-bit value 11 is
    /// the escape to 7-bit counts 29 to 156, so 24 (13 + 11) has no code and returns null.
    /// </summary>
    private static List<int> EncLitLen(int L)
    {
        var s = new List<int>();
        if (L == 1) { s.Add(1); return s; }
        s.Add(0);
        if (L is 2 or 3) { Bits(s, L - 2, 2); return s; }
        if (L is 4 or 5) { Bits(s, 2, 2); Bits(s, L - 4, 1); return s; }
        Bits(s, 3, 2);
        if (L >= 6 && L <= 12) { Bits(s, L - 6, 3); return s; }
        Bits(s, 7, 3);
        if (L >= 13 && L <= 28 && L != 24) { Bits(s, L - 13, 4); return s; }
        if (L >= 29 && L <= MaxLit) { Bits(s, 11, 4); Bits(s, L - 29, 7); return s; }
        return null;
    }

    /// <summary>
    /// Prefix code for match lengths. The 5-bit values 13 and 15 are escapes, so 23 and 25 have no
    /// code, and neither do 42 to 46. For example, L = 100 gives 0, 1, 11, 01101, then 53 in 7
    /// bits.
    /// </summary>
    private static List<int> EncMatchLen(int L)
    {
        var s = new List<int>();
        if (L == 2) { s.Add(1); return s; }
        s.Add(0);
        if (L == 3) { s.Add(0); return s; }
        s.Add(1);
        if (L is 4 or 5) { Bits(s, L - 4, 2); return s; }
        if (L is 6 or 7 or 8 or 9) { Bits(s, 2, 2); Bits(s, L - 6, 2); return s; }
        Bits(s, 3, 2);
        if (L >= 10 && L <= 41 && L != 23 && L != 25) { Bits(s, L - 10, 5); return s; }
        if (L >= 47 && L <= 78) { Bits(s, 15, 5); Bits(s, L - 47, 5); return s; }
        if (L >= 79 && L <= MaxMatch) { Bits(s, 13, 5); Bits(s, L - 47, 7); return s; }
        return null;
    }

    // offset encoder: short matches use table entries 0-7, longer matches entries 8-15 (then entry 16)
    private static List<int> EncOffset(int offset, bool shortMatch)
    {
        byte[] lowBase  = CruelCrunchFormat.LowBase;
        byte[] highBase = CruelCrunchFormat.HighBase;
        byte[] extra    = CruelCrunchFormat.Extra;
        // Length-2 matches choose among entries 0 to 7, longer ones among 8 to 15. Only the index
        // relative to fromAt is written, in 3 bits.
        int fromAt   = shortMatch ? 0 : 8, toAt = shortMatch ? 8 : 16;
        for (int i = fromAt; i < toAt; i++)
        {
            int bb = (highBase[i] << 8) | lowBase[i];
            int span = 1 << extra[i];
            if (offset < bb || offset >= bb + span) continue;
            // These steps redo the decoder's 8-bit add with carry, adding x to the entry's low and
            // high base bytes, to get the resulting high byte.
            int x = offset - bb;
            int lo = (x & 0xFF) + lowBase[i];
            int hiAdd = (x >> 8) & 0xFF;
            int newHi = (hiAdd + highBase[i] + (lo >> 8)) & 0xFF;
            // a long-match encoding must not decode to the 16-bit value $0000
            if (newHi != 0 || shortMatch || (lo & 0xFF) != 0) { var r2 = new List<int>(); Bits(r2, i - fromAt, 3); Bits(r2, x, extra[i]); return r2; }
        }
        // Entry 16, based at 0x1700, is written as entry 8's code with all its extra bits zero,
        // followed by extra[16] bits.
        if (!shortMatch)
        {
            const int bb2 = 0x1700;
            int span = 1 << extra[16];
            if (offset >= bb2 && offset < bb2 + span) { var r2 = new List<int>(); Bits(r2, 0, 3); Bits(r2, 0, extra[8]); Bits(r2, offset - bb2, extra[16]); return r2; }
        }
        return null;
    }

    // Tokens → stream of control bits and literal bytes.
    private static List<Ev> Flatten(List<Token> tokens)
    {
        // For each token: flag 1, the literal count and the literal bytes, or flag 0 when there
        // are no literals; then the match length and the offset Dist - 1.
        var ev = new List<Ev>();
        void B(int v) { ev.Add(new Ev { Bit = true, Val = v }); }
        foreach (var t in tokens)
        {
            if (t.Lits.Length != 0)
            {
                B(1);
                foreach (int v in EncLitLen(t.Lits.Length) ?? throw new NotSupportedException("bad literal length")) B(v);
                foreach (byte x in t.Lits) ev.Add(new Ev { Bit = false, Val = x });
            }
            else B(0);
            bool shortMatch = t.Len == 2;
            foreach (int v in EncMatchLen(t.Len) ?? throw new NotSupportedException("bad match length")) B(v);
            foreach (int v in EncOffset(t.Dist - 1, shortMatch) ?? throw new NotSupportedException("offset not encodable")) B(v);
        }
        return ev;
    }

    private static byte[] EventsToBytes(List<Ev> ev)
    {
        // Each control byte is opened where the next bit first needs one, and later literals are
        // appended after it. Bits fill from the top down. For example, bits 1, 0, 1 and then
        // literal $41 give A0 41, and unused bits stay zero.
        var o = new List<byte>();
        int bufIdx = -1, bufUsed = 0;
        foreach (var e in ev)
        {
            if (e.Bit)
            {
                if (bufUsed == 0) { o.Add(0); bufIdx = o.Count - 1; bufUsed = 8; }
                o[bufIdx] = (byte)(o[bufIdx] | (((e.Val & 1) << (7 - (8 - bufUsed)))));
                bufUsed--;
            }
            else o.Add((byte)(e.Val & 0xFF));
        }
        return o.ToArray();
    }

    // tail byte order: $C0..$FF then $00..$BF
    private static IEnumerable<int> TailByteOrder()
    {
        for (int v = 0xC0; v <= 0xFF; v++) yield return v;
        for (int v = 0x00; v <= 0xBF; v++) yield return v;
    }

    private static byte[] AssembleCompact(byte[] stream, int start, int dend, int realFloor, int tailByte, out bool ok)
    {
        ok = false;
        int slen = stream.Length;
        int loaderEndp = CruelCrunchFormat.BasicStart + CruelCrunchFormat.Loader.Length;
        // clean is the number of bytes from realFloor up to $820, for example 52 for $7EC. It must
        // be at least 32 and smaller than the stream length.
        int clean = 0x820 - realFloor;
        if (clean < 32 || slen - clean < 1) return null;

        var code2 = (byte[])CruelCrunchFormat.Code2Ref.Clone();

        // hiA is the highest address of the part of the stream stored reversed after the loader.
        int hiA = loaderEndp + (slen - clean) - 1;

        // the last stream bytes go into the code2 block, followed by the tail byte
        int hiCC = hiA;
        for (int k = realFloor; k < 0x820; k++)
            code2[k - CruelCrunchFormat.Code2Addr] = stream[hiCC - k];
        code2[realFloor - 1 - CruelCrunchFormat.Code2Addr] = (byte)tailByte;

        // The code2 page follows the stream, and the cb block page follows code2. top is the file
        // end and must not pass $10000.
        int hiCB = hiCC + 1;
        int hiCD = hiCB + 256;
        int top  = hiCD + 256;
        if (top > 0x10000) return null;

        var img = BuildImage(stream, dend, slen, clean, hiA, hiCC, hiCD, hiCB, code2);

        ok = true;
        return ToPrg(img, top);
    }

    private static byte[] AssembleFloat(byte[] stream, int start, int dend, out bool ok)
    {
        ok = false;
        int slen = stream.Length;
        // With clean 0, the whole stream sits reversed below total, above both the loader and
        // dend. For example, with dend $2000 and slen $500 (loader ending lower), total is $2500
        // and top is $2701.
        int total = Math.Max(CruelCrunchFormat.BasicStart + CruelCrunchFormat.Loader.Length, dend + 1) + slen - 1;
        int hiCC = total;
        int hiCB = total + 1;
        int hiCD = hiCB + 256;
        int top  = hiCD + 256;
        if (top > 0x10000) return null;

        var code2 = (byte[])CruelCrunchFormat.Code2Ref.Clone();

        var img = BuildImage(stream, dend, slen, 0, total, hiCC, hiCD, hiCB, code2);
        ok = true;
        return ToPrg(img, top);
    }

    // Shared memory image for either layout.
    private static byte[] BuildImage(byte[] stream, int dend, int slen, int clean, int hiA, int hiCC, int hiCD, int hiCB, byte[] code2)
    {
        var code1 = (byte[])CruelCrunchFormat.Code1Ref.Clone();
        // code1 bytes 1 and 2 receive hiCB, little-endian.
        code1[1] = (byte)(hiCB & 0xFF); code1[2] = (byte)(hiCB >> 8);

        var cb = BuildCbBlock(code1, 0x00, 0xFF, dend & 0xFF, dend >> 8, hiCC & 0xFF, hiCC >> 8);

        var img = new byte[65536];
        Array.Copy(CruelCrunchFormat.Loader, 0, img, CruelCrunchFormat.BasicStart, CruelCrunchFormat.Loader.Length);

        // Stores hiCD at $815 and $816, the reversed stream below hiA, code2 at hiCB and the cb
        // block at hiCD.
        img[0x815] = (byte)(hiCD & 0xFF); img[0x816] = (byte)(hiCD >> 8);
        for (int i = 0; i < slen - clean; i++) img[hiA - i] = stream[i];
        Array.Copy(code2, 0, img, hiCB, 256);
        Array.Copy(cb, 0, img, hiCD, 256);
        return img;
    }

    private static byte[] ToPrg(byte[] img, int fileEnd)
    {
        // The file always loads at $0801 and runs from BasicStart up to fileEnd.
        var o = new byte[2 + (fileEnd - CruelCrunchFormat.BasicStart)];
        o[0] = 0x01; o[1] = 0x08;
        Array.Copy(img, CruelCrunchFormat.BasicStart, o, 2, fileEnd - CruelCrunchFormat.BasicStart);
        return o;
    }

    // The 256-byte block: offset tables, six parameter bytes, then the code1 routine.
    private static byte[] BuildCbBlock(byte[] code1, int fa, int fb, int fc, int fd, int fe, int ff)
    {
        var cb = new byte[256];
        byte[] low = CruelCrunchFormat.LowBase, high = CruelCrunchFormat.HighBase, ext = CruelCrunchFormat.Extra;
        // Three 17-entry tables go at offsets 0, HighAt and ExtraAt; the six parameters go at 47
        // to 52.
        for (int i = 0; i < 17; i++) cb[0  + i] = low[i];
        for (int i = 0; i < 17; i++) cb[CruelCrunchFormat.HighAt + i] = high[i];
        for (int i = 0; i < 17; i++) cb[CruelCrunchFormat.ExtraAt + i] = ext[i];
        cb[47] = (byte)fa; cb[48] = (byte)fb; cb[49] = (byte)fc; cb[50] = (byte)fd; cb[51] = (byte)fe; cb[52] = (byte)ff;
        Array.Copy(code1, 0, cb, CruelCrunchFormat.Code1At, code1.Length);
        return cb;
    }

    private static bool[] BuildMatchOk()
    {
        var ok = new bool[MaxMatch+1];
        for (int L = 2; L <= MaxMatch; L++) ok[L] = EncMatchLen(L) != null;
        return ok;
    }
    private static bool[] BuildLitOk()
    {
        var ok = new bool[MaxLit+1];
        for (int L = 1; L <= MaxLit; L++) ok[L] = EncLitLen(L) != null;
        return ok;
    }
    private static bool ByteEquals(byte[] a, byte[] b)
    {
        // A null argument counts as a mismatch, so a null decode result never passes.
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Bit true means Val is a control bit; false means Val is a literal byte.
    /// </summary>
    private struct Ev { public bool Bit; public int Val; }
}
