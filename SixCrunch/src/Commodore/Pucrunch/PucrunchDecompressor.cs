/*
 * Locates the 'pu' tag at offset 0 or 2, reads and range-checks the header fields through
 * HeaderByte, and passes the token start and parsed parameters to DecodeCore. DecodeCore reads
 * tokens most-significant bit first through one shared byte/mask cursor, turning them into
 * literals, LZ matches, two-byte matches and RLE runs appended to a growing list, until the
 * end-of-stream match index appears. RLE byte values with small indices come back through the
 * rankTable callback, which Decompress provides as a bounds-checked read of the rank table stored
 * at the end of the header. The result is prefixed with the header's start address as a
 * little-endian load address.
 */
namespace SixCrunch.Commodore.Pucrunch;

/// <summary>Decompress a raw (headerless, <c>pucrunch -c0</c>) pucrunch stream. The header gives
/// the escape bits, the maximum gamma length, the extra LZ position bits and the RLE byte-rank
/// table; the bit-packed token stream follows it.</summary>
internal static class PucrunchDecompressor
{
    /// <summary>
    /// RLE byte indices below 16 are ranks looked up in the header table; higher indices carry 4
    /// extra low bits read from the stream.
    /// </summary>
    private const int StockRleThresh = 16;
    private const int StockRleNbits = 4;

    public static byte[] Decompress(byte[] input)
    {
        if (input is null)
        {
            throw new System.ArgumentNullException(nameof(input));
        }

        // The 'pu' tag is either at the start or behind two leading bytes.
        int off;
        if (input.Length >= 2 && input[0] == 'p' && input[1] == 'u')
        {
            off = 0;
        }
        else if (input.Length >= 4 && input[2] == 'p' && input[3] == 'u')
        {
            off = 2;
        }
        else
        {
            throw new System.IO.InvalidDataException("pucrunch: 'pu' magic not found (expected a headerless -c0 stream).");
        }

        // Header offsets are relative to off; starting at 2 skips the 'pu' tag itself.
        int b = 2;
        HeaderByte(b);      // version bytes, only bounds-checked
        HeaderByte(b + 1);
        b += 2;
        // The first escape code; it changes whenever an escaped literal switches codes.
        int startEsc = HeaderByte(b++);
        int startAddr = HeaderByte(b) | (HeaderByte(b + 1) << 8);
        b += 2;
        int escBits = HeaderByte(b++);
        if (escBits is < 0 or > 8)
        {
            throw new System.IO.InvalidDataException($"pucrunch: broken archive, escBits {escBits}.");
        }

        // The stored byte is maxGamma + 1, and the following byte must equal 1 << maxGamma: a
        // stored 8 gives 7, so the next byte must be 128; only 5..7 are accepted.
        int gammaBitsHi = HeaderByte(b++) - 1;
        if (HeaderByte(b++) != (1 << gammaBitsHi) || gammaBitsHi < 5 || gammaBitsHi > 7)
        {
            throw new System.IO.InvalidDataException($"pucrunch: broken archive, maxGamma {gammaBitsHi}.");
        }

        int extraLZPosBits = HeaderByte(b++);
        if (extraLZPosBits is < 0 or > 4)
        {
            throw new System.IO.InvalidDataException($"pucrunch: broken archive, extraLZPosBits {extraLZPosBits}.");
        }

        b += 2; // two header bytes not used by the decoder
        // Number of rank bytes stored right after this count, at most 15.
        int rleUsed = HeaderByte(b++);
        if (rleUsed > StockRleThresh - 1)
        {
            throw new System.IO.InvalidDataException($"pucrunch: old archive, rleUsed {rleUsed} > 15.");
        }
        // b has already moved past the count byte, so this points at the count itself; since
        // GetValue never returns less than 1, rank 1 reads the first table byte after it.
        int byteCodeVecOff = off + b - 1;

        // The bit-packed tokens begin right after the rleUsed rank bytes.
        int tokenStart = off + b + rleUsed;
        return DecodeCore(input, tokenStart, escBits, startEsc, gammaBitsHi, extraLZPosBits,
            startAddr, RankByte, StockRleThresh, StockRleNbits);

        int HeaderByte(int i)
        {
            int at = off + i;
            if (at < 0 || at >= input.Length)
            {
                throw new System.IO.InvalidDataException("pucrunch: header runs past end of input.");
            }

            return input[at];
        }

        int RankByte(int rank)
        {
            int at = byteCodeVecOff + rank;
            if (at < 0 || at >= input.Length)
            {
                throw new System.IO.InvalidDataException("pucrunch: RLE rank index out of range.");
            }

            return input[at];
        }
    }

    /// <summary>Decode the token stream that starts at <paramref name="tokenStart"/> and return the
    /// output as a <c>.prg</c> with <paramref name="startAddr"/> as its load address. RLE byte
    /// indices below <paramref name="rleThresh"/> are looked up through
    /// <paramref name="rankTable"/>. Ends on the end-of-stream match index.</summary>
    internal static byte[] DecodeCore(
        byte[] input, int tokenStart, int escBits, int startEsc, int maxGamma, int extraLZPosBits,
        int startAddr, System.Func<int, int> rankTable,
        int rleThresh = StockRleThresh, int rleNbits = StockRleNbits)
    {
        // bitPos and mask form one cursor shared by every GetBits call across all tokens, so
        // tokens are not byte-aligned.
        int bitPos = tokenStart;
        int mask = 0x80;
        // Reads bits most-significant first and moves to the next byte after bit 0; GetBits(3) on
        // a byte starting 101 returns 5, and GetBits(0) returns 0 without touching the input.
        int GetBits(int bits)
        {
            int t = 0;
            while (bits-- > 0)
            {
                if (bitPos >= input.Length)
                {
                    throw new System.IO.InvalidDataException("pucrunch: unexpected end of token stream.");
                }

                t <<= 1;
                if ((input[bitPos] & mask) != 0)
                {
                    t |= 1;
                }

                mask >>= 1;
                if (mask == 0)
                {
                    mask = 0x80;
                    bitPos++;
                }
            }

            return t;
        }

        // Counts leading 1 bits up to maxGamma, then reads that many bits below an implied top
        // bit; bits 1,1,0,1,0 give vs = 2 and (1 << 2) | 2 = 6. Reaching maxGamma skips the
        // terminating 0, so results range from 1 to (2 << maxGamma) - 1.
        int GetValue()
        {
            int vs = 0;
            while (vs < maxGamma && GetBits(1) == 1)
            {
                vs++;
            }

            return (1 << vs) | GetBits(vs);
        }

        var output = new System.Collections.Generic.List<byte>(System.Math.Max(64, input.Length * 2));
        // A literal's top escBits bits come from the escape field and its remaining unescShift
        // bits follow in the stream.
        int unescShift = 8 - escBits;
        while (true)
        {
            // With escBits 0 there is no escape field, so every token is treated as an escape
            // token.
            int csb = startEsc;
            if (escBits != 0)
            {
                csb = GetBits(escBits);
            }

            if (csb == startEsc)
            {
                int len = GetValue();
                int oldpos;
                // A gamma length of 1 selects the special cases (two-byte match, escaped literal
                // or RLE); any other value is an LZ match of len + 1 bytes.
                if (len != 1)
                {
                    int index = GetValue() - 1;
                    // The end marker is the largest gamma value minus one: with maxGamma 7 it is
                    // (2 << 7) - 2 = 254.
                    if (index == (2 << maxGamma) - 2)
                    {
                        break; // end of stream
                    }

                    if (extraLZPosBits != 0)
                    {
                        index = (index << extraLZPosBits) | GetBits(extraLZPosBits);
                    }

                    // The low offset byte is stored inverted.
                    int mlowbyte = GetBits(8) ^ 0xFF;
                    oldpos = (index << 8) | mlowbyte;
                }
                else
                {
                    int rleCase = GetBits(1);
                    if (rleCase != 0)
                    {
                        // Escaped literal, switching to the next escape code.
                        if (GetBits(1) == 0)
                        {
                            // The new escape code is read before the literal's low bits, and the
                            // literal's top bits are the old escape code.
                            int nextEsc = GetBits(escBits);
                            output.Add((byte)((startEsc << unescShift) | GetBits(unescShift)));
                            startEsc = nextEsc;
                            continue;
                        }

                        // RLE case.
                        int rlecount = GetValue();
                        // Values at or above 1 << maxGamma mark a long run: with maxGamma 7, a
                        // gamma of 130 leaves 2, shifted left by one plus one stream bit gives 4
                        // or 5, and a second gamma value minus one supplies the high byte.
                        if (rlecount >= (1 << maxGamma))
                        {
                            rlecount -= 1 << maxGamma;
                            rlecount = (rlecount << (8 - maxGamma)) | GetBits(8 - maxGamma);
                            rlecount |= (GetValue() - 1) << 8;
                        }

                        int bcIndex = GetValue();
                        // Index 20 with the stock settings gives ((20 - 16) << 4) plus 4 stream
                        // bits, a byte in 0x40..0x4F.
                        int rleByte = bcIndex < rleThresh
                            ? rankTable(bcIndex)
                            : ((bcIndex - rleThresh) << rleNbits) | GetBits(rleNbits);

                        // Writes rlecount + 1 copies, so a count of 0 still emits one byte.
                        for (int k = 0; k <= rlecount; k++)
                        {
                            output.Add((byte)rleByte);
                        }

                        continue;
                    }

                    // Two-byte match with an 8-bit offset.
                    oldpos = GetBits(8) ^ 0xFF;
                }

                // The source lies oldpos + 1 bytes back; copying one byte at a time lets an
                // overlapping match repeat bytes it has just written.
                int copyFrom = output.Count - oldpos - 1;
                if (copyFrom < 0)
                {
                    throw new System.IO.InvalidDataException("pucrunch: broken archive, LZ copy position underrun.");
                }

                // Writes len + 1 bytes, so the short-offset case with len 1 copies two.
                for (int k = 0; k <= len; k++)
                {
                    output.Add(output[copyFrom]);
                    copyFrom++;
                }
            }
            else
            {
                output.Add((byte)((csb << unescShift) | GetBits(unescShift)));
            }
        }

        // Output is a .prg: little-endian start address, then the decoded bytes.
        var bytes = new byte[2 + output.Count];
        bytes[0] = (byte)(startAddr & 0xFF);
        bytes[1] = (byte)((startAddr >> 8) & 0xFF);
        output.CopyTo(bytes, 2);
        return bytes;
    }
}
