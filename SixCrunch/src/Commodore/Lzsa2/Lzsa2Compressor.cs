/*
 * Packs a byte array into an LZSA2 stream in two passes. The first pass is a greedy parse that
 * collects (literal count, offset, match length) triples. The second pass writes each triple as a
 * token byte, then any literal-length extension, the literal bytes, the offset and any
 * match-length extension. Every nibble-sized field shares one pending byte through the nibbleReady
 * and nibblePos pair passed into each writer, so the order of the calls decides where each nibble
 * lands. The stream closes with a token for the trailing literals and an end marker that
 * Lzsa2Decompressor stops on.
 */
using System;
using System.Collections.Generic;

namespace SixCrunch.Commodore.Lzsa2;

internal static class Lzsa2Compressor
{
    private const int MinMatch = 2;
    private const int MaxOffset = 65535;

    /// <summary>
    /// An empty input returns an empty array with no end marker at all. The effort value sets how
    /// many backward distances FindMatch tries: effort * 256.
    /// </summary>
    public static byte[] Compress(byte[] data, int effort = 9)
    {
        if (data.Length == 0) return Array.Empty<byte>();
        return CompressProper(data, effort);
    }

    private static byte[] CompressProper(byte[] data, int effort)
    {
        // Phase 1: LZ77 parse — collect match candidates
        var matches = new List<(int litCount, int offset, int matchLen)>();
        int pos = 0, litStart = 0, prevOffset = 0;

        // Greedy parse: at each position the longest match found is taken, otherwise the byte is
        // left as a literal. Literals are only counted through litStart; phase 2 reads them again
        // from data.
        while (pos < data.Length)
        {
            // Check for match (prefer repeated offset if applicable)
            FindMatch(data, pos, effort, out int bestMatchLen, out int bestOffset);

            // Prefer the repeat offset when it matches at least as far as the best match
            if (prevOffset > 0 && pos + MinMatch <= data.Length)
            {
                // The repeat distance is always behind pos, because it was valid at an earlier
                // position. On a tie it beats the searched match, since a repeat is written with
                // no offset bytes in phase 2.
                int repLen = MatchLength(data, pos, pos - prevOffset, Math.Min(data.Length - pos, MaxOffset));
                if (repLen >= MinMatch && repLen >= bestMatchLen)
                {
                    bestMatchLen = repLen;
                    bestOffset = prevOffset;
                }
            }

            if (bestMatchLen >= MinMatch)
            {
                matches.Add((pos - litStart, bestOffset, bestMatchLen));
                prevOffset = bestOffset;
                pos += bestMatchLen;
                litStart = pos;
            }
            else
            {
                pos++;
            }
        }

        // Phase 2: Encode to LZSA2 bitstream
        int trailingLits = data.Length - litStart;
        var output = new List<byte>(data.Length);
        bool nibbleReady = false;
        int nibblePos = -1;
        int inPos = 0;
        int lastOffset = 0;

        for (int index = 0; index < matches.Count; index++)
        {
            var (litCount, offset, matchLen) = matches[index];
            // An offset equal to the previous one is sent as XYZ 7 with no offset field. The index
            // > 0 test keeps the first match from counting as a repeat of the initial zero.
            bool isRepeat = offset == lastOffset && index > 0;

            int litToken = Math.Min(litCount, 3);
            int matchToken = matchLen - MinMatch;
            int matchToken2 = Math.Min(matchToken, 7);

            // XYZ for offset encoding
            int xyzForEnc;
            // Offsets are written as their 16-bit negation, so offset 3 becomes 0xFFFD. The XYZ
            // low bit carries one inverted bit of that value: offset 3 gives XYZ 0 because 0xFFFD
            // is odd, and its nibble is bits 1-4, which is 0xE.
            int xyzOff2 = (-offset) & 0xFFFF;

            if (isRepeat)
            {
                xyzForEnc = 7;
            }
            else if (offset >= 1 && offset <= 32)
            {
                xyzForEnc = 0 | (~xyzOff2 & 1);
            }
            else if (offset >= 1 && offset <= 512)
            {
                xyzForEnc = 2 | (~(xyzOff2 >> 8) & 1);
            }
            else if (offset >= 1 && offset <= 8704)
            {
                // Adding 512 moves this range's high byte into 0xE0..0xFF. For example, offset
                // 8704 (0xDE00) becomes 0xE000, which gives XYZ 5 and nibble 0; the decoder
                // subtracts 2 from the high byte to undo the bias.
                int xyzOff3 = (xyzOff2 + 512) & 0xFFFF;
                xyzForEnc = 4 | (~(xyzOff3 >> 8) & 1);
            }
            else
            {
                xyzForEnc = 6;
            }

            // Token byte
            byte token = (byte)((xyzForEnc << 5) | (litToken << 3) | matchToken2);
            // Token layout: XYZ in bits 5-7, literal count capped at 3 in bits 3-4, and match
            // length minus 2 capped at 7 in bits 0-2. A field at its cap is extended later in the
            // stream.
            output.Add(token);

            // Literal length extension
            if (litCount >= 3)
            {
                WriteLiteralLength(output, litCount, ref nibbleReady, ref nibblePos);
            }

            // Literals
            for (int i = 0; i < litCount; i++)
            {
                output.Add(data[inPos + i]);
            }
            inPos += litCount;

            // Match offset
            if (!isRepeat)
            {
                WriteOffset(output, offset, xyzForEnc >> 1, ref nibbleReady, ref nibblePos);
                lastOffset = offset;
            }

            // Match length extension
            if (matchToken2 >= 7)
            {
                WriteMatchLength(output, matchLen, ref nibbleReady, ref nibblePos);
            }

            // inPos tracks how much input has been consumed, so the next triple's literals are
            // read from the right place. The match bytes are only skipped, because the decoder
            // rebuilds them.
            inPos += matchLen;
        }

        // Trailing literals
        int trail = trailingLits;
        int litTok = Math.Min(trail, 3);
        // XYZ 3 with match field 7 makes the decoder read one offset byte (the 0x00 below), then a
        // match nibble of 15 and the byte 0xE8, which adds up to 256 and ends decoding. This token
        // is still written when there are zero trailing literals.
        byte trailToken = (byte)(0x60 | (litTok << 3) | 7); // XYZ=3, match=7
        output.Add(trailToken);

        if (trail >= 3)
            WriteLiteralLength(output, trail, ref nibbleReady, ref nibblePos);

        for (int i = 0; i < trail; i++)
            output.Add(data[inPos + i]);
        inPos += trail;

        // End-of-stream: 0x00 0x0F 0xE8
        output.Add(0x00);
        // This nibble may fill the low half of a byte opened earlier instead of adding a new one,
        // so only 0x00 and 0xE8 are certain to be new bytes.
        WriteNibble(output, 0x0F, ref nibbleReady, ref nibblePos);
        output.Add(0xE8);

        return output.ToArray();
    }

    private static void FindMatch(byte[] data, int pos, int effort,
        out int bestLen, out int bestOff)
    {
        bestLen = 0;
        bestOff = 0;

        // Only the nearest effort*256 distances are tried, and the scan stops early at a 512-byte
        // match. A match may overlap pos, with a distance shorter than its length, because
        // MatchLength compares forward one byte at a time.
        int maxAttempts = effort * 256;
        int searchFrom = Math.Min(pos, MaxOffset);
        int maxLen = Math.Min(data.Length - pos, MaxOffset);

        for (int off = 1; off <= searchFrom && maxAttempts > 0; off++, maxAttempts--)
        {
            int len = MatchLength(data, pos, pos - off, maxLen);
            if (len >= MinMatch && len > bestLen)
            {
                bestLen = len;
                bestOff = off;
                if (len >= 512) break;
            }
        }
    }

    /// <summary>
    /// The caller keeps pos2 below pos1 and maxLen within the bytes left after pos1.
    /// </summary>
    private static int MatchLength(byte[] data, int pos1, int pos2, int maxLen)
    {
        int len = 0;
        while (len < maxLen && data[pos1 + len] == data[pos2 + len]) len++;
        return len;
    }

    private static void WriteLiteralLength(List<byte> output, int litCount,
        ref bool nibbleReady, ref int nibblePos)
    {
        // Counts 3..17 fit in the nibble. Counts 18..255 take nibble 15 plus one byte of count-18
        // (0..237). Longer counts take nibble 15, then 0xEF, then the full count low byte first:
        // 300 gives 0xEF 0x2C 0x01.
        int litToken = litCount - 3;
        if (litToken < 15)
        {
            WriteNibble(output, litToken, ref nibbleReady, ref nibblePos);
        }
        else
        {
            WriteNibble(output, 0x0F, ref nibbleReady, ref nibblePos);
            int extended = litCount - 18;
            if (extended <= 237)
            {
                output.Add((byte)extended);
            }
            else
            {
                output.Add(0xEF);
                output.Add((byte)(litCount & 0xFF));       // Low byte first (little-endian)
                output.Add((byte)((litCount >> 8) & 0xFF)); // High byte
            }
        }
    }

    private static void WriteMatchLength(List<byte> output, int matchLen,
        ref bool nibbleReady, ref int nibblePos)
    {
        // Lengths 9..23 go in the nibble as length-9. Lengths 24..255 take nibble 15 and a byte of
        // length-24, which the decoder adds 24 back to. Longer lengths write 0xE9, which sums to
        // 257 and selects the 16-bit form. Byte 232 never appears here because it sums to the end
        // marker.
        int matchToken = matchLen - MinMatch;
        int adjusted = matchToken - 7;

        if (adjusted < 15)
        {
            WriteNibble(output, adjusted, ref nibbleReady, ref nibblePos);
        }
        else
        {
            WriteNibble(output, 0x0F, ref nibbleReady, ref nibblePos);
            int extended = matchLen - 24;
            if (extended <= 231)
            {
                output.Add((byte)extended);
            }
            else
            {
                output.Add(0xE9);
                output.Add((byte)(matchLen & 0xFF));       // Low byte first
                output.Add((byte)((matchLen >> 8) & 0xFF)); // High byte
            }
        }
    }

    /// <summary>
    /// xyzTop2 is XYZ shifted right by one and picks the field layout. The XYZ low bit, already in
    /// the token, supplies the bit these fields leave out.
    /// </summary>
    private static void WriteOffset(List<byte> output, int offset, int xyzTop2,
        ref bool nibbleReady, ref int nibblePos)
    {
        int xyzOffset = (-offset) & 0xFFFF;

        switch (xyzTop2)
        {
            case 0: // XYZ=0,1: 5-bit offset (32 max)
            {
                int val = (xyzOffset >> 1) & 0x0F;
                WriteNibble(output, val, ref nibbleReady, ref nibblePos);
                break;
            }
            case 1: // XYZ=2,3: 9-bit offset (512 max)
                output.Add((byte)(xyzOffset & 0xFF));
                break;
            case 2: // XYZ=4,5: 13-bit offset (8704 max)
            {
                int adjusted = (xyzOffset + 512) & 0xFFFF;
                int hi = (adjusted >> 9) & 0x0F;
                WriteNibble(output, hi, ref nibbleReady, ref nibblePos);
                output.Add((byte)(xyzOffset & 0xFF));
                break;
            }
            case 3: // XYZ=6: 16-bit offset
                output.Add((byte)((xyzOffset >> 8) & 0xFF));
                output.Add((byte)(xyzOffset & 0xFF));
                break;
        }
    }

    /// <summary>
    /// The first call opens a byte with the nibble in its high half and remembers its index. The
    /// next call ORs into the low half of that same byte, even if other bytes were appended in
    /// between.
    /// </summary>
    private static void WriteNibble(List<byte> output, int value,
        ref bool nibbleReady, ref int nibblePos)
    {
        value &= 0x0F;
        if (!nibbleReady)
        {
            nibblePos = output.Count;
            output.Add((byte)(value << 4));
            nibbleReady = true;
        }
        else
        {
            output[nibblePos] |= (byte)value;
            nibbleReady = false;
        }
    }
}
