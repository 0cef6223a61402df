; Cruel Crunch self-extractor: loader, code1 and code2, as CruelCrunchFormat carries them.
; Assembled with 64tass:  64tass -a -b -o decruncher.bin CruelCrunchDecruncher.asm
; The output is the 31-byte loader, then code1, then the 256-byte code2 page.
;
; Run time:
;   $0801  loader: SYS 2061; copies the 256-byte block at hiCD ($0815/$0816) to $0100, jumps to code1.
;   $0100  block: low bases ($0100), high bases ($010D), extra bits ($011E) - 17 entries each, low and
;          high overlapping in $010D..$0110 - then $FA..$FF's start values at $012F, code1 at $0135.
;   $0135  code1: copies the code2 page from hiCB (its bytes 1..2) to $0720..$081F, sets up zero page,
;          runs the LZ loop. The top of the code2 page holds the last bytes of the stream (read downward
;          from hiCC across $0820 into $07xx).
;   $0720  code2: bit/byte readers, length decoders and the exit (RUN).
; A token: 1 control bit (1 = a literal run follows: length, then the bytes), a match length, then an
; offset (entries 0..7 for 2-byte matches, 8..15 else; a long offset of $0000 reads entry 16). Control
; bits come MSB first from bytes opened when a bit is needed. The output is written downward from the
; data end; the run stops at the first token boundary where the output has come down to $0801.

low     = $0100
high    = $010d
extra   = $011e
params  = $012f

val     = $f5           ; $f5/$f6 bits read, then offset
len     = $f7
src     = $f8           ; $f8/$f9 match source
bitbuf  = $fa           ; control bits + sentinel ($00 = empty)
                        ; $fb: set to $ff with the rest, not used
out     = $fc           ; $fc/$fd lowest byte written (starts at the data end)
in      = $fe           ; $fe/$ff next stream byte

        .cpu "6502"

; ---------------------------------------------------------------- loader ($0801, 31 bytes)
        .logical $0801
        .word basend, 10
        .byte $9e
        .text "2061"
        .byte 0
basend  .word 0
        sei
        lda #$34
        sta $01
        ldx #0
-       lda $ffff,x             ; $0815/$0816: hiCD
        sta $0100,x
        inx
        bne -
        jmp code1
        .cerror * != $0820, "loader must end at $081f"
        .here

; ---------------------------------------------------------------- code1 ($0135)
        .logical $0135
code1   lda $ffff,x             ; bytes 1..2: hiCB (X = 0 from the loader)
        sta $0720,x
        inx
        bne code1
        ldx #5
-       lda params,x
        sta @w bitbuf,x
        dex
        bpl -
        txs                     ; SP = $ff
        ldy #0                  ; Y stays 0 outside the copy loop
main    lda out                 ; out <= $0801: done
        cmp #$02
        lda out+1
        sbc #$08
        bcs +
        jmp finish
+       jsr getbit
        bcc match
        jsr getlit
        sta len
-       jsr readbyte
        jsr putbyte
        dec len
        bne -
match   jsr getmlen
        sta len
        ldx #3
        jsr getbits             ; entry 0..7, C = 0
        ldx len
        cpx #2
        beq +
        adc #7                  ; C = 1 (len > 2): entry 8..15
+       tax
        jsr getoff
        ldx len                 ; long offset $0000: entry 16
        cpx #2
        beq copy
        lda val
        bne copy
        lda val+1
        bne copy
        ldx #16
        jsr getoff
copy    lda out                 ; out -= len
        sec
        sbc len
        sta out
        bcs +
        dec out+1
+       sec                     ; src = out + offset + 1
        adc val
        sta src
        lda out+1
        adc val+1
        sta src+1
        ldy len
-       dey                     ; top byte first
        lda (src),y
        sta (out),y
        cpy #0
        bne -
        jmp main

putbyte ldy out
        bne +
        dec out+1
+       dec out
        ldy #0
        sta (out),y
        rts

getoff  lda low,x                ; val = base[x] + extra[x] bits
        sta src
        lda high,x
        sta src+1
        lda extra,x
        tax
        jsr getbits
        adc src
        sta val
        lda val+1
        adc src+1
        sta val+1
        rts
        .cerror * > $01f8, "code1 runs into the stack"
        .here

; ---------------------------------------------------------------- code2 ($0720, one page)
        .logical $0720
code2
getbit  asl bitbuf              ; C = next control bit
        bne +
        jsr readbyte
        sec
        rol a
        sta bitbuf
+       rts

readbyte lda (in),y
        ldy in
        bne +
        dec in+1
+       dec in
        ldy #0
        rts

getbits lda #0                  ; X bits -> val, A = low byte, C = 0
        sta val
        sta val+1
-       jsr getbit
        rol val
        rol val+1
        dex
        bne -
        lda val
        rts

getlit  jsr getbit              ; literal run length -> A
        lda #1
        bcs done
        ldx #2
        jsr getbits
        cmp #2
        bcs +
        adc #2
        rts
+       bne lit3
        ldx #1
        jsr getbits
        adc #4
        rts
lit3    ldx #3
        jsr getbits
        cmp #7
        bcs +
        adc #6
        rts
+       ldx #4
        jsr getbits
        cmp #11
        beq +
        clc
        adc #13
        rts
+       ldx #7
        jsr getbits
        adc #29
done    rts

getmlen jsr getbit              ; match length -> A
        lda #2
        bcs done
        jsr getbit
        lda #3
        bcc done
        ldx #2
        jsr getbits
        cmp #2
        bcs +
        adc #4
        rts
+       bne mlen3
        ldx #2
        jsr getbits
        adc #6
        rts
mlen3   ldx #5
        jsr getbits
        cmp #13
        beq m7
        cmp #15
        beq m5
        clc
        adc #10
        rts
m7      ldx #7
        bne +
m5      ldx #5
+       jsr getbits
        adc #47
        rts

finish  lda #$37
        sta $01
        lda params+2            ; BASIC program end = data end
        sta $2d
        lda params+3
        sta $2e
        cli
        jsr $a659               ; reset text pointer, CLR
        jmp $a7ae               ; RUN
        .cerror * > $07e8, "code2 runs into the stream tail"
        .fill $0820 - *, 0
        .here
