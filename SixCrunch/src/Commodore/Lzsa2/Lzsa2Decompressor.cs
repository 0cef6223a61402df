/*
 * Reverses the LZSA2 encoding. Each token gives an offset mode and two length fields; after it
 * come any length extensions, literal bytes copied straight to the output, the offset, and a match
 * copied from output already produced. Nibble fields are read through a cursor that consumes a
 * whole byte for the first nibble and serves its low half for the next. Every field must therefore
 * be read in the same order the writer emitted it. ComputeMaxSurplus walks the same grammar
 * without producing output to measure how far the output runs ahead of the input. A match-length
 * byte that sums to 256 ends both loops.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Commodore.Lzsa2;

internal static class Lzsa2Decompressor
{
    public static byte[] Decompress(byte[] compressed)
    {
        // The capacity is only a first guess; the list grows as needed.
        var output = new List<byte>(compressed.Length * 3);
        int inPos = 0;

        // Nibble cursor state
        bool nibbleHalfPending = false;
        int nibbleByteVal = 0;

        // Repeat offset
        int repHi = 0, repLo = 0;

        while (inPos < compressed.Length)
        {
            // --- Token ---
            byte tok = compressed[inPos++];
            int xyz = (tok >> 5) & 7;
            int litTok = (tok >> 3) & 3;
            int matTok = tok & 7;

            // --- Literals ---
            int litCount = litTok;
            // A literal field of 3 means an extension follows. A nibble adds 0..14; nibble 15
            // reads a byte for counts 18..255, and byte 239 switches to a little-endian 16-bit
            // count.
            if (litTok == 3)
            {
                int extNib = ReadNibble(compressed, ref inPos, ref nibbleHalfPending, ref nibbleByteVal);
                litCount = 3 + extNib;
                if (extNib == 15)
                {
                    int b = compressed[inPos++];
                    if (b <= 237) litCount = 18 + b;
                    else if (b == 239)
                    {
                        // Extended: LOW byte first, then HIGH byte
                        litCount = compressed[inPos] | (compressed[inPos + 1] << 8);
                        inPos += 2;
                    }
                }
            }

            for (int i = 0; i < litCount; i++)
                output.Add(compressed[inPos++]);

            // --- Match offset ---
            int matchOff;
            switch (xyz)
            {
                case 0:
                case 1:
                {
                    int nib = ReadNibble(compressed, ref inPos, ref nibbleHalfPending, ref nibbleByteVal);
                    // lo inverts the token's low XYZ bit again to get offset bit 0, and bits 5-7
                    // are forced on. For example, XYZ 0 with nibble 0xE gives 0xFD, which is
                    // offset 0xFFFD, three bytes back.
                    int lo = (~xyz) & 1;
                    int v = (nib << 1) | lo | 0xE0;
                    matchOff = 0xFF00 | (v & 0xFF);
                    // Every explicit offset also becomes the cached repeat offset that XYZ 7
                    // reuses.
                    repHi = 0xFF;
                    repLo = matchOff & 0xFF;
                    break;
                }
                case 2:
                case 3:
                {
                    int v = compressed[inPos++];
                    int lo = (~xyz) & 1;
                    matchOff = 0xFE00 | (lo << 8) | v;
                    repHi = 0xFE | lo;
                    repLo = v;
                    break;
                }
                case 4:
                case 5:
                {
                    int nib = ReadNibble(compressed, ref inPos, ref nibbleHalfPending, ref nibbleByteVal);
                    int lo = (~xyz) & 1;
                    int hi = (nib << 1) | lo | 0xE0;
                    // Subtracting 2 undoes the encoder's 512 bias. Nibble 0 with XYZ 5 gives 0xE0
                    // - 2 = 0xDE, so the offset is 0xDE00, which is 8704 bytes back.
                    hi = (hi - 2) & 0xFF;
                    int lo2 = compressed[inPos++];
                    matchOff = (hi << 8) | lo2;
                    repHi = hi;
                    repLo = lo2;
                    break;
                }
                case 6:
                {
                    int hi = compressed[inPos++];
                    int lo = compressed[inPos++];
                    matchOff = (hi << 8) | lo;
                    repHi = hi;
                    repLo = lo;
                    break;
                }
                case 7:
                {
                    // Repeat offset: reuse cached value
                    matchOff = (repHi << 8) | repLo;
                    // If no explicit offset has been read yet, the cached value is 0, which
                    // becomes a distance of 65536 below.
                    break;
                }
                default:
                    throw new InvalidDataException($"LZSA2: invalid XYZ bits {xyz}");
            }

            // --- Match length ---
            int matchLen = matTok + 2;
            // Match field 7 opens an extension. A nibble gives lengths 9..23, and nibble 15 adds
            // 24 to the next byte. A sum of exactly 256 (byte 232) is the end marker; larger sums
            // read a 16-bit length.
            if (matTok == 7)
            {
                int extNib = ReadNibble(compressed, ref inPos, ref nibbleHalfPending, ref nibbleByteVal);
                matchLen = 9 + extNib;
                if (extNib == 15)
                {
                    int b = compressed[inPos++] + 24;
                    if (b < 256)
                    {
                        matchLen = b;
                    }
                    else
                    {
                        // low byte of b is 0 (EOS) or 1 (extended 16-bit)
                        if ((b & 0xFF) == 0) break; // EOS
                        // Extended: actual bytes are in next 2 stream bytes
                        // These 2 bytes are LOW byte first, then HIGH byte
                        int lowVal = compressed[inPos];
                        int highVal = compressed[inPos + 1];
                        matchLen = lowVal | (highVal << 8);
                        inPos += 2;
                    }
                }
            }

            // --- Copy match ---
            int mOff = matchOff & 0xFFFF;
            // Offsets are stored as negative 16-bit values; taking 65536 off gives the backward
            // distance, e.g. 0xFFFD becomes -3 and 0x0001 becomes -65535.
            int signedOff = mOff - 0x10000;
            // The copy goes one byte at a time from the growing list, so a distance shorter than
            // the length repeats a pattern. Distance 1 with length 5 repeats the last byte five
            // times.
            int srcPos = output.Count + signedOff;
            if (srcPos < 0)
            {
                throw new InvalidDataException($"LZSA2: match offset {signedOff} exceeds output size {output.Count}");
            }

            for (int i = 0; i < matchLen; i++)
                output.Add(output[srcPos + i]);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Compute the maximum surplus the packed stream needs for in-place decompression.
    /// Returns the surplus bytes needed at the end of the packed buffer.
    /// </summary>
    public static int ComputeMaxSurplus(byte[] compressed)
    {
        // plainPos counts output bytes and inPos counts input bytes consumed. The surplus is their
        // largest difference, checked after each literal and after each whole match. For example,
        // with both at 10, a token with match field 6 and a one-byte offset (inPos 12) that adds 8
        // bytes (plainPos 18) records 6.
        int plainPos = 0;
        int maxSurplus = 0;
        bool nibbleHalfPending = false;
        int nibbleByteVal = 0;
        // inPos is the byte read position in the packed stream.
        int inPos = 0;

        while (inPos < compressed.Length)
        {
            byte tok = compressed[inPos++];
            int litTok = (tok >> 3) & 3;
            int matTok = tok & 7;
            int xyz = (tok >> 5) & 7;

            // Literal length
            int litCount = litTok;
            if (litTok == 3)
            {
                int extNib = ReadNibble(compressed, ref inPos, ref nibbleHalfPending, ref nibbleByteVal);
                litCount = 3 + extNib;
                if (extNib == 15)
                {
                    int b = compressed[inPos++];
                    if (b <= 237) litCount = 18 + b;
                    else if (b == 239)
                    {
                        litCount = compressed[inPos] | (compressed[inPos + 1] << 8);
                        inPos += 2;
                    }
                }
            }

            // Copy literals
            for (int i = 0; i < litCount; i++)
            {
                inPos++;
                plainPos++;
                // Each literal moves both counters by one, so a literal run keeps the difference
                // steady.
                maxSurplus = Math.Max(maxSurplus, plainPos - inPos);
            }

            // Parse offset and advance pointer (real bytes)
            switch (xyz)
            {
                case 0: case 1:
                    ReadNibble(compressed, ref inPos, ref nibbleHalfPending, ref nibbleByteVal);
                    break;
                case 2: case 3:
                    inPos++; break;
                case 4: case 5:
                    ReadNibble(compressed, ref inPos, ref nibbleHalfPending, ref nibbleByteVal);
                    inPos++; break;
                case 6:
                    inPos += 2; break;
                case 7:
                    break;
            }

            // Match length
            int matchLen = matTok + 2;
            if (matTok == 7)
            {
                int extNib = ReadNibble(compressed, ref inPos, ref nibbleHalfPending, ref nibbleByteVal);
                matchLen = 9 + extNib;
                if (extNib == 15)
                {
                    int b = compressed[inPos++] + 24;
                    // The end check comes before the range test, so a sum of 256 stops this walk
                    // just as it stops Decompress.
                    if ((b & 0xFF) == 0) break; // EOS
                    if (b < 256)
                    {
                        matchLen = b;
                    }
                    else
                    {
                        // Extended: actual bytes in next 2 stream bytes, LOW byte first
                        // These are real bytes like the literals!
                        matchLen = compressed[inPos] | (compressed[inPos + 1] << 8);
                        inPos += 2;
                    }
                }
            }

            plainPos += matchLen;
            maxSurplus = Math.Max(maxSurplus, plainPos - inPos);
        }

        return maxSurplus;
    }

    // --- Shared nibble cursor ---

    private static int ReadNibble(byte[] data, ref int pos,
        ref bool nibbleReady, ref int nibbleByte)
    {
        // The first call consumes the whole byte and returns its high nibble. The second call
        // returns the low nibble without moving pos, even if other bytes were read between the two
        // calls.
        if (!nibbleReady)
        {
            nibbleByte = data[pos++];
            nibbleReady = true;
            return (nibbleByte >> 4) & 0x0F;
        }
        nibbleReady = false;
        return nibbleByte & 0x0F;
    }
}
