; Self-extracting pucrunch decruncher (64tass). PucrunchSfxEncoder.Stub holds the assembled bytes
; (64tass -b -o stub.bin pucrunch_sfx.asm, plus the $0801 load address); the labels
; fx_* mark the operands PucrunchSfxEncoder patches (fix records, see PuFix.cs).
;
; Only opcodes that C64Emulator (SixPack.Core) implements are used (no zp,X stores, no
; CMP/BIT on memory).
;
; Memory: BASIC SYS line at $0801, mover at $080d, decoder image copied to $0100 (the stack page,
; SP reset to $ff), zero page $fb-$fe for the mover and $57-$6f (BASIC's float scratch) for the
; decoder. The packed stream (raw pucrunch tokens) follows
; the image in the file; the mover slides it up (backwards copy) so in-place forward decrunching
; never overwrites unread input, then the decoder writes the output and jumps to it.

        * = $0801
        .word basend, 10                ; BASIC: 10 SYS2061
        .byte $9e
        .text "2061", 0
basend  .word 0

        sei
        lda #$34                        ; all RAM
        sta $01
        ldx #$ff
        txs
        ldx #declen
-       lda decimg-1,x                  ; decoder image -> $0100
        sta @w decoder-1,x
        dex
        bne -
        ldx #zplen
-       lda zpimg-1,x                   ; bit buffer, RLE ranks -> zero page
        sta @w zpvars-1,x
        dex
        bne -
fx_inlo = *+1
        lda #0                          ; ftInposLo/Hi: packed stream after the move
        sta inp
fx_inhi = *+1
        lda #0
        sta inp+1
fx_outlo = *+1
        lda #0                          ; ftOutposLo/Hi: output start
        sta outp
fx_outhi = *+1
        lda #0
        sta outp+1
fx_srclo = *+1
        lda #0                          ; ftEndLo/Hi: source end minus the odd bytes
        sta $fb
fx_srchi = *+1
        lda #0
        sta $fc
fx_dstlo = *+1
        lda #0                          ; ftBEndLo/Hi: destination end minus the odd bytes
        sta $fd
fx_dsthi = *+1
        lda #0
        sta $fe
fx_pages = *+1
        ldx #0                          ; ftSizePages: whole pages
fx_rem = *+1
        ldy #0                          ; ftSizeLo: odd bytes, moved first (top down)
        beq mvnext
mvcopy  dey
        lda ($fb),y
        sta ($fd),y
        tya
        bne mvcopy
mvnext  txa
        beq mvdone
        dex
        dec $fc
        dec $fe
        ldy #0
        beq mvcopy
mvdone  jmp decoder                     ; Y = 0 from here on

zpimg   .byte $80                       ; bit buffer
fx_ranks
        .fill 15, 0                     ; RLE byte ranks 1..15
zplen = * - zpimg

decimg
        .logical $0100
decoder
main
fx_escbits1 = *+1
        ldx #0                          ; ftEscBits
        jsr getbits0
fx_esc = *+1
        cmp #0                          ; ftEscValue: the current escape code
        bne literal
        jsr getval                      ; escape code: a length follows
        sta count
        cmp #1
        bne lzlong
        jsr getbit
        bcs rleesc
        lda #0                          ; length 1: 2-byte match, 8-bit offset
        beq lzlow
lzlong  jsr getval
fx_2maxgamma = *+1
        cmp #0                          ; ft2MaxGamma: end-of-stream index
        beq done
        sbc #0                          ; C clear: index - 1
fx_extrabits = *+1
        ldx #0                          ; ftExtraBits
        jsr getbitsx
lzlow   eor #$ff
        sta offhi
        ldx #8
        jsr getbits0                    ; inverted low offset byte
        clc
        adc outp                        ; source = output - offset - 1
        sta src
        lda offhi
        adc outp+1
        sta src+1
        ldx count
        inx                             ; length + 1 bytes
-       lda (src),y
        inc src
        bne +
        inc src+1
+       jsr putbyte
        dex
        bne -
        beq main

done
fx_memconfig = *+1
        lda #$37                        ; ftMemConfig
        sta $01
fx_cli
        cli                             ; ftCli
fx_exec = *+1
        jmp $ffff                       ; ftExecLo/Hi

rleesc  jsr getbit
        bcs rle
fx_escbits2 = *+1
        ldx #0                          ; escaped literal: new escape (ftEscBits), then the byte
        jsr getbits0
        ldx fx_esc
        sta fx_esc
        txa
literal
fx_esc8bits = *+1
        ldx #0                          ; ftEsc8Bits
        jsr getbitsx
        jsr putbyte
        jmp main

rle     jsr getval                      ; run length - 1
        ldx #0
fx_1maxgamma1 = *+1
        cmp #0                          ; ft1MaxGamma
        bcc rleshort
fx_1maxgamma2 = *+1
        sbc #0                          ; ft1MaxGamma
fx_8maxgamma = *+1
        ldx #0                          ; ft8MaxGamma
        jsr getbitsx
        pha                             ; low byte
        jsr getval
        tax
        dex                             ; high byte
        pla
rleshort
        stx cnthi
        sta count
        jsr getval                      ; byte: rank or 16 + high nybble
        cmp #16
        bcs rleraw
        tax
        lda ranks-1,x
        bcc rlefill
rleraw  sbc #16
        ldx #4
        jsr getbitsx
rlefill ldx count
-       jsr putbyte                     ; count + 1 bytes
        dex
        cpx #$ff
        bne -
        dec cnthi
        bpl -
        jmp main

getval  ldx #0                          ; Elias gamma, at most maxGamma prefix bits
-
fx_maxgamma = *+1
        cpx #0                          ; ftMaxGamma
        beq +
        jsr getbit
        bcc +
        inx
        bne -
+       lda #1
        bne getbitsx
getbits0
        lda #0
getbitsx                                ; A = A << X | next X bits
        cpx #0
        beq +
-       jsr getbit
        rol a
        dex
        bne -
+       rts

getbit  asl bitbuf
        bne gbret
        pha
        lda (inp),y
        inc inp
        bne +
        inc inp+1
+       sec
        rol a
        sta bitbuf
        pla
gbret   rts

putbyte sta (outp),y
        inc outp
        bne +
        inc outp+1
+       rts
decend
        .endlogical
declen = decend - decoder
        .cerror declen > $f0, "decoder image too long"

zpvars = $57                            ; BASIC's floating point scratch area
bitbuf = zpvars
ranks = zpvars+1
inp = zpvars+16
outp = zpvars+18
src = zpvars+20
count = zpvars+22
offhi = zpvars+23
cnthi = zpvars+24
