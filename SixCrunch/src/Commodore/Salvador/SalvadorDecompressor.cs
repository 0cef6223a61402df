/*
 * Walks a bit stream whose command bits come from bytes loaded on demand into bits and curBitMask,
 * while literal bytes and offset low bytes are taken directly at inputPos from the same input, so
 * bit bytes and data bytes interleave. The first command is implicitly a literal run; after a
 * literal run a bit chooses a new-offset match (1) or a repeat of curOff (0), and after a match
 * the next bit chooses literals (0) or a new-offset match (1). FlagBackward flips the gamma
 * continuation bit and the offset low-byte encoding, and FlagInverted has effect only in forward
 * mode. An offset prefix of 256 ends decoding.
 */
using System.Collections.Generic;

namespace SixCrunch.Commodore.Salvador;

/// <summary>Decompress a salvador stream, forward or backward. The stream opens with a literal
/// run; a match offset prefix of 256 marks its end.</summary>
internal static class SalvadorDecompressor
{
    public const int FlagInverted = 0x1;   // offset prefixes use inverted gamma bits (forward mode only)
    public const int FlagBackward = 0x2;   // backward mode

    public static byte[] Decompress(byte[] input, int flags)
    {
        if (input is null)
        {
            throw new System.ArgumentNullException(nameof(input));
        }

        var output = new List<byte>(input.Length * 3);
        int inputPos = 0;
        // Zero forces ReadBit to load a fresh byte on its first call.
        int curBitMask = 0;
        int bits = 0;

        bool invertedOffsets = (flags & FlagInverted) != 0 && (flags & FlagBackward) == 0;
        bool isBackward = (flags & FlagBackward) != 0;

        // Starting at 1 means a repeat match before any explicit offset copies the previous byte.
        int curOff = 1;
        bool firstCommand = true;

        // Returns -1 only when a new byte is needed and the input is exhausted; only the
        // command-bit reads check for it.
        int ReadBit()
        {
            if (curBitMask == 0)
            {
                if (inputPos >= input.Length)
                {
                    return -1;
                }

                bits = input[inputPos++];
                curBitMask = 0x80;
            }

            bool returnBit = (bits & 0x80) != 0;
            bits = (bits << 1) & 0xff;
            curBitMask >>= 1;
            return returnBit ? 1 : 0;
        }

        // Forward mode continues on a 0 bit, backward on a 1; each continuation appends one data
        // bit. Forward bits 0,1,1 from initial 1 give (1 << 1) | 1 = 3, then stop.
        int ReadGamma(int initial)
        {
            int value = initial;
            if (isBackward)
            {
                while (ReadBit() == 1)
                {
                    value = (value << 1) | ReadBit();
                }
            }
            else
            {
                while (ReadBit() == 0)
                {
                    value = (value << 1) | ReadBit();
                }
            }

            return value;
        }

        // Like forward ReadGamma but each data bit is complemented: bits 0,0,1 give (1 << 1) | 1 =
        // 3.
        int ReadInvertedGamma(int initial)
        {
            int value = initial;
            while (ReadBit() == 0)
            {
                value = (value << 1) | (ReadBit() ^ 1);
            }
            return value;
        }

        // The first continuation bit is the low bit of the offset byte; if it is the stop bit, the
        // length stays at initial.
        int ReadMatchLength(int initial, int firstBit)
        {
            int len = initial;
            if (isBackward)
            {
                if (firstBit != 0)
                {
                    len = (len << 1) | ReadBit();
                    while (ReadBit() == 1)
                    {
                        len = (len << 1) | ReadBit();
                    }
                }
            }
            else if (firstBit == 0)
            {
                len = (len << 1) | ReadBit();
                while (ReadBit() == 0)
                {
                    len = (len << 1) | ReadBit();
                }
            }

            return len;
        }

        while (true)
        {
            int bit0;
            if (firstCommand)
            {
                firstCommand = false;
                bit0 = 0;
            }
            else
            {
                bit0 = ReadBit();
                if (bit0 == -1)
                {
                    throw new System.IO.InvalidDataException("salvador: unexpected end of stream (command bit)");
                }
            }

            if (bit0 == 0)
            {
                int literals = ReadGamma(1);
                for (int i = 0; i < literals; i++)
                {
                    if (inputPos >= input.Length)
                    {
                        throw new System.IO.InvalidDataException("salvador: literal run past end of stream");
                    }

                    output.Add(input[inputPos]);
                    inputPos++;
                }

                bit0 = ReadBit();
                if (bit0 == -1)
                {
                    throw new System.IO.InvalidDataException("salvador: unexpected end of stream (rep/offset bit)");
                }
            }

            int length;
            if (bit0 != 0)
            {
                int offsetHigh = invertedOffsets ? ReadInvertedGamma(1) : ReadGamma(1);
                // Checked before the decrement, so 256 is a reserved end marker rather than an
                // offset.
                if (offsetHigh == 256)
                {
                    break;
                }

                offsetHigh--;

                if (inputPos >= input.Length)
                {
                    throw new System.IO.InvalidDataException("salvador: offset low byte past end of stream");
                }

                // The offset byte holds 7 low offset bits in its top seven bits; forward streams
                // store them as 127 minus the value. Forward, with prefix 1 and c = 0xFC: (0 << 7)
                // | (127 - 126) = 1, plus one gives offset 2.
                int c = input[inputPos];
                inputPos++;
                if (isBackward)
                {
                    curOff = (offsetHigh << 7) | (c >> 1);
                }
                else
                {
                    curOff = (offsetHigh << 7) | (127 - (c >> 1));
                }

                curOff += 1;
                // The extra 1 makes new-offset matches at least two bytes long.
                length = ReadMatchLength(1, c & 0x01) + 1;
            }
            else
            {
                // repeat match with the previous offset
                length = ReadGamma(1);
            }

            // Copying one byte at a time lets a match overlap the bytes it is producing.
            int destOff = output.Count - curOff;
            if (destOff < 0)
            {
                throw new System.IO.InvalidDataException($"salvador: match offset {curOff} exceeds output size {output.Count}");
            }

            for (int i = 0; i < length; i++)
            {
                output.Add(output[destOff + i]);
            }
        }

        return output.ToArray();
    }
}
