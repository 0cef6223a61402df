/*
 * Holds the path node type and a backward shortest-path search that chooses literal, RLE and match
 * steps. SearchBuffer walks positions from the end of the buffer towards 0. Each node keeps the
 * cheapest known cost from its index to the end, the step taken and the node that step reaches.
 * The current literal-run start and RLE anchor carry over between positions, and each candidate
 * match is tried at every length from its full length down to 1.
 */
using System;

namespace SixCrunch.Commodore.Exomizer;

/// <summary>
/// One node per buffer position; MatchVal is the step from this node to Prev.
/// </summary>
internal sealed class SearchNode
{
    public int Index;
    public Match MatchVal = new();
    /// <summary>
    /// Sum of offsets along the path, used only to break ties between equal scores.
    /// </summary>
    public long TotalOffset;
    public double TotalScore;
    public SearchNode? Prev;
}

/// <summary>
/// Shortest-path search backwards over the buffer: candidate matches (from
/// ExomizerMatchFinder), RLE runs and literal runs form edges; exomizer's
/// bit prices (OptimalEncode) are the edge weights. Returns the path node
/// for index 0, whose Prev chain leads to the end of the buffer.
/// </summary>
internal static class ExomizerSearch
{
    /// <summary>
    /// Scores at or above this price an uncovered value, and such edges are never taken.
    /// </summary>
    private const double Huge = 100000000.0;

    /// <summary>
    /// ctx's match lists and Rle/RleR tables and emd's interval tables must already be built, since
    /// OptimalEncode prices every edge from them. The walk stops early when a position has no match
    /// list.
    /// </summary>
    public static SearchNode SearchBuffer(ExomizerMatchFinder ctx, EncodeMatchData emd, bool useLiteralSequences)
    {
        int listSize = ctx.Len + 1;
        var nodeList = new SearchNode[listSize];
        for (int i = 0; i < listSize; i++) nodeList[i] = new SearchNode();

        // head is the end node with score 0. Other nodes start with MatchVal.Len 0, which the
        // match step treats as having no step yet.
        listSize--;
        SearchNode head = nodeList[listSize];
        head.Index = listSize;
        head.MatchVal.Offset = 0;
        head.MatchVal.Len = 0;
        head.TotalOffset = 0;
        head.TotalScore = 0;
        head.Prev = null;

        SearchNode? litNp = head;
        int litLen = 0;
        SearchNode? rleNp = null;

        while (listSize > 0)
        {
            Match? mp = ctx.MatchesGet(listSize - 1);
            if (mp is null) break;

            SearchNode np;

            if (useLiteralSequences)
            {
                np = nodeList[listSize];
                // When literals from litNp at 8 bits per byte cost more than np's current total,
                // or the run passes 65535, np becomes the new run start; otherwise a literal step
                // costing litLen*8 + 35 bits is offered.
                if ((litNp.TotalScore + litLen * 8 - np.TotalScore) > 0 || litLen > 65535)
                {
                    litNp = np;
                    litLen = 0;
                }
                else
                {
                    double bits = litLen * 8 + 35;
                    double score = litNp.TotalScore + bits;
                    if (np.TotalScore > score)
                    {
                        np.TotalScore = score;
                        np.TotalOffset = litNp.TotalOffset;
                        np.Prev = litNp;
                        np.MatchVal.Len = litLen;
                        np.MatchVal.Offset = 0;
                    }
                }
            }

            np = nodeList[listSize];
            // The anchor is dropped when it lies over 65535 positions away or beyond the run
            // reachable from np. Otherwise np takes over when its total plus the price of its own
            // run is no higher than the anchor's.
            if (rleNp is null || np.Index + 65535 < rleNp.Index
                || (np.Index + ctx.RleR[np.Index]) < rleNp.Index)
            {
                rleNp = (ctx.Rle[np.Index] > 0) ? np : null;
            }
            else if (ctx.Rle[np.Index] > 0
                && (np.Index + ctx.RleR[np.Index]) >= rleNp.Index)
            {
                var match = new Match { Len = ctx.Rle[rleNp.Index], Offset = 1 };
                double bits = ExomizerOptimal.OptimalEncode(match, emd);
                double score = rleNp.TotalScore + bits;

                match.Len = ctx.Rle[np.Index];
                match.Offset = 1;
                bits = ExomizerOptimal.OptimalEncode(match, emd);
                if (np.TotalScore + bits <= score)
                    rleNp = np;
            }

            // The stretch from np to the anchor becomes an offset-1 step; e.g. np at 100 and the
            // anchor at 107 give length 7.
            if (rleNp is not null && !ReferenceEquals(rleNp, np))
            {
                var match = new Match { Len = rleNp.Index - np.Index, Offset = 1 };
                double bits = ExomizerOptimal.OptimalEncode(match, emd);
                double score = rleNp.TotalScore + bits;
                if (np.TotalScore > score)
                {
                    np.TotalScore = score;
                    np.TotalOffset = rleNp.TotalOffset + 1;
                    np.Prev = rleNp;
                    np.MatchVal.Len = match.Len;
                    np.MatchVal.Offset = 1;
                }
            }

            // This node's totals are final here; each match from it relaxes the node match.Len
            // positions lower.
            double totalScore = nodeList[listSize].TotalScore;
            long totalOffset = nodeList[listSize].TotalOffset;

            for (; mp is not null; mp = mp.Next)
            {
                int minLen = 1;
                var match = new Match { Offset = mp.Offset, Len = mp.Len, Next = null };

                match.Len = mp.Len;
                // Shorter lengths land on other nodes, which may give those nodes a cheaper path.
                while (match.Len >= minLen)
                {
                    double bits = ExomizerOptimal.OptimalEncode(match, emd);
                    double score = totalScore + bits;
                    long checkOff = totalOffset + match.Offset;
                    np = nodeList[listSize - match.Len];

                    // Updates when the node has no step yet or the cost is lower. On equal cost it
                    // updates for a literal step, or for the same length with an offset sum no
                    // larger.
                    if (score < Huge
                        && (np.MatchVal.Len == 0
                            || score < np.TotalScore
                            || (score == np.TotalScore
                                && (match.Offset == 0
                                    || (np.MatchVal.Len == match.Len && checkOff <= np.TotalOffset)))))
                    {
                        np.Index = listSize - match.Len;
                        np.MatchVal.Offset = match.Offset;
                        np.MatchVal.Len = match.Len;
                        np.TotalOffset = checkOff;
                        np.TotalScore = score;
                        np.Prev = nodeList[listSize];
                    }
                    match.Len--;
                }
            }

            listSize--;
            litLen++;
        }
        return nodeList[0];
    }
}
