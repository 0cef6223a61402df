using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.Exploding;

/// <summary>
/// Knowledge of the Exploding family format: where the depacker code lives, the bit-reader
/// state it keeps in zero page, and where the stream and its seeds are found.
///
/// Everything here is re-derived from the files themselves rather than hard-coded per
/// release. The program is entered through a stub that copies the depacker to where
/// it runs and then JMPs to it.
/// </summary>
static class ExplodingFormat
{
    /// <summary>The recurring tail of the decode loop: <c>lda $F6 / beq +3 / lda ($F9),y / rts</c>.</summary>
    static readonly byte[] Core = { 0xA5, 0xF6, 0xF0, 0x03, 0xB1, 0xF9, 0x60 };

    /// <summary>
    /// Probes the program; null if it is not an Exploding image.
    /// </summary>
    internal static ExplodingParams? Probe(byte[] prg)
    {
        // Anything shorter than 64 bytes, or null, is not probed; the first two bytes are the
        // little-endian load address.
        if (prg is null || prg.Length < 64) return null;
        int load = prg[0] | (prg[1] << 8);
        int len = prg.Length - 2;
        // Clamp so the copy never runs past $FFFF; e.g. load $F000 with $2000 data bytes keeps
        // only $1000 of them.
        if (load + len > 0x10000) len = 0x10000 - load;
        if (len <= 0) return null;

        var mem = new byte[0x10000];
        Buffer.BlockCopy(prg, 2, mem, load, len);

        var regions = new List<(int start, int end)>();
        if (!Relocate(prg, load, len, mem, regions, out int entry)) return null;

        int depacker = -1;
        foreach (var r in regions)
        {
            // The limit bounds the start position, widened by Core.Length so a hit near a region's
            // end is still found, and capped at 64K.
            int hit = Find(mem, r.start, Math.Min(0x10000, r.end + Core.Length), Core);
            if (hit >= 0) { depacker = hit; break; }
        }
        if (depacker < 0) return null;

        // the decode code lives in the regions the stub copied, so those bound the decoder.
        int winLo = int.MaxValue, winHi = 0;
        foreach (var r in regions)
        {
            winLo = Math.Min(winLo, r.start);
            winHi = Math.Max(winHi, r.end);
        }

        var p = new ExplodingParams
        {
            Image = mem,
            Core = depacker,
            DepackerBase = entry,
        };

        int at = depacker + Core.Length;              // past the Core sequence
        // The tail checked below spans 17 bytes, so 18 must fit inside the 64K image.
        if (at + 18 > 0x10000) return null;
        // Expected tail shape: lda abs / pha / lda abs / bne / dec abs / dec abs / pla / rts.
        if (mem[at] != 0xAD || mem[at + 3] != 0x48 || mem[at + 4] != 0xAD || mem[at + 7] != 0xD0 ||
            mem[at + 9] != 0xCE || mem[at + 12] != 0xCE || mem[at + 15] != 0x68 || mem[at + 16] != 0x60)
            return null;
        // The second lda and the first dec must address the operand bytes of the first lda, so
        // that operand is the stream pointer the code steps in place; its start value is
        // StreamTop.
        if ((mem[at + 5] | (mem[at + 6] << 8)) != at + 1 || (mem[at + 10] | (mem[at + 11] << 8)) != at + 2)
            return null;
        p.StreamTop = mem[at + 1] | (mem[at + 2] << 8);

        // the nibble table: ldx $F6 / lda table,x
        int t = Find(mem, winLo, winHi, new byte[] { 0xA6, 0xF6, 0xBD });
        if (t < 0) return null;
        int tbl = mem[t + 3] | (mem[t + 4] << 8);
        // The table has 8 entries and must lie wholly inside the image.
        if (tbl + 8 > 0x10000) return null;
        p.Table = new byte[8];
        Array.Copy(mem, tbl, p.Table, 0, 8);

        if (!Seeds(prg, load, len, mem, winLo, winHi, p)) return null;

        // the relocation loop: ldx #0 / lda src,x / sta dest,x / inx / bne
        int relocLoop = Find(mem, winLo, winHi, new byte[] { 0xA2, 0x00, 0xBD });
        while (relocLoop >= 0)
        {
            // F7 branches 9 bytes back from the end of the bne, i.e. to the lda at relocLoop+2, which
            // makes this a one-page copy loop.
            if (mem[relocLoop + 5] == 0x9D && mem[relocLoop + 8] == 0xE8 && mem[relocLoop + 9] == 0xD0 && mem[relocLoop + 10] == 0xF7)
            {
                p.RelocSource = mem[relocLoop + 3] | (mem[relocLoop + 4] << 8);
                p.RelocDest = mem[relocLoop + 6] | (mem[relocLoop + 7] << 8);
                break;
            }
            relocLoop = Find(mem, relocLoop + 1, winHi, new byte[] { 0xA2, 0x00, 0xBD });
        }
        if (relocLoop < 0) return null;

        // the first JMP after the relocation loop gives the run address; without one it is the relocation target.
        int jmp = Find(mem, relocLoop + 11, Math.Min(winHi + 16, 0xFFFD), new byte[] { 0x4C });
        p.RunAddress = jmp >= 0 ? mem[jmp + 1] | (mem[jmp + 2] << 8) : p.RelocDest;
        return p;
    }

    /// <summary>
    /// The entry stub: ldy #0 (or ldx #0), then pairs of lda src,y / sta dest,y, then iny / bne
    /// and a JMP into one of the copied pages. Stubs of another shape are tried by
    /// <see cref="PatchedStub"/>.
    /// </summary>
    static bool Relocate(byte[] prg, int load, int len, byte[] mem, List<(int start, int end)> regions, out int entry)
    {
        entry = 0;
        // Offsets start at 2, past the load address, and need 12 bytes for the smallest stub.
        for (int o = 2; o + 12 <= prg.Length; o++)
        {
            // A0 00 is ldy #0 and A2 00 is ldx #0; the load and store opcodes chosen below must
            // use the same index register.
            bool y = prg[o] == 0xA0 && prg[o + 1] == 0;
            bool x = prg[o] == 0xA2 && prg[o + 1] == 0;
            if (!y && !x) continue;
            byte ld = y ? (byte)0xB9 : (byte)0xBD;
            byte st = y ? (byte)0x99 : (byte)0x9D;
            byte step = y ? (byte)0xC8 : (byte)0xE8;   // iny, inx

            var pairs = new List<(int src, int dest)>();
            int i = o + 2;
            // Each pair is 6 bytes: a 3-byte indexed lda followed by a 3-byte indexed sta.
            while (i + 6 <= prg.Length && prg[i] == ld && prg[i + 3] == st)
            {
                pairs.Add((prg[i + 1] | (prg[i + 2] << 8), prg[i + 4] | (prg[i + 5] << 8)));
                i += 6;
            }
            if (pairs.Count == 0 || i + 2 > prg.Length || prg[i] != step || prg[i + 1] != 0xD0) continue;

            bool inRange = true;
            // Every source page must start within the loaded bytes, or the copy would not come
            // from the file.
            foreach (var (s, d) in pairs) inRange &= s >= load && s < load + len;
            if (!inRange) continue;

            // a JMP into one of the copied pages: the first one found after the loop is the entry
            int target = -1;
            // The JMP is looked for within 32 bytes after the bne operand; k stops early enough
            // for both operand bytes to exist.
            for (int k = i + 3; k < Math.Min(i + 35, prg.Length - 2); k++)
            {
                if (prg[k] != 0x4C) continue;
                int addr = prg[k + 1] | (prg[k + 2] << 8);
                foreach (var (s, d) in pairs)
                    if (addr >= d && addr < d + 256) { target = addr; break; }
                if (target >= 0) break;
            }
            if (target < 0) continue;

            foreach (var (s, d) in pairs)
            {
                // Pairs are applied in stub order and read from mem, so a later pair sees pages
                // placed by an earlier one; addresses wrap at 64K.
                for (int k = 0; k < 256; k++)
                    mem[(d + k) & 0xFFFF] = mem[(s + k) & 0xFFFF];
                regions.Add((d, d + 256));
            }
            entry = target;
            return true;
        }
        // Reached only when no ldy/ldx copy stub of this shape was found.
        return PatchedStub(prg, load, len, mem, regions, ref entry);
    }

    /// <summary>
    /// A stub whose depacker is already in the file: the Core sequence is followed by an
    /// absolute load whose address gives the relocation delta, and a JMP near the start of
    /// the file into the relocated code marks the entry. 512 bytes are copied from there.
    /// </summary>
    static bool PatchedStub(byte[] prg, int load, int len, byte[] mem, List<(int start, int end)> regions, ref int entry)
    {
        for (int o = 2; o + Core.Length + 18 <= prg.Length; o++)
        {
            // Only a Core starting exactly at o counts, not one found later in the scanned span.
            if (Find(prg, o, o + 1 + Core.Length, Core) != o) continue;
            int at = o + Core.Length;
            if (prg[at] != 0xAD || prg[at + 4] != 0xAD) continue;
            // The second lda's operand names the relocated address of the first lda's operand
            // byte, so minus 1 is the relocated lda; e.g. load $0801, at $3E (file address
            // $083D), operand $C03E gives delta $C03D − $083D = $B800.
            int delta = (prg[at + 5] | (prg[at + 6] << 8)) - 1 - (load + at - 2);
            // dest is the relocated address of Core.
            int dest = load + o - 2 + delta;
            // the JMP that runs the copied code — at most 512 bytes below the relocated Core
            for (int k = 2; k + 3 <= Math.Min(prg.Length, 130); k++)
            {
                if (prg[k] != 0x4C) continue;
                int to = prg[k + 1] | (prg[k + 2] << 8);
                // Core must fall inside the 512 bytes starting at the jump target.
                if (to > dest || dest >= to + 0x200) continue;
                // Inverse of the delta mapping: relocated address back to file offset.
                int fileAt = to - delta - load + 2;
                if (fileAt < 2 || fileAt + 0x200 > prg.Length) continue;
                for (int n = 0; n < 0x200; n++) mem[(to + n) & 0xFFFF] = prg[fileAt + n];
                regions.Add((to, to + 0x200));
                entry = to;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The five seed bytes for $FB–$FF: the bit buffer, the output top and the remaining
    /// count — either copied by the depacker (class 1) or by the stub.
    /// </summary>
    static bool Seeds(byte[] prg, int load, int len, byte[] mem, int winLo, int winHi, ExplodingParams p)
    {
        // class 1: ldx #n / lda seed,x / sta $FB,x / dex / bpl
        for (int o = winLo; o + 10 <= winHi; o++)
        {
            // Shape ldx #n / lda abs,x / sta $FB,x / dex / bpl; F8 branches back to the lda.
            if (mem[o] != 0xA2 || mem[o + 2] != 0xBD || mem[o + 5] != 0x95 || mem[o + 6] != 0xFB ||
                mem[o + 7] != 0xCA || mem[o + 8] != 0x10 || mem[o + 9] != 0xF8) continue;
            int s = mem[o + 3] | (mem[o + 4] << 8);
            // n must be at least 4 so the loop stores $FB through $FF, and the five source bytes
            // must lie inside 64K.
            if (mem[o + 1] < 4 || s + 5 > 0x10000) return false;
            p.SeedSource = ExplodingSeedSource.Depacker;
            // Layout at $FB: bit buffer, then little-endian output top and remaining count.
            p.BitBuffer = mem[s];
            p.OutputTop = mem[s + 1] | (mem[s + 2] << 8);
            p.Remaining = mem[s + 3] | (mem[s + 4] << 8);
            return true;
        }
        // stubs: ldy #n / lda file,y / sta $00xx,y / dey / bne
        for (int o = 2; o + 11 <= prg.Length; o++)
        {
            // The sta has high byte 00, so it stores to zero page; dey/bne runs y from n down to
            // 1, so offsets cpy+1 through cpy+n are written.
            if (prg[o] != 0xA0 || prg[o + 2] != 0xB9 || prg[o + 5] != 0x99 || prg[o + 7] != 0x00 ||
                prg[o + 8] != 0x88 || prg[o + 9] != 0xD0 || prg[o + 10] != 0xF7) continue;
            int n = prg[o + 1], cpy = prg[o + 6];
            int sourceAddr = prg[o + 3] | (prg[o + 4] << 8);
            // cpy+n ≥ 255 reaches $FF and cpy ≤ 250 means $FB is at or after the first byte
            // written.
            if (cpy + n < 255 || cpy >= 251) continue;   // the copy must cover $FB..$FF
            // E.g. cpy $F0, source $0900, load $0801: $FB takes the byte from $090B, which is file
            // offset $010C.
            int fileAt = sourceAddr - load + 2 + (251 - cpy);   // file offset of the byte stored to $FB
            if (fileAt < 2 || fileAt + 5 > prg.Length) continue;
            p.SeedSource = ExplodingSeedSource.Stub;
            p.BitBuffer = prg[fileAt];
            p.OutputTop = prg[fileAt + 1] | (prg[fileAt + 2] << 8);
            p.Remaining = prg[fileAt + 3] | (prg[fileAt + 4] << 8);
            return true;
        }
        return false;
    }

    static int Find(byte[] hay, int from, int to, byte[] needle)
    {
        // to is an exclusive bound on the start position, clamped so the whole needle fits;
        // returns the first hit or -1.
        to = Math.Min(to, hay.Length - needle.Length + 1);
        for (int i = Math.Max(0, from); i < to; i++)
        {
            int k = 0;
            while (k < needle.Length && hay[i + k] == needle[k]) k++;
            if (k == needle.Length) return i;
        }
        return -1;
    }
}
