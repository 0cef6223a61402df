/*
 * Wraps the shared engine's "rle" codec as an IPackAlgorithm and can emit a complete 6502 routine
 * that decodes the same stream. Compress and CompressBackward ignore effort, classic and, for the
 * backward form, verbose. The routine expects the caller to set the source and destination
 * pointers before the JSR.
 */
using System;
using System.IO;

namespace SixPack.Core.Compression.RLE;

/// <summary>
/// Simple RLE algorithm: no effort-based optimization, no gamma mode.
/// </summary>
public sealed class RleAlgorithm : IPackAlgorithm
{
    public static readonly RleAlgorithm Instance = new();

    public string Name => "rle";

    public byte[] Compress(byte[] data, int effort, bool classic = false, TextWriter? verbose = null)
    {
        // Effort is not passed on, so every effort level yields the same output.
        var compressed = RleCompressor.Compress(data);
        if (verbose is not null)
        {
            verbose.WriteLine($"  algorithm  RLE  (effort and gamma mode ignored)");
            verbose.WriteLine($"  {data.Length} → {compressed.Length} bytes ({100.0 * compressed.Length / data.Length:F1}%)");
        }
        return compressed;
    }

    public byte[] CompressBackward(byte[] data, int effort, TextWriter? verbose = null)
    {
        // Reverses a copy, compresses it, then reverses the result so it can be consumed from its
        // end while output is written downward.
        var reversed = (byte[])data.Clone();
        Array.Reverse(reversed);
        var compressed = RleCompressor.Compress(reversed);
        Array.Reverse(compressed);
        return compressed;
    }

    public byte[] Decompress(byte[] compressed) => RleDecompressor.Decompress(compressed);

    public int ComputeMaxSurplus(byte[] compressed) => RleDecompressor.ComputeMaxSurplus(compressed);

    public void WriteDecompressorSource(TextWriter w, byte zpBase = 0xF8)
    {
        w.WriteLine("; RLE decompressor for 6502");
        // For a repeat byte the count is n-126, so $80 gives 2 copies and $FF gives 129.
        w.WriteLine("; Stream: $00=EOF, $01-$7F=literal run, $80-$FF=repeat (n-126) times");
        w.WriteLine("; Set ZP src/dst pointers, then JSR rle_decomp");
        w.WriteLine();
        // Each pointer is a low/high pair; with the default $F8, the source is at $F8/$F9 and the
        // destination at $FA/$FB.
        w.WriteLine($"rle_srcptr      = ${zpBase:X2}");
        w.WriteLine($"rle_dstptr      = ${zpBase + 2:X2}");
        w.WriteLine();
        w.WriteLine("rle_decomp");
        // Y stays 0 for the whole routine, so (ptr),y reads and writes exactly at each pointer.
        w.WriteLine("                ldy #0");
        w.WriteLine("rle_next_cmd    lda (rle_srcptr),y");
        // A $00 command ends decoding before the source pointer moves, so on return it still
        // points at the terminator.
        w.WriteLine("                beq rle_done");
        w.WriteLine("                inc <rle_srcptr");
        w.WriteLine("                bne rle_no_inc1");
        w.WriteLine("                inc <rle_srcptr+1");
        // Carry is set when A >= $80, which selects the repeat path. Otherwise A (1 to 127)
        // becomes the literal count in X.
        w.WriteLine("rle_no_inc1     cmp #$80");
        w.WriteLine("                bcs rle_run");
        w.WriteLine("                tax");
        // Copies X bytes one at a time, advancing both 16-bit pointers by incrementing the low
        // byte and carrying into the high byte when it wraps to zero.
        w.WriteLine("rle_lit_byte    lda (rle_srcptr),y");
        w.WriteLine("                sta (rle_dstptr),y");
        w.WriteLine("                nop");
        w.WriteLine("                nop");
        w.WriteLine("                nop");
        w.WriteLine("                inc <rle_srcptr");
        w.WriteLine("                bne rle_lit_ns");
        w.WriteLine("                inc <rle_srcptr+1");
        w.WriteLine("rle_lit_ns      inc <rle_dstptr");
        w.WriteLine("                bne rle_lit_nd");
        w.WriteLine("                inc <rle_dstptr+1");
        w.WriteLine("rle_lit_nd      dex");
        w.WriteLine("                bne rle_lit_byte");
        // DEX has just reached zero, so this branch is always taken.
        w.WriteLine("                beq rle_next_cmd");
        w.WriteLine("rle_run         sec");
        // Carry is set first so SBC subtracts exactly 126. For example, $85 (133) becomes a count
        // of 7.
        w.WriteLine("                sbc #126");
        w.WriteLine("                tax");
        // The single repeated value is read once, then stored X times while only the destination
        // pointer advances.
        w.WriteLine("                lda (rle_srcptr),y");
        w.WriteLine("                inc <rle_srcptr");
        w.WriteLine("                bne rle_run_ns");
        w.WriteLine("                inc <rle_srcptr+1");
        w.WriteLine("rle_run_ns      sta (rle_dstptr),y");
        w.WriteLine("                inc <rle_dstptr");
        w.WriteLine("                bne rle_run_nd");
        w.WriteLine("                inc <rle_dstptr+1");
        w.WriteLine("rle_run_nd      dex");
        w.WriteLine("                bne rle_run_ns");
        w.WriteLine("                beq rle_next_cmd");
        w.WriteLine("rle_done        rts");
    }
}
