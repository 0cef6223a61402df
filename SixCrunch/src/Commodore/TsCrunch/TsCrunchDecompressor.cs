/*
 * Rebuilds the bytes that TsCrunchCompressor encoded. The first byte plus one gives the zero-run
 * length, then token bytes are read in turn into a growing output list until the 0x20 terminator.
 * With bit 7 set, bit 0 picks RLE or zero run versus LZ; otherwise the byte is a literal count
 * below 0x20 or an LZ2 offset above it. Matches copy from output already produced. A stream that
 * ends early, or a match reaching before the output start, throws InvalidDataException.
 */
using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.TsCrunch
{
    /// <summary>
    /// TSCrunch v1.3 decompressor.
    /// </summary>
    internal static class TsCrunchDecompressor
    {
        private const int TERMINATOR = 0x20;
        private const int LZ2SIZE    = 2;

        public static byte[] Decompress(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length == 0) return Array.Empty<byte>();

            int index = 0;
            // A header of 0x3F means zero runs of 64 bytes; 0xFF means 256.
            int load = data[index++] + 1;

            var output = new List<byte>(data.Length * 3);

            while (true)
            {
                if (index >= data.Length) throw new System.IO.InvalidDataException("TSCrunch: stream ended before terminator");
                int mask = data[index];

                if ((mask & 0x80) != 0)
                {
                    // RLE or LZ token
                    index++;
                    // Bits 1..6 hold the size class; class 0 with bit 0 set is the one-byte
                    // zero-run token.
                    int byteClass = (mask & 0x7F) >> 1;

                    if ((mask & 0x01) != 0)
                    {
                        // RLE token
                        if (byteClass == 0)
                        {
                            // Optimal-zero run: size field 0 → LOAD zeros
                            for (int x = 0; x < load; x++) output.Add(0);
                        }
                        else
                        {
                            int size = byteClass + 1;
                            byte val  = ReadByte(data, ref index);
                            for (int x = 0; x < size; x++) output.Add(val);
                        }
                    }
                    else
                    {
                        // LZ token: odd byte class = short (1-byte offset),
                        // even byte class = long (2-byte offset, extra size bit in bit 7 of the high byte)
                        int base5 = byteClass >> 1;
                        int lzSize, offset;

                        // The class's low bit picks the form (1 = short); its upper five bits are
                        // the size minus one for short, or the size's upper bits for long.
                        if ((byteClass & 1) != 0)
                        {
                            lzSize = base5 + 1;
                            offset = ReadByte(data, ref index);
                        }
                        else
                        {
                            byte offsetLow = ReadByte(data, ref index);
                            int  offsetHigh = ReadByte(data, ref index);
                            lzSize = ((base5 << 1) | ((offsetHigh >> 7) & 1)) + 1;
                            // Bit 15 is forced on because the encoder stores the negated offset
                            // with bit 15 replaced by the size bit; bytes 0xD4, 0xFE give 0xFED4,
                            // offset 300, and that size bit is 1.
                            int raw = offsetLow | (((offsetHigh & 0x7F) | 0x80) << 8);
                            offset = (65536 - raw) & 0xFFFF;
                        }

                        CopyMatch(output, offset, lzSize);
                    }
                }
                else
                {
                    if (mask == TERMINATOR) break;

                    if (mask < TERMINATOR)
                    {
                        // Literal token: mask = byte count; data follows immediately
                        index++;
                        int litCount = mask;
                        for (int x = 0; x < litCount; x++) output.Add(ReadByte(data, ref index));
                    }
                    else
                    {
                        // LZ2 token: offset = 127 - mask; size = 2
                        index++;
                        // Mask 0x7A gives offset 5; the copy is always two bytes.
                        int offset = 127 - mask;
                        CopyMatch(output, offset, LZ2SIZE);
                    }
                }
            }

            return output.ToArray();
        }

        private static byte ReadByte(byte[] data, ref int pos)
        {
            if (pos >= data.Length) throw new System.IO.InvalidDataException("TSCrunch: unexpected end of stream");
            return data[pos++];
        }

        /// <summary>
        /// Copies one byte at a time from the growing list, so an offset smaller than size repeats
        /// recent output: offset 1, size 2 after 'A' appends 'AA'.
        /// </summary>
        private static void CopyMatch(List<byte> output, int offset, int size)
        {
            int start = output.Count - offset;
            if (offset <= 0 || start < 0)
                throw new System.IO.InvalidDataException($"TSCrunch: bad match offset {offset} at output size {output.Count}");
            for (int i = 0; i < size; i++)
                output.Add(output[start + i]);
        }
    }
}
