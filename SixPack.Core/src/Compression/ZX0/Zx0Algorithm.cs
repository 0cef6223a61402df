/*
 * Plugs the SixCrunch ZX0 codec into IPackAlgorithm and writes a 6502 assembly decompressor as
 * source text. Compression passes on the caller's classic flag and effort, and backward
 * compression passes only effort. Decompression and surplus measurement always read classic-gamma
 * streams, which is the format the emitted routine decodes. The emitted routine keeps four 16-bit
 * zero-page words, holds its bit reservoir in X, and keeps Y at zero between commands.
 */
using System.IO;

namespace SixPack.Core.Compression.ZX0;

public sealed class Zx0Algorithm : IPackAlgorithm
{
    /// <summary>
    /// The class has no fields, so this one instance serves every caller.
    /// </summary>
    public static readonly Zx0Algorithm Instance = new();
    public string Name => "zx0";
    public byte[] Compress(byte[] data, int effort, bool classic, TextWriter? verbose)
        => ZX0Compressor.Compress(data, effort, classic, verbose);
    public byte[] CompressBackward(byte[] data, int effort, TextWriter? verbose)
        => ZX0BackwardCompressor.Compress(data, effort, verbose);
    /// <summary>
    /// inverted: false reaches the codec as the option classic=on.
    /// </summary>
    public byte[] Decompress(byte[] compressed) => ZX0Decompressor.Decompress(compressed, inverted: false);
    public int ComputeMaxSurplus(byte[] compressed) => ZX0Decompressor.ComputeMaxSurplus(compressed, inverted: false);

    /// <summary>
    /// zpBase must leave room for eight bytes, so at most $F8, so that every pointer used by the
    /// (zp),y modes stays in page zero.
    /// </summary>
    public void WriteDecompressorSource(TextWriter w, byte zpBase)
    {
        // Source emission uses standard 6502 zx0 semantics (classic Elias gamma).
        w.WriteLine($"; ZX0 decompressor for 6502 — classic Elias gamma");
        w.WriteLine($"; Set ZP src/dst pointers, then JSR dzx0");
        w.WriteLine();
        w.WriteLine($"zx0_srcptr      = ${zpBase:X2}");
        w.WriteLine($"zx0_dstptr      = ${zpBase+2:X2}");
        w.WriteLine($"zx0_length      = ${zpBase+4:X2}");
        w.WriteLine($"zx0_offset      = ${zpBase+6:X2}");
        w.WriteLine();
        // The offset starts at $FFFF, a negative distance of one byte, and the high length byte
        // starts at zero. X=$40 makes the first bit read a 0, so decoding always begins with a
        // literal run, and it leaves $80 in A as the empty-reservoir marker.
        w.WriteLine(         $"dzx0");
        w.WriteLine(         $"                ldy #$FF");
        w.WriteLine(         $"                sty <zx0_offset");
        w.WriteLine(         $"                sty <zx0_offset+1");
        w.WriteLine(         $"                iny");
        w.WriteLine(         $"                sty <zx0_length+1");
        w.WriteLine(         $"                ldx #$40");
        // Each gamma value starts at 1. The next bit picks a literal run (0) or a match with a new
        // offset (1).
        w.WriteLine(         $"zx0_next_cmd    lda #1");
        w.WriteLine(         $"                sta <zx0_length");
        w.WriteLine(         $"                txa");
        w.WriteLine(         $"                asl");
        w.WriteLine(         $"                bcc zx0_cp_literal");
        // Carry is set after a gamma read, so 0 minus a value whose low byte is 0 (256) leaves
        // carry set and ends decoding. Otherwise the value is negated and rotated, so the offset
        // is held as a negative 16-bit number.
        w.WriteLine(         $"zx0_new_offset  jsr zx0_gamma_flag");
        w.WriteLine(         $"                tya");
        w.WriteLine(         $"                sbc <zx0_length");
        w.WriteLine(         $"                bcs zx0_done");
        w.WriteLine(         $"                sec");
        w.WriteLine(         $"                ror");
        w.WriteLine(         $"                sta <zx0_offset+1");
        w.WriteLine(         $"                lda (zx0_srcptr),y");
        w.WriteLine(         $"                inc <zx0_srcptr");
        w.WriteLine(         $"                beq zx0_inc_of_src");
        // The low bit of the offset byte drops into carry. A 1 means length 1, and $FE is its
        // complement. A 0 means the rest of the length gamma is read, starting with a data bit.
        w.WriteLine(         $"zx0_off_skip1   ror");
        w.WriteLine(         $"                sta <zx0_offset");
        w.WriteLine(         $"                lda #$FE");
        w.WriteLine(         $"                bcs zx0_get_lz_dst");
        w.WriteLine(         $"                lda #1");
        w.WriteLine(         $"                sta <zx0_length");
        w.WriteLine(         $"                txa");
        w.WriteLine(         $"                jsr zx0_gamma_data");
        w.WriteLine(         $"                lda <zx0_length");
        w.WriteLine(         $"                eor #$FF");
        // Y takes the complement of the length, so the loop counts Y up to zero and copies
        // length+1 bytes. The destination pointer moves back by the same amount, so (zx0_dstptr),y
        // still starts at the true target. With length 5, Y is $FA and six bytes are copied.
        w.WriteLine(         $"zx0_get_lz_dst  tay");
        w.WriteLine(         $"                eor #$FF");
        w.WriteLine(         $"                adc <zx0_dstptr");
        w.WriteLine(         $"                sta <zx0_dstptr");
        w.WriteLine(         $"                bcs zx0_get_lz_win");
        w.WriteLine(         $"                dec <zx0_dstptr+1");
        // The window is the adjusted destination plus the negative offset. It is written into the
        // operand of the LDA below, so the routine must run from writable memory.
        w.WriteLine(         $"zx0_get_lz_win  clc");
        w.WriteLine(         $"                adc <zx0_offset");
        w.WriteLine(         $"                sta zx0_winptr");
        w.WriteLine(         $"                lda <zx0_dstptr+1");
        w.WriteLine(         $"                adc <zx0_offset+1");
        w.WriteLine(         $"                sta zx0_winptr+1");
        // Once Y wraps, the destination moves on a page. Each count in the high length byte copies
        // one more full page from the next window page.
        w.WriteLine(         $"zx0_winptr      = *+1");
        w.WriteLine(         $"zx0_lz_page     lda $1234,y");
        w.WriteLine(         $"                sta (zx0_dstptr),y");
        w.WriteLine(         $"                iny");
        w.WriteLine(         $"                bne zx0_lz_page");
        w.WriteLine(         $"                inc <zx0_dstptr+1");
        w.WriteLine(         $"                lda <zx0_length+1");
        w.WriteLine(         $"                beq zx0_next_cmd");
        w.WriteLine(         $"                dec <zx0_length+1");
        w.WriteLine(         $"                inc zx0_winptr+1");
        w.WriteLine(         $"                bne zx0_lz_page");
        // The reservoir is pushed because X counts the literal bytes. A low length byte of 0 first
        // lowers the high byte, so 256 copies exactly one page.
        w.WriteLine(         $"zx0_done        rts");
        w.WriteLine(         $"zx0_cp_literal  jsr zx0_gamma_flag");
        w.WriteLine(         $"                pha");
        w.WriteLine(         $"                ldx <zx0_length");
        w.WriteLine(         $"                bne zx0_cp_byte");
        w.WriteLine(         $"zx0_cp_page     dec <zx0_length+1");
        w.WriteLine(         $"zx0_cp_byte     lda (zx0_srcptr),y");
        w.WriteLine(         $"                sta (zx0_dstptr),y");
        w.WriteLine(         $"                nop");
        w.WriteLine(         $"                nop");
        w.WriteLine(         $"                nop");
        // The branches to the high-byte increments always return here, because carry is still set
        // from the gamma read.
        w.WriteLine(         $"                inc <zx0_srcptr");
        w.WriteLine(         $"                beq zx0_inc_cp_src");
        w.WriteLine(         $"zx0_cp_skip1    inc <zx0_dstptr");
        w.WriteLine(         $"                beq zx0_inc_cp_dst");
        w.WriteLine(         $"zx0_cp_skip2    dex");
        w.WriteLine(         $"                bne zx0_cp_byte");
        w.WriteLine(         $"                lda <zx0_length+1");
        w.WriteLine(         $"                bne zx0_cp_page");
        // X is 0 after the loop, so INX restores the starting gamma value of 1. The restored
        // reservoir then gives the bit choosing a repeat offset (0) or a new one (1).
        w.WriteLine(         $"                inx");
        w.WriteLine(         $"                stx <zx0_length");
        w.WriteLine(         $"                pla");
        w.WriteLine(         $"                asl");
        w.WriteLine(         $"                bcc zx0_old_offset");
        w.WriteLine(         $"                jmp zx0_new_offset");
        // For a repeat match the length is the gamma value itself, held as its negative in Y. A
        // low byte of 0 means Y already covers a full page, so the high byte drops by one first.
        // SEC makes the final BCS always branch.
        w.WriteLine(         $"zx0_old_offset  jsr zx0_gamma_flag");
        w.WriteLine(         $"                tya");
        w.WriteLine(         $"                sbc <zx0_length");
        w.WriteLine(         $"                sec");
        w.WriteLine(         $"                bne zx0_get_lz_dst");
        w.WriteLine(         $"                dec <zx0_length+1");
        w.WriteLine(         $"                bcs zx0_get_lz_dst");
        w.WriteLine(         $"zx0_inc_of_src  inc <zx0_srcptr+1");
        w.WriteLine(         $"                jmp zx0_off_skip1");
        w.WriteLine(         $"zx0_inc_cp_src  inc <zx0_srcptr+1");
        w.WriteLine(         $"                bcs zx0_cp_skip1");
        w.WriteLine(         $"zx0_inc_cp_dst  inc <zx0_dstptr+1");
        w.WriteLine(         $"                bcs zx0_cp_skip2");
        // This branch is taken unless the source pointer wraps past $FFFF, so it acts as a jump.
        w.WriteLine(         $"zx0_inc_ga_src  inc <zx0_srcptr+1");
        w.WriteLine(         $"                bne zx0_gamma_skip");
        // Each 0 flag bit is followed by a data bit shifted into zx0_length, and a 1 flag ends the
        // value. A shift that leaves A zero with carry set has pulled out the marker, so a new
        // byte is loaded and ROL feeds the carry in as the next marker.
        w.WriteLine(         $"zx0_gamma_data  asl");
        w.WriteLine(         $"                rol <zx0_length");
        w.WriteLine(         $"zx0_gamma_flag  asl");
        w.WriteLine(         $"                bcc zx0_gamma_data");
        w.WriteLine(         $"                bne zx0_gamma_done");
        w.WriteLine(         $"zx0_gamma_load  lda (zx0_srcptr),y");
        w.WriteLine(         $"                inc <zx0_srcptr");
        w.WriteLine(         $"                beq zx0_inc_ga_src");
        w.WriteLine(         $"zx0_gamma_skip  rol");
        w.WriteLine(         $"                bcs zx0_gamma_done");
        // This loop shifts data bits into both bytes of zx0_length.
        w.WriteLine(         $"zx0_gamma_word  asl");
        w.WriteLine(         $"                rol <zx0_length");
        w.WriteLine(         $"                rol <zx0_length+1");
        w.WriteLine(         $"                asl");
        w.WriteLine(         $"                bcc zx0_gamma_word");
        w.WriteLine(         $"                beq zx0_gamma_load");
        // The leftover reservoir goes back into X for the next read.
        w.WriteLine(         $"zx0_gamma_done  tax");
        w.WriteLine(         $"                rts");
    }
}
