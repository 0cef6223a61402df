; LZSA2 forward SFX core for the 6502 (64tass). Assembled bytes: Lzsa2Cores.Forward.
;
; Decodes the raw LZSA2 stream the "lzsa2" codec writes (token XYZ LL MMM, nibble cursor
; shared by all length/offset nibbles, high half first; stream ends in match length escape $E8).
; Runs at $0100 in the SFX frame that every forward core shares:
;   in:  lzsa2_src ($F8/$F9) = first packed byte, lzsa2_dst ($FA/$FB) = output, $01 = $30,
;        interrupts off, SP = $FF
;   +101 exit block: lda #$37 / sta $01 / cli / jmp sys (bank operand at +102, sys at +107)
;   +123 three NOPs run after every literal byte is stored, with A = that byte; the builder may
;        turn them into jsr effect (which may change A and N/Z, keeps X, Y and C)
; Exactly 210 bytes. Uses only the opcodes C64Emulator implements.
;
;   64tass -b -o lzsa2.bin lzsa2_decomp.asm

lzsa2_src       = $F8           ; packed stream pointer
lzsa2_dst       = $FA           ; output pointer
lzsa2_nibcount  = $FC           ; 1 while the low half of lzsa2_nibbles is still unread
lzsa2_nibbles   = $FD           ; byte the nibbles come from
lzsa2_offhi     = $FE           ; the match offset, kept added to lzsa2_dst: a source pointer
lzsa2_offlo     = $FF           ; (low byte at $FE) that moves on with every output byte,
lzsa2_match     = lzsa2_offhi   ; so a repeat match finds it ready

sys             = $0000         ; patched by the builder (core offset 107)

; Registers: Y = 0 throughout (the (zp),y index); X = low byte of the current copy count;
; lenhi = passes of 256 still to run (0 between copies). The count is 1..65535.

                * = $0100

lzsa2_decomp    ldy #0                  ; A0 00 84 FC: the signature
lenhi           = lzsa2_decomp + 1      ; ldy's operand (0) is reused as the count's high byte
                sty lzsa2_nibcount

token           jsr getsrc
                pha                     ; keep the token for the offset and match length
                lsr
                lsr
                lsr
                and #3                  ; literal length field
                bne literals            ; (1..3: the copy loop sits behind the exit block)

offset          pla
                pha
                asl                     ; C = X bit, N = Y bit
                bpl yzero
                bcs xy11
                ; 01Z: 9-bit offset, high byte $FE|!Z, low byte follows (X = 0 here)
                asl
                asl                     ; C = Z
                dex                     ; $FF
                bcc lobyte
                dex                     ; $FE
                bcs lobyte
xy11            asl
                asl                     ; C = Z
                bcs match               ; 111: repeat offset, pointer already in place
                jsr getsrc              ; 110: 16-bit offset, high byte first
                bcc hibyte
yzero           php                     ; 00Z / 10Z: C = X bit
                asl
                asl                     ; C = Z
                php
                jsr getnib
                plp
                rol
                eor #$E1                ; $E0 | nibble<<1 | !Z
                plp
                bcc off5                ; 00Z: that is the low byte, high byte $FF
                sbc #2                  ; 10Z: 13-bit offset, high byte less 512
hibyte          tax
lobyte          jsr getsrc
                .byte $C9               ; cmp #imm: skips the dex
off5            dex                     ; X = 0 -> $FF
                clc                     ; match pointer = dst + offset (X:A)
                adc lzsa2_dst
                sta lzsa2_match
                txa
                adc lzsa2_dst+1
                sta lzsa2_match+1
match           pla                     ; C = 1 on every way in
                and #7
                adc #1                  ; match length field + 2
                cmp #9                  ; C = 1: length nibble follows
                jsr getlen
copymatch       lda (lzsa2_match),y
                sta (lzsa2_dst),y
                jsr step
                bne copymatch
                beq token

getsrc          lda (lzsa2_src),y
                inc lzsa2_src
                bne +
                inc lzsa2_src+1
+               rts

                .cerror * != lzsa2_decomp + 101
exit            lda #$37                ; exit bank, patched at +102
                sta $01
                cli
                jmp sys                 ; sys address at +107

stephi          dec lenhi               ; (part of step)
                rts

literals        cmp #3                  ; C = 1: length nibble follows
                jsr getlen
                .cerror * != lzsa2_decomp + 118
copylits        jsr getsrc
                sta (lzsa2_dst),y
                .cerror * != lzsa2_decomp + 123
                nop                     ; effect hook
                nop
                nop
                jsr step
                bne copylits
                beq offset

; One byte out: advance dst and the match pointer, count down. Z = 1 when the copy is done.
step            inc lzsa2_dst
                bne +
                inc lzsa2_dst+1
+               inc lzsa2_match
                bne +
                inc lzsa2_match+1
+               dex
                beq stephi
                rts

; Count for a copy. In: C = 0, A = count; or C = 1, A = base (3 literals, 9 match) and the
; length goes on in a nibble (15: a byte follows, adding 15+base; sum 256: end of stream;
; above: a 16-bit little-endian count follows). Out: X, lenhi.
getlen          bcc short
                sta lb+1
                jsr getnib
                cmp #$0F
                bcc lb
                jsr getsrc
                adc #$0E                ; C = 1: byte + 15
lb              adc #0                  ; + base (self-modified)
                bcc short
                beq exit                ; end of stream
                jsr getsrc
                tax
                jsr getsrc
                sta lenhi
                txa
                beq +                   ; low byte 0: whole passes only
short           tax
                inc lenhi
+               rts

getnib          lda lzsa2_nibbles
                lsr lzsa2_nibcount
                bcs +
                inc lzsa2_nibcount
                jsr getsrc
                sta lzsa2_nibbles
                lsr
                lsr
                lsr
                lsr
+               and #$0F
                rts

                .cerror * != lzsa2_decomp + 210
