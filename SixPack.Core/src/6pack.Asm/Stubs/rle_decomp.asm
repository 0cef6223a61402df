; RLE decompressor core for the SFX frame (RleAlgorithm.WriteDecompressorSource's routine)
; Stream: $00=EOF, $01-$7F=literal run, $80-$FF=repeat (n-126) times
; Runs at $0100; entered with rle_srcptr/rle_dstptr set, $01 = $30, interrupts off.
; Frame shared with the ZX0 core: exit block at offset 101 (bank operand 102, sys operand 107),
; effect hook (three nops after each literal store, A = the byte) at 123, 210 bytes in all.

rle_srcptr      = $F8
rle_dstptr      = $FA

                * = $0100

rle_decomp
                ldy #0
rle_next_cmd    lda (rle_srcptr),y
                beq rle_done
                inc <rle_srcptr
                bne rle_no_inc1
                inc <rle_srcptr+1
rle_no_inc1     cmp #$80
                bcs rle_run
                tax
                bne rle_lit_byte        ; always: a literal count is 1..127
rle_run         sec
                sbc #126
                tax
                lda (rle_srcptr),y
                inc <rle_srcptr
                bne rle_run_ns
                inc <rle_srcptr+1
rle_run_ns      sta (rle_dstptr),y
                inc <rle_dstptr
                bne rle_run_nd
                inc <rle_dstptr+1
rle_run_nd      dex
                bne rle_run_ns
                beq rle_next_cmd

                .fill 101 - (* - rle_decomp), 0
rle_done        lda #$37                ; exit bank (offset 102)
                sta $01
                cli
                jmp $0000               ; sys (offset 107)

                .fill 119 - (* - rle_decomp), 0
rle_lit_byte    lda (rle_srcptr),y
                sta (rle_dstptr),y
                nop                     ; effect hook (offset 123)
                nop
                nop
                inc <rle_srcptr
                bne rle_lit_ns
                inc <rle_srcptr+1
rle_lit_ns      inc <rle_dstptr
                bne rle_lit_nd
                inc <rle_dstptr+1
rle_lit_nd      dex
                bne rle_lit_byte
                jmp rle_next_cmd

                .fill 210 - (* - rle_decomp), 0
                .cerror rle_done - rle_decomp != 101 || rle_lit_byte + 4 - rle_decomp != 123
