using System;
using System.IO;

namespace SixCrunch.Commodore.CruelCrunch;

/// <summary>
/// DECOMPRESSOR for Cruel Crunch, the inverse of <see cref="CruelCrunchCompressor"/>. The .prg is laid
/// out in 64K as the loader and code1 leave it (block at $0100, code2 page at $0720, $FA..$FF set from
/// the block) and the stream is decoded in that same memory, as the 6502 code of
/// <see cref="CruelCrunchFormat"/> does it: read downward from hiCC, written downward from the data
/// end, offsets from the tables in the block.
/// </summary>
public static class CruelCrunchDecompressor
{
    /// <summary>
    /// Decodes a packed .prg into the original one, which starts at $0801. With
    /// <paramref name="checkLoader"/> the file must also carry this format's loader and block.
    /// </summary>
    public static byte[] Decompress(byte[] prg, bool checkLoader)
    {
        var mem = Layout(prg, checkLoader) ?? throw new NotSupportedException("CruelCrunch: not a Cruel Crunch .prg (no loader at $0801 with its block).");
        int end = Run(mem);
        // The 6502 stops at the first token boundary at or below $0801, so the stream must end there.
        if (end != CruelCrunchFormat.BasicStart)
            throw new InvalidDataException($"CruelCrunch: stream ends at ${end:X4}, not at ${CruelCrunchFormat.BasicStart:X4}.");
        return ToPrg(mem, end);
    }

    /// <summary>
    /// Decodes the image the way the 6502 code ends: at the first token boundary at or below $0801,
    /// wherever that is. <paramref name="decLen"/> is the output pointer less one there (the address
    /// below the lowest byte written; $0800 for a whole decode); the result is the .prg from the
    /// lowest byte written to the data end, or null when the file is no such image.
    /// </summary>
    public static byte[]? DecodeRealTerm(byte[] prg, out int decLen)
    {
        decLen = -1;
        var mem = Layout(prg, false);
        if (mem == null) return null;
        int end = Run(mem);
        decLen = end - 1;
        return ToPrg(mem, end);
    }

    // Memory after the loader and code1 have run; null when the file cannot be such an image.
    private static byte[]? Layout(byte[] prg, bool checkLoader)
    {
        var loader = CruelCrunchFormat.Loader;
        if (prg == null || prg.Length < 2 + loader.Length || (prg[0] | (prg[1] << 8)) != CruelCrunchFormat.BasicStart) return null;
        if (CruelCrunchFormat.BasicStart + prg.Length - 2 > 0x10000) return null;
        var mem = new byte[0x10000];
        Array.Copy(prg, 2, mem, CruelCrunchFormat.BasicStart, prg.Length - 2);
        int hiCD = mem[0x815] | (mem[0x816] << 8);
        if (hiCD + 256 > 0x10000) return null;
        Array.Copy(mem, hiCD, mem, CruelCrunchFormat.BlockAddr, 256);
        int c1 = CruelCrunchFormat.BlockAddr + CruelCrunchFormat.Code1At;
        int hiCB = mem[c1 + 1] | (mem[c1 + 2] << 8);
        if (hiCB + 256 > 0x10000) return null;
        if (checkLoader && !Carries(mem, loader, prg)) return null;
        Array.Copy(mem, hiCB, mem, CruelCrunchFormat.Code2Addr, 256);
        for (int i = 0; i < 6; i++) mem[0xFA + i] = mem[CruelCrunchFormat.BlockAddr + CruelCrunchFormat.ParamsAt + i];
        return mem;
    }

    // The loader (but for hiCD), the tables and code1 (but for hiCB) are this format's.
    private static bool Carries(byte[] mem, byte[] loader, byte[] prg)
    {
        for (int i = 0; i < loader.Length; i++)
            if (i != 0x14 && i != 0x15 && prg[2 + i] != loader[i]) return false;
        int b = CruelCrunchFormat.BlockAddr;
        for (int i = 0; i < 17; i++)
            if (mem[b + i] != CruelCrunchFormat.LowBase[i] || mem[b + CruelCrunchFormat.HighAt + i] != CruelCrunchFormat.HighBase[i]
                || mem[b + CruelCrunchFormat.ExtraAt + i] != CruelCrunchFormat.Extra[i]) return false;
        var code1 = CruelCrunchFormat.Code1Ref;
        for (int i = 0; i < code1.Length; i++)
            if (i != 1 && i != 2 && mem[b + CruelCrunchFormat.Code1At + i] != code1[i]) return false;
        return true;
    }

    // The LZ loop of code1; returns the output pointer (lowest byte written) where it stops.
    private static int Run(byte[] mem)
    {
        int tables = CruelCrunchFormat.BlockAddr;
        int outp = mem[0xFC] | (mem[0xFD] << 8);
        var bits = new BitStream(mem);
        int Offset(int e) => (bits.Read(mem[tables + CruelCrunchFormat.ExtraAt + e]) + mem[tables + e]
                              + (mem[tables + CruelCrunchFormat.HighAt + e] << 8)) & 0xFFFF;

        while (outp >= CruelCrunchFormat.BasicStart + 1)
        {
            if (bits.Bit() == 1)
                for (int n = LitLen(bits); n > 0; n--) { outp = (outp - 1) & 0xFFFF; mem[outp] = bits.Byte(); }
            int len = MatchLen(bits);
            int entry = (len == 2 ? 0 : 8) + bits.Read(3);
            int off = Offset(entry);
            if (entry >= 8 && off == 0) off = Offset(16);
            outp = (outp - len) & 0xFFFF;
            int src = outp + off + 1;
            for (int y = len - 1; y >= 0; y--) mem[(outp + y) & 0xFFFF] = mem[(src + y) & 0xFFFF];
        }
        return outp;
    }

    // The stream read downward from $FE/$FF; control bits MSB first from a byte read only when a bit
    // is needed ($FA keeps them with a sentinel bit below).
    private sealed class BitStream(byte[] mem)
    {
        private int bitBuf = mem[0xFA], inp = mem[0xFE] | (mem[0xFF] << 8);

        public byte Byte() { byte v = mem[inp]; inp = (inp - 1) & 0xFFFF; return v; }

        public int Bit()
        {
            bitBuf = (bitBuf << 1) & 0x1FF;
            if ((bitBuf & 0xFF) == 0) bitBuf = (Byte() << 1) | 1;
            return bitBuf >> 8;
        }

        public int Read(int n) { int v = 0; while (n-- > 0) v = (v << 1 | Bit()) & 0xFFFF; return v; }
    }

    // EncLitLen read back: 1 | 0 + 2 bits (2,3 | 10 + 1 bit: 4,5 | 11 + 3 bits: 6..12 | 111 + 4 bits:
    // 13..28, 1011 + 7 bits: 29..156).
    private static int LitLen(BitStream bits)
    {
        if (bits.Bit() == 1) return 1;
        int v = bits.Read(2);
        if (v < 2) return 2 + v;
        if (v == 2) return 4 + bits.Bit();
        v = bits.Read(3);
        if (v < 7) return 6 + v;
        v = bits.Read(4);
        return v != 11 ? 13 + v : 29 + bits.Read(7);
    }

    // EncMatchLen read back: 1 = 2 | 00 = 3 | 01 + 2 bits (4,5 | 10 + 2 bits: 6..9 | 11 + 5 bits:
    // 10..41, 13 + 7 bits and 15 + 5 bits: 47 + the bits).
    private static int MatchLen(BitStream bits)
    {
        if (bits.Bit() == 1) return 2;
        if (bits.Bit() == 0) return 3;
        int v = bits.Read(2);
        if (v < 2) return 4 + v;
        if (v == 2) return 6 + bits.Read(2);
        v = bits.Read(5);
        return v == 13 ? 47 + bits.Read(7) : v == 15 ? 47 + bits.Read(5) : 10 + v;
    }

    private static byte[] ToPrg(byte[] mem, int start)
    {
        int end = mem[CruelCrunchFormat.BlockAddr + CruelCrunchFormat.ParamsAt + 2] | (mem[CruelCrunchFormat.BlockAddr + CruelCrunchFormat.ParamsAt + 3] << 8);
        int n = Math.Max(0, end - start);
        var o = new byte[2 + n];
        o[0] = (byte)start; o[1] = (byte)(start >> 8);
        Array.Copy(mem, start, o, 2, n);
        return o;
    }
}
