using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.Bb2;

// BB2 compressor: greedy LZ with the same bit grammar as Bb2Decompressor.
// It emits a literal run or a match at every step (no flexible parsing).
// effort=1 is fastest, effort=9 searches the most candidate offsets.
internal static class Bb2Compressor
{
    // Match-length tier bits table (matching Bb2Decompressor.ShortBits/LongBits).
    private static readonly int[] ShortBits = [3, 6, 8, 10];
    private static readonly int[] LongBits = [4, 7, 10, 13];
    /// <summary>
    /// Offsets stored are one less than the distance, so the short table reaches distances up to
    /// 1024 and the long table up to 8192.
    /// </summary>
    private static readonly int MaxOffsetShort = 1 << ShortBits[^1];   // 1024
    private static readonly int MaxOffsetLong = 1 << LongBits[^1];     // 8192

    // Output bit stream: MSB-first bits packed into a reserved byte slot,
    // with whole bytes appended directly after it as they are written.
    internal sealed class BitBuffer
    {
        /// <summary>
        /// Slot 0 is reserved for the first bit byte; the decoder's reader always takes byte 0 as
        /// bits before any whole byte.
        /// </summary>
        private readonly List<byte> _bytes = [0];
        private int _curIndex;            // index into _bytes of the current byte
        private byte _current;            // bits accumulated so far in _curIndex byte
        private int _bitsLeft = 8;        // remaining room in current byte

        public void WriteBit(int bit)
        {
            if (_bitsLeft == 0)
            {
                _bytes[_curIndex] = _current;
                // A new bit byte is reserved only when the next bit arrives, so whole bytes
                // written meanwhile sit between bit bytes in stream order, matching the reader.
                _curIndex = _bytes.Count;
                _bytes.Add(0);
                _bitsLeft = 8;
                _current = 0;
            }
            // Bits enter at the low end and shift up, so the first bit written ends up as the MSB
            // the reader takes first.
            _current = unchecked((byte)((_current << 1) | (bit & 1)));
            _bitsLeft--;
        }

        public void WriteByte(byte b)
        {
            _bytes.Add(b);
        }

        public byte[] ToArray()
        {
            // Flush partial byte (left-shift to fill remaining bits with zeros).
            while (_bitsLeft > 0)
            {
                _current <<= 1;
                _bitsLeft--;
            }
            _bytes[_curIndex] = _current;
            return _bytes.ToArray();
        }
    }

    public static byte[] Compress(byte[] data, int effort = 9)
    {
        if (data.Length == 0)
        {
            return [];
        }

        var buf = new BitBuffer();
        int dataPos = 0;
        bool can_match_now = true;  // the initial leading tag bit is emitted as for any match

        while (dataPos < data.Length)
        {
            // ── Find best match ending at dataPos ─────────────────────────
            int bestLen = 0;
            int bestOff = 0;

            // The search budget is effort*256 accepted candidates; offsets skipped by the len==2
            // rule do not spend it.
            for (int offset = 1, tries = effort * 256;
                 offset <= dataPos && offset <= MaxOffsetLong && tries > 0;
                 offset++)
            {
                int len = 0;
                // Length is capped at 255 here, but a match of 255 would encode the same value as
                // the terminator.
                int maxLen = Math.Min(data.Length - dataPos, 255);
                while (len < maxLen && data[dataPos - offset + len] == data[dataPos + len])
                {
                    len++;
                }

                // Ignore len==2 at large offsets (more expensive than 2 literals).
                if (len == 2 && offset >= MaxOffsetShort)
                {
                    continue;
                }
                // Distance 8192 would store offset 8191 and still fit; this also drops a length-2
                // match at distance 8192, whose short encoding would be out of range anyway.
                if (len < 3 || offset < MaxOffsetLong)
                {
                    if (len >= 2 && len > bestLen)
                    {
                        bestLen = len;
                        bestOff = offset;  // 1-based
                        // A match of 128 or more is taken at once to bound search time.
                        if (len >= 128)
                        {
                            break;
                        }
                    }
                    tries--;
                }
            }

            if (bestLen >= 2)
            {
                // Emit match.
                if (can_match_now)
                {
                    buf.WriteBit(1);
                }
                // Lengths are stored minus one, so match length 2 is written as 1, the smallest
                // value the length code can hold.
                WriteLength(buf, bestLen - 1);
                // Both the offset and the length passed are minus one, matching the decoder's tier
                // choice on its stored length.
                WriteOffset(buf, bestOff - 1, bestLen - 1);
                dataPos += bestLen;
                can_match_now = true;
                continue;
            }

            // No match — scan ahead for runs of non-matchable literals.
            int start = dataPos;
            int litLen = 0;
            // Runs are capped at 255 because the length code goes no higher.
            while (dataPos < data.Length && litLen < 255)
            {
                if (litLen > 0)
                {
                    // Stop at the first position where a match of at least
                    // 3 bytes starts.
                    int bestAhead = 0;
                    // This lookahead has its own smaller budget, at most 512, since it runs at
                    // every literal position.
                    for (int offset = 1, tries = Math.Min(effort * 64, 512);
                         offset <= dataPos && offset <= MaxOffsetLong && tries > 0;
                         offset++)
                    {
                        int len = 0;
                        int maxLen = Math.Min(data.Length - dataPos, 255);
                        while (len < maxLen && data[dataPos - offset + len] == data[dataPos + len])
                        {
                            len++;
                        }

                        if (len == 2 && offset >= MaxOffsetShort)
                        {
                            tries--;
                            continue;
                        }
                        if (len >= 3 && offset >= MaxOffsetLong)
                        {
                            tries--;
                            continue;
                        }
                        if (len >= 2 && len > bestAhead)
                        {
                            bestAhead = len;
                        }
                        tries--;
                    }
                    // Only matches of 3 or more end a run; a 2-byte match is cheaper left inside
                    // the literals.
                    if (bestAhead >= 3)
                    {
                        break;  // next iteration will see the good match
                    }
                }
                dataPos++;
                litLen++;
            }

            if (litLen > 0)
            {
                // After a run under 255 the next item must be a match, so its tag bit is skipped.
                can_match_now = false;
                buf.WriteBit(0);  // tag: literal run
                WriteLength(buf, litLen);
                for (int i = 0; i < litLen; i++)
                {
                    buf.WriteByte(data[start + i]);
                }
                if (litLen == 255)
                {
                    // A full 255-byte run may be followed by another run, so the decoder reads a
                    // tag again.
                    can_match_now = true;  // max-run sets flag true again
                }
            }
        }

        // Terminal: match length 255.
        if (can_match_now)
        {
            buf.WriteBit(1);
        }
        WriteLength(buf, 255);
        return buf.ToArray();
    }

    // ── Bit-level encoders ────────────────────────────────────────────────

    private static void WriteLength(BitBuffer buf, int len)
    {
        // key = highest set bit of len, searched from bit 7 downwards
        int key = 128;
        // Example: len 5 (101) gives key 4, then writes 1,0 and 1,1 and a final 0.
        while ((len & key) == 0 && key > 0)
        {
            key >>= 1;
        }
        while (key > 1)
        {
            buf.WriteBit(1);               // "more" bit
            key >>= 1;
            buf.WriteBit((len & key) != 0 ? 1 : 0);  // value bit
        }
        // For len < 128, a 0 terminator follows.  For len >= 128 the decoder
        // stops on its own once the value reaches 128.
        if (len < 128)
        {
            buf.WriteBit(0);
        }
    }

    private static void WriteOffset(BitBuffer buf, int offset, int len)
    {
        // len==1 means actual match length 2 (the smallest) → short tiers.
        // Everything else → long tiers.
        var bits = len == 1 ? ShortBits : LongBits;

        // Choose tier: smallest tier where 2^bits[tier] > offset.
        int tier = -1;
        for (int t = 0; t < bits.Length; t++)
        {
            if (offset < (1 << bits[t]))
            {
                tier = t;
                break;
            }
        }
        if (tier < 0)
        {
            throw new InvalidOperationException(
                $"BB2: offset {offset} too large for len={len} (max: {1 << bits[^1]})");
        }

        // 2-bit tier code, MSB first.
        buf.WriteBit((tier & 2) != 0 ? 1 : 0);
        buf.WriteBit((tier & 1) != 0 ? 1 : 0);

        int lenBits = bits[tier];
        if (lenBits >= 8)
        {
            // Extra high bits emitted MSB-first, then the inverted low byte.
            int mask = 1 << lenBits;
            // Example: 10 bits writes offset bits 9 and 8, then the low byte inverted.
            while (mask > (1 << 8))
            {
                mask >>= 1;
                buf.WriteBit((offset & mask) != 0 ? 1 : 0);
            }
            buf.WriteByte(unchecked((byte)((offset & 0xFF) ^ 0xFF)));
        }
        else
        {
            // Lower lenBits bits emitted MSB-first, with INVERTED value (^1).
            // The decoder inverts each bit back as it reads it.
            int mask = 1 << lenBits;
            while (mask > 1)
            {
                mask >>= 1;
                buf.WriteBit((offset & mask) == 0 ? 1 : 0);  // ^1: write NOT(bit)
            }
        }
    }
}
