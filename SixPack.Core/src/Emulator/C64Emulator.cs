using System;

namespace SixPack.Core.Emulator;

/// <summary>
/// 6502 emulator for round-trip decompressor testing.
///
/// Models a plain C64 (no cartridge, no KERNAL ROM): 64 KB of flat RAM with
/// no memory banking.  Decompressor stubs run against flat RAM, so no banking
/// emulation is needed.
///
/// Usage:
///   var emu = new C64Emulator();
///   emu.LoadRam(0x9000, codeBytes);
///   emu.LoadRam(0x0A00, compressedDataAt_{End-1..End+N-2});
///   bool ok = emu.Run(startPc: 0x9000, exitPc: 0x8800);
///   byte[] result = emu.RamSlice(0x0200, depackSize);
/// </summary>
public sealed class C64Emulator
{
    // ── Memory ────────────────────────────────────────────────────────────────
    public readonly byte[] Ram = new byte[65536];

    /// <summary>
    /// Starts with the 6510 port registers at their power-up values and SP at $FF. A, X, Y, PC and
    /// all flags start at zero or false.
    /// </summary>
    public C64Emulator()
    {
        // Power-up port state: DDR $00 = $2F, data $01 = $37.
        Ram[0x00] = 0x2F;
        Ram[0x01] = 0x37;
        // Pushes write to $0100+SP and then decrement SP, so the first push lands at $01FF.
        _sp = 0xFF;
    }

    /// <summary>Loads raw bytes into RAM at the specified address.</summary>
    public void LoadRam(ushort address, ReadOnlySpan<byte> data)
        => data.CopyTo(Ram.AsSpan(address));

    /// <summary>Set the 6502 Stack Pointer before running (default $FF).</summary>
    public void SetSP(byte sp) => _sp = sp;

    /// <summary>Current SP.</summary>
    public byte SP => _sp;

    // ── Public interface ──────────────────────────────────────────────────────

    /// <summary>
    /// Jump to <paramref name="startPc"/> and execute until PC == <paramref name="exitPc"/>.
    /// The exit check happens before the next opcode fetch, so a stub that
    /// terminates with <c>JMP $0801</c> stops the moment that address is hit.
    /// Returns true if exitPc was reached (normal stub termination).
    /// Throws on unknown opcode, or returns false if maxInstructions exceeded.
    /// </summary>
    public bool Run(ushort startPc, ushort exitPc, int maxInstructions = 10_000_000)
    {
        // Only PC is reset. Registers, flags, SP, memory and the instruction and cycle counters
        // carry over from earlier runs.
        _pc = startPc;
        // maxInstructions is compared with the running total InstructionsExecuted, not with a
        // count for this call. A second Run on the same instance therefore gets only what is left
        // of the budget.
        while (InstructionsExecuted < maxInstructions)
        {
            // Checked before every fetch, so when startPc == exitPc the call returns true without
            // executing anything.
            if (_pc == exitPc) return true;
            Step();
        }
        return false;
    }

    /// <summary>
    /// Continue from the current PC (not a fresh start) until
    /// PC == <paramref name="exitPc"/>.  Preserves A/X/Y and memory state.
    /// Returns false if maxInstructions exceeded.
    /// </summary>
    public bool Continue(ushort exitPc, int maxInstructions = 10_000_000)
    {
        // Shares the running InstructionsExecuted budget with Run, as above.
        while (InstructionsExecuted < maxInstructions)
        {
            if (_pc == exitPc) return true;
            Step();
        }
        return false;
    }

    /// <summary>Current program counter — readable after Run/Continue.</summary>
    public ushort PC => _pc;

    /// <summary>Accumulator.</summary>
    public byte A => _a;

    /// <summary>X register.</summary>
    public byte X => _x;

    /// <summary>Y register.</summary>
    public byte Y => _y;

    /// <summary>Number of instructions executed so far.</summary>
    public int InstructionsExecuted { get; private set; }

    /// <summary>Total CPU cycles executed so far, taken from the
    /// per-opcode cycle table.</summary>
    public long CyclesExecuted { get; private set; }

    /// <summary>
    /// Optional write trap — fires on every memory write before the RAM update.
    /// Default null = no trap.
    /// </summary>
    public System.Action<ushort, byte>? WriteWatch;

    /// <summary>
    /// Optional PC trap — fires on every opcode fetch address.
    /// Default null = no trap.
    /// </summary>
    public System.Action<ushort>? PCWatch;

    // ── CPU state ─────────────────────────────────────────────────────────────
    private byte _a, _x, _y, _sp;
    private ushort _pc;
    private bool _fN, _fV, _fI, _fD, _fZ, _fC;

    // ── Memory bus — plain C64: all accesses hit the flat 64 KB RAM.
    // $00 is the 6510 IO Port DDR and $01 is the IO Port Data register;
    // both are stored as plain RAM, so a bare LDY #$2F / STY $00 /
    // LDY #$37 / STY $01 sequence reads back what it expects.
    private byte EffectivePort()
    {
        // Bits 5–7 of a DDR input read as 0. Example: DDR $2F with data $37 gives ($37 & $2F) |
        // ($D0 & $1F) = $27 | $10 = $37.
        byte ddr = Ram[0x00];
        // Outputs (DDR bits = 1) read the latched port data; inputs
        // (DDR bits = 0) among bits 0–4 read high.
        return (byte)((Ram[0x01] & ddr) | (~ddr & 0x1F));
    }
    private byte Read(ushort addr) => Ram[addr];
    /// <summary>
    /// The watch runs before the store, so a callback that reads Ram still sees the old byte at
    /// addr.
    /// </summary>
    private void Write(ushort addr, byte value)
    {
        WriteWatch?.Invoke(addr, value);
        Ram[addr] = value;
    }
    /// <summary>
    /// SP is a byte, so it wraps $00→$FF and the stack stays inside page 1.
    /// </summary>
    private void Push(byte v)    { Write((ushort)(0x0100 | _sp), v); _sp--; }
    private byte Pop()           { _sp++; return Read((ushort)(0x0100 | _sp)); }
    private void SetNZ(byte v)   { _fN = (v & 0x80) != 0; _fZ = v == 0; }

    // ── Instruction fetch ─────────────────────────────────────────────────────

    /// <summary>Per-opcode NMOS-6510 cycle count table. Zero entries are
    /// opcodes the table does not cover.</summary>
    private static byte[] BuildCycleTable()
    {
        // Each executed opcode adds its entry to CyclesExecuted. Page-crossing and taken-branch
        // variations are not modelled, so totals are approximate.
        var t = new byte[256];
        // LDA: IMM=2, ZP=3, ABS=4, (ZP),Y=5, ABS,X=4, ABS,Y=4
        t[0xA9]=2; t[0xA5]=3; t[0xAD]=4; t[0xB1]=5; t[0xBD]=4; t[0xB9]=4;
        // LDX: IMM=2, ZP=3, ABS=4
        t[0xA2]=2; t[0xA6]=3; t[0xAE]=4;
        // LDY: IMM=2, ZP=3, ABS=4, ABS,X=4, ZP,X=4; LDA ZP,X=4
        t[0xA0]=2; t[0xA4]=3; t[0xAC]=4; t[0xBC]=4; t[0xB4]=4; t[0xB5]=4;
        // STA: ZP=3, (ZP),Y=6, ABS,X=5(!), ABS,Y=5(!), ABS=4, ZP,X=4
        t[0x85]=3; t[0x91]=6; t[0x9D]=5; t[0x99]=5; t[0x8D]=4; t[0x95]=4;
        // STX: ZP=3, ABS=4
        t[0x86]=3; t[0x8E]=4;
        // STY: ZP=3, ABS=4
        t[0x84]=3; t[0x8C]=4;
        // Transfer: 2 cycles (implied)
        t[0xAA]=2; t[0x8A]=2; t[0xA8]=2; t[0x98]=2; t[0xBA]=2; t[0x9A]=2;
        // Inc/Dec
        t[0xE8]=2; t[0xC8]=2; t[0xCA]=2; t[0x88]=2;
        t[0xE6]=5; t[0xEE]=6;
        t[0xC6]=5; t[0xCE]=6;
        // ADC: IMM=2, ZP=3, ABS=4
        t[0x69]=2; t[0x65]=3; t[0x6D]=4;
        // SBC: IMM=2, ZP=3
        t[0xE9]=2; t[0xE5]=3;
        // Logical: IMM=2, ZP=3, ABS=4
        t[0x29]=2; t[0x09]=2; t[0x49]=2;
        t[0x25]=3; t[0x05]=3; t[0x45]=3;
        t[0x2D]=4; t[0x0D]=4;
        // Shifts: A=2, ZP=5
        t[0x0A]=2; t[0x2A]=2; t[0x4A]=2; t[0x6A]=2;
        t[0x06]=5; t[0x26]=5; t[0x46]=5; t[0x66]=5;
        // CMP/CPX/CPY
        t[0xC9]=2; t[0xE0]=2; t[0xC0]=2;
        t[0xC5]=3; t[0xC4]=3;
        // BIT ABS
        t[0x2C]=4;
        // Flags: SEC/CLC/SEI/CLI
        t[0x38]=2; t[0x18]=2; t[0x78]=2; t[0x58]=2;
        // Branches: 3 (taken, no page crossing)
        t[0x90]=3; t[0xB0]=3; t[0xF0]=3; t[0xD0]=3; t[0x30]=3; t[0x10]=3;
        // Control: JMP=3, JMP(abs)=5, JSR=6, RTS=6, RTI=6
        t[0x4C]=3; t[0x6C]=5; t[0x20]=6; t[0x60]=6; t[0x40]=6;
        // Stack: PHA=3, PLA=4, PHP=3, PLP=4
        t[0x48]=3; t[0x68]=4; t[0x08]=3; t[0x28]=4;
        // NOP
        t[0xEA]=2;
        return t;
    }
    private static readonly byte[] _cycles = BuildCycleTable();

    /// <summary>
    /// _pc is a ushort, so fetching past $FFFF wraps to $0000.
    /// </summary>
    private byte Fetch()         => Read(_pc++);
    private ushort FetchWord()   { byte lo = Fetch(), hi = Fetch(); return (ushort)(lo | (hi << 8)); }

    private ushort AddrZPIndY()
    {
        byte zp  = Fetch();
        // The high pointer byte is cast to byte, so a pointer at $FF takes its high byte from $00,
        // not $0100.
        ushort base_ = (ushort)(Ram[zp] | (Ram[(byte)(zp + 1)] << 8));
        // The Y add is a 16-bit wrap (ushort), unlike the zero-page wrap used for the pointer
        // fetch.
        return (ushort)(base_ + _y);
    }

    // ── Single-step ───────────────────────────────────────────────────────────

    private void Step()
    {
        // Counted before execution, so an instruction that throws on an unknown opcode is still
        // included.
        InstructionsExecuted++;
        // Fires with the opcode address before the fetch increments PC.
        PCWatch?.Invoke(_pc);
        byte op = Fetch();
        // Unknown opcodes add 0 here and then reach the default case.
        CyclesExecuted += _cycles[op];
        switch (op)
        {
            // ── LDA ──────────────────────────────────────────────────────────
            case 0xA9: { _a=Fetch();              SetNZ(_a); } break;
            case 0xA5: { _a=Read(Fetch());        SetNZ(_a); } break;
            case 0xAD: { _a=Read(FetchWord());    SetNZ(_a); } break;
            case 0xB1: { _a=Read(AddrZPIndY());   SetNZ(_a); } break;
            case 0xBD: { var b=FetchWord(); _a=Read((ushort)(b+_x)); SetNZ(_a); } break;
            case 0xB9: { var b=FetchWord(); _a=Read((ushort)(b+_y)); SetNZ(_a); } break;

            // ── LDX ──────────────────────────────────────────────────────────
            case 0xA2: { _x=Fetch();           SetNZ(_x); } break;
            case 0xA6: { _x=Read(Fetch());     SetNZ(_x); } break;
            case 0xAE: { _x=Read(FetchWord()); SetNZ(_x); } break;

            // ── LDY ──────────────────────────────────────────────────────────
            case 0xA0: { _y=Fetch();              SetNZ(_y); } break;
            case 0xA4: { _y=Read(Fetch());        SetNZ(_y); } break;
            case 0xAC: { _y=Read(FetchWord());    SetNZ(_y); } break;
            case 0xBC: { var b=FetchWord(); _y=Read((ushort)(b+_x)); SetNZ(_y); } break;
            // The zero-page index wraps within page 0: $F0 + X=$20 reads $10.
            case 0xB4: { byte zp=(byte)(Fetch()+_x); _y=Read(zp); SetNZ(_y); } break;
            case 0xB5: { byte zp=(byte)(Fetch()+_x); _a=Read(zp); SetNZ(_a); } break;  // LDA ZP,X

            // ── STA ──────────────────────────────────────────────────────────
            case 0x85: Write(Fetch(), _a); break;                                           // ZP
            case 0x91: Write(AddrZPIndY(), _a); break;                                      // (ZP),Y
            case 0x9D: Write((ushort)(FetchWord()+_x), _a); break;                          // ABS,X
            case 0x99: Write((ushort)(FetchWord()+_y), _a); break;                          // ABS,Y
            case 0x8D: Write(FetchWord(), _a); break;                                       // ABS
            case 0x95: Write((byte)(Fetch()+_x), _a); break;                                // ZP,X

            // ── STX / STY ────────────────────────────────────────────────────
            case 0x86: Write(Fetch(), _x); break;                         // ZP
            case 0x84: Write(Fetch(), _y); break;                         // ZP
            case 0x8E: Write(FetchWord(), _x); break;                     // STX ABS
            case 0x8C: Write(FetchWord(), _y); break;                     // STY ABS

            // ── Transfers ────────────────────────────────────────────────────
            case 0xAA: _x=_a; SetNZ(_x); break;   // TAX
            case 0x8A: _a=_x; SetNZ(_a); break;   // TXA
            case 0xA8: _y=_a; SetNZ(_y); break;   // TAY
            case 0x98: _a=_y; SetNZ(_a); break;   // TYA
            case 0x9A: _sp=_x; break;             // TXS
            case 0xBA: _x=_sp; SetNZ(_x); break;  // TSX

            // ── Stack ────────────────────────────────────────────────────────
            case 0x48: Push(_a); break;                    // PHA
            case 0x68: _a=Pop(); SetNZ(_a); break;         // PLA
            case 0x08: {
                // Bits 4 and 5 are always set in the pushed byte, the same as a hardware PHP.
                byte p=(byte)((_fN?0x80:0)|(_fV?0x40:0)|0x30|(_fD?0x08:0)|(_fI?0x04:0)|(_fZ?0x02:0)|(_fC?0x01:0));
                Push(p); break;                             // PHP
            }
            case 0x28: {
                // Bits 4 and 5 of the pulled byte are ignored because there is no stored B or
                // unused flag.
                byte p=Pop(); _fN=(p&0x80)!=0; _fV=(p&0x40)!=0;
                _fD=(p&0x08)!=0; _fI=(p&0x04)!=0; _fZ=(p&0x02)!=0; _fC=(p&0x01)!=0;
                break;                                      // PLP
            }

            // ── INC / DEC ────────────────────────────────────────────────────
            case 0xE6: { byte zp=Fetch(); byte v=(byte)(Read(zp)+1); Write(zp,v); SetNZ(v); } break;  // INC ZP
            case 0xEE: { var a=FetchWord(); byte v=(byte)(Read(a)+1); Write(a,v); SetNZ(v); } break;  // INC ABS
            case 0xC6: { byte zp=Fetch(); byte v=(byte)(Read(zp)-1); Write(zp,v); SetNZ(v); } break;  // DEC ZP
            case 0xD6: { byte zp=(byte)(Fetch()+_x); byte v=(byte)(Read(zp)-1); Write(zp,v); SetNZ(v); } break;  // DEC ZP,X
            case 0xCE: { var a=FetchWord(); byte v=(byte)(Read(a)-1); Write(a,v); SetNZ(v); } break;  // DEC ABS
            case 0xDE: { var a=(ushort)(FetchWord()+_x); byte v=(byte)(Read(a)-1); Write(a,v); SetNZ(v); } break;  // DEC ABS,X
            case 0xE8: _x++; SetNZ(_x); break;   // INX
            case 0xC8: _y++; SetNZ(_y); break;   // INY
            case 0xCA: _x--; SetNZ(_x); break;   // DEX
            case 0x88: _y--; SetNZ(_y); break;   // DEY

            // ── Compare ──────────────────────────────────────────────────────
            case 0xC9: { byte m=Fetch(); _fC=_a>=m; _fZ=_a==m; _fN=((_a-m)&0x80)!=0; } break;
            case 0xE0: { byte m=Fetch(); _fC=_x>=m; _fZ=_x==m; _fN=((_x-m)&0x80)!=0; } break;
            case 0xC0: { byte m=Fetch(); _fC=_y>=m; _fZ=_y==m; _fN=((_y-m)&0x80)!=0; } break;
            case 0xC5: { byte m=Read(Fetch()); _fC=_a>=m; _fZ=_a==m; _fN=((_a-m)&0x80)!=0; } break;  // CMP ZP
            case 0xC4: { byte m=Read(Fetch()); _fC=_y>=m; _fZ=_y==m; _fN=((_y-m)&0x80)!=0; } break;  // CPY ZP
            case 0x2C: { byte m=Read(FetchWord()); _fZ=(_a&m)==0; _fN=(m&0x80)!=0; _fV=(m&0x40)!=0; } break;  // BIT ABS

            // ── Flags ────────────────────────────────────────────────────────
            case 0x38: _fC=true;  break;   // SEC
            case 0x18: _fC=false; break;   // CLC
            case 0x78: _fI=true;  break;   // SEI
            case 0x58: _fI=false; break;   // CLI

            // ── Shifts ───────────────────────────────────────────────────────
            case 0x0A: _fC=(_a&0x80)!=0; _a<<=1; SetNZ(_a); break;
            case 0x06: { byte zp=Fetch(); byte v=Read(zp); _fC=(v&0x80)!=0; v<<=1; Write(zp,v); SetNZ(v); } break;  // ASL ZP
            case 0x4A: _fC=(_a&0x01)!=0; _a>>=1; SetNZ(_a); break;
            case 0x46: { byte zp=Fetch(); byte v=Read(zp); _fC=(v&0x01)!=0; v>>=1; Write(zp,v); SetNZ(v); } break;  // LSR ZP
            case 0x66: { byte zp=Fetch(); byte v=Read(zp); var c=_fC; _fC=(v&0x01)!=0; v=(byte)((v>>1)|(c?0x80:0)); Write(zp,v); SetNZ(v); } break;  // ROR ZP
            case 0x2A: { bool c=_fC; _fC=(_a&0x80)!=0; _a=(byte)((_a<<1)|(c?1:0)); SetNZ(_a); } break;  // ROL A
            case 0x26: { byte zp=Fetch(); byte v=Read(zp); bool c=_fC; _fC=(v&0x80)!=0; v=(byte)((v<<1)|(c?1:0)); Write(zp,v); SetNZ(v); } break;  // ROL ZP
            case 0x6A: { bool c=_fC; _fC=(_a&0x01)!=0; _a=(byte)((_a>>1)|(c?0x80:0)); SetNZ(_a); } break;  // ROR A

            // ── Logical ──────────────────────────────────────────────────────
            case 0x09: _a|=Fetch();      SetNZ(_a); break;   // ORA #
            case 0x29: _a&=Fetch();      SetNZ(_a); break;   // AND #
            case 0x49: _a^=Fetch();      SetNZ(_a); break;   // EOR #
            case 0x05: _a|=Read(Fetch()); SetNZ(_a); break;  // ORA ZP
            case 0x25: _a&=Read(Fetch()); SetNZ(_a); break;  // AND ZP
            case 0x45: _a^=Read(Fetch()); SetNZ(_a); break;  // EOR ZP
            case 0x0D: _a|=Read(FetchWord()); SetNZ(_a); break;  // ORA ABS
            case 0x2D: _a&=Read(FetchWord()); SetNZ(_a); break;  // AND ABS

            // ── Arithmetic ───────────────────────────────────────────────────
            case 0x69: { int r=_a+Fetch()+(_fC?1:0);           _fC=r>0xFF; _a=(byte)r; SetNZ(_a); } break;  // ADC #
            case 0x65: { int r=_a+Read(Fetch())+(_fC?1:0);     _fC=r>0xFF; _a=(byte)r; SetNZ(_a); } break;  // ADC ZP
            case 0x6D: { int r=_a+Read(FetchWord())+(_fC?1:0); _fC=r>0xFF; _a=(byte)r; SetNZ(_a); } break;  // ADC ABS
            // C is the inverted borrow: set when the result did not go below zero. Example: A=5,
            // m=7 with C set gives −2, so C is cleared and A=$FE.
            case 0xE9: { int r=_a-Fetch()-(_fC?0:1);           _fC=r>=0;   _a=(byte)r; SetNZ(_a); } break;  // SBC #
            case 0xE5: { int r=_a-Read(Fetch())-(_fC?0:1);     _fC=r>=0;   _a=(byte)r; SetNZ(_a); } break;  // SBC ZP

            // ── Branches ─────────────────────────────────────────────────────
            case 0x90: { var o=(sbyte)Fetch(); if(!_fC) _pc=(ushort)(_pc+o); } break; // BCC
            case 0xB0: { var o=(sbyte)Fetch(); if( _fC) _pc=(ushort)(_pc+o); } break; // BCS
            case 0xF0: { var o=(sbyte)Fetch(); if( _fZ) _pc=(ushort)(_pc+o); } break; // BEQ
            case 0xD0: { var o=(sbyte)Fetch(); if(!_fZ) _pc=(ushort)(_pc+o); } break; // BNE
            case 0x30: { var o=(sbyte)Fetch(); if( _fN) _pc=(ushort)(_pc+o); } break; // BMI
            case 0x10: { var o=(sbyte)Fetch(); if(!_fN) _pc=(ushort)(_pc+o); } break; // BPL

            // ── Calls / Exits ─────────────────────────────────────────────────
            // We do not special-case returns — Run's exit at PC == exitPc
            // catches every stub termination.
            case 0x4C: _pc=FetchWord(); break;                             // JMP abs
            // The pointer's high byte comes from the same page, as on the NMOS 6502: JMP ($12FF) reads $12FF and $1200.
            case 0x6C: { var a=FetchWord(); _pc=(ushort)(Read(a)|(Read((ushort)((a&0xFF00)|((a+1)&0xFF)))<<8)); } break; // JMP (abs)
            // The return address pushed is the address of the high operand byte (that is, the JSR
            // address + 2), high byte first, as the 6502 does it.
            case 0x20: { byte lo=Fetch(); Push((byte)(_pc>>8)); Push((byte)(_pc & 0xFF)); byte hi=Fetch(); _pc=(ushort)(lo|(hi<<8)); } break; // JSR
            // Adds 1 to the popped address to undo JSR pushing the last operand byte rather than
            // the next instruction.
            case 0x60: { byte lo=Pop(); byte hi=Pop(); _pc=(ushort)((lo|(hi<<8))+1); } break;            // RTS
            case 0x40: {
                byte p=Pop(); _fN=(p&0x80)!=0; _fV=(p&0x40)!=0;
                _fD=(p&0x08)!=0; _fI=(p&0x04)!=0; _fZ=(p&0x02)!=0; _fC=(p&0x01)!=0;
                byte lo=Pop(); byte hi=Pop(); _pc=(ushort)(lo|(hi<<8));
                break;                                      // RTI
            }
            case 0xEA: break; // NOP

            // PC has already moved past the opcode, so the message reports _pc-1.
            default:
                throw new InvalidOperationException(
                    $"Unhandled opcode ${op:X2} at PC=${_pc-1:X4}");
        }
    }
}
