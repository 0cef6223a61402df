/*
 * Computes bit prices and per-slot interval tables for an Exomizer-style encoding. OptimalOptimize
 * gathers length and offset counts from the match list and turns them into suffix sums. Optimize
 * then uses a memoised search to find the interval chain with the fewest total bits, and the
 * chains are stored in EncodeMatchData. OptimalEncodeInt and OptimalEncode price values against
 * those chains, and write them when an output is given. The export, import and out methods turn
 * each chain into one hex digit, or four bits, per interval.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SixCrunch.Commodore.Exomizer;

/// <summary>
/// Bit prices and interval tables for offsets and lengths: pricing and
/// emitting single values, building the tables from match statistics, and
/// importing, exporting and writing them.
/// </summary>
internal static class ExomizerOptimal
{
    /// <summary>
    /// Base price for a value that no interval covers, far above any real bit count.
    /// </summary>
    private const double Huge = 100000000.0;

    /// <summary>
    /// Walks the chain to the interval holding arg, where each interval covers Start up to Start +
    /// 2^Bits - 1, and prices arg at Prefix + Bits. Otherwise the price is Huge plus the distance
    /// past the last end. With outp set, it writes arg - Start in Bits bits, then a gamma code of
    /// Depth when Flags is negative, else Depth in Prefix bits.
    /// </summary>
    public static double OptimalEncodeInt(int arg, IntervalNode? inp, ExomizerOutput? outp)
    {
        IntervalNode? node = inp;
        double bits = Huge;
        int end = 0;
        for (; node is not null; node = node.Next)
        {
            end = node.Start + (1 << node.Bits);
            if (arg >= node.Start && arg < end)
                break;
        }

        if (node is not null)
            bits = node.Prefix + node.Bits;
        else
            bits += arg - end;

        if (outp is not null)
        {
            if (node is null)
                throw new InvalidOperationException("exomizer encode: value outside interval tables.");
            outp.Bits(node.Bits, arg - node.Start);
            if (node.Flags < 0)
                outp.GammaCode(node.Depth);
            else
                outp.Bits(node.Prefix, node.Depth);
        }
        return bits;
    }

    /// <summary>
    /// Offset 0 is a literal run at 9 bits per byte. A match costs 1 bit, plus its offset price
    /// from the table chosen by length (1, 2, or slot 7 for longer), plus its length price. It is
    /// counted as literal when that exceeds 9 bits per byte, as RLE for offset 1, else as a
    /// sequence.
    /// </summary>
    public static double OptimalEncode(Match mp, EncodeMatchData emd)
    {
        var offset = emd.Offset;
        double bits = 0;
        if (mp.Offset == 0)
        {
            bits += 9.0 * mp.Len;
            emd.LitNum += mp.Len;
            emd.LitBits += bits;
        }
        else
        {
            bits += 1;
            switch (mp.Len)
            {
                case 0:
                    throw new InvalidOperationException("exomizer encode: bad len 0.");
                case 1:
                    bits += OptimalEncodeInt(mp.Offset, offset[0], emd.Out);
                    break;
                case 2:
                    bits += OptimalEncodeInt(mp.Offset, offset[1], emd.Out);
                    break;
                default:
                    bits += OptimalEncodeInt(mp.Offset, offset[7], emd.Out);
                    break;
            }
            bits += OptimalEncodeInt(mp.Len, emd.LenPriv, emd.Out);

            if (bits > 9.0 * mp.Len)
            {
                emd.LitNum++;
                emd.LitBits += bits;
            }
            else if (mp.Offset == 1)
            {
                emd.RleNum++;
                emd.RleBits += bits;
            }
            else
            {
                emd.SeqNum++;
                emd.SeqBits += bits;
            }
        }
        return bits;
    }

    private static int CacheKey(int start, int depth, int maxDepth)
    {
        return (start * maxDepth) | depth;
    }

    /// <summary>
    /// Tries widths 0–15 for the interval at start. Its score is the number of values it covers
    /// times its code length, plus, when values lie beyond it, the cheaper of the best chain from
    /// end and Stats2[end] (100000000 without Stats2). The best is cached per start and depth.
    /// </summary>
    private static IntervalNode? Optimize1(OptimizeArg arg, int start, int depth)
    {
        IntervalNode? best = null;
        // Stats holds suffix counts, so zero means no value at or above start is left to cover.
        if (arg.Stats[start] == 0)
            return null;

        int key = CacheKey(start, depth, arg.MaxDepth);
        if (arg.Cache.TryGetValue(key, out IntervalNode? cached))
            return cached;

        IntervalNode inp = IntervalNode.Init(start, depth, arg.Flags);
        for (int i = 0; i < 16; i++)
        {
            inp.Next = null;
            inp.Bits = i;
            int end = start + (1 << i);

            int startCount = 0;
            int endCount = 0;
            if (start < 65536)
            {
                startCount = arg.Stats[start];
                if (end < 65536)
                    endCount = arg.Stats[end];
            }

            // startCount - endCount counts the values in [start, end); e.g. 10 at start and 4 at
            // end means 6 values, each costing Prefix + Bits.
            inp.Score = (startCount - endCount) * (inp.Prefix + inp.Bits);
            if (endCount > 0)
            {
                if (depth + 1 < arg.MaxDepth)
                    inp.Next = Optimize1(arg, end, depth + 1);

                // Stopping the chain here charges the remaining values Stats2[end], the summed
                // gain of the matches left uncovered.
                int tailScore = 100000000;
                if (arg.Stats2 is not null)
                    tailScore = arg.Stats2[end];
                if (inp.Next is not null && inp.Next.Score < tailScore)
                    tailScore = inp.Next.Score;
                inp.Score += tailScore;
            }

            if (best is null || inp.Score < best.Score)
                best = inp.Clone();
        }

        if (best is not null)
            arg.Cache[key] = best;
        return best;
    }

    private static IntervalNode? Optimize(int[] stats, int[]? stats2, int maxDepth, int flags)
    {
        var arg = new OptimizeArg
        {
            Cache = new Dictionary<int, IntervalNode>(),
            Stats = stats,
            Stats2 = stats2,
            MaxDepth = maxDepth,
            Flags = flags
        };
        return Optimize1(arg, 1, 0);
    }

    /// <summary>
    /// Builds the length table first, because the offset gains depend on length prices. Both passes
    /// stop at the first null match or one with length 0 or less.
    /// </summary>
    public static void OptimalOptimize(EncodeMatchData emd, IEnumerable<Match> matches)
    {
        var lenStats = new int[65537];
        var offsetStats = new int[8][];
        var offsetGains = new int[8][];
        for (int i = 0; i < 8; i++)
        {
            offsetStats[i] = new int[65537];
            offsetGains[i] = new int[65537];
        }

        foreach (Match mp in matches)
        {
            if (mp is null) break;
            if (mp.Len <= 0) break;
            if (mp.Offset > 0)
                lenStats[mp.Len]++;
        }

        // Suffix sums: index i then counts matches with length at least i; e.g. lengths 2, 2, 5
        // leave 3 at index 2 and 1 at indexes 3–5.
        for (int i = 65534; i >= 0; i--)
            lenStats[i] += lenStats[i + 1];

        emd.LenPriv = Optimize(lenStats, null, 16, -1);

        foreach (Match mp in matches)
        {
            if (mp is null) break;
            if (mp.Len <= 0) break;
            if (mp.Offset > 0)
            {
                // Gain is the literal cost of 9 bits per byte minus the flag bit and the length
                // price; e.g. length 4 with a 5-bit length price gains 36 - 6 = 30.
                int gain = mp.Len * 9;
                gain -= 1 + (int)OptimalEncodeInt(mp.Len, emd.LenPriv, null);
                int slot = mp.Len == 1 ? 0 : mp.Len == 2 ? 1 : 7;
                offsetGains[slot][mp.Offset] += gain;
                offsetStats[slot][mp.Offset]++;
            }
        }

        for (int i = 65534; i >= 0; i--)
        {
            for (int j = 0; j < 8; j++)
            {
                offsetStats[j][i] += offsetStats[j][i + 1];
                offsetGains[j][i] += offsetGains[j][i + 1];
            }
        }

        // Length-1 offsets get at most four intervals, and the other two slots sixteen; flags 2
        // and 4 select prefix coding rather than gamma coding.
        emd.Offset[0] = Optimize(offsetStats[0], offsetGains[0], 4, 2);
        emd.Offset[1] = Optimize(offsetStats[1], offsetGains[1], 16, 4);
        emd.Offset[7] = Optimize(offsetStats[7], offsetGains[7], 16, 4);
    }

    /// <summary>
    /// One hex digit per interval width, padded with '0' up to depth digits.
    /// </summary>
    private static string ExportHelper(IntervalNode? np, int depth)
    {
        var sb = new StringBuilder();
        while (np is not null)
        {
            sb.Append(np.Bits.ToString("X", CultureInfo.InvariantCulture));
            np = np.Next;
            depth--;
        }
        while (depth-- > 0)
            sb.Append('0');
        return sb.ToString();
    }

    /// <summary>
    /// Four comma-separated fields: lengths, then offset slots 0, 1 and 7.
    /// </summary>
    public static string EncodingExport(EncodeMatchData emd)
    {
        var sb = new StringBuilder();
        sb.Append(ExportHelper(emd.LenPriv, 16));
        sb.Append(',').Append(ExportHelper(emd.Offset[0], 4));
        sb.Append(',').Append(ExportHelper(emd.Offset[1], 16));
        sb.Append(',').Append(ExportHelper(emd.Offset[7], 16));
        return sb.ToString();
    }

    /// <summary>
    /// Rebuilds a chain from hex widths up to the next comma: start begins at 1 and grows by
    /// 2^bits, so digits 0, 1, 2 give intervals starting at 1, 2 and 4. Padding zeros come back as
    /// one-value intervals. It returns the position after the comma.
    /// </summary>
    private static int ImportHelper(IntervalNode?[] slot, int slotIndex, string encoding, int pos, int flags)
    {
        int start = 1;
        int depth = 0;
        IntervalNode? head = null;
        IntervalNode? tail = null;
        while (pos < encoding.Length)
        {
            char c = encoding[pos++];
            if (c == ',')
                break;

            int bits = int.Parse(c.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            IntervalNode node = IntervalNode.Init(start, depth, flags);
            node.Bits = bits;
            depth++;
            start += 1 << bits;
            if (tail is null)
                head = node;
            else
                tail.Next = node;
            tail = node;
        }
        slot[slotIndex] = head;
        return pos;
    }

    public static void EncodingImport(EncodeMatchData emd, string encoding)
    {
        // Resets emd, then uses the same flags that OptimalOptimize passes: -1 for lengths, 2 and
        // 4 for the offsets.
        emd.Init();
        var lenSlot = new IntervalNode?[1];
        int pos = 0;
        pos = ImportHelper(lenSlot, 0, encoding, pos, -1);
        emd.LenPriv = lenSlot[0];
        pos = ImportHelper(emd.Offset, 0, encoding, pos, 2);
        pos = ImportHelper(emd.Offset, 1, encoding, pos, 4);
        ImportHelper(emd.Offset, 7, encoding, pos, 4);
    }

    /// <summary>
    /// Writes size widths, four bits each, from the last interval back to the first. The buffer is
    /// filled from its end, so missing intervals go out first as zeros.
    /// </summary>
    private static void IntervalOut(ExomizerOutput outp, IntervalNode? inp1, int size)
    {
        var buffer = new byte[256];
        int count = 0;
        for (IntervalNode? node = inp1; node is not null; node = node.Next)
        {
            count++;
            buffer[buffer.Length - count] = (byte)node.Bits;
        }
        for (; size > 0; size--)
        {
            int bits = buffer[buffer.Length - size];
            outp.Bits(4, bits);
        }
    }

    /// <summary>
    /// The order here is the three offset tables and then the lengths, unlike the export string,
    /// which starts with the lengths.
    /// </summary>
    public static void OptimalOut(ExomizerOutput outp, EncodeMatchData emd)
    {
        IntervalOut(outp, emd.Offset[0], 4);
        IntervalOut(outp, emd.Offset[1], 16);
        IntervalOut(outp, emd.Offset[7], 16);
        IntervalOut(outp, emd.LenPriv, 16);
    }

    /// <summary>
    /// Shared state for one Optimize call: the memo cache and the inputs that every recursion level
    /// reads.
    /// </summary>
    private sealed class OptimizeArg
    {
        public Dictionary<int, IntervalNode> Cache = new();
        public int[] Stats = Array.Empty<int>();
        public int[]? Stats2;
        public int MaxDepth;
        public int Flags;
    }
}
