/*
 * Packs the input with the registry "zx0" codec in backward mode, with effort clamped to 1–9. Null
 * or empty input gives an empty array, and a writer, if given, gets the size ratio.
 */
using System;
using System.IO;

namespace SixPack.Core.Compression.ZX0;

public static class ZX0BackwardCompressor
{
    public static byte[] Compress(byte[] input, int effort, TextWriter? verbose = null)
    {
        if (input == null || input.Length == 0) return Array.Empty<byte>();
        var r = SixCrunchCodecs.Pack("zx0", input, ("effort", Math.Clamp(effort, 1, 9).ToString()), ("backward", "on"));
        if (verbose != null)
            verbose.WriteLine($"  backward   {input.Length} → {r.Length} bytes ({100.0*r.Length/input.Length:F1}%)");
        return r;
    }
}
