using System;
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Amiga;

/// <summary>
/// Amiga <b>Crunch-Mania</b> (<c>CrM!</c> / <c>CrM2</c> / <c>Crm!</c> / <c>Crm2</c>): a decoder and a
/// standard-mode <c>Pack</c>. Stream compressor (unpack to any path). The header is a 4-byte magic plus
/// two big-endian sizes (14 bytes); all decoding happens in a backward-reading bit stream.
///
/// <para><b>(1) Header</b>: <c>"CrM!"</c> (standard), <c>"CrM2"</c> (LZH), <c>"Crm!"</c> (standard +
/// sampled / delta filter), or <c>"Crm2"</c> (LZH + sampled), plus a few clone magics. A 4-byte
/// <b>big-endian</b> unpacked size at offset 6 and a 4-byte <b>big-endian</b> packed size at
/// offset 10; packed data follows the 14-byte header.</para>
///
/// <para><b>(2) Packed body</b>: the data is read as a bit stream working backwards from a 6-byte
/// trailer at the end of the packed buffer (a 32-bit word and a 16-bit bit count). Output is written
/// from the end of the buffer towards the front.</para>
///
/// <para><b>(3) Standard decoding</b>: tag bit 1 is a literal (8 bits). Tag bit 0 is a match: a length
/// VLC with <c>{1,2,4,8}</c> bits and offsets <c>{0,2,6,22}</c>, plus 2; the value 23 is a literal run
/// (5 or 14 bits + 15, then that many bytes verbatim); values above 23 are decremented by one. The
/// distance VLC has <c>{5,9,14}</c> bits with offsets <c>{0,32,544}</c>. Match bytes are copied from
/// <c>destIdx + distance</c>, the already-decoded output above the write position.</para>
///
/// <para><b>(4) LZH decoding</b>: per block, a literal/length Huffman table and a distance Huffman table,
/// a 16-bit symbol count, then that many symbols; a further bit says whether another block follows.</para>
///
/// <para><b>(5) Pack (standard mode only)</b>: greedy LZ77 parse of the reversed input with three-byte
/// hash chains (<c>(b0 &lt;&lt; 16) | (b1 &lt;&lt; 8) | b2</c>). Distances are capped at the largest
/// encodable value. Writes <c>"CrM!"</c>, or <c>"Crm!"</c> with the <c>sampled</c> flag (the input is
/// delta-filtered first), plus the two big-endian size fields and the bit stream.</para>
/// </summary>
public sealed class CrunchManiaCodec : CodecBase, IDetectable
{
    /// <summary>The 14-byte <c>CrM!</c> header: 4-byte magic + 2 bytes + 4-byte unpacked size + 4-byte packed size.</summary>
    private const int HeaderSize = 14;

    /// <summary>Minimum length a backward match is emitted at (a shorter repeat stays a literal).</summary>
    private const int MinMatch = 2;

    /// <summary>Maximum length a backward match token can encode: index 3 over 8 bits = offset 22 + 255 = 277, plus the bias of 1 for long lengths.</summary>
    private const int MaxMatch = 278;

    /// <summary>Longest hash chain walked per position (bounds worst-case work).</summary>
    private const int ChainLimit = 4096;

    /// <summary>
    /// Identifies the magic and mode, with no sizes validated. The detection is the big-endian uint32
    /// of the full 4-byte magic.
    /// </summary>
    private static bool IdentifyMagic(byte[] b, out bool isLzh, out bool isSampled)
    {
        isLzh = false;
        isSampled = false;
        if (b.Length < 4)
        {
            return false;
        }
        // Big-endian, so the hex digits spell the magic in byte order: "CrM!" is 0x43 0x72 0x4D
        // 0x21.
        var magic = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        switch (magic)
        {
            case 0x4372_4D21: // "CrM!"
                isLzh = false;
                isSampled = false;
                return true;
            case 0x4372_4D32: // "CrM2"
                isLzh = true;
                isSampled = false;
                return true;
            case 0x4372_6D21: // "Crm!"
                isLzh = false;
                isSampled = true;
                return true;
            case 0x4372_6D32: // "Crm2"
                isLzh = true;
                isSampled = true;
                return true;
            // clone magics in LZH mode, not sampled:
            case 0x1805_1973:
            case 0x4344_B3B9:
            case 0x4972_6F6E: // "Iron"
            case 0x4D53_5321: // "MSS!"
                isLzh = true;
                isSampled = false;
                return true;
            case 0x6D73_7321: // "mss!" — LZH, sampled
                isLzh = true;
                isSampled = true;
                return true;
            case 0x4443_5321: // "DCS!" — standard
                isLzh = false;
                isSampled = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>A big-endian uint32 at offset <paramref name="o"/>.</summary>
    private static uint ReadBE32(byte[] b, int o) =>
        ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

    /// <summary>
    /// Streaming decompressor (stream → stream). The backward bit stream starts at the stated
    /// end (packed length − 6). Values decoded right-to-left.
    /// </summary>
    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("crunchmania: stream too short for a header.");
        }

        if (!IdentifyMagic(data, out var isLzh, out var isSampled))
        {
            throw new InvalidDataException(
                "crunchmania: unrecognised magic (expected CrM!/CrM2/Crm!/Crm2 or a known clone).");
        }

        var unpackedSize = ReadBE32(data, 6);
        var packedSize = ReadBE32(data, 10);
        if (unpackedSize == 0)
        {
            throw new InvalidDataException("crunchmania: zero unpacked size.");
        }

        if (packedSize == 0)
        {
            throw new InvalidDataException("crunchmania: zero packed size.");
        }

        // Use 64-bit arithmetic so a large packedSize can't overflow an 'int'.
        if (HeaderSize + (long)packedSize > data.LongLength)
        {
            throw new InvalidDataException("crunchmania: packed size exceeds the stream.");
        }

        // The backward bitstream starts at the stated end (packedSize − 6). Decoding is driven by
        // the unpacked-size count, so a too-small packedSize just reads zero bytes past the front.
        if (packedSize < 6)
        {
            throw new InvalidDataException("crunchmania: packed data too short for its trailer.");
        }

        // Offsets into a byte array: the cast is safe because we just validated packedSize fits in the stream.
        int bitsStart = HeaderSize;
        // The trailer occupies the last six packed bytes, from bitsEnd to HeaderSize + packedSize
        // − 1, which the size check above keeps inside the buffer.
        var bitsEnd = checked(HeaderSize + (int)packedSize - 6);
        var reader = new BackwardBitReader(data, bitsStart, bitsEnd);
        var outBuf = isLzh
            ? DecodeLzh(reader, (int)unpackedSize)
            : DecodeStandard(reader, (int)unpackedSize);

        if (isSampled)
        {
            // The filter runs only after the whole buffer is decoded, since matches copy the
            // stored filtered bytes, not the running sums.
            ApplyDelta(outBuf);        // Crm! sampled: a running sum, reversed in place
        }

        output.Write(outBuf, 0, outBuf.Length);
    }

    /// <summary>
    /// Reads a variable-length value: <c>bits[index]</c> bits plus the base <c>offsets[index]</c>.
    /// </summary>
    private static uint Vlc(BackwardBitReader r, uint[] bits, uint[] offsets, int index)
    {
        return r.ReadBits(bits[index]) + offsets[index];
    }

    /// <summary>
    /// VLC length-index: a prefix code <c>0 → 0, 10 → 1, 110 → 2, 111 → 3</c>.
    /// </summary>
    private static int DecodeLengthIndex(BackwardBitReader r)
    {
        if (r.ReadBit() == 0)
        {
            return 0;
        }

        if (r.ReadBit() == 0)
        {
            return 1;
        }

        return r.ReadBit() == 0 ? 2 : 3;
    }

    /// <summary>
    /// VLC distance-index: a prefix code <c>0 → 1, 10 → 0, 11 → 2</c>.
    /// </summary>
    private static int DecodeDistanceIndex(BackwardBitReader r)
    {
        if (r.ReadBit() == 0)
        {
            return 1;
        }

        return r.ReadBit() == 0 ? 0 : 2;
    }

    /// <summary>
    /// The standard-mode (<c>CrM!</c>) decompressor core. Reads literal and match tags using the
    /// VLC-indexed tables, writing output RIGHT-TO-LEFT from the end of the buffer, with the input
    /// bitstream read BACKWARDS from the end of the packed data. Match tags copy from
    /// <c>destIdx + distance</c>, byte by byte, so a match may overlap its own output.
    /// </summary>
    private static byte[] DecodeStandard(BackwardBitReader r, int rawSize)
    {
        var outBuf = new byte[rawSize];
        // Output fills from the end, and the loop stops when the front is reached, so
        // unpackedSize, not the packed length, bounds the work.
        var destIdx = rawSize;
        while (destIdx > 0)
        {
            // Tag bit: 1 = literal, 0 = match.
            if (r.ReadBit() == 1)
            {
                // Literal: 8 bits → next output byte, right-to-left.
                outBuf[--destIdx] = (byte)r.ReadBits(8);
                continue;
            }

            // Match: the length-index (0..3) reads LengthBits{1,2,4,8} with offsets {0,2,6,22}, then
            // the distance-index (0..2) reads DistanceBits{5,9,14} with offsets {0,32,544}. A length
            // value of 23 is the literal-run tag instead.
            var lengthIndex = DecodeLengthIndex(r);
            // The four length ranges plus 2 give values 2–279. Value 23 is taken by the literal
            // run, so after the bias below, match lengths run 2–22 and 23–278.
            var packBytes = Vlc(r, LengthBits, LengthOffsets, lengthIndex) + 2;

            if (packBytes == 23)
            {
                // Literal run: one bit picks a 5- or 14-bit count, biased by 15, then that many
                // bytes are written verbatim.
                var extendedCount = r.ReadBit() == 1
                    ? r.ReadBits(5) + 15
                    : r.ReadBits(14) + 15;
                // A run longer than the space left stops at the front of the buffer; its remaining
                // bytes stay unread.
                for (uint i = 0; i < extendedCount && destIdx > 0; i++)
                {
                    outBuf[--destIdx] = (byte)r.ReadBits(8);
                }
            }
            else
            {
                if (packBytes > 23)
                {
                    packBytes--;     // lengths above the literal-run value are biased by one more
                }

                var distanceIndex = DecodeDistanceIndex(r);
                // The bound check below rejects a source beyond the end of the output. The destIdx
                // > 0 guard cuts short a match longer than the room left instead of failing.
                var distance = (int)Vlc(r, DistanceBits, DistanceOffsets, distanceIndex);

                // Copy `packBytes` bytes from `destIdx + distance`: the already-decoded output above
                // the write position.
                for (uint j = 0; j < packBytes && destIdx > 0; j++)
                {
                    destIdx--;
                    var si = destIdx + distance;
                    if (si < 0 || si >= rawSize)
                    {
                        throw new InvalidDataException("crunchmania: back-reference past end of output (corrupt/truncated stream).");
                    }
                    outBuf[destIdx] = outBuf[si];
                }
            }
        }

        return outBuf;
    }

    /// <summary>
    /// The LZH-mode (<c>CrM2</c>) decompressor core. Each block reads a literal/length Huffman table
    /// and a distance Huffman table, then a 16-bit symbol count (plus one) and that many symbols; a
    /// trailing bit says whether another block follows. Output is written right-to-left.
    /// </summary>
    private static byte[] DecodeLzh(BackwardBitReader r, int rawSize)
    {
        var outBuf = new byte[rawSize];
        var destIdx = rawSize;
        do
        {
            var lengthTable = ReadHuffmanTable(r, 9);    // codes with bit 8 set are literals; the rest are match lengths
            var distanceTable = ReadHuffmanTable(r, 4);  // match distance magnitudes
            // The count is stored minus one, so a block holds 1 to 65536 symbols.
            var symbolCount = r.ReadBits(16) + 1;
            for (uint i = 0; i < symbolCount; i++)
            {
                var code = (uint)lengthTable.Decode(r.ReadBit);
                if ((code & 0x100) != 0)
                {
                    // Literal: a 9-bit code with the high bit meaning "literal" — the low byte is output.
                    outBuf[--destIdx] = (byte)code;
                    continue;
                }

                // Non-literal symbols 0..255 give match lengths 3..258.
                var length = code + 3;
                var magnitude = (uint)distanceTable.Decode(r.ReadBit);
                int distance;
                if (magnitude == 0)
                {
                    distance = (int)r.ReadBits(1) + 1;
                }
                else
                {
                    // `magnitude` extra bits below an implicit top bit at position `magnitude`.
                    distance = (int)(r.ReadBits(magnitude) | (1u << (int)magnitude)) + 1;
                }

                // Copy `length` bytes from `destIdx + distance`: decoding is right-to-left, so the
                // decoded output lies above the current write position.
                for (uint j = 0; j < length && destIdx > 0; j++)
                {
                    destIdx--;
                    var si = destIdx + distance;
                    if (si < 0 || si >= rawSize)
                    {
                        throw new InvalidDataException("crunchmania: back-reference past end of output (corrupt/truncated stream).");
                    }
                    outBuf[destIdx] = outBuf[si];
                }
            }
        } while (r.ReadBit() != 0);

        return outBuf;
    }

    /// <summary>
    /// One canonical Huffman table for the LZH mode. The header is a 4-bit depth that picks how many
    /// bit-length levels follow; one count per level (of <c>min(level, codeLength)</c> bits) gives how
    /// many codes of that length follow, each a <paramref name="codeLength"/>-bit symbol value.
    /// </summary>
    private static HuffmanDecoder ReadHuffmanTable(BackwardBitReader r, uint codeLength)
    {
        var maxDepth = r.ReadBits(4);
        if (maxDepth == 0)
        {
            throw new InvalidDataException("crunchmania: zero Huffman depth.");
        }

        var counts = new uint[maxDepth];   // code counts per bit-length level
        for (uint i = 0; i < maxDepth; i++)
        {
            // Level i+1 holds codes of length i+1, so its count is read with that many bits,
            // capped at the symbol width.
            counts[i] = r.ReadBits(System.Math.Min(i + 1, codeLength));
        }

        var decoder = new HuffmanDecoder(System.Array.Empty<(int, int, int)>());
        var next = 0u;
        for (uint depth = 1; depth <= maxDepth; depth++)
        {
            var shift = (int)(maxDepth - depth);
            for (uint i = 0; i < counts[depth - 1]; i++)
            {
                var value = r.ReadBits(codeLength);
                // Codes are assigned canonically: next is a maxDepth-bit counter, and each code of
                // length depth advances it by 2^(maxDepth − depth). Example with maxDepth 3 and
                // counts {1, 2}: the depth-1 code is 0 (next becomes 4). The depth-2 codes are 4
                // >> 1 = 2 (binary 10) and 6 >> 1 = 3 (binary 11).
                decoder.Insert((int)depth, (int)(next >>> shift) /* codes are MSB-leading */, (int)value);
                next += 1u << shift;
            }
        }

        return decoder;
    }

    /// <summary>
    /// Reverses the sampled-mode delta filter in place: each byte becomes the running sum.
    /// </summary>
    private static void ApplyDelta(byte[] data)
    {
        byte running = 0;
        // Sums wrap mod 256. Example: stored 10, 2, 255 becomes 10, 12, 11 (12 + 255 = 267, which
        // wraps to 11).
        for (var i = 0; i < data.Length; i++)
        {
            running = unchecked((byte)(running + data[i]));
            data[i] = running;
        }
    }

    /// <summary>
    /// Compressor (stream → stream, standard mode only) — the <see cref="CodecBase.PackStream"/>
    /// counterpart of <see cref="UnpackStream"/>, writing a single-segment <c>CrM!</c>
    /// (or a <c>Crm!</c> when the <c>sampled</c> flag is set).
    /// </summary>
    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var src = ReadAll(input);
        // An empty input would need an unpacked size of 0, which UnpackStream rejects.
        if (src.Length == 0)
        {
            throw new NotSupportedException("crunchmania: cannot pack an empty stream (zero unpacked size).");
        }

        // Standard mode only, so no "CrM2" packing.
        var sampled = (options ?? CodecOptions.None).GetFlag("sampled", false);
        var packed = Pack(src, sampled);
        output.Write(packed, 0, packed.Length);
    }

    /// <summary>Packs a payload into a standard <c>CrM!</c> stream (or <c>Crm!</c> when sampled).</summary>
    private static byte[] Pack(byte[] data, bool sampled)
    {
        var size = data.Length;
        // The delta filter runs in original order before reversing, matching the decoder, which
        // applies ApplyDelta to the finished forward output. The clone keeps the caller's array
        // from being reversed.
        var forward = sampled ? InverseDelta(data) : (byte[])data.Clone();
        // Reversing lets the packer search forward while the decoder fills from the end. A match
        // at reversed position pos from alt decodes at destIdx = size − 1 − pos. It copies from
        // destIdx + (pos − alt) = size − 1 − alt, the same byte.
        Array.Reverse(forward);  // encode the reversed buffer; the decoder writes from the end
        var stream = new BitStream();
        var chains = new Dictionary<uint, List<int>>();
        var pos = 0;
        while (pos < size)
        {
            var (len, dist) = FindMatch(forward, pos, chains, size);
            int advance;
            // FindMatch returns either 0 or a length of at least 3, since candidates already share
            // three bytes. The MinMatch test only separates "no match" from a match.
            if (len >= MinMatch)
            {
                EncodeMatch(stream, (uint)len, (uint)dist);
                advance = len;
            }
            else
            {
                EncodeLiteral(stream, forward[pos]);
                advance = 1;
            }

            // Chains only take positions with two bytes after them (p ≤ size − 3), so building the
            // key never reads past the end. Math.Max keeps the bound at 0 for one- or two-byte
            // inputs. Every position inside an emitted match is inserted, not just its first.
            var newPos = Math.Min(pos + advance, Math.Max(0, size - 2));
            for (var p = pos; p < newPos; p++)
            {
                var key = ((uint)forward[p] << 16) | ((uint)forward[p + 1] << 8) | forward[p + 2];
                if (!chains.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    chains[key] = list;
                }
                list.Add(p);
            }
            pos += advance;
        }

        var bits = stream.Finalize();
        var magicId = sampled
            ? new byte[] { 0x43, 0x72, 0x6D, 0x21 }
            : new byte[] { 0x43, 0x72, 0x4D, 0x21 };
        var outBuf = new byte[HeaderSize + bits.Length];
        Array.Copy(magicId, 0, outBuf, 0, 4);
        // Bytes 4 and 5 stay zero; the decoder reads the sizes at 6 and 10 and never looks at
        // them.
        WriteBE32(outBuf, 6, (uint)size);
        // The packed size covers the bit stream including its 6-byte trailer, matching bitsEnd =
        // 14 + packedSize − 6 in UnpackStream.
        WriteBE32(outBuf, 10, (uint)bits.Length);
        Array.Copy(bits, 0, outBuf, HeaderSize, bits.Length);
        return outBuf;
    }

    /// <summary>Inverse of <see cref="ApplyDelta"/>: each byte minus the previous original byte.</summary>
    private static byte[] InverseDelta(byte[] data)
    {
        var outBuf = new byte[data.Length];
        byte prev = 0;
        for (var i = 0; i < data.Length; i++)
        {
            // Example: 10, 12, 11 becomes 10, 2, 255. The first byte is kept as is because prev
            // starts at 0.
            outBuf[i] = (byte)(data[i] - prev);
            prev = data[i];
        }
        return outBuf;
    }

    /// <summary>Returns the index of the largest offset ≤ <paramref name="value"/>.</summary>
    private static int VlcIndex(uint value, uint[] offsets)
    {
        // Walking from the top picks the range that contains value, provided value fits the last
        // range. Callers keep lengths ≤ 277 and distances ≤ 16927.
        for (var i = offsets.Length - 1; i >= 0; i--)
        {
            if (value >= offsets[i])
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>Writes the length VLC prefix for <paramref name="index"/> (0..3): 0, 10, 110, 111.</summary>
    private static void EncodeLengthIndex(BitStream s, int index)
    {
        switch (index)
        {
            case 0:
                s.WriteBit(0u);
                break;
            case 1:
                s.WriteBit(1u);
                s.WriteBit(0u);
                break;
            case 2:
                s.WriteBit(1u);
                s.WriteBit(1u);
                s.WriteBit(0u);
                break;
            default:
                s.WriteBit(1u);
                s.WriteBit(1u);
                s.WriteBit(1u);
                break;
        }
    }

    /// <summary>Writes the distance VLC prefix for <paramref name="index"/> (0..2): 10, 0, 11.</summary>
    private static void EncodeDistanceIndex(BitStream s, int index)
    {
        switch (index)
        {
            case 0:
                s.WriteBit(1u);
                s.WriteBit(0u);
                break;
            case 1:
                s.WriteBit(0u);
                break;
            default:
                s.WriteBit(1u);
                s.WriteBit(1u);
                break;
        }
    }

    /// <summary>One literal token: bit 1 = literal + 8-bit byte.</summary>
    private static void EncodeLiteral(BitStream s, byte b)
    {
        s.WriteBit(1u);
        s.WriteBits(b, 8u);
    }

    /// <summary>
    /// One match token: bit 0 = match, then the length VLC (lengths up to 22 biased by 2, longer ones
    /// by 1 so the literal-run value 23 is skipped), then the distance VLC and its extra bits.
    /// </summary>
    private static void EncodeMatch(BitStream s, uint length, uint distance)
    {
        s.WriteBit(0u);
        // Lengths 2..22 are stored minus 2 (0..20) and longer ones minus 1. So stored value 21,
        // which would decode as the literal-run value 23, is never emitted. Example: length 23 is
        // stored as 22 (index 3, extra bits 0), decodes as 22 + 0 + 2 = 24, then becomes 23 after
        // the bias step.
        uint encodedLen = length <= 22 ? length - 2 : length - 1;
        var lenIdx = VlcIndex(encodedLen, LengthOffsets);
        EncodeLengthIndex(s, lenIdx);
        s.WriteBits(encodedLen - LengthOffsets[lenIdx], LengthBits[lenIdx]);
        var distIdx = VlcIndex(distance, DistanceOffsets);
        EncodeDistanceIndex(s, distIdx);
        s.WriteBits(distance - DistanceOffsets[distIdx], DistanceBits[distIdx]);
    }

    /// <summary>
    /// Hash-chain back-reference search: returns (0, 0) if none of length ≥ 2 is reachable within
    /// <see cref="MaxDistance"/>. Hash key is <c>(data[p] &lt;&lt; 16) | (data[p+1] &lt;&lt; 8) | data[p+2]</c>.
    /// </summary>
    private static (int Length, int Distance) FindMatch(byte[] data, int pos,
        Dictionary<uint, List<int>> chains, int size)
    {
        if (pos + 2 > size)
        {
            return (0, 0);
        }
        if (pos + 2 >= size)
        {
            // a two-byte or one-byte tail can't complete a 3-byte hash key
            return (0, 0);
        }

        var key = ((uint)data[pos] << 16) | ((uint)data[pos + 1] << 8) | data[pos + 2];
        if (!chains.TryGetValue(key, out var list) || list.Count == 0)
        {
            return (0, 0);
        }

        var best = 1;   // strict "best length" progress (2 on first)
        var bestDist = 0;
        var maxLen = Math.Min(size - pos, MaxMatch);
        var walked = 0;
        // Entries are appended in increasing position order. Walking from the end therefore visits
        // the nearest candidates first, and distances only grow.
        for (var i = list.Count - 1; i >= 0 && walked < ChainLimit; i--, walked++)
        {
            var alt = list[i];
            if (alt >= pos)
            {
                continue;
            }
            var dist = pos - alt;
            if (dist > MaxDistance)
            {
                break;   // positions only get more distant as we walk backwards
            }
            // Chain keys are the exact three bytes, not a hash, so every candidate already agrees
            // on its first three bytes. To beat the current best, a candidate must match at index
            // best, which this quick test checks first. pos + best stays below size because best <
            // maxLen ≤ size − pos until the loop breaks.
            if (data[alt + best] != data[pos + best])
            {
                continue;
            }
            var l = 0;
            // Source and target may overlap (dist < l); the decoder copies byte by byte, so such a
            // match still reproduces correctly.
            while (l < maxLen && data[pos + l] == data[alt + l])
            {
                l++;
            }
            if (l > best)
            {
                best = l;
                bestDist = dist;
                if (l >= maxLen)
                {
                    break;
                }
            }
        }

        if (best < 2)
        {
            return (0, 0);
        }

        return (best, bestDist);
    }

    /// <summary>Big-endian 32-bit write into a byte array at offset <paramref name="o"/>.</summary>
    private static void WriteBE32(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24);
        b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8);
        b[o + 3] = (byte)v;
    }

    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0;
        reason = null;
        Span<byte> hdr = stackalloc byte[HeaderSize];
        var got = 0;
        int b;
        // ReadByte returns −1 at the end, so a stream shorter than 14 bytes fails detection.
        // Reading advances the stream by up to 14 bytes.
        while (got < HeaderSize && (b = input.ReadByte()) >= 0)
        {
            hdr[got++] = (byte)b;
        }
        if (got < HeaderSize)
        {
            return false;
        }
        // the recogniser uses the full 14-byte header (magic + 2 sizes) to validate
        var buf = hdr.ToArray();
        if (!IdentifyMagic(buf, out var isLzh, out var _))
        {
            return false;
        }
        var unpackedSize = ReadBE32(buf, 6);
        var packedSize = ReadBE32(buf, 10);
        // These are the same lower bounds as UnpackStream. The stream length is not checked
        // against packedSize here, because only the header is read.
        if (unpackedSize == 0 || packedSize < 6)
        {
            return false;
        }
        var magic = ((uint)buf[0] << 24) | ((uint)buf[1] << 16) | ((uint)buf[2] << 8) | buf[3];
        var strong = magic is 0x4372_4D21 /* CrM! */ or 0x4372_4D32 /* CrM2 */ or 0x4372_6D21 /* Crm! */ or 0x4372_6D32 /* Crm2 */;
        // Only the four primary magics get 0.9; the clone magics pass IdentifyMagic but score 0.5.
        confidence = strong ? 0.9 : 0.5;
        reason = $"Crunch-Mania magic \"{(char)buf[0]}{(char)buf[1]}{(char)buf[2]}{(char)buf[3]}\" ({(isLzh ? "LZH" : "standard")} mode)";
        return true;
    }

    /// <inheritdoc />
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "crunchmania",
        DisplayName = "Crunch-Mania (CrM!)",
        Platform = Platform.Amiga,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Amiga Crunch-Mania backward LZ77/LZH cruncher. Round-trip (standard mode); LZH mode decode-only.",
        InputExtensions = new[] { "crm" },
        OutputExtensions = new[] { "bin" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "BSD-2 (ancient decoder) / WTFPL (crunchmania-rs encoder)",
        SourceProvenance = "sources/ancient-master/src/CRMDecompressor.cpp; sources/crunchmania-rs/src/{pack,unpack}.rs",
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "sampled",
                Kind = CodecParameterKind.Flag,
                Description = "Emit sampled (delta-filtered) mode (magic \"Crm!\") for 8-bit sample data; default off (\"CrM!\").",
                Default = "false",
                AppliesToPack = true,
                AppliesToUnpack = false
            }
        },
        Signatures = new[]
        {
            new DetectionSignature { Offset = 0, Magic = new byte[] { 0x43, 0x72, 0x4D, 0x21 }, Description = "\"CrM!\" (standard) magic" },
            new DetectionSignature { Offset = 0, Magic = new byte[] { 0x43, 0x72, 0x4D, 0x32 }, Description = "\"CrM2\" (LZH) magic" },
            new DetectionSignature { Offset = 0, Magic = new byte[] { 0x43, 0x72, 0x6D, 0x21 }, Description = "\"Crm!\" (standard, sampled) magic" },
            new DetectionSignature { Offset = 0, Magic = new byte[] { 0x43, 0x72, 0x6D, 0x32 }, Description = "\"Crm2\" (LZH, sampled) magic" },
        },
    };

    /// <summary>
    /// The standard-mode VLC tables: a value is the index's bit count read from the stream plus the
    /// index's base offset.
    /// </summary>
    private static readonly uint[] LengthBits = { 1, 2, 4, 8 };
    /// <summary>
    /// Each offset is the previous offset plus 2^bits, so the ranges are contiguous: lengths 0–1,
    /// 2–5, 6–21, 22–277 and distances 0–31, 32–543, 544–16927. MaxDistance works out to 544 +
    /// 16384 − 1 = 16927. Changing a bit count means moving every later offset.
    /// </summary>
    private static readonly uint[] LengthOffsets = { 0, 2, 6, 22 };
    private static readonly uint[] DistanceBits = { 5, 9, 14 };
    private static readonly uint[] DistanceOffsets = { 0, 32, 544 };

    /// <summary>Highest encodable distance (last offset + largest 14-bit value), used to cap the match search; anything further back is emitted as a literal byte instead.</summary>
    private static readonly uint MaxDistance = DistanceOffsets[2] + (1u << (int)DistanceBits[2]) - 1;

    /// <summary>
    /// A backward bit reader: starts from the trailer's 32-bit word (shifted right by <c>16 - count</c>)
    /// and 16-bit bit count, then pulls bytes from the end towards the front, handing out bits LSB-first.
    /// </summary>
    private sealed class BackwardBitReader
    {
        private readonly byte[] _data;
        private readonly int _start;   // bit buffer stops here (front of the packed body)
        private int _pos;              // current byte position (decreases)
        private ulong _acc;            // bit accumulator; low bits are the next-read bits
        private int _bitsLeft;

        /// <summary>Initialises on the last six bytes of the packed body.</summary>
        public BackwardBitReader(byte[] data, int start, int end)
        {
            _data = data;
            _start = start;
            ulong key1 = ReadBE32(data, end);
            var key2 = (uint)((data[end + 4] << 8) | data[end + 5]);
            _bitsLeft = (int)key2 + 16;
            // The 16-bit count in the last two trailer bytes says how many bits of the 32-bit word
            // are live beyond 16. Below 16, the word is shifted down so the live bits sit at the
            // bottom. The packer always writes a count of 0 with its 16 bits in the upper half:
            // word 0xABCD0000 with count 0 gives an accumulator of 0xABCD and 16 bits ready.
            _acc = key1 >> (16 > key2 ? 16 - (int)key2 : 0);
            _pos = end - 1;
        }

        private ulong ReadByte()
        {
            if (_pos < _start)
            {
                // past the start of the body: a corrupt/trimmed stream can over-read, so zero bytes
                // are supplied instead of throwing.
                return 0;
            }

            return _data[_pos--];
        }

        public uint ReadBits(uint count)
        {
            // Bits are handed out from the low end, and each refill puts the next byte above those
            // still held. Multi-bit values therefore come out LSB-first, in the order the packer
            // wrote them.
            while (_bitsLeft < count)
            {
                _acc |= ReadByte() << _bitsLeft;
                _bitsLeft += 8;
            }

            var value = (uint)(_acc & ((1UL << (int)count) - 1));
            _acc >>= (int)count;
            _bitsLeft -= (int)count;
            return value;
        }

        public uint ReadBit() => ReadBits(1);
    }

    /// <summary>
    /// A bit stream that records bits in write order and lays them out so that
    /// <see cref="BackwardBitReader"/> reads them back in the same order.
    /// </summary>
    private sealed class BitStream
    {
        private readonly List<byte> _bits = new();

        /// <summary>Writes one bit.</summary>
        public void WriteBit(uint value) => _bits.Add((byte)(value & 1));

        /// <summary>Writes <paramref name="count"/> bits LSB-first.</summary>
        public void WriteBits(uint value, uint count)
        {
            for (uint i = 0; i < count; i++)
            {
                _bits.Add((byte)((value >> (int)i) & 1));
            }
        }

        /// <summary>Pads with zeros then writes the body bytes in reverse and the 6-byte trailer (32-bit word + 16-bit zero count).</summary>
        public byte[] Finalize()
        {
            // Padding to at least 16 bits lets the trailer word always be filled. A single literal
            // (9 bits) pads to 16 and leaves no body bytes, giving a packed size of 6, the
            // smallest the decoder accepts. Padding bits after the last token are left unread
            // because decoding stops on the unpacked-size count.
            while (_bits.Count < 16)
            {
                _bits.Add(0);
            }
            while (_bits.Count % 8 != 0)
            {
                _bits.Add(0);
            }

            // key1 = the first 16 bits, LSB-first.
            uint key1 = 0;
            for (var i = 0; i < 16; i++)
            {
                key1 |= (uint)_bits[i] << i;
            }
            var key2 = (key1 << 16);

            var bitBytes = (_bits.Count - 16) / 8;
            var bytes = new byte[bitBytes];
            for (var k = 0; k < bitBytes; k++)
            {
                byte v = 0;
                for (var bit = 0; bit < 8; bit++)
                {
                    v |= (byte)(_bits[16 + 8 * k + bit] << bit);
                }
                // Body bytes are stored in reverse. The reader starts at the byte just before the
                // trailer and moves towards the front, so it meets them in write order. The first
                // 16 bits go in the trailer instead of the body.
                bytes[bitBytes - 1 - k] = v;  // body written from the end backwards
            }

            // Trailer is key2 (32 bits, big-endian) + a 16-bit zero.
            var outBuf = new byte[bitBytes + 6];
            Array.Copy(bytes, outBuf, bitBytes);
            WriteBE32(outBuf, bitBytes, key2);
            outBuf[bitBytes + 4] = 0;
            outBuf[bitBytes + 5] = 0;
            return outBuf;
        }
    }
}
