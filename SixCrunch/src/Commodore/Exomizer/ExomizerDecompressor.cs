using System;
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Commodore.Exomizer;

/// <summary>
/// Raw exomizer stream decompressor — the inverse of the cruncher
/// (<see cref="ExomizerEncoder"/>).
/// </summary>
static class ExomizerDecompressor
{
    /// <summary>
    /// 16 length entries, then offset tables at 16, 32 and 48; the last holds 4 entries (2 bits),
    /// giving 48 + 4 = 52.
    /// </summary>
    const int TableSize = 52;

    /// <summary>
    /// The sanity ceiling on the decoded size, guarding against misaligned or hostile streams.
    /// </summary>
    public const int DefaultMaxOutput = 64 * 1024 * 1024;

    sealed class Ctx
    {
        public byte[] In = Array.Empty<byte>();
        public int InPos;
        public int InEnd;
        public uint BitBuf;
        /// <summary>
        /// Index 0 is for length 1, 1 for length 2, and 2 for every longer match.
        /// </summary>
        public readonly int[] TableBit = { 2, 4, 4 };
        public readonly int[] TableOff = { 48, 32, 16 };
        /// <summary>
        /// Only the first TableSize entries are ever filled.
        /// </summary>
        public readonly int[] TableBi = new int[100];
        public readonly int[] TableLo = new int[100];
        public readonly int[] TableHi = new int[100];

        public readonly List<byte> Out = new();
        public int MaxOut = DefaultMaxOutput;
    }

    static void EnsureRoom(Ctx c, int len)
    {
        // Subtracting rather than adding keeps the check from overflowing when MaxOut is
        // int.MaxValue.
        if (len > c.MaxOut - c.Out.Count)
            throw new InvalidDataException($"exomizer: decoded output exceeds the {c.MaxOut}-byte sanity " +
                                           "ceiling — the stream is probably not an exomizer raw stream, " +
                                           "or is misaligned (raise 'maxoutput' if it really is this large).");
    }

    // ----- low-level input/bit reading -------------------------------------

    static int GetByte(Ctx c)
    {
        if (c.InPos == c.InEnd)
            throw new InvalidDataException("exomizer: unexpected end of input data.");
        return c.In[c.InPos++];
    }

    /// <summary>Takes bits from the low end of the buffer; the first bit read ends up highest in the returned value.</summary>
    static int GetBits(Ctx c, int count)
    {
        int value = 0;
        while (count-- > 0)
        {
            // A zero buffer carries no sentinel bit, so the refill point could never be detected.
            if (c.BitBuf == 0)
                throw new InvalidDataException("exomizer: bit buffer exhausted (stream primed with 00) — " +
                                               "not an exomizer raw stream.");

            // when only the sentinel bit remains, refill from the next byte
            if ((c.BitBuf & 0x1FF) == 1)
                c.BitBuf = (uint)(GetByte(c) | 0x100);

            value <<= 1;
            value |= (int)(c.BitBuf & 1);
            c.BitBuf >>= 1;
        }
        return value;
    }

    // ----- variable length codes -------------------------------------------

    static int GetGammaCode(Ctx c)
    {
        int value = 0;
        while (GetBits(c, 1) == 0) value++;
        return value;
    }

    /// <summary>
    /// "Cooked" table entry lookup: base value from the layout tables, plus N extra bits.
    /// Note the parenthesisation:
    /// <c>cooked = tableLo[index] + (tableHi[index] &lt;&lt; 8) + extraBits</c> — the
    /// <c>hi</c> is shifted, not the whole sum.
    /// </summary>
    static int GetCookedCode(Ctx c, int index)
    {
        return (c.TableLo[index] | (c.TableHi[index] << 8)) + GetBits(c, c.TableBi[index]);
    }

    /// <summary>
    /// Reads the table's bit counts from the stream and builds each entry's base value.
    /// </summary>
    static void TableInit(Ctx c)
    {
        int bValue = 0;
        int bitCount = 0;
        for (int i = 0; i < TableSize; i++)
        {
            // Bases restart at 1 every 16 entries; within a group each base adds 2 to the previous
            // entry's bit count, so counts 0, 1, 2 give bases 1, 2, 4, 8.
            if ((i & 0xF) != 0)
                bValue += 1 << bitCount;
            else
                bValue = 1;

            c.TableLo[i] = bValue & 0xFF;
            c.TableHi[i] = (bValue >> 8) & 0xFF;

            // The bit count is read after this entry's base is set, so it only shapes the next
            // base.
            bitCount = GetBits(c, 4);
            c.TableBi[i] = bitCount;
        }
    }

    // ----- main decoder -----------------------------------------------------

    /// <summary>
    /// Decompress a raw exomizer stream (no PRG load header) — the inverse of <see cref="ExomizerEncoder.Crunch(byte[], ExomizerCrunchOptions)"/>.
    /// The decoded output is returned.
    /// </summary>
    public static byte[] Decompress(byte[] input, int maxOutput = DefaultMaxOutput)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        // Empty input yields empty output without reading a primer byte.
        if (input.Length == 0) return Array.Empty<byte>();

        var c = new Ctx
        {
            In = input,
            InPos = 0,
            InEnd = input.Length,
            MaxOut = maxOutput > 0 ? maxOutput : int.MaxValue,
        };

        c.BitBuf = (uint)GetByte(c);
        TableInit(c);

        for (;;)
        {
            int length;

            if (GetBits(c, 1) != 0)
                length = 1;                                // literal, one byte
            else
            {
                // "0" bit: a literal run, a match, or the end of the stream
                int goff = GetGammaCode(c);
                // Gamma 0–15 index the length table, 16 ends the stream, and 17 starts a literal
                // run with a 16-bit length.
                if (goff == 16) break;                      // "eof" gamma code (stream end marker)
                if (goff > 17)
                    throw new InvalidDataException($"exomizer: invalid gamma code {goff} (max 17).");
                if (goff == 17)
                {
                    length = GetBits(c, 16);               // long literal run
                }
                else
                {
                    length = GetCookedCode(c, goff);       // match length
                    if (length < 1)
                        throw new InvalidDataException("exomizer: back reference with zero length.");

                    // look up which offset table this length selects
                    int index = (length > 3 ? 3 : length) - 1;
                    goff = c.TableOff[index] + GetBits(c, c.TableBit[index]);
                    int offset = GetCookedCode(c, goff);

                    // An offset smaller than the length makes the copy overlap bytes just written,
                    // repeating them as a run.
                    int src = c.Out.Count - offset;        // the offset counts back from the end of the output
                    if (src < 0)
                        throw new InvalidDataException("exomizer: back reference before start of output.");

                    EnsureRoom(c, length);
                    do
                    {
                        c.Out.Add(c.Out[src++]);
                    }
                    while (--length > 0);
                    continue;
                }
            }

            EnsureRoom(c, length);
            do
            {
                c.Out.Add((byte)GetByte(c));
            }
            while (--length > 0);
        }

        return c.Out.ToArray();
    }
}
