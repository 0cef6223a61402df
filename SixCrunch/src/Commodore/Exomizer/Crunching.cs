using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.Exomizer;

/// <summary>
/// Offset 0 means a literal; lists are linked through Next with the newest entry first.
/// </summary>
sealed class Match
{
    public int Offset;
    public int Len;
    public Match? Next;
}

/// <summary>
/// Holds all search specific data for a runtime crunch operation.
/// </summary>
sealed class ExomizerMatchFinder
{
    sealed class MatchNode
    {
        public int Index;
        public MatchNode? Next;
    }

    readonly byte[] _buf;
    readonly int _maxOffset;
    readonly int _maxLen;
    readonly MatchNode?[] _single;
    readonly Match?[] _cache;

    public byte[] Buf => _buf;
    public int Len { get; }
    public int[] Rle { get; }
    public int[] RleR { get; }

    public Match? MatchesGet(int index)
    {
        return _cache[index];
    }

    Match MatchNew(ref Match? matches, int len, int offset)
    {
        // Lengths above the limit are cut down to it, never rejected.
        if (len == 0)
            throw new InvalidOperationException("exomizer: tried to allocate len0 match.");
        if (len > _maxLen)
            len = _maxLen;
        var mp = new Match { Len = len, Offset = offset, Next = matches };
        matches = mp;
        return mp;
    }

    public ExomizerMatchFinder(byte[] inbuf, int maxLen, int maxOffset, bool useImpreciseRle)
    {
        _buf = inbuf;
        Len = inbuf.Length;
        _maxLen = maxLen;
        _maxOffset = maxOffset;

        // compute max rle data for each location in buf
        int tlen = Len;
        Rle = new int[tlen + 1];
        RleR = new int[tlen + 1];
        _single = new MatchNode[tlen + 1];
        _cache = new Match[tlen + 1];

        // An empty buffer leaves every table and cache slot empty.
        if (tlen == 0) return;

        int last = _buf[0];
        for (int bp = 1; bp < tlen; bp++)
        {
            if (_buf[bp] == last)
            {
                // Rle counts equal bytes before bp within its run: "aaab" gives 0,1,2,0; a count
                // beyond the maximum length resets to 0.
                int l = Rle[bp - 1] + 1;
                if (l > _maxLen) l = 0;
                Rle[bp] = l;
            }
            else
            {
                Rle[bp] = 0;
            }
            last = _buf[bp];
        }

        // same data, but reversed
        for (int bp = tlen - 2; bp >= 0; bp--)
            RleR[bp] = Rle[bp] < Rle[bp + 1] ? RleR[bp + 1] + 1 : 0;

        // Sized to index any Rle value plus one, whether bounded by 65535 or by the buffer length.
        var rleCheck = new byte[Math.Max(65537, tlen + 2)];

        // compute all rle tuples
        for (int value = 0; value < 256; value++)
        {
            System.Array.Clear(rleCheck, 0, rleCheck.Length);
            MatchNode? prevNode = null;

            // forward
            for (int bp = 0; bp < tlen; bp++)
            {
                if (_buf[bp] == value)
                {
                    int rleOfs = Rle[bp];

                    // A position with more than 16 equal bytes still ahead is linked only if a
                    // node at the same run depth was already linked for this value.
                    if (rleCheck[rleOfs] == 0 && RleR[bp] > 16)
                        continue;

                    // With imprecise RLE, positions strictly inside a run get no node.
                    if (!(useImpreciseRle && RleR[bp] != 0 && Rle[bp] != 0))
                    {
                        var np = new MatchNode { Index = bp, Next = null };
                        rleCheck[rleOfs] = 1;
                        // Nodes for one value are chained in increasing index, so Next is the next
                        // later occurrence.
                        if (prevNode is not null) prevNode.Next = np;
                        _single[bp] = np;
                        prevNode = np;
                    }
                }
            }

            // reverse
            System.Array.Clear(rleCheck, 0, rleCheck.Length);
            prevNode = null;
            for (int bp = tlen - 1; bp >= 0; bp--)
            {
                if (_buf[bp] == value)
                {
                    int rleofs = RleR[bp];

                    MatchNode? np = _single[bp];
                    if (np == null)
                    {
                        // A skipped position is linked to the nearest later node, but only when a
                        // run end of length rleofs was already seen.
                        if (rleCheck[rleofs] != 0 && prevNode != null && rleofs > 0)
                        {
                            np = new MatchNode { Index = bp, Next = prevNode };
                            _single[bp] = np;
                        }
                    }
                    else
                    {
                        prevNode = np;
                    }

                    if (RleR[bp] <= 0)
                    {
                        // At a run's last byte, Rle+1 is the run's length.
                        rleofs = Rle[bp] + 1;
                        rleCheck[rleofs] = 1;
                    }
                }
            }
        }

        // After all RLE is gathered in the passes, generate cache of search results.
        for (int bp = tlen - 1; bp >= 0; bp--)
        {
            _cache[bp] = MatchesCalc(bp);
        }
    }

    Match? MatchesCalc(int index)
    {
        byte[] buf = _buf;
        Match? matches = null;
        // The literal goes in first so every list holds an Offset 0 entry; CachePeek relies on
        // finding it.
        Match best = MatchNew(ref matches, 1, 0); // literal, consider it the match to beat.

        MatchNode? rle = _single[index];
        if (rle != null)
            rle = rle.Next; // skip the node of this position itself

        while (rle != null)
        {
            // Nodes come in increasing index, so once one is too far every later one is too.
            if (rle.Index > index + _maxOffset)   // "far" matches are a waste of time
                break;

            // make a comparison between match data, first try optimized match
            int len = best.Offset > 0 ? best.Len : 0;
            int offset = rle.Index - index;
            int lenc = len;
            int p2 = index + 1 - lenc;

            while (lenc > 1 && buf[p2] == buf[p2 + offset])
            {
                int ofsa = RleR[p2];
                int ofsb = RleR[p2 + offset];
                int sel = ofsa < ofsb ? ofsa : ofsb;  // find shortest run
                // Skipping the shorter run is sound because both sides start with a byte already
                // known to match.
                lenc -= 1 + sel;  // both are primed with a known to match byte!
                p2 += 1 + sel;
            }

            if (lenc <= 1)
            {
                // Single-byte matches are only recorded for offsets below 17.
                if (offset < 17)
                {
                    // cache literals too
                    best = MatchNew(ref matches, 1, offset);
                }

                // full search from the length of the best match so far
                lenc = len;
                p2 = index - lenc;

                // extend the match backwards while the bytes agree
                while (lenc <= _maxLen && p2 >= 0 && buf[p2] == buf[p2 + offset])
                {
                    lenc++;
                    p2--;
                }

                if (lenc > len)
                {
                    // E.g. index 10 with p2 stopping at 6 gives length 4, bytes 7 through 10.
                    best = MatchNew(ref matches, index - p2, offset);
                }

                if (lenc > _maxLen) break;  // we already are as good as we can be, no need to search all the way back
                if (p2 < 0) break; // reached the buffer start, no longer match is possible
            }

            rle = rle.Next;
        }

        return matches;
    }

    static bool KeepThis(Match mp)
    {
        // drop single-byte matches that are far away
        return !(mp.Len == 1 && mp.Offset > 32);
    }

    void CachePeek(int pos, out Match? litp, out Match? seqp)
    {
        seqp = null;
        litp = null;

        if (pos < 0) return;

        Match? mp = MatchesGet(pos);
        litp = mp;
        // Relies on the literal entry that MatchesCalc always adds.
        while (litp!.Offset != 0)   // find the literal entry
            litp = litp.Next;

        // add RLE match to the list
        if (RleR[pos] > 0)
        {
            mp = new Match
            {
                Offset = 1,
                Len = Rle[pos] + 1,
                Next = mp
            };
        }

        while (mp != null)
        {
            if (mp.Offset != 0)
            {
                if (KeepThis(mp))
                {
                    if (seqp == null || mp.Len > seqp.Len ||
                        (mp.Len == seqp.Len && mp.Offset < seqp.Offset))
                    {
                        // select the longest run and then closest one 
                        seqp = mp;
                    }
                }

                if (litp!.Offset == 0 || litp.Offset > mp.Offset)
                {
                    // a single-byte match with a shorter offset replaces the literal

                    var lmp = new Match
                    {
                        Offset = mp.Offset,
                        Len = 1,
                        Next = null
                    };

                    // The offset is cut by the run length at the target, e.g. offset 5 with Rle 3
                    // there becomes 2, and never below 1.
                    int i = Rle[pos + mp.Offset];
                    if (lmp.Offset > i) lmp.Offset -= i; else lmp.Offset = 1;

                    if (KeepThis(lmp))
                    {
                        litp = lmp;
                    }
                }
            }

            mp = mp.Next;
        }
    }

    public IEnumerable<Match> CacheSequence()
    {
        int pos = Len - 1;

        while (true)
        {
            CachePeek(pos, out Match? litp, out Match? seqp);
            if (litp == null)
                yield break; // no matches at all

            // for some reason, "a" "bb" seems to be better 
            // than for example "ab" "b" ... weird but true

            Match? mp = litp; // assume literal is best
            if (seqp is not null)
            {
                CachePeek(pos - 1, out _, out Match? prev);

                // A null prev gives 0; a prev shorter than 3 gets one extra unit in the
                // comparison.
                int next = prev?.Len < 3 ? 1 : 0;

                if (prev == null || prev.Len + next <= seqp.Len)
                {
                    // use longer seqp, either it is longer 
                    // or it is equally long with a shorter offset
                    mp = seqp;
                }
            }

            // Moves down by the chosen length; the sequence ends once pos drops below 0.
            pos -= mp.Len;
            yield return mp;
        }
    }

    public static IEnumerable<Match> SnpSequence(SearchNode snp)
    {
        SearchNode? curr = snp;
        while (curr != null)
        {
            yield return curr.MatchVal!;
            curr = curr.Prev;
        }
    }
}
