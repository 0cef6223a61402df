; SFX init parts: run where the file was loaded, copy the core to $0100 and jump there.
; Assemble one part with `64tass -a --nostart -D INIT=n sfx_init.asm`:
;   0 forward copy (75 bytes)      1 forward with effect (88)   2 forward in place (53)
;   3 backward (53)                4 backward with effect (66)  5 blank-screen insert
; Decompressor / DecompressorBackward hold the bytes and patch the operands named below
; (offsets from the part's start). Operand values here are placeholders. "room" is space the
; callers' fixed part sizes leave over.
;
; Core contract: entered at $0100 with $F8/$F9 = packed data, $FA/$FB = output,
; $01 = $30 (all RAM), interrupts off, SP = $FF.

src     = $F8
dst     = $FA
core    = $0100
CORESZ  = 210                   ; patched with the core's size

        * = $1000               ; relocated: operands naming the part itself are patched
start
        ldx #$FF
        txs
        sei
        lda #$30                ; all RAM: the packed data may lie under the ROMs
        sta $01

.if INIT <= 1
; ---- forward copy mode: copy the packed pages up to the top of RAM, last page first
        ldy #0
        ldx #1                  ; page count (topPages)
pg_copy lda $0800,y             ; source page: payloadHi + topPages - 1
pg_dst  sta $FF00,y             ; destination page: $FF
        iny
        bne pg_copy
        dec pg_copy+2
        dec pg_dst+2
        dex
        bne pg_copy
        lda #<$FF00             ; read pointer: endAddress
        sta src
        lda #>$FF00
        sta src+1
        nop                     ; room
        nop
        ldx #CORESZ             ; core to $0100 (sta $00FF,x puts $00 at offset 47, which
cp_core lda core_src-1,x        ; `unpack` must not take for an in-place output address)
        sta @w core-1,x
        dex
        bne cp_core
        .fill 64 - (* - start), $EA   ; room
dst_op  lda #<$0801             ; output address: low operand at 65, high at 69
        sta dst
        lda #>$0801
        sta dst+1
  .if INIT == 1
        ldx #1                  ; effect routine length
eff_cp  lda $2000-1,x           ; effect routine in the file
        sta $0200-1,x
        dex
        bne eff_cp
        nop                     ; room
        nop
        jmp $0200               ; $0200 when the effect has an init part (it ends in jmp $0100)
  .else
        jmp core
  .endif
        .cerror pg_copy+2 - start != 14 || pg_dst+2 - start != 17 || cp_core+1 - start != 43
        .cerror dst_op+1 - start != 65 || dst_op+5 - start != 69

.elsif INIT == 2
; ---- forward in place: read the packed data where it was loaded
        ldx #CORESZ
cp_core lda core_src-1,x
        sta @w core-1,x
        dex
        bne cp_core
        lda #<$0900             ; read pointer: compStart
        sta src
        lda #>$0900
        sta src+1
        ldx #0                  ; effect routine length (0: none), operand at 28
        beq no_eff
eff_cp  lda $2000-1,x           ; effect routine in the file, operand at 32/33
        sta $0200-1,x
        dex
        bne eff_cp
no_eff  .fill 42 - (* - start), $EA   ; room
dst_op  lda #<$0801             ; output address: low operand at 43, high at 47
        sta dst
        lda #>$0801
        sta dst+1
        jmp core                ; $0200 when the effect has an init part (it ends in jmp $0100)
        .cerror cp_core+1 - start != 11 || dst_op+1 - start != 43 || dst_op+5 - start != 47
        .cerror eff_cp+1 - start != 32

.elsif INIT <= 4
; ---- backward: read down from the last packed byte, write down from the last output byte
        ldx #CORESZ
cp_core lda core_src-1,x
        sta @w core-1,x
        dex
        bne cp_core
src_op  lda #<$1000             ; lastAddr + 1 (the core reads and writes pre-decrementing)
        sta src
        lda #>$1000
        sta src+1
dst_op  lda #<$2000             ; diskEnd + 1
        sta dst
        lda #>$2000
        sta dst+1
  .if INIT == 4
        ldx #1                  ; effect routine length
eff_cp  lda $2000-1,x
        sta $0200-1,x
        dex
        bne eff_cp
        .fill 63 - (* - start), $EA   ; room
        jmp $0200
  .else
        .fill 50 - (* - start), $EA   ; room
        jmp core
  .endif
        .cerror cp_core+1 - start != 11 || src_op+1 - start != 20 || dst_op+1 - start != 28

.else
; ---- blank screen: inserted before the part's closing jmp, with its 8 data bytes after it
; ($D011 = $00 now; the core's exit jmp is sent through a trampoline at $01E0 that writes
; $1B to $D011 and jumps to sys).
        * = $1000
        lda #$35                ; I/O in
        sta $01
        lda #$00
        sta $D011
        lda #$30
        sta $01
        ldx #7
tr_cp   lda tramp,x             ; trampoline data (patched: its file address)
        sta $01E0,x
        dex
        bpl tr_cp
        lda #<$01E0
        sta $016B               ; the core's exit jmp operand (patched)
        lda #>$01E0
        sta $016C
        jmp core                ; the part's own closing jmp (not part of the insert)
tramp   lda #$1B
        sta $D011
        jmp $0801               ; sys (patched)
        .cerror tr_cp+1 - start != 16 || tr_cp+12 - start != 27 || tramp - start != 37
.endif
core_src
