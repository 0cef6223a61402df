/*
 * Compresses with the SixCrunch ZX0 codec through SixCrunchCodecs, passing effort and gamma mode
 * as codec options, and can print a summary of the packed stream. When a writer is given,
 * ZX0StreamAnalyzer reparses the result, and its command, literal and match counts are printed
 * against the input length.
 */
using System;
using System.IO;
using SixCrunch.Commodore.Zx0;

namespace SixPack.Core.Compression.ZX0;

/// <summary>
/// ZX0 compressor — delegates to the SixCrunch ZX0 codec.
/// </summary>
public static class ZX0Compressor
{
    /// <param name="effort">1=level1, 9=level9 (top).</param>
    /// <param name="classic">true=classic Elias gamma, false=inverted gamma.</param>
    public static byte[] Compress(byte[] data, int effort = 9, bool classic = false,
                                  TextWriter? verbose = null)
    {
        if (data == null || data.Length == 0) return Array.Empty<byte>();
        // Values outside 1–9 move to the nearest end, so 12 becomes 9 and 0 becomes 1, and the
        // printed effort matches what the codec used.
        effort = Math.Clamp(effort, 1, 9);
        var r = SixCrunchCodecs.Pack("zx0", data, ("effort", effort.ToString()),
                                     ("classic", classic ? "on" : "off"));
        if (verbose != null) PrintStreamStats(r, data.Length, effort, classic, verbose);
        return r;
    }

    private static void PrintStreamStats(byte[] packed, int inLen, int effort, bool classic, TextWriter w)
    {
        // The analyzer takes the opposite flag, since classic off means inverted gamma.
        ZX0StreamAnalyzer.StreamStats stats = ZX0StreamAnalyzer.Analyze(packed, inverted: !classic);
        //  Header: effort and gamma mode
        var effortSlots = effort switch { 1 => 4, 2 => 8, 3 => 12, 4 => 16, 5 => 24, 6 => 32, 7 => 40, 8 => 56, _ => 72 };
        // After clamping, only 9 reaches the switch's default arm, giving 72 slots; the slot count
        // is only printed and never passed to the codec.
        w.WriteLine($"  effort     {effort} ({effortSlots} slots)  ·  gamma: {(classic ? "classic" : "modern/inverted")}");

        //  Command breakdown
        w.WriteLine($"  commands   {stats.TotalCommands} total  ({stats.LiteralRuns} literal runs, {stats.NewMatchCount} new-match, {stats.RepMatchCount} rep-match)");

        // Literals
        w.WriteLine($"  literals   {stats.LiteralRuns,6} runs    · {stats.LiteralBytes,8} raw bytes  ({stats.LiteralBytes*100.0/inLen:F1}% of input as literals)");

        // New-match
        if (stats.NewMatchCount > 0)
        {
            // These are integer averages and they truncate, so an offset sum of 10 over 3 matches
            // prints 3; the count check above keeps this from dividing by zero.
            var avgOff = stats.NewMatchOffsetSum / stats.NewMatchCount;
            var avgLen = stats.NewMatchBytes / stats.NewMatchCount;
            w.WriteLine($"  new-match  {stats.NewMatchCount,6} matches · offset ${stats.NewMatchMinOff:X4}–${stats.NewMatchMaxOff:X4} avg ${avgOff:X4}  · length {stats.NewMatchMinLen}–{stats.NewMatchMaxLen} avg {avgLen}");
        }
        else
            w.WriteLine($"  new-match  {stats.NewMatchCount,6} matches");

        //  Rep-match
        if (stats.RepMatchCount > 0)
        {
            // Same truncating average, guarded by the rep-match count check.
            var avgRLen = stats.RepMatchBytes / stats.RepMatchCount;
            w.WriteLine($"  rep-match  {stats.RepMatchCount,6} matches · length {stats.RepMatchMinLen}–{stats.RepMatchMaxLen} avg {avgRLen}");
        }
        else
            w.WriteLine($"  rep-match  {stats.RepMatchCount,6} matches");
    }
}
