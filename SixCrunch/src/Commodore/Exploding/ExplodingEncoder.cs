using System;
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Commodore.Exploding;

/// <summary>
/// Builds an Exploding Cruncher v2 self-extractor: a fixed depacker template, its patched
/// parameters, and the packed stream stored reversed.
/// </summary>
internal static class ExplodingEncoder
{
    // the depacker, assembled to load at $0801, and the addresses its parameters are patched at
    private const string TemplateBase64 =
        "CwjIB54yMDYxAAAAqQCNINCNIdCNhgIgROWpN6AIIB6roAC5RwiZEAS5RwmZEAXI0PF4TBAEAAAAAAAAAAAAAAAAAAAAAKIEvTgElfvKEPggPQSiAL0AAJ0AA"
      + "OjQ9+4kBO4hBNDvqTeFAVhMAACA//8AAKAAhAGYhfaE+CCyBCrQApAMJvggsgSw8YX3IM4EmIT5hPogsgQq8AkwBSCyBLDz5vZpAoX3ogIgsgQm9srQ+Kb2vRsF"
      + "qvAKILIEJvkm+srQ9qX2KQPwCub50ALm+sb2EN4Ypfxl+YX5pf1l+oX65vYg4QTwjwb70BfE/tAGxP/wDcb/xv5IIAoFOCqF+yRoaGA4pf7l94X5hf6l/+kAhfrl"
      + "+IX/pPfwE6X8OOX3hfywAsb9IAMFkfyI0PjE+PAGxvrG+BDsYKX28AOx+WCtAABIrQsF0APODAXOCwVoYAQCAgIFAgID";
    /// <summary>
    /// The template is exactly 345 bytes; the packed stream begins straight after it.
    /// </summary>
    private const int TplLoad = 0x0801, TplEnd = TplLoad + 345;
    private const int SeedsAt = 0x086f, StreamPtrAt = 0x0942;
    private const int RelocSrcAt = 0x0857, RelocDstAt = 0x085a, RunAt = 0x086d, TableAt = 0x0952;
    private const int MaxLit = 255;    // longest literal run
    private const int MaxLen = 255;    // longest match
    /// <summary>
    /// Caps the search per position, trading ratio for speed.
    /// </summary>
    private const int MaxChain = 64;   // match candidates tried per position

    /// <summary>Bit widths of the offset groups: entries 0..3 for two-byte matches, 4..7 for longer ones.</summary>
    internal static readonly byte[] Table = { 4, 2, 2, 2, 5, 2, 2, 3 };

    /// <summary>
    /// Low serves two-byte matches and High longer ones; both are built once from Table.
    /// </summary>
    private static readonly (int lo, int hi, int bits)[] Low  = Classes(false);
    private static readonly (int lo, int hi, int bits)[] High = Classes(true);
    internal static readonly int MaxOffLow  = Low[3].hi;
    internal static readonly int MaxOffHigh = High[3].hi;

    /// <summary>The four offset classes of one table half: the range each covers and its cost in bits.</summary>
    private static (int lo, int hi, int bits)[] Classes(bool high)
    {
        var r = new (int, int, int)[4];
        for (int j = 0; j < 4; j++)
        {
            int[] ws = Widths(high, j);
            var vals = new int[ws.Length]; var caps = new int[ws.Length];
            int bits = 2;                         // the two class bits come before the groups
            for (int k = 0; k < ws.Length; k++) { caps[k] = (1 << ws[k]) - 1; bits += ws[k]; }
            // Class j spans from the sum of its empty groups to the sum of its full groups, so
            // each class begins right after the one before it ends.
            r[j] = (Accumulate(ws, vals), Accumulate(ws, caps), bits);
        }
        return r;
    }

    private static int[] Widths(bool high, int j)
    {
        // The widths are read backwards from entry j down to entry 0 of its half of the table.
        int off = high ? 4 : 0;                   // the first four entries bound the *low* table
        var w = new int[j + 1];
        for (int k = 0; k <= j; k++) w[k] = Table[off + j - k];
        return w;
    }

    private static int Accumulate(int[] w, int[] v)
    {
        int t = v[0];
        // Each step adds one before shifting, matching the decoder's off + 1 at each class step.
        for (int k = 1; k < w.Length; k++) t = ((t + 1) << w[k]) | v[k];
        return t;
    }

    private static int OffClass(int off, bool high)
    {
        var cs = high ? High : Low;
        for (int i = 0; i < 4; i++) if (off >= cs[i].lo && off <= cs[i].hi) return i;
        return -1;
    }

    private static int OffCost(int off, bool high)
    {
        int i = OffClass(off, high);
        // An offset that cannot be coded gets a cost too large to ever win, small enough that
        // adding costs does not overflow.
        return i < 0 ? int.MaxValue / 4 : (high ? High : Low)[i].bits;
    }

    private static void PutOffset(Writer w, int off, bool high)
    {
        int c = OffClass(off, high);
        if (c < 0) throw new InvalidDataException($"exploding: offset {off} is not representable.");
        int[] ws = Widths(high, c);
        var v = new int[c + 1];
        int t = off;
        // Undoes Accumulate: each step peels off one group's bits and removes the +1.
        for (int k = c; k > 0; k--) { v[k] = t & ((1 << ws[k]) - 1); t = (t >> ws[k]) - 1; }
        v[0] = t;
        if (t < 0 || t >= (1 << ws[0]))
            throw new InvalidDataException($"exploding: offset {off} does not fit its class.");
        // Class bits go first, high bit first, just as the decoder reads them into f6.
        w.Bit((c >> 1) & 1); w.Bit(c & 1);
        for (int k = 0; k <= c; k++)
            for (int i = 0; i < ws[k]; i++) w.Bit((v[k] >> (ws[k] - 1 - i)) & 1);
    }

    /// <summary>Writes v MSB first with a set bit after every bit but the last and a clear bit to
    ///   close it; a match length eight bits wide goes without the closing bit.</summary>
    private static void Interleaved(Writer w, int v, bool stopsAtEight)
    {
        int bits = BitLen(v);
        for (int i = 0; i < bits; i++)
        {
            w.Bit((v >> (bits - 1 - i)) & 1);
            if (i < bits - 1) w.Bit(1);           // more of the count to come
        }
        // The decoder stops by itself once nib has its top bit set, so an 8-bit length needs no
        // closing bit.
        if (!stopsAtEight || bits != 8) w.Bit(0);
    }

    /// <summary>
    /// A length of 2 costs 1 bit; an 8-bit length costs 15 because its closing bit is left out.
    /// </summary>
    private static int LenCost(int l) => l - 2 == 0 ? 1 : (BitLen(l - 2) == 8 ? 15 : 2 * BitLen(l - 2));

    private static int LitCost(int n) => n == 0 ? 1 : 2 * BitLen(n) + 8 * n;
    private static int BitLen(int v) { int n = 0; for (; v != 0; v >>= 1) n++; return n; }

    internal static byte[] Encode(byte[] plainPrg, int? run = null)
    {
        if (plainPrg is null || plainPrg.Length < 3)
            throw new InvalidDataException("exploding: need a .prg with a load address and at least one byte.");
        var plain = new byte[plainPrg.Length - 2];
        int loadAddress = plainPrg[0] | (plainPrg[1] << 8);
        Buffer.BlockCopy(plainPrg, 2, plain, 0, plain.Length);
        // The plaintext must end by $ffff, the top of the 64K space.
        if (loadAddress + plain.Length > 0x10000)
            throw new InvalidDataException("exploding: the plaintext does not fit in 64K at its load address.");
        // the packed stream is stored reversed, so that the depacker reads it as it counts its
        // source pointer down
        var stream = BuildStream(plain, out int lead);
        int n = stream.Count;
        int memory = 0x10000 - plain.Length;      // where the plaintext is unpacked to
        int streamTop = TplEnd + n - 1;           // the packed stream's last byte
        if (streamTop > 0xffff)
            throw new InvalidDataException("exploding: the packed stream does not fit under $ffff.");
        // The plaintext unpacks downward from $ffff and must stay above the template and its
        // working area.
        if (memory <= 1552)
            throw new InvalidDataException("exploding: the plaintext is too large — unpacking it downwards "
                + "from $ffff would run over the depacker itself.");
        // The stream's top must stay below the unpacked output by at least lead bytes, or the
        // output would overwrite packed bytes not yet read.
        if (streamTop > 0xfffe - lead)
            throw new InvalidDataException("exploding: this input does not compress enough — "
                + "the depacker would overwrite compressed data it has not read yet.");

        byte[] tpl = Convert.FromBase64String(TemplateBase64);
        if (tpl.Length != 345)
            throw new InvalidDataException("exploding: bad built-in template.");
        // a template that does not look like the depacker this encoder was written against is a
        // bug, not a place to splice constants into — refuse rather than emit a nonsense file
        if (tpl[0x48] != 0xbd || (tpl[0x49] | (tpl[0x4a] << 8)) != 0x438 || tpl[0x140] != 0xad ||
            tpl[0x55] != 0xbd || tpl[0x58] != 0x9d || tpl[0x6b] != 0x4c)
            throw new InvalidDataException("exploding: built-in template does not match the expected depacker.");

        int runAddress = run ?? loadAddress;
        System.Action<int, int[]> patch = (addr, vals) =>
        {
            for (int i = 0; i < vals.Length; i++) tpl[(addr - TplLoad) + i] = (byte)vals[i];
        };
        // Seeds are the initial bit buffer 0x80, whose only set bit is the sentinel, followed by
        // the 16-bit stream length.
        patch(SeedsAt, new[] { 0x80, 0xff, 0xff, n & 0xff, (n >> 8) & 0xff });
        patch(StreamPtrAt, new[] { streamTop & 0xff, streamTop >> 8 });
        patch(RelocSrcAt, new[] { memory & 0xff, memory >> 8 });
        patch(RelocDstAt, new[] { loadAddress & 0xff, loadAddress >> 8 });
        patch(RunAt, new[] { runAddress & 0xff, runAddress >> 8 });
        for (int i = 0; i < Table.Length; i++) patch(TableAt + i, new[] { (int)Table[i] });

        var prg = new byte[2 + tpl.Length + n];
        // Load address $0801, little-endian.
        prg[0] = 1; prg[1] = 8;
        Buffer.BlockCopy(tpl, 0, prg, 2, tpl.Length);
        // The stream is reversed so the depacker can read it from the top down.
        for (int i = 0; i < n; i++) prg[2 + tpl.Length + i] = stream[n - 1 - i];
        return prg;
    }

    /// <summary>Cheapest parse of the reversed plaintext into literal runs and matches, written out
    ///   as the packed bit stream; <paramref name="lead"/> is the furthest the unpacked output runs
    ///   ahead of the packed bytes consumed.</summary>
    private static List<byte> BuildStream(byte[] plain, out int lead)
    {
        const int Unreachable = int.MaxValue / 4;
        int n = plain.Length;
        var rev = new byte[n];
        // The parse runs on reversed data because the depacker rebuilds the data from the end
        // toward the start.
        for (int i = 0; i < n; i++) rev[i] = plain[n - 1 - i];

        // chains of earlier positions that start with the same two bytes
        var head = new int[65536];
        var prev = new int[n];
        for (int i = 0; i < head.Length; i++) head[i] = -1;
        for (int i = 0; i < n; i++) prev[i] = -1;
        for (int i = 0; i + 1 < n; i++)
        {
            int key = rev[i] | (rev[i + 1] << 8);
            // prev links every position to the one before it with the same byte pair, newest
            // first.
            prev[i] = head[key];
            head[key] = i;
        }

        var cost = new int[n + 1];       // cheapest encoding of rev[x..], opening with a literal run
        var litRun = new int[n + 1];
        var nextLen = new int[n + 1];    // the match after that run, -1 when the run ends the stream
        var nextOff = new int[n + 1];
        var matchCost = new int[n + 1];  // cheapest encoding of rev[x..], opening with a match
        var matchLen = new int[n + 1];
        var matchOff = new int[n + 1];
        cost[n] = 0;
        var distFor = new int[MaxLen + 2];  // the nearest distance found for each match length
        // The distance counts the length too, because the offset is measured from the far end of
        // the match.
        int maxDist = Math.Max(MaxOffLow, MaxOffHigh) + MaxLen + 2;

        for (int x = n - 1; x >= 0; x--)
        {
            matchCost[x] = Unreachable;
            matchLen[x] = 0;
            int best = 1;
            int tries = 0;
            for (int cand = prev[x]; cand >= 0; cand = prev[cand])
            {
                int dist = x - cand;
                if (dist > maxDist) break;
                if (++tries > MaxChain) break;
                // A candidate that cannot beat best at index best is skipped without a full
                // compare.
                if (x + best >= n || rev[cand + best] == rev[x + best])
                {
                    int limit = Math.Min(Math.Min(MaxLen, dist), n - x);
                    int len = 0;
                    while (len < limit && rev[cand + len] == rev[x + len]) len++;
                    if (len > best)
                    {
                        // distFor records, for each shorter length, the nearest distance that
                        // reaches it.
                        for (int l = Math.Max(2, best + 1); l <= len; l++) distFor[l] = dist;
                        best = len;
                    }
                    if (best >= MaxLen) break;
                }
            }

            for (int len = 2; len <= best; len++)
            {
                int dist = distFor[len];
                // A distance shorter than the length would leave a negative offset, which cannot
                // be coded.
                if (dist < len) continue;
                int off = dist - len;
                bool high = len != 2;
                if (off > (high ? MaxOffHigh : MaxOffLow)) continue;
                int rest = cost[x + len];
                if (rest >= Unreachable) continue;
                int c = LenCost(len) + OffCost(off, high) + rest;
                if (c < matchCost[x])
                {
                    matchCost[x] = c;
                    matchLen[x] = len;
                    matchOff[x] = off;
                }
            }

            cost[x] = Unreachable;
            nextLen[x] = 0;
            int tail = n - x;
            // An all-literal tail is possible only when it fits within one literal run.
            if (tail <= MaxLit)
            {
                cost[x] = LitCost(tail);
                litRun[x] = tail;
                nextLen[x] = -1;
            }
            for (int lit = 0; lit <= MaxLit && x + lit < n; lit++)
            {
                int lc = LitCost(lit);
                // Literal cost rises with the run length, so once it reaches the best total,
                // longer runs cannot win.
                if (lc >= cost[x]) break;
                int mc = matchCost[x + lit];
                if (mc >= Unreachable) continue;
                int total = lc + mc;
                if (total < cost[x])
                {
                    cost[x] = total;
                    litRun[x] = lit;
                    nextLen[x] = matchLen[x + lit];
                    nextOff[x] = matchOff[x + lit];
                }
            }
            if (cost[x] >= Unreachable)
                throw new InvalidDataException("exploding: this input cannot be represented (a stretch of it has no usable match and is longer than a literal run can carry).");
        }

        var w = new Writer();
        lead = 0;
        int done = 0;
        int pos = 0;
        while (pos < n)
        {
            int lit = litRun[pos];
            int len = nextLen[pos];
            int off = nextOff[pos];
            // lead is the worst gap between unpacked bytes and packed bytes used, checked before
            // and after each step.
            lead = Math.Max(lead, done - w.Bytes.Count);
            if (lit == 0) w.Bit(0);
            else Interleaved(w, lit, false);
            for (int k = 0; k < lit; k++) w.Byte(rev[pos + k]);
            pos += lit;
            done = pos;
            if (len < 0) break;
            if (len == 2) w.Bit(0);
            else Interleaved(w, len - 2, true);
            PutOffset(w, off, len != 2);
            pos += len;
            done = pos;
            lead = Math.Max(lead, done - w.Bytes.Count);
        }
        w.Flush();
        return w.Bytes;
    }

    /// <summary>
    /// Bits fill a byte high bit first; plain bytes added between bits land after the pending bit
    /// byte.
    /// </summary>
    private sealed class Writer
    {
        private int _bits;        // bits used in the current byte, 0..7
        internal readonly System.Collections.Generic.List<byte> Bytes = new();
        /// <summary>
        /// _slot is the index of the bit byte being filled, or -1 when a new one is needed.
        /// </summary>
        private int _slot = -1;

                internal void Bit(int b)
        {
            if (_slot < 0) { Bytes.Add(0); _slot = Bytes.Count - 1; _bits = 0; }
            if (b != 0) Bytes[_slot] |= (byte)(1 << (7 - _bits));
            if (++_bits == 8) _slot = -1;
        }

        internal void Byte(byte v) => Bytes.Add(v);

        /// <summary>Pad out the current bit byte with 1s.</summary>
        internal void Flush()
        {
            while (_slot >= 0) Bit(1);
        }
    }
}
