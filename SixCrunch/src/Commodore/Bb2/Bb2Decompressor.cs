/*
 * Decodes a BB2 bit stream back into bytes. A BitReader hands out MSB-first bits from a byte it
 * holds, while literal bytes and offset low bytes are taken directly from the cursor that follows.
 * Decompress loops over commands, each a literal run or a back-reference, sizing them with
 * ReadLength and ReadOffset, until a match length of 255 ends the stream. The can_match flag
 * carries across commands: after a literal run shorter than 255 no tag bit is read, so the next
 * command is decoded as a match or the end marker. ComputeMaxSurplus walks the same grammar
 * without keeping the output.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Commodore.Bb2;

// BB2 bit-stream decompressor (counterpart of Bb2Compressor).
internal static class Bb2Decompressor
{
    public static byte[] Decompress(byte[] compressed)
    {
        // The capacity is only a starting guess; the list grows as needed.
        var output = new List<byte>(compressed.Length * 3);
        var reader = new BitReader(compressed);

        var can_match = true;
        while (true)
        {
            // The && short-circuits, so when can_match is false no tag bit is consumed at all.
            if (can_match && reader.ReadBit() == 0)
            {
                var n_bytes = ReadLength(reader);
                for (int i = 0; i < n_bytes; i++)
                {
                    output.Add(reader.ReadByte());
                }

                // Only a full 255-byte run can be followed by another literal run, so only then is
                // a tag bit read next.
                can_match = n_bytes == 255;
                continue;
            }

            // The stored length is one less than the copied length, so a stored 1 copies 2 bytes
            // and selects the short offset tiers.
            var matchLen = ReadLength(reader);
            if (matchLen == 255)
            {
                break;
            }

            var offset = ReadOffset(reader, matchLen);
            matchLen += 1;

            // Offsets are stored zero-based: with Count 10 and offset 3, copying starts at index
            // 6, and offset 0 starts at the last byte written.
            var start = output.Count - offset - 1;
            if (start < 0)
            {
                throw new InvalidDataException($"BB2: match offset {offset + 1} exceeds output size {output.Count}");
            }

            // Copying one byte at a time lets a match overlap its own output, e.g. offset 0 with
            // length 5 repeats the last byte five times.
            for (int i = 0; i < matchLen; i++)
            {
                output.Add(output[start + i]);
            }
            can_match = true;
        }

        return output.ToArray();
    }

    private static readonly int[] ShortBits = [3, 6, 8, 10];
    private static readonly int[] LongBits = [4, 7, 10, 13];

    internal sealed class BitReader
    {
        private readonly byte[] _data;
        private int _pos;
        private byte _bits;
        private int _bitsLeft;

        public BitReader(byte[] data)
        {
            _data = data;
            // The first byte is preloaded as the bit byte, so _pos starts at 1; an empty array
            // yields eight zero bits before throwing.
            _bits = data.Length > 0 ? data[0] : (byte)0;
            _pos = 1;
            _bitsLeft = 8;
        }

        public int BytePosition => _pos;

        public int ReadBit()
        {
            int r;
            if (_bitsLeft == 0)
            {
                if (_pos >= _data.Length)
                {
                    // A stream cut short never reaches its end marker.
                    throw new InvalidDataException("BB2: stream ended before the end marker");
                }

                _bits = _data[_pos++];
                _bitsLeft = 8;
            }

            // Bits leave from the top; shifting _bits left discards the bit just returned.
            r = (_bits >> 7) & 1;
            _bits <<= 1;
            _bitsLeft -= 1;
            return r;
        }

        public byte ReadByte()
        {
            if (_pos >= _data.Length)
            {
                throw new InvalidDataException("BB2: stream ended before the end marker");
            }

            return _data[_pos++];
        }
    }

    // Interleaved continuation/value bits; stops after a 0 continuation bit
    // or once the value reaches 128.
    private static int ReadLength(BitReader reader)
    {
        // Value starts at an implied leading 1, and each 1-bit appends one value bit: bits
        // 1,0,1,1,0 give 2, then 5, then stop at 5.
        int value = 1;
        do
        {
            if (reader.ReadBit() == 0)
            {
                break;
            }
            value = (value << 1) | reader.ReadBit();
        } while (value < 128);
        return value;
    }

    // 2-bit tier prefix selects a bit count from {short: 3/6/8/10, long: 4/7/10/13};
    // low bits are read MSB-first and inverted, except the 8-bit-or-more case
    // which reads the extra high bits MSB-first, then an inverted byte.
    private static int ReadOffset(BitReader reader, int matchLen)
    {
        int tier = (reader.ReadBit() << 1) | reader.ReadBit();
        // Tier 0..3 indexes the chosen table, e.g. tier 2 of the long table means 10 offset bits.
        int lenBits = (matchLen == 1 ? ShortBits : LongBits)[tier];
        int v;
        if (lenBits >= 8)
        {
            v = 0;
            int extraBits = lenBits - 8;
            for (var i = 0; i < extraBits; i++)
            {
                v = (v << 1) | reader.ReadBit();
            }
            // For 10 bits this reads two plain high bits, then a byte XORed with 0xFF, giving a
            // value up to 1023.
            v = (v << 8) | (reader.ReadByte() ^ 0xFF);
        }
        else
        {
            v = 0;
            for (var i = 0; i < lenBits; i++)
            {
                v = (v << 1) | (reader.ReadBit() ^ 1);
            }
        }
        return v;
    }

    // Replays the decompression and returns the peak amount by which the
    // output count leads the read cursor (bytes), i.e. the slack needed to
    // decompress in place without overtaking the reads.
    public static int ComputeMaxSurplus(byte[] compressed)
    {
        int produced = 0;
        int maxSurplus = 0;
        var reader = new BitReader(compressed);
        bool can_match = true;
        while (true)
        {
            if (can_match && reader.ReadBit() == 0)
            {
                int n = ReadLength(reader);
                for (int i = 0; i < n; i++)
                {
                    reader.ReadByte();
                    produced++;
                    // BytePosition counts every byte consumed, including the current bit byte, so
                    // this difference is how far output has run ahead of input.
                    maxSurplus = Math.Max(maxSurplus, produced - reader.BytePosition);
                }
                can_match = n == 255;
                continue;
            }
            int matchLen = ReadLength(reader);
            if (matchLen == 255)
            {
                break;
            }
            ReadOffset(reader, matchLen);
            matchLen += 1;
            produced += matchLen;
            maxSurplus = Math.Max(maxSurplus, produced - reader.BytePosition);
            can_match = true;
        }
        return maxSurplus;
    }
}
