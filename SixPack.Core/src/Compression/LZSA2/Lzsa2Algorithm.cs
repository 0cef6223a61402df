/*
 * Adapts the LZSA2 codec to IPackAlgorithm by forwarding compression, decompression and surplus
 * queries to the static Lzsa2 classes, which call the shared engine with the "lzsa2" key. Effort
 * reaches the compressor, while the classic flag is accepted but never used.
 */
using System;
using System.IO;

namespace SixPack.Core.Compression.LZSA2;

/// <summary>
/// LZSA2 algorithm: effort is passed to the compressor, gamma mode is ignored.
/// </summary>
public sealed class Lzsa2Algorithm : IPackAlgorithm
{
    /// <summary>
    /// Stateless, so a single shared instance is enough.
    /// </summary>
    public static readonly Lzsa2Algorithm Instance = new();

    public string Name => "lzsa2";

    public byte[] Compress(byte[] data, int effort, bool classic = false, TextWriter? verbose = null)
    {
        var compressed = Lzsa2Compressor.Compress(data, effort);
        if (verbose is not null)
        {
            verbose.WriteLine($"  algorithm  LZSA2  (effort {effort}, gamma mode ignored)");
            // Because the percentage is computed in double, empty input yields NaN here instead of
            // an exception.
            verbose.WriteLine($"  {data.Length} → {compressed.Length} bytes ({100.0 * compressed.Length / data.Length:F1}%)");
        }
        return compressed;
    }

    public byte[] CompressBackward(byte[] data, int effort, TextWriter? verbose = null)
    {
        // The input is reversed on a copy, compressed, and the result reversed in place. Reading
        // that stream from its last byte yields the forward stream for the reversed data, so
        // writing downward restores the original order. The verbose writer is ignored on this
        // path.
        var reversed = (byte[])data.Clone();
        Array.Reverse(reversed);
        var compressed = Lzsa2Compressor.Compress(reversed, effort);
        Array.Reverse(compressed);
        return compressed;
    }

    public byte[] Decompress(byte[] compressed) => Lzsa2Decompressor.Decompress(compressed);

    public int ComputeMaxSurplus(byte[] compressed) => Lzsa2Decompressor.ComputeMaxSurplus(compressed);

    public void WriteDecompressorSource(TextWriter w, byte zpBase = 0xF8)
    {
        w.WriteLine("; LZSA2 decompressor for 6502");
        w.WriteLine("; Raw block format with EOD marker");
        w.WriteLine("; Set ZP src/dst pointers, then JSR lzsa2_decomp");
        w.WriteLine("; Based on Alex Sample's LZSA (zlib license)");
        w.WriteLine();
        // Six symbols occupy zpBase through zpBase+7; with the default $F8 they are src $F8, dst
        // $FA, nibcount $FC, nibbles $FD, offhi $FE and offlo $FF. They stay inside zero page only
        // for zpBase up to $F8.
        w.WriteLine($"lzsa2_src       = ${zpBase:X2}");
        w.WriteLine($"lzsa2_dst       = ${zpBase + 2:X2}");
        w.WriteLine($"lzsa2_nibcount  = ${zpBase + 4:X2}");
        w.WriteLine($"lzsa2_nibbles   = ${zpBase + 5:X2}");
        w.WriteLine($"lzsa2_offhi     = ${zpBase + 6:X2}");
        w.WriteLine($"lzsa2_offlo     = ${zpBase + 7:X2}");
        w.WriteLine();
        w.WriteLine("; Full decompressor source omitted for brevity —");
        w.WriteLine("; use `6pack asm -a lzsa2 -o file.asm` or see");
        w.WriteLine("; src/6pack.Asm/Stubs/lzsa2_decomp.asm for the complete source.");
        w.WriteLine("; The decompressor is ~190 bytes assembled.");
    }
}
