; ByteBoozer 2 forward SFX core for the 6502 (64tass). Assembled bytes: Bb2Cores.Forward.
;
; Decodes the stream the "bb2" codec writes: bits MSB first from bit bytes that are fetched
; when the previous one is used up, whole bytes (literals, offset low bytes) read in between;
; the first item is tagged (0 = literal run, 1 = match); after a literal run shorter than 255
; a match follows untagged; lengths 1..255 are Elias-style (more bit, value bit, ... stop at 0
; or at 128); match length 255 ends the stream; a match copies length+1 bytes from
; distance offset+1, the offset read through a 2-bit tier (3/6/8/10 bits for length 1,
; 4/7/10/13 otherwise; short tiers inverted, 8+ bits as raw high bits then an inverted byte).
; Runs at $0100 in the SFX frame that every forward core shares:
;   in:  bb2_bits ($F8/$F9) = first packed byte, bb2_put ($FA/$FB) = output, $01 = $30,
;        interrupts off, SP = $FF
;   +101 exit block: lda #$37 / sta $01 / cli / jmp sys (bank operand at +102, sys at +107)
;   +123 three NOPs run after every literal byte is stored, with A = that byte; the builder may
;        turn them into jsr effect (which may change A and N/Z, keeps X, Y and C)
; Exactly 210 bytes (206 used). Uses only the opcodes C64Emulator implements.
;
;   64tass -b -o bb2.bin bb2_decomp.asm

bb2_bits        = $F8           ; packed stream pointer
bb2_put         = $FA           ; output pointer
bb2_buf         = $FC           ; bit buffer: bits left-aligned, a 1 behind the last one
bb2_cnt         = $FD           ; bytes left in the current copy
bb2_match       = $FE           ; match source pointer

sys             = $0000         ; patched by the builder (core offset 107)

                * = $0100

bb2_decomp      ldx #0                  ; A2 00 A9 80: the signature
                lda #$80                ; empty bit buffer: the next bit fetches byte 0
                sta bb2_buf
                bne tag

; offset bit counts by length class and tier: n < 8 bits, or $80 + bits above 8 (then a byte)
tiers           .byte 3, 6, $80, $82    ; length 1
                .byte 4, 7, $82, $85    ; longer

tag             jsr getbit
                bcc literals
match           jsr getlen
                cmp #$FF
                beq exit                ; length 255: end of stream
                adc #1                  ; C = 0: copy length + 1 bytes
                sta bb2_cnt
                cmp #3                  ; C = long table (length > 1)
                lda #0
                rol
                jsr getbit
                rol
                jsr getbit
                rol                     ; A = class * 4 + tier
                tax
                lda tiers,x
                bmi long
                tax                     ; short: n inverted bits = -(offset+1) low byte,
                lda #$FF                ; high byte $FF
                jsr getbits
                bne addoff              ; X = $FF, Z = 0
long            and #$7F
                tax
                lda #0
                jsr getbits             ; raw high bits
                eor #$FF
                tax                     ; high byte of -(offset+1)
                jsr getbyte             ; inverted low byte = its low byte
addoff          clc                     ; match pointer = put - (offset+1)
                adc bb2_put
                sta bb2_match
                txa
                adc bb2_put+1
                sta bb2_match+1
                ldy #0
copymatch       lda (bb2_match),y
                sta (bb2_put),y
                iny
                dec bb2_cnt
                bne copymatch
                jsr addput
                jmp tag

                .fill bb2_decomp + 101 - *, 0
                .cerror * != bb2_decomp + 101
exit            lda #$37                ; exit bank, patched at +102
                sta $01
                cli
                jmp sys                 ; sys address at +107

                .fill bb2_decomp + 112 - *, 0
literals        jsr getlen
                sta bb2_cnt
                ldy #0
copylits        lda (bb2_bits),y
                sta (bb2_put),y
                .cerror * != bb2_decomp + 123
                nop                     ; effect hook
                nop
                nop
                iny
                dec bb2_cnt
                bne copylits
                jsr advance
                cpy #$FF
                beq tag                 ; a full run of 255 may be followed by another
                bne match               ; else a match follows, untagged

advance         tya                     ; bits += Y, then put += Y
                clc
                adc bb2_bits
                sta bb2_bits
                bcc addput
                inc bb2_bits+1
addput          tya
                clc
                adc bb2_put
                sta bb2_put
                bcc +
                inc bb2_put+1
+               rts

getbits         dex                     ; rotate X bits into A; leaves X = $FF
                bmi +
                jsr getbit
                rol
                jmp getbits
+               rts

getlen          lda #1                  ; 1..255
-               jsr getbit
                bcc +
                jsr getbit
                rol
                bpl -
+               rts

getbit          asl bb2_buf             ; C = next bit; A, X kept
                bne +
                pha                     ; buffer empty: C = the end marker, take a new byte
                jsr getbyte
                rol                     ; marker in, first bit out
                sta bb2_buf
                pla
+               rts

getbyte         ldy #0
                lda (bb2_bits),y
                inc bb2_bits
                bne +
                inc bb2_bits+1
+               rts

                .cerror * > bb2_decomp + 210
                .fill bb2_decomp + 210 - *, 0
