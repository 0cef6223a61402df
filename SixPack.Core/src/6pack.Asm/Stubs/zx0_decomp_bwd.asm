; ZX0 backward decompressor core (classic V1 Elias gamma)
; The stream is a classic ZX0 stream stored reversed: read from its last byte down, while the
; output is written from its last byte down; a match copies from `offset` bytes above.
; Runs at $0100; entered with $F8/$F9 = last packed byte + 1, $FA/$FB = last output byte + 1
; (both pointers are decremented before each access), $01 = $30, interrupts off.
; The bit buffer lives in X (a sentinel bit marks its end).
; Starts with ldy #$FF like the forward core (which `6pack info` reads as ZX0).

zx0_srcptr      = $F8
zx0_dstptr      = $FA
zx0_length      = $FC
zx0_offset      = $FE

                * = $0100

dzx0b
                ldy #$FF
                iny                     ; Y = 0 for every (zp),y access
                sty <zx0_offset+1
                ldx #1
                stx <zx0_offset         ; the last offset starts at 1
                ldx #$80                ; empty bit buffer
                bne zx0_literal         ; the first command is a literal run, with no flag bit

zx0_next_cmd    jsr zx0_getbit          ; after a match: 0 literal, 1 new offset
                bcs zx0_new_offset
zx0_literal     jsr zx0_gamma
zx0_lit_loop    lda <zx0_dstptr
                bne +
                dec <zx0_dstptr+1
+               dec <zx0_dstptr
                jsr zx0_getbyte
                sta (zx0_dstptr),y
                nop                     ; effect hook
                nop
                nop
                lda <zx0_length
                bne +
                dec <zx0_length+1
+               dec <zx0_length
                bne zx0_lit_loop
                lda <zx0_length+1
                bne zx0_lit_loop
                jsr zx0_getbit          ; after a literal: 0 repeat offset, 1 new offset
                bcs zx0_new_offset
                jsr zx0_gamma           ; match with the last offset
                jmp zx0_copy

zx0_new_offset  jsr zx0_gamma           ; offset high part; 256 ends the stream
                lda <zx0_length
                beq zx0_done
                lsr                     ; offset = high * 128 ...
                sta <zx0_offset+1
                lda #0
                ror
                sta <zx0_offset
                jsr zx0_getbyte
                lsr                     ; ... - (byte >> 1); the byte's low bit opens the length
                php
                eor #$FF
                sec
                adc <zx0_offset
                sta <zx0_offset
                lda <zx0_offset+1
                adc #$FF
                sta <zx0_offset+1
                lda #1
                sta <zx0_length
                plp
                bcs zx0_len_done        ; 1: length gamma is 1
                jsr zx0_getbit
                rol <zx0_length
                jsr zx0_gamma_loop
zx0_len_done    inc <zx0_length         ; a new-offset match is one longer than its gamma
                bne zx0_copy
                inc <zx0_length+1

zx0_copy        clc                     ; window = output pointer + offset
                lda <zx0_dstptr
                adc <zx0_offset
                sta zx0_winptr
                lda <zx0_dstptr+1
                adc <zx0_offset+1
                sta zx0_winptr+1
zx0_copy_loop   lda <zx0_dstptr
                bne +
                dec <zx0_dstptr+1
+               dec <zx0_dstptr
                lda zx0_winptr
                bne +
                dec zx0_winptr+1
+               dec zx0_winptr
zx0_winptr      = *+1
                lda $1234
                sta (zx0_dstptr),y
                lda <zx0_length
                bne +
                dec <zx0_length+1
+               dec <zx0_length
                bne zx0_copy_loop
                lda <zx0_length+1
                bne zx0_copy_loop
                jmp zx0_next_cmd

zx0_done        lda #$37                ; exit bank
                sta $01
                cli
                jmp $0000               ; sys

zx0_getbit      txa                     ; next bit into carry
                asl
                bne zx0_gb_done
                jsr zx0_getbyte         ; only the sentinel left (carry = 1): load a byte
                rol
zx0_gb_done     tax
                rts

zx0_gamma       lda #1                  ; classic Elias gamma: 0 = a data bit follows, 1 = end
                sta <zx0_length
                sty <zx0_length+1
zx0_gamma_loop  jsr zx0_getbit
                bcs zx0_gamma_done
                jsr zx0_getbit
                rol <zx0_length
                rol <zx0_length+1
                bcc zx0_gamma_loop
zx0_gamma_done  rts

zx0_getbyte     lda <zx0_srcptr
                bne +
                dec <zx0_srcptr+1
+               dec <zx0_srcptr
                lda (zx0_srcptr),y
                rts
