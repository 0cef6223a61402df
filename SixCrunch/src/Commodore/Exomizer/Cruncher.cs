using System.Collections.Generic;

namespace SixCrunch.Commodore.Exomizer;

/// <summary>
/// Crunch options.
/// </summary>
internal sealed class ExomizerCrunchOptions
{
    /// <summary>Use imprecise RLE sequences.</summary>
    public bool UseImpreciseRle;

    /// <summary>Maximum number of passes of optimization and searches.</summary>
    public int MaxPasses = 65535;
    public int MaxLen = 65535;
    public int MaxOffset = 65535;
    public bool UseLiteralSequences = true;

    /// <summary>Output the optimal encoding table after the crunched data.</summary>
    public bool OutputHeader = true;
}

/// <summary>
/// Raw exomizer cruncher. <see cref="Crunch"/> reverses the input, crunches it backwards and
/// reverses the result.
/// </summary>
static class ExomizerEncoder
{
    public static byte[] Crunch(byte[] input, ExomizerCrunchOptions options)
    {
        var mem = (byte[])input.Clone();
        // Cloned first, so the caller's array is never reversed.
        System.Array.Reverse(mem);          // the cruncher only handles backwards.
        var outBuf = new List<byte>();
        CrunchBackwards(mem, outBuf, options);
        var crunched = outBuf.ToArray();
        System.Array.Reverse(crunched);     // reverse output for backwards decruncher.
        return crunched;
    }

    /// <remarks>
    /// Crunches the buffer as it is, without reversing input or output.
    /// </remarks>
    public static byte[] CrunchBackwards(byte[] input, ExomizerCrunchOptions options)
    {
        var outBuf = new List<byte>();
        CrunchBackwards(input, outBuf, options);
        return outBuf.ToArray();
    }

    static void CrunchBackwards(byte[] input, List<byte> outBuf, ExomizerCrunchOptions options)
    {
        var emd = new EncodeMatchData();
        emd.Out = null;
        emd.Init();

        var context = new ExomizerMatchFinder(input, options.MaxLen, options.MaxOffset, options.UseImpreciseRle);
        emd.Out = null;
        emd.Init();

        // here is where compression happens
        SearchNode? searcher = DoCompress(context, emd, options.MaxPasses, options.UseLiteralSequences);

        // backwards output
        DoOutput(context, searcher, emd, outBuf, options.OutputHeader);
    }

    static SearchNode? DoCompress(ExomizerMatchFinder ctx, EncodeMatchData emd, int maxPasses,
                                  bool useLiteralSequences)
    {
        int i = 1;
        string prevEncoding = "";

        // The first encoding is optimised from the match finder's own greedy sequence.
        ExomizerOptimal.OptimalOptimize(emd, ctx.CacheSequence());

        // repeat passes while the result keeps improving
        SearchNode? best = null;
        double lowest = 100000000.0;
        while (true)
        {
            SearchNode searcher = ExomizerSearch.SearchBuffer(ctx, emd, useLiteralSequences);
            double cost = searcher.TotalScore;

            // is new result worse than the best?
            if (cost >= lowest)
                break;
            best = searcher;
            lowest = cost;

            // if we won't try again then break
            i++;
            // The first pass counts as pass 1, so maxPasses 1 runs exactly one search.
            if (i > maxPasses)
                break;

            // new optimal encoding
            emd.Init();
            ExomizerOptimal.OptimalOptimize(emd, ExomizerMatchFinder.SnpSequence(searcher));

            // export the encoding to compare with the previous pass
            string encStr = ExomizerOptimal.EncodingExport(emd);

            // repeated encoding, we are done as this means that we get the same
            // decisions as in the last step too => output
            if (encStr == prevEncoding)
                break;
            prevEncoding = encStr;
        }

        return best;
    }

    static void DoOutput(ExomizerMatchFinder ctx, SearchNode? snp, EncodeMatchData emd,
                         List<byte> outBuf, bool outputHeader)
    {
        var obChain = new ExomizerOutput(outBuf);
        emd.Out = obChain;

        // Each code is written in the reverse of its decode order, flag bit last, because the
        // stream is read from the far end after reversal.
        obChain.GammaCode(16);              // end code
        obChain.Bits(1, 0);                 // match, not literal

        byte[] buf = ctx.Buf;
        while (snp is not null)
        {
            Match? mp = snp.MatchVal;
            if (mp is not null && mp.Len > 0)
            {
                // Offset 0 marks literal data: length 1 is a single byte, longer is a literal run.
                if (mp.Offset == 0)
                {
                    if (mp.Len == 1)
                    {
                        obChain.Byte(buf[snp.Index]);
                        obChain.Bits(1, 1);     // literal
                    }
                    else
                    {
                        for (int i = 0; i < mp.Len; i++)
                            obChain.Byte(buf[snp.Index + i]);

                        // Sixteen bits, matching the decoder's 16-bit read of a run length.
                        obChain.Bits(16, mp.Len);
                        obChain.GammaCode(17);  // sequence code
                        obChain.Bits(1, 0);     // match, not literal
                    }
                }
                else
                {
                    ExomizerOptimal.OptimalEncode(mp, emd);
                    obChain.Bits(1, 0);         // match, not literal
                }
            }
            snp = snp.Prev;
        }

        // The table is written last, so the reversed stream yields it first, just after the primer
        // byte.
        if (outputHeader)
            ExomizerOptimal.OptimalOut(obChain, emd);
        obChain.BitsFlush();

        emd.Out = null;
    }
}
