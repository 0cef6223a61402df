/*
 * Packs a .prg into a headerless pucrunch stream. Pack builds a Parser that finds runs, 2-byte
 * matches and hash-chain LZ77 candidates once. It then parses for several max-gamma and extra-bit
 * settings and keeps the one Evaluate prices lowest over every escape width. Two more passes
 * refine the escape width and the RLE ranks. Emit writes the winning tokens as an MSB-first bit
 * stream and measures how far output gets ahead of input. Compress places that stream so a forward
 * in-place decode ends exactly Overlap bytes past the output start.
 */
namespace SixCrunch.Commodore.Pucrunch;

/// <summary>Pack a <c>.prg</c> (2-byte load address, then the data) into the raw headerless
/// pucrunch stream (<c>pucrunch -c0</c>) that <see cref="PucrunchDecompressor"/> reads: a
/// two-byte INPOS prefix, the "pu" header and the bit-packed escape/LZ77/RLE tokens.
/// Parsing is a shortest-path pass over every position (literal, 2-byte match, LZ77 match
/// lengths at the nearest offset found for each length, RLE runs); the parameter passes pick the
/// maximum gamma length (5..7) with its extra LZ position bits, the escape bit count (0..8, the
/// escape sequence itself chosen by a dynamic program over the literals) and the RLE byte ranks.</summary>
internal sealed class PucrunchEncoder
{
    private const int RleThresh = 16;      // RLE byte codes below this index the rank table
    private const int MaxRanks = RleThresh - 1;
    private const int MaxRleCount = 0x7FFF; // the 6502 stub counts the high byte with BPL
    /// <summary>
    /// Most hash-chain candidates tried per position, nearest first; HashSize buckets match the
    /// 16-bit hash the Parser computes from three bytes.
    /// </summary>
    private const int ChainDepth = 64;
    private const int HashSize = 1 << 16;

    /// <summary>
    /// Token kinds: a single literal, a 2-byte match with an 8-bit distance, a longer LZ77 match,
    /// and an RLE run.
    /// </summary>
    private const byte KLit = 0, KMatch2 = 1, KMatch = 2, KRle = 3;

    /// <summary>The chosen parameters and the token stream of one packing.</summary>
    internal sealed class Result
    {
        public int StartAddr;
        public int Length;
        public int EscBits;
        /// <summary>
        /// Escape value (EscBits wide) in force at the stream start, as chosen by Evaluate.
        /// </summary>
        public int Esc;
        public int MaxGamma;
        public int ExtraBits;
        /// <summary>
        /// Ranks[r - 1] is the byte that has rank r.
        /// </summary>
        public byte[] Ranks = [];
        public byte[] Tokens = [];

        /// <summary>Bytes from the output start to the end of the token stream needed to decode
        /// it in place (forward), so the output never overwrites unread input.</summary>
        public int Overlap;
    }

    /// <summary>
    /// Value is the literal or run byte, Len the bytes covered, and Dist the match distance counted
    /// from 1.
    /// </summary>
    private struct Token
    {
        public byte Kind;
        public byte Value;
        public int Len;
        public int Dist;
    }

    /// <summary>
    /// Adds the two-byte INPOS prefix and the 14-byte header plus rank table in front of the
    /// tokens. The stream then occupies INPOS up to StartAddr + Overlap.
    /// </summary>
    public byte[] Compress(byte[] prg)
    {
        var r = Pack(prg);
        int end = r.StartAddr + r.Length;
        int headerLen = 14 + r.Ranks.Length;
        // Example: start $0801, Overlap $300, two ranks (header 16 bytes), $280 token bytes gives
        // $0801 + $300 - $10 - $280 = $0871.
        int inpos = (r.StartAddr + r.Overlap - headerLen - r.Tokens.Length) & 0xFFFF;
        if (inpos == ('p' | ('u' << 8)))
        {
            inpos++; // "pu" in the prefix would read as the bare form; one byte higher is still safe
        }

        var o = new byte[2 + headerLen + r.Tokens.Length];
        o[0] = (byte)inpos;
        o[1] = (byte)(inpos >> 8);
        o[2] = (byte)'p';
        o[3] = (byte)'u';
        // Header from offset 4: end address less $100, starting escape, start address, escape bit
        // count, gamma limits, extra bits, exec address, then the rank count and ranks.
        o[4] = (byte)(end - 0x100);
        o[5] = (byte)((end - 0x100) >> 8);
        o[6] = (byte)r.Esc;
        o[7] = (byte)r.StartAddr;
        o[8] = (byte)(r.StartAddr >> 8);
        o[9] = (byte)r.EscBits;
        // Both values come from MaxGamma, e.g. 7 gives 8 and $80.
        o[10] = (byte)(r.MaxGamma + 1);
        o[11] = (byte)(1 << r.MaxGamma);
        o[12] = (byte)r.ExtraBits;
        o[13] = (byte)r.StartAddr; // exec address
        o[14] = (byte)(r.StartAddr >> 8);
        o[15] = (byte)r.Ranks.Length;
        r.Ranks.CopyTo(o, 16);
        r.Tokens.CopyTo(o, 16 + r.Ranks.Length);
        return o;
    }

    /// <summary>
    /// Searches the parameter space; every candidate is priced exactly by Evaluate, so parse
    /// estimates only steer which token lists are tried.
    /// </summary>
    internal static Result Pack(byte[] prg)
    {
        ArgumentNullException.ThrowIfNull(prg);
        if (prg.Length < 2)
        {
            throw new ArgumentException("pucrunch: input needs a 2-byte load address.", nameof(prg));
        }

        var p = new Parser(prg.AsSpan(2).ToArray());
        var rankOf = p.RanksFromRuns(7);
        List<Token>? bestToks = null;
        int bestBits = int.MaxValue, bestEb = 0, bestMg = 7, bestExtra = 0;
        int[] bestRanks = rankOf;

        // Tries escape widths 0..8 on one token list and keeps a setting only when it is strictly
        // smaller, so a refinement pass that does not help changes nothing.
        void Consider(List<Token> toks, int mg, int extra, int[] ranks)
        {
            for (int eb = 0; eb <= 8; eb++)
            {
                int bits = Evaluate(toks, eb, mg, extra, ranks, out _, out _);
                if (bits < bestBits)
                {
                    (bestBits, bestToks, bestEb, bestMg, bestExtra, bestRanks) = (bits, toks, eb, mg, extra, ranks);
                }
            }
        }

        for (int mg = 5; mg <= 7; mg++)
        {
            // e0 is the fewest extra bits (capped at 4) whose MaxDistance reaches back across the
            // whole input.
            int e0 = 0;
            while (e0 < 4 && MaxDistance(mg, e0) < p.N - 1)
            {
                e0++;
            }

            // One fewer extra bit is also tried, since shorter top codes can win when far matches
            // are rare.
            for (int extra = e0; extra >= Math.Max(0, e0 - 1); extra--)
            {
                var ranks = p.RanksFromRuns(mg);
                Consider(p.Parse(2, mg, extra, ranks), mg, extra, ranks);
            }
        }

        // Length, escape and RLE passes on the chosen parameters.
        var toks1 = p.Parse(bestEb, bestMg, bestExtra, bestRanks);
        // Reparses with the escape width found so far, then with ranks taken from that parse's own
        // RLE tokens instead of from raw runs.
        Consider(toks1, bestMg, bestExtra, bestRanks);
        var ranks2 = RanksFromTokens(toks1, bestMg);
        Consider(p.Parse(bestEb, bestMg, bestExtra, ranks2), bestMg, bestExtra, ranks2);

        // The load address from the first two bytes becomes the output start.
        return Emit(bestToks!, prg[0] | (prg[1] << 8), p.N, bestEb, bestMg, bestExtra, bestRanks);
    }

    private static int Log2(int v) => 31 - System.Numerics.BitOperations.LeadingZeroCount((uint)v);

    /// <summary>
    /// Cost of BitWriter.Gamma: below the cap, vs ones, a 0 stop bit, then vs low bits. Example: v
    /// = 5, mg = 7 gives vs 2 and 5 bits; at vs == mg the stop bit is dropped.
    /// </summary>
    private static int GammaBits(int v, int mg)
    {
        int vs = Log2(v);
        return vs < mg ? 2 * vs + 1 : 2 * mg;
    }

    /// <summary>
    /// With mg = 7 the top code may reach 254; gamma value (2 &lt;&lt; mg) - 1 = 255 is kept for
    /// the end marker.
    /// </summary>
    private static int MaxTop(int mg) => (2 << mg) - 3; // the next index ends the stream

    /// <summary>
    /// Largest distance whose top part, after shifting out the extra bits, fits MaxTop. Example: mg
    /// 7, extra 0 gives 253 * 256 + 256 = 65024.
    /// </summary>
    private static int MaxDistance(int mg, int extra) => ((((MaxTop(mg) + 1) << extra) - 1) << 8) + 256;

    /// <summary>
    /// Example: mg 7 allows 254 * 256 + 255 counts, capped at $7FFF, so runs up to 32768 bytes; mg
    /// 5 gives 16128.
    /// </summary>
    private static int MaxRle(int mg) => Math.Min(((2 << mg) - 2) * 256 + 255, MaxRleCount) + 1;

    /// <summary>
    /// Counts below 1 &lt;&lt; mg are one gamma. Larger ones cost a capped gamma, 8 - mg low bits
    /// and a gamma of the high byte plus one, the same as Emit writes.
    /// </summary>
    private static int CountBits(int c, int mg) =>
        c < (1 << mg) ? GammaBits(c, mg) : 2 * mg + (8 - mg) + GammaBits((c >> 8) + 1, mg);

    /// <summary>
    /// A ranked byte costs the gamma of its rank. Others cost the gamma of their high nibble plus
    /// 16 and four raw bits, e.g. 9 + 4 = 13 bits with mg 7.
    /// </summary>
    private static int ByteBits(int b, int[] rankOf, int mg) =>
        rankOf[b] != 0 ? GammaBits(rankOf[b], mg) : GammaBits((b >> 4) + RleThresh, mg) + 4;

    /// <summary>
    /// Bits after the escape for non-literal tokens; literals are priced in Evaluate because their
    /// cost depends on the escape sequence.
    /// </summary>
    private static int TokenBits(in Token t, int mg, int extra, int[] rankOf)
    {
        switch (t.Kind)
        {
            case KMatch2:
                return 10;
            case KMatch:
                int top = ((t.Dist - 1) >> 8) >> extra;
                return GammaBits(t.Len - 1, mg) + GammaBits(top + 1, mg) + extra + 8;
            default:
                return 3 + CountBits(t.Len - 1, mg) + ByteBits(t.Value, rankOf, mg);
        }
    }

    /// <summary>Rank table (byte -> rank 1..15, 0 = none) from the RLE tokens of a parse, keeping
    /// only ranks that save more than their table byte.</summary>
    private static int[] RanksFromTokens(List<Token> toks, int mg)
    {
        var count = new int[256];
        foreach (var t in toks)
        {
            if (t.Kind == KRle)
            {
                count[t.Value]++;
            }
        }

        return RanksFromCounts(count, mg);
    }

    /// <summary>
    /// Ranks up to 15 most frequent bytes, ties by byte value, and stops at the first whose total
    /// saving is 8 bits or less. Example: count 3, unranked 13 bits, rank 1 costs 1 bit, saving 36
    /// bits, so it is kept.
    /// </summary>
    private static int[] RanksFromCounts(int[] count, int mg)
    {
        var order = Enumerable.Range(0, 256).Where(b => count[b] > 0)
            .OrderByDescending(b => count[b]).ThenBy(b => b).Take(MaxRanks).ToArray();
        var rankOf = new int[256];
        for (int r = 1; r <= order.Length; r++)
        {
            int b = order[r - 1];
            if (count[b] * (GammaBits((b >> 4) + RleThresh, mg) + 4 - GammaBits(r, mg)) <= 8)
            {
                break;
            }

            rankOf[b] = r;
        }

        return rankOf;
    }

    /// <summary>Exact size in bits of a token list with <paramref name="eb"/> escape bits. The
    /// escape sequence is a dynamic program over the literals: a literal whose top bits equal the
    /// current escape costs an escaped literal and may switch to any escape.</summary>
    private static int Evaluate(List<Token> toks, int eb, int mg, int extra, int[] rankOf,
        out int startEsc, out byte[] nextEsc)
    {
        // Every non-literal token and the end marker pays the escape bits up front.
        int bits = eb + GammaBits(2, mg) + GammaBits((2 << mg) - 1, mg); // end marker
        var lits = new List<byte>();
        foreach (var t in toks)
        {
            if (t.Kind == KLit)
            {
                lits.Add(t.Value);
            }
            else
            {
                bits += eb + TokenBits(t, mg, extra, rankOf);
            }
        }

        // val[e] + baseOff is the cheapest cost of the remaining literals when escape e is
        // current. Adding to baseOff charges every escape the plain 8 bits at once.
        int shift = 8 - eb;
        var val = new int[1 << eb]; // cost from here on = val[esc] + baseOff
        int baseOff = 0, minE = 0;
        nextEsc = new byte[lits.Count];
        for (int k = lits.Count - 1; k >= 0; k--)
        {
            int t = lits[k] >> shift;
            int minAbs = val[minE] + baseOff;
            nextEsc[k] = (byte)minE;
            baseOff += 8;
            // A literal whose top bits equal the escape must be escaped: eb + 3 + eb + (8 - eb) =
            // 11 + eb bits. It may then switch to the cheapest escape, whose choice nextEsc
            // records.
            val[t] = 11 + eb + minAbs - baseOff;
            // Only the old minimum grew, so the minimum is found again by a full scan; any other
            // entry can only become the new minimum.
            if (t == minE)
            {
                for (int e = 0; e < val.Length; e++)
                {
                    if (val[e] < val[minE])
                    {
                        minE = e;
                    }
                }
            }
            else if (val[t] < val[minE])
            {
                minE = t;
            }
        }

        // The cheapest escape over the whole literal sequence is the one the stream starts with.
        startEsc = minE;
        return bits + val[minE] + baseOff;
    }

    private static Result Emit(List<Token> toks, int startAddr, int n, int eb, int mg, int extra, int[] rankOf)
    {
        // Reruns Evaluate to get the same escape choices that priced this token list.
        Evaluate(toks, eb, mg, extra, rankOf, out int esc, out var nextEsc);
        var w = new BitWriter();
        var res = new Result
        {
            StartAddr = startAddr, Length = n, EscBits = eb, Esc = esc, MaxGamma = mg, ExtraBits = extra,
        };
        var ranks = new byte[rankOf.Count(r => r != 0)];
        for (int b = 0; b < 256; b++)
        {
            if (rankOf[b] != 0)
            {
                ranks[rankOf[b] - 1] = (byte)b;
            }
        }

        res.Ranks = ranks;
        // ahead tracks the peak amount by which decoded bytes lead the whole token bytes written
        // so far.
        int shift = 8 - eb, lit = 0, outPos = 0, ahead = 0;
        foreach (var t in toks)
        {
            switch (t.Kind)
            {
                case KLit:
                    // After the escape, the codes read: 00 a 2-byte match, 010 an escaped literal,
                    // 011 an RLE run, and a leading 1 starts a longer match's length gamma.
                    if (t.Value >> shift == esc)
                    {
                        int ne = nextEsc[lit];
                        w.Put(esc, eb);
                        w.Put(0b010, 3); // length 1, then the escaped-literal branch
                        w.Put(ne, eb);
                        w.Put(t.Value & ((1 << shift) - 1), shift);
                        esc = ne;
                    }
                    else
                    {
                        w.Put(t.Value, 8);
                    }

                    lit++;
                    outPos++;
                    break;
                // The distance minus one is stored inverted, e.g. distance 1 is written as $FF.
                case KMatch2:
                    w.Put(esc, eb);
                    w.Put(0, 2);
                    w.Put((t.Dist - 1) ^ 0xFF, 8);
                    outPos += 2;
                    break;
                case KMatch:
                    // Example: distance $1234, extra 2: $1233 gives full 18, gamma(5), low bits 2
                    // and byte $CC.
                    int full = (t.Dist - 1) >> 8;
                    w.Put(esc, eb);
                    w.Gamma(t.Len - 1, mg);
                    w.Gamma((full >> extra) + 1, mg);
                    w.Put(full & ((1 << extra) - 1), extra);
                    w.Put(((t.Dist - 1) & 0xFF) ^ 0xFF, 8);
                    outPos += t.Len;
                    break;
                default:
                    // Large counts put the count's low-byte top bits into a capped gamma, then its
                    // remaining low bits and the high byte plus one, as CountBits prices them.
                    int c = t.Len - 1;
                    w.Put(esc, eb);
                    w.Put(0b011, 3);
                    if (c < (1 << mg))
                    {
                        w.Gamma(c, mg);
                    }
                    else
                    {
                        w.Gamma((1 << mg) + ((c & 0xFF) >> (8 - mg)), mg);
                        w.Put(c & ((1 << (8 - mg)) - 1), 8 - mg);
                        w.Gamma((c >> 8) + 1, mg);
                    }

                    if (rankOf[t.Value] != 0)
                    {
                        w.Gamma(rankOf[t.Value], mg);
                    }
                    else
                    {
                        w.Gamma((t.Value >> 4) + RleThresh, mg);
                        w.Put(t.Value & 15, 4);
                    }

                    outPos += t.Len;
                    break;
            }

            // Example: a 100-byte run after 24 bits written puts outPos 97 ahead of the input
            // read.
            ahead = Math.Max(ahead, outPos - (w.BitCount + 7) / 8);
        }

        // End marker: a length-3 match whose top gamma is (2 << mg) - 1, one past MaxTop.
        w.Put(esc, eb);
        w.Gamma(2, mg);
        w.Gamma((2 << mg) - 1, mg);
        res.Tokens = w.ToArray();
        // Adding the token length turns the peak lead into the distance from output start to
        // stream end that keeps reads ahead of writes.
        res.Overlap = ahead + res.Tokens.Length;
        return res;
    }

    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = new();
        private int _cur, _n;

        public int BitCount => _bytes.Count * 8 + _n;

        /// <summary>
        /// Writes the low bits of value, most significant first.
        /// </summary>
        public void Put(int value, int bits)
        {
            while (bits-- > 0)
            {
                _cur = (_cur << 1) | ((value >> bits) & 1);
                if (++_n == 8)
                {
                    _bytes.Add((byte)_cur);
                    _cur = _n = 0;
                }
            }
        }

        /// <summary>
        /// Example: Gamma(5, 7) writes 11, 0, 01.
        /// </summary>
        public void Gamma(int v, int mg)
        {
            int vs = Log2(v);
            Put((1 << vs) - 1, vs);
            if (vs < mg)
            {
                Put(0, 1);
            }

            Put(v, vs);
        }

        /// <summary>
        /// A partial last byte is left-aligned and zero-padded.
        /// </summary>
        public byte[] ToArray()
        {
            var a = new List<byte>(_bytes);
            if (_n > 0)
            {
                a.Add((byte)(_cur << (8 - _n)));
            }

            return a.ToArray();
        }
    }

    /// <summary>Match candidates of every position and the shortest-path parse over them.</summary>
    private sealed class Parser
    {
        private readonly byte[] _d;
        private readonly int[] _run;      // length of the byte run starting here
        private readonly int[] _dist2;    // nearest 2-byte match within 256, or 0
        private readonly int[] _recStart; // LZ candidates of position i: [_recStart[i], _recStart[i+1])
        /// <summary>
        /// Candidate lengths and distances of all positions, grown by doubling as needed.
        /// </summary>
        private int[] _recLen = new int[1024];
        private int[] _recDist = new int[1024];

        public int N => _d.Length;

        public Parser(byte[] d)
        {
            _d = d;
            int n = d.Length;
            _run = new int[n];
            for (int i = n - 1; i >= 0; i--)
            {
                // Filled from the end so each run length extends the next position's run.
                _run[i] = i + 1 < n && d[i + 1] == d[i] ? _run[i + 1] + 1 : 1;
            }

            _dist2 = new int[n];
            var last2 = new int[1 << 16];
            Array.Fill(last2, -1);
            // last2 holds the latest start of each byte pair, so the recorded distance is the
            // nearest one within 1..256.
            for (int i = 0; i + 1 < n; i++)
            {
                int key = (d[i] << 8) | d[i + 1];
                if (last2[key] >= 0 && i - last2[key] <= 256)
                {
                    _dist2[i] = i - last2[key];
                }

                last2[key] = i;
            }

            _recStart = new int[n + 1];
            var head = new int[HashSize];
            Array.Fill(head, -1);
            var prev = new int[n];
            // Candidates are collected up to the widest distance any parameter set allows (mg 7, 4
            // extra bits); Parse drops those too far for its settings.
            int count = 0, maxDist = MaxDistance(7, 4);
            for (int i = 0; i < n; i++)
            {
                _recStart[i] = count;
                if (i + 3 > n)
                {
                    continue;
                }

                // Multiplicative hash of the next three bytes; the top 16 bits of the 32-bit
                // product select one of HashSize buckets.
                int h = (int)((((uint)d[i] << 16 | (uint)d[i + 1] << 8 | d[i + 2]) * 0x9E3779B1u) >> 16);
                int maxLen = Math.Min(256, n - i), best = 2;
                for (int j = head[h], depth = ChainDepth; j >= 0 && depth-- > 0; j = prev[j])
                {
                    if (i - j > maxDist)
                    {
                        break;
                    }

                    // A candidate that differs at offset best cannot beat the current best length,
                    // so that byte is checked first.
                    if (d[j + best] != d[i + best] || d[j] != d[i] || d[j + 1] != d[i + 1] || d[j + 2] != d[i + 2])
                    {
                        continue;
                    }

                    int len = 3;
                    while (len < maxLen && d[j + len] == d[i + len])
                    {
                        len++;
                    }

                    // Only strictly longer matches are kept. Each position's records therefore
                    // rise in both length and distance.
                    if (len > best)
                    {
                        if (count == _recLen.Length)
                        {
                            Array.Resize(ref _recLen, count * 2);
                            Array.Resize(ref _recDist, count * 2);
                        }

                        _recLen[count] = len;
                        _recDist[count++] = i - j;
                        best = len;
                        if (best == maxLen)
                        {
                            break;
                        }
                    }
                }

                prev[i] = head[h];
                head[h] = i;
            }

            _recStart[n] = count;
        }

        /// <summary>Initial rank table from the bytes that start runs of two or more.</summary>
        public int[] RanksFromRuns(int mg)
        {
            var count = new int[256];
            for (int i = 0; i < _d.Length; i++)
            {
                // Counts each run once, at its first byte.
                if (_run[i] >= 2 && (i == 0 || _d[i - 1] != _d[i]))
                {
                    count[_d[i]]++;
                }
            }

            return RanksFromCounts(count, mg);
        }

        /// <summary>Cheapest token sequence (costs in 1/16 bit; literals at an estimate of their
        /// escape overhead).</summary>
        public List<Token> Parse(int eb, int mg, int extra, int[] rankOf)
        {
            int n = _d.Length;
            // Costs are in 1/16 bit. With no escape bits every literal costs 11 bits; otherwise 8
            // bits plus (3 + eb) / 2^(eb + 1), e.g. eb 2 gives 138 (8.625 bits).
            int lit = eb == 0 ? 11 * 16 : 128 + ((16 * (3 + eb)) >> (eb + 1));
            int ebc = eb * 16, maxTop = MaxTop(mg), maxL = 2 << mg, maxRle = MaxRle(mg);
            var lenCost = new int[maxL + 1];
            for (int l = 2; l <= maxL; l++)
            {
                lenCost[l] = GammaBits(l - 1, mg) * 16;
            }

            var cost = new int[n + 1];
            var kind = new byte[n];
            var plen = new int[n];
            var pdist = new int[n];
            for (int i = n - 1; i >= 0; i--)
            {
                // Comparisons are strict, so on equal cost a literal wins over a match, and a
                // shorter choice over a longer one tried later.
                int best = cost[i + 1] + lit, bk = KLit, bl = 1, bd = 0;
                if (_dist2[i] != 0)
                {
                    int c = cost[i + 2] + ebc + 10 * 16;
                    if (c < best)
                    {
                        (best, bk, bl, bd) = (c, KMatch2, 2, _dist2[i]);
                    }
                }

                int lo = 3;
                // Records rise in length and distance, so each length from lo upward takes the
                // nearest distance that reaches it.
                for (int r = _recStart[i]; r < _recStart[i + 1]; r++)
                {
                    int dist = _recDist[r], top = ((dist - 1) >> 8) >> extra;
                    // Distances only grow along the records, so one too far ends the scan.
                    if (top > maxTop)
                    {
                        break;
                    }

                    int dc = ebc + (GammaBits(top + 1, mg) + extra + 8) * 16;
                    int hi = Math.Min(_recLen[r], maxL);
                    for (int l = lo; l <= hi; l++)
                    {
                        int c = cost[i + l] + dc + lenCost[l];
                        if (c < best)
                        {
                            (best, bk, bl, bd) = (c, KMatch, l, dist);
                        }
                    }

                    lo = Math.Max(lo, hi + 1);
                }

                int run = Math.Min(_run[i], maxRle);
                if (run >= 2)
                {
                    int bc = ebc + (3 + ByteBits(_d[i], rankOf, mg)) * 16;
                    // Tries every count up to 32, then only the full run. Example: run 100 tries
                    // 2..32 and 100.
                    for (int l = 2; l <= run; l = l < 32 ? l + 1 : (l == run ? run + 1 : run))
                    {
                        int c = cost[i + l] + bc + CountBits(l - 1, mg) * 16;
                        if (c < best)
                        {
                            (best, bk, bl, bd) = (c, KRle, l, 0);
                        }
                    }
                }

                cost[i] = best;
                kind[i] = (byte)bk;
                plen[i] = bl;
                pdist[i] = bd;
            }

            var toks = new List<Token>();
            // Walks forward along the chosen token lengths from position 0.
            for (int i = 0; i < n; i += plen[i])
            {
                toks.Add(new Token { Kind = kind[i], Value = _d[i], Len = plen[i], Dist = pdist[i] });
            }

            return toks;
        }
    }
}
