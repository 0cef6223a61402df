/*
 * Adapts the ByteBoozer2 codec to IPackAlgorithm by forwarding every operation to the static Bb2
 * compressor and decompressor, which reach the shared engine under the "bb2" key. Effort passes
 * straight through, and the classic flag is never read.
 */
using System;
using System.IO;

namespace SixPack.Core.Compression.BB2;

/// <summary>
/// ByteBoozer2 algorithm: effort is passed to the compressor.
/// </summary>
public sealed class Bb2Algorithm : IPackAlgorithm
{
    /// <summary>
    /// Holds no state, so one shared instance serves all callers.
    /// </summary>
    public static readonly Bb2Algorithm Instance = new();

    public string Name => "bb2";

    public byte[] Compress(byte[] data, int effort, bool classic = false, TextWriter? verbose = null)
    {
        var compressed = Bb2Compressor.Compress(data, effort);
        if (verbose is not null)
        {
            verbose.WriteLine($"  algorithm  ByteBoozer2  (effort {effort})");
            // The ratio is computed in double, so an empty input prints NaN rather than throwing.
            verbose.WriteLine($"  {data.Length} → {compressed.Length} bytes ({100.0 * compressed.Length / data.Length:F1}%)");
        }
        return compressed;
    }

    public byte[] CompressBackward(byte[] data, int effort, TextWriter? verbose = null)
    {
        // Cloning leaves the caller's array untouched. Reversing the output again means a
        // decompressor that reads the stream from its end and writes downward rebuilds the bytes
        // in their original order.
        var reversed = (byte[])data.Clone();
        Array.Reverse(reversed);
        var compressed = Bb2Compressor.Compress(reversed, effort);
        Array.Reverse(compressed);
        return compressed;
    }

    public byte[] Decompress(byte[] compressed) => Bb2Decompressor.Decompress(compressed);

    public int ComputeMaxSurplus(byte[] compressed) => Bb2Decompressor.ComputeMaxSurplus(compressed);

    public void WriteDecompressorSource(TextWriter w, byte zpBase = 0xF8)
    {
        w.WriteLine("; ByteBoozer2 decompressor for 6502");
        w.WriteLine("; Based on KSX's ByteBoozer / Kim Sample");
        w.WriteLine("; Set ZP src/dst pointers, then JSR bb2_decomp");
        w.WriteLine();
        // The two zero-page symbols are placed at zpBase and zpBase+2 and printed as two-digit
        // hex.
        w.WriteLine($"bb2_bits        = ${zpBase:X2}");
        w.WriteLine($"bb2_put         = ${zpBase + 2:X2}");
        w.WriteLine();
        w.WriteLine("; See src/6pack.Asm/Stubs/bb2_decomp.asm for the complete source.");
        w.WriteLine("; The decompressor is ~160 bytes assembled.");
    }
}
