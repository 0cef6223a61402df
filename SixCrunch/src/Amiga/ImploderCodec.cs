/*
 * Packs and unpacks Imploder data files by running a backward LZ coder in place on a single byte
 * array. PackStream clones the input, and Impl.Implode overwrites that clone from the front with
 * literals and packed bit codes, then adds the header and footer. UnpackStream copies the file
 * into an array of the declared unpacked size, and Impl.Explode rebuilds the data in that same
 * array from the end towards the start. CheckImp guards both unpacking and detection. The static
 * tables define code tiers that EncodeMatch writes and Explode must read back identically.
 */
using SixCrunch.Amiga;

namespace SixCrunch.Amiga;

/// <summary>
/// Imploder (IMP!) — Amiga in-place (backwards LZ) data cruncher, data-file mode.
///
/// Payload = one <c>IMP!</c> data block:
/// <c>"IMP!"(4) | unpackedSize(4) | footerOff(4) | ...compressed... | footer</c> where the
/// footer holds the three displaced header longs, the literal run length, the first-bit flag and
/// token byte, 8 distance base words, 12 distance bit counts and a checksum (sum of the
/// big-endian words before it, +7).
/// The back-reference window is the data itself: the decoder writes output backwards and reads
/// from the already-decoded suffix.
///
/// Executable-overlay mode is out of scope. The packer strength level 0..11 is accepted as the
/// <c>mode</c> codec parameter (default 11).
/// </summary>
public sealed class ImploderCodec : CodecBase, IDetectable
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "imploder",
        DisplayName = "Imploder (IMP!)",
        Platform = Platform.Amiga,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Amiga Imploder IMP! data cruncher — in-place backward LZ. Round-trip (data-file form; exe-overlay out of scope).",
        InputExtensions = new[] { "imp" },
        OutputExtensions = new[] { "bin" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "see imploder LICENSE (Sam Example)",
        SourceProvenance = "sources/imploder.lha:src/imploder.c (implode + explode, data-file mode)",
        Parameters = new[]
        {
            new CodecParameter
            {
                // Only packing reads this parameter; unpacking takes every table it needs from the
                // file's footer.
                Name = "mode",
                Kind = CodecParameterKind.Integer,
                Description = "Imploding strength 0..11 (window/table selection); default 11 (best).",
                Default = "11",
                AppliesToPack = true,
                AppliesToUnpack = false,
            },
        },
        Signatures = new[] { new DetectionSignature { Offset = 0, Magic = "IMP!"u8.ToArray(), Description = "\"IMP!\" magic" } },
    };

    protected override void UnpackStream(Stream input, Stream output, CodecOptions? options)
    {
        var data = ReadAll(input);
        if (!CheckImp(data)) throw new InvalidDataException("imploder: not a valid IMP! data file.");
        uint declaredSize = ReadDword(data, 4);
        uint footerOff = ReadDword(data, 8);
        // Explode reads footer bytes up to offset 45 through the output array, so those 46 bytes
        // must lie inside both the file and the declared size; the trailing checksum is not
        // required here.
        if (declaredSize > Array.MaxLength || (long)footerOff + 46 > Math.Min((long)data.Length, declaredSize))
            throw new InvalidDataException("imploder: header sizes do not match the file.");
        int unpackedSize = (int)declaredSize;
        var result = new byte[unpackedSize];
        // Copying at most unpackedSize bytes keeps the packed data at its original offsets; any
        // bytes past the file end start as zero and Explode fills them as it writes backwards.
        Array.Copy(data, result, Math.Min(data.Length, unpackedSize));
        new Impl(result).Explode();
        output.Write(result, 0, unpackedSize);
    }

    protected override void PackStream(Stream input, Stream output, CodecOptions? options)
    {
        var src = ReadAll(input);
        // A missing or non-numeric mode keeps 11; only a parsed value outside 0..11 is rejected.
        int mode = 11; string? modeStr = options?.Get("mode");
        if (!string.IsNullOrEmpty(modeStr) && int.TryParse(modeStr, out int parsedMode))
        {
            if (parsedMode is < 0 or > 11) throw new ArgumentException("imploder: mode must be 0..11.");
            mode = parsedMode;
        }
        if (src.Length < 0x40) throw new NotSupportedException("imploder: input smaller than 0x40 bytes cannot be imploded (reference limitation).");
        // Implode overwrites its buffer with the packed result, so it works on a copy.
        var buffer = (byte[])src.Clone();
        int packedSize = new Impl(buffer).Implode(src.Length, (char)mode);
        // A nonzero result counts packed bytes from the start of buffer.
        if (packedSize == 0) throw new NotSupportedException("imploder: input did not compress enough to implode (reference returns failure).");
        output.Write(buffer, 0, packedSize);
    }

    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0; reason = null;
        Span<byte> head = stackalloc byte[16];
        int k = 0, b;
        while (k < 16 && (b = input.ReadByte()) >= 0) head[k++] = (byte)b;
        // CheckImp needs 14 bytes, so shorter streams are never detected; the bytes are taken from
        // the stream's current position.
        if (k >= 14 && CheckImp(head.ToArray()))
        { confidence = 0.9; reason = "\"IMP!\" (or clone) magic + valid header"; return true; }
        return false;
    }

    // -- header check -----------------------------------------------------------
    private static bool CheckImp(byte[] input)
    {
        if (input is null || input.Length < 14) return false;
        uint magic = ReadDword(input, 0);
        // Besides IMP! the check accepts nine other magic longs, which UnpackStream then decodes
        // the same way.
        if (magic != 0x494D5021 && magic != 0x41544E21 && magic != 0x42445049 && magic != 0x43484649
            && magic != 0x44757061 && magic != 0x4544414D && magic != 0x464C5421 && magic != 0x4D2E482E
            && magic != 0x50415241 && magic != 0x52444339) return false;
        uint packedSize = ReadDword(input, 4);
        uint info = ReadDword(input, 8);
        // The long at offset 8 is the footer offset: it must be even, at least 14, and leave 38
        // bytes before the value at offset 4. UnpackStream later applies the stricter 46-byte
        // bound against the real file length.
        return (info & 1) == 0 && info >= 14 && !(info + 38 > packedSize);
    }

    private static uint ReadDword(byte[] b, int o) =>
        (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];

    // -- the codec ----------------------------------------------------------------
    private static readonly uint[] MaxSizes = { 128, 256, 512, 1024, 1792, 3328, 5376, 9472, 20736, 37376, 67840, 67840 };
    /// <summary>
    /// Each row gives raw offset bit counts for 3 tiers × 4 length classes, indexed tier*4 + class.
    /// Implode picks the row by the smallest MaxSizes entry covering its search window; MaxSizes
    /// also caps how far ahead FindRepeats looks for each mode.
    /// </summary>
    private static readonly byte[][] ModeInit =
    {
        new byte[] { 5, 5, 5, 5, 5, 5, 5, 5, 6, 6, 6, 6 },
        new byte[] { 5, 6, 7, 7, 6, 6, 6, 6, 7, 7, 6, 6 },
        new byte[] { 5, 6, 7, 7, 7, 7, 7, 7, 8, 8, 8, 8 },
        new byte[] { 5, 6, 7, 8, 7, 7, 8, 8, 8, 8, 9, 9 },
        new byte[] { 6, 7, 7, 8, 7, 8, 9, 9, 8, 9, 10, 10 },
        new byte[] { 6, 7, 7, 8, 7, 9, 9, 10, 8, 10, 11, 11 },
        new byte[] { 6, 7, 8, 8, 7, 9, 9, 10, 8, 10, 11, 12 },
        new byte[] { 6, 7, 8, 8, 7, 9, 9, 10, 9, 10, 12, 13 },
        new byte[] { 6, 7, 7, 8, 7, 9, 9, 12, 9, 10, 12, 14 },
        new byte[] { 6, 7, 8, 9, 7, 9, 10, 12, 9, 11, 13, 15 },
        new byte[] { 6, 7, 8, 8, 7, 10, 11, 11, 9, 12, 13, 16 },
        new byte[] { 6, 8, 8, 9, 7, 11, 12, 12, 9, 13, 14, 17 },
    };
    /// <summary>
    /// Upper bounds of the literal-run tiers: entry c is the first tier for length class c, c+4 the
    /// second and c+8 the third, so a run must stay below 16402 to be encodable.
    /// </summary>
    private static readonly ushort[] StaticTokenLens = { 2, 2, 2, 2, 6, 10, 10, 18, 22, 42, 138, 16402 };
    /// <summary>
    /// Codes and widths for match lengths 2 to 5; longer lengths use the 8-bit 0xF0 prefix or the
    /// 13-bit form with a raw byte.
    /// </summary>
    private static readonly byte[] StaticReps = { 0, 2, 6, 14 };
    private static readonly byte[] StaticRepBitsCnts = { 1, 2, 3, 4 };
    private static readonly byte[] StaticTokenExtraBits = { 1, 1, 1, 1, 2, 3, 3, 4, 4, 5, 7, 14 };
    /// <summary>
    /// Equals StaticTokenLens[4..7]; the decoder adds it back for third-tier run lengths.
    /// </summary>
    private static readonly byte[] ExplodeTokenBase = { 6, 10, 10, 18 };

    private sealed class Impl
    {
        /// <summary>
        /// Shared buffer: Implode reads input from it and writes packed bytes into it, while
        /// Explode reads packed bytes from it and writes unpacked data into it.
        /// </summary>
        private readonly byte[] src;
        private int readPos, srcSize, maxEncodedSize, endOffset;
        private uint tokenRunLen;
        private int writeByte, writeBitsCnt;
        /// <summary>
        /// last* fields hold the codes of the latest EncodeMatch call; encoded* fields keep the
        /// best candidate so far.
        /// </summary>
        private ushort lastReps, encodedReps, lastTokenLen, encodedTokenLen;
        private int lastRepsBitsCnt, encodedRepsBitsCnt, lastTokenLenBitsCnt, encodedTokenLenBitsCnt,
                    lastOffsetBitsCnt, encodedOffsetBitsCnt;
        private uint lastOffset, encodedOffset;
        // implode scratch (counts/done/offsets tables)
        private readonly ushort[] counts = new ushort[8];
        private readonly ushort[] done = new ushort[8];
        private readonly uint[] offsets = new uint[8];
        /// <summary>
        /// Offset tier bounds: [c] is the first tier, while [c+4] and [c+8] are cumulative second
        /// and third bounds. Only the first 8 are stored in the footer, because the decoder never
        /// needs the third-tier bounds.
        /// </summary>
        private readonly uint[] runBaseOffs = new uint[12];
        private readonly byte[] runExtraBits = new byte[12];
        /// <summary>
        /// cmprBase is the footer offset. cmprPos is zero or negative and moves backwards. token is
        /// the bit reservoir. srcEnd is one past the next output byte.
        /// </summary>
        private int cmprBase, cmprPos, token, srcEnd;

        public Impl(byte[] buffer) => src = buffer;

        private static ushort RdWord(byte[] b, int o) => (ushort)(b[o] << 8 | b[o + 1]);
        private static uint RdDword(byte[] b, int o) => (uint)RdWord(b, o) << 16 | RdWord(b, o + 2);
        private static void WrWord(byte[] b, int o, ushort v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
        private static void WrDword(byte[] b, int o, uint v) { WrWord(b, o, (ushort)(v >> 16)); WrWord(b, o + 2, (ushort)v); }
        /// <summary>
        /// Every packed byte is fetched relative to the footer, so literals and bit bytes are read
        /// backwards from just before it; any index outside the buffer counts as corruption.
        /// </summary>
        private int Cd(int i)
        {
            long p = (long)cmprBase + i;
            if (p < 0 || p >= src.Length) throw new InvalidDataException("imploder: compressed stream is truncated or corrupt.");
            return src[p];
        }

        /// <summary>
        /// token keeps unread bits at the top with a 1 sentinel below them. When a shift leaves 0,
        /// the sentinel was just shifted out, so the previous byte is loaded with that 1 appended
        /// as bit 0, and the byte's top bit is returned. Bits come out in reverse of WriteBits, so
        /// the last bit Implode wrote is read first.
        /// </summary>
        private uint ReadBits(int count)
        {
            uint res = 0;
            for (int i = 0; i < count; i++)
            {
                uint bit = (uint)(token >> 7);
                token = (token << 1) & 0xFF;
                if (token == 0)
                {
                    int value = Cd(cmprPos - 1);
                    token = ((value << 1) | (int)bit) & 0xFF;
                    cmprPos--;
                    bit = (uint)(Cd(cmprPos) >> 7);
                }
                res = (res << 1) | bit;
            }
            return res;
        }

        public int Explode()
        {
            srcEnd = srcSize = (int)RdDword(src, 4);
            cmprBase = (int)RdDword(src, 8);
            cmprPos = 0;
            // Offsets 4 and 8 are read before being overwritten; the three longs Implode saved are
            // put back in reverse of the order it stored them.
            WrDword(src, 8, RdDword(src, cmprBase));
            WrDword(src, 4, RdDword(src, cmprBase + 4));
            WrDword(src, 0, RdDword(src, cmprBase + 8));
            tokenRunLen = RdDword(src, cmprBase + 12);
            // A clear high bit marks the zero pad byte Implode adds for even length, and moving
            // cmprPos past it makes the first literal come from before the pad.
            if ((Cd(16) & 0x80) == 0) cmprPos--;
            token = Cd(17);
            for (int i = 0; i < 8; i++) runBaseOffs[i] = RdWord(src, cmprBase + 18 + i * 2);
            for (int i = 0; i < 12; i++) runExtraBits[i] = (byte)Cd(34 + i);

            while (true)
            {
                // The footer's run holds the literals at the very end of the data. Each later run
                // is decoded with a match and holds the literals that came just before that match
                // in the input.
                for (uint i = 0; i < tokenRunLen && srcEnd > 0; i++)
                    src[--srcEnd] = (byte)Cd(--cmprPos);
                if (srcEnd == 0) break;

                int type, lenIdx;
                // The prefix picks the match length: 0 gives 2, 10 gives 3, 110 gives 4, 1110
                // gives 5, 11110 plus 3 bits gives 6..13, and 11111 takes a raw byte from the
                // stream. lenIdx caps the length class at 3.
                if (ReadBits(1) != 0)
                {
                    if (ReadBits(1) != 0)
                    {
                        if (ReadBits(1) != 0)
                        {
                            if (ReadBits(1) != 0)
                            {
                                if (ReadBits(1) != 0) { type = Cd(--cmprPos); lenIdx = 3; }
                                else { type = (int)(ReadBits(3) + 6); lenIdx = 3; }
                            }
                            else { type = 5; lenIdx = 3; }
                        }
                        else { type = 4; lenIdx = 2; }
                    }
                    else { type = 3; lenIdx = 1; }
                }
                else { type = 2; lenIdx = 0; }

                // The run before this match is coded as 0 plus bits, 10 plus bits plus 2, or 11
                // plus bits plus the third-tier base, with widths from StaticTokenExtraBits for
                // this length class.
                if (ReadBits(1) != 0)
                {
                    if (ReadBits(1) != 0)
                    {
                        tokenRunLen = ReadBits(StaticTokenExtraBits[lenIdx + 8]) + ExplodeTokenBase[lenIdx];
                    }
                    else
                    {
                        tokenRunLen = ReadBits(StaticTokenExtraBits[lenIdx + 4]) + 2;
                    }
                }
                else
                {
                    tokenRunLen = ReadBits(StaticTokenExtraBits[lenIdx]);
                }

                // readFrom is one past the last source byte. Example: srcEnd 13 with offset field
                // 9 gives 23, so a 3-byte match copies bytes 22, 21 and 20 into 12, 11 and 10. The
                // byte-by-byte copy lets source and destination overlap.
                long readFrom;
                if (ReadBits(1) != 0)
                {
                    if (ReadBits(1) != 0)
                    {
                        readFrom = srcEnd + ReadBits(runExtraBits[8 + lenIdx]) + runBaseOffs[4 + lenIdx] + 1;
                    }
                    else
                    {
                        readFrom = srcEnd + ReadBits(runExtraBits[4 + lenIdx]) + runBaseOffs[lenIdx] + 1;
                    }
                }
                else
                {
                    readFrom = srcEnd + ReadBits(runExtraBits[lenIdx]) + 1;
                }
                if (readFrom > src.Length) throw new InvalidDataException("imploder: back-reference outside the decoded data.");
                int srcReadPos = (int)readFrom;

                // The srcEnd > 0 test stops an oversized length from writing below index 0.
                for (int i = 0; i < type && srcEnd > 0; i++)
                    src[--srcEnd] = src[--srcReadPos];
            }
            return srcSize;
        }

        // ---- implode ----

        private static ushort WordBitsRight(int value, int count) => (ushort)(((1 << count) - 1) & value);
        private static uint LongBitsRight(uint value, int count) => (uint)(((1 << count) - 1) & value);

        /// <summary>
        /// FindRepeats scans forward from readPos+1 for bytes equal to src[readPos], measuring each
        /// match up to 255 bytes. A match is kept only when longer than all found before it, and
        /// the stored offset is distance minus 1, which Explode adds back. Example: readPos 10 and
        /// a 3-byte match at 20 give offset 9.
        /// </summary>
        private void FindRepeats()
        {
            for (int i = 0; i < 8; i++) { counts[i] = 0; done[i] = 0; }
            long end = readPos + maxEncodedSize;
            if (end > srcSize) end = srcSize;

            int count = 1;
            int pos = readPos;
            byte search = src[pos];
            pos++;
            while (pos < end)
            {
                if (src[pos] != search) { pos++; continue; }
                if (pos >= end) break;

                int src1Pos = readPos + 1, pos2 = pos + 1;
                int i = 1;
                while (i < 255 && pos2 < end && src[src1Pos] == src[pos2])
                {
                    src1Pos++; pos2++; i++;
                }

                // Lengths 2..8 fill their slot only once, so each keeps its nearest occurrence; a
                // 255-byte match ends the scan.
                if (i > count)
                {
                    count = i;
                    if (i <= 8)
                    {
                        if (counts[i - 2] == 0)
                        {
                            counts[i - 2] = (ushort)i;
                            offsets[i - 2] = (uint)(pos - readPos - 1);
                            done[i - 2] = 1;
                        }
                    }
                    else
                    {
                        counts[7] = (ushort)i;
                        offsets[7] = (uint)(pos - readPos - 1);
                        done[7] = 1;
                        if (i == 255) break;
                    }
                }

                pos++;
            }
        }

        /// <summary>
        /// EncodeMatch builds the three codes for one candidate, each to be written low bit first
        /// so Explode meets the prefix bits first. It returns false when the pending run or the
        /// offset exceeds the third tier for this length class, which drops that candidate.
        /// </summary>
        private bool EncodeMatch(ushort count, uint offset)
        {
            int countDec = count - 2;
            if (countDec <= 3)
            {
                lastReps = StaticReps[countDec];
                lastRepsBitsCnt = StaticRepBitsCnts[countDec];
            }
            else
            {
                // Lengths 6..13 become 0xF0 | (length-6) in 8 bits. Lengths 14..255 keep the
                // length as the low byte of 0x1F00|length, which Implode emits as a raw byte plus
                // five 1 bits.
                if (countDec <= 11) { lastReps = (ushort)(0xF0 | (countDec - 4)); lastRepsBitsCnt = 8; }
                else { lastReps = (ushort)(0x1F00 | (countDec + 2)); lastRepsBitsCnt = 13; }
                countDec = 3;
            }

            // Example for length 2 and a run of 5: 2 is not above 5, but 6 is, so the code is
            // (2<<2)|3 in 4 bits, and Explode reads 1, 0, then 3, and adds 2.
            if (StaticTokenLens[countDec] > tokenRunLen)
            {
                lastTokenLenBitsCnt = StaticTokenExtraBits[countDec] + 1;
                lastTokenLen = WordBitsRight((int)tokenRunLen, StaticTokenExtraBits[countDec]);
            }
            else if (StaticTokenLens[countDec + 4] > tokenRunLen)
            {
                lastTokenLenBitsCnt = StaticTokenExtraBits[countDec + 4] + 2;
                lastTokenLen = (ushort)((2 << StaticTokenExtraBits[countDec + 4])
                    | WordBitsRight((int)tokenRunLen - StaticTokenLens[countDec], StaticTokenExtraBits[countDec + 4]));
            }
            else if (StaticTokenLens[countDec + 8] > tokenRunLen)
            {
                lastTokenLenBitsCnt = StaticTokenExtraBits[countDec + 8] + 2;
                lastTokenLen = (ushort)((3 << StaticTokenExtraBits[countDec + 8])
                    | WordBitsRight((int)tokenRunLen - StaticTokenLens[countDec + 4], StaticTokenExtraBits[countDec + 8]));
            }
            else return false;

            // Example with table row 0, where the bounds are 32, 64 and 128: a length-2 match at
            // offset 40 gets prefix 10 plus 5 bits of 8, which is 7 bits.
            if (runBaseOffs[countDec] > offset)
            {
                lastOffsetBitsCnt = runExtraBits[countDec] + 1;
                lastOffset = LongBitsRight(offset, runExtraBits[countDec]);
            }
            else if (runBaseOffs[countDec + 4] > offset)
            {
                lastOffsetBitsCnt = runExtraBits[countDec + 4] + 2;
                lastOffset = (uint)((2 << runExtraBits[countDec + 4])
                    | LongBitsRight(offset - runBaseOffs[countDec], runExtraBits[countDec + 4]));
            }
            else if (runBaseOffs[countDec + 8] > offset)
            {
                lastOffsetBitsCnt = runExtraBits[countDec + 8] + 2;
                lastOffset = (uint)((3 << runExtraBits[countDec + 8])
                    | LongBitsRight(offset - runBaseOffs[countDec + 4], runExtraBits[countDec + 8]));
            }
            else return false;

            return true;
        }

        /// <summary>
        /// The chosen slot has the largest saving, which is 8 bits per matched byte minus the code
        /// length. Ties go to the later, longer slot, and a zero saving still counts, so a match
        /// never costs more bits than the literals it replaces. The result is 0 when no slot can be
        /// encoded.
        /// </summary>
        private ushort FindBestMatchAndEncode()
        {
            short max = 0;
            ushort maxCount = 0;
            for (int i = 0; i < 8; i++)
            {
                if (counts[i] == 0) continue;
                if (!EncodeMatch(counts[i], offsets[i])) continue;

                short encodedBitsCnt = (short)((counts[i] << 3) - (lastRepsBitsCnt + lastOffsetBitsCnt + lastTokenLenBitsCnt));
                if (encodedBitsCnt < max) continue;

                encodedReps = lastReps; encodedRepsBitsCnt = lastRepsBitsCnt;
                encodedTokenLen = lastTokenLen; encodedTokenLenBitsCnt = lastTokenLenBitsCnt;
                encodedOffset = lastOffset; encodedOffsetBitsCnt = lastOffsetBitsCnt;
                max = encodedBitsCnt;
                maxCount = counts[i];
            }
            return maxCount;
        }

        /// <summary>
        /// Bits shift in from the top, taking the value's low bit first. writeBitsCnt counts free
        /// positions, and each full byte is appended at endOffset in the same stream as literal
        /// bytes.
        /// </summary>
        private void WriteBits(int count, uint value)
        {
            for (int i = 0; i < count; i++)
            {
                writeByte >>= 1;
                writeByte |= (int)((value & 1) << 7);
                value >>= 1;
                writeBitsCnt--;
                if (writeBitsCnt < 0)
                {
                    writeBitsCnt = 7;
                    src[endOffset++] = (byte)writeByte;
                    writeByte = 0;
                }
            }
        }

        /// <summary>
        /// Output grows at endOffset inside the input buffer. Each literal adds one byte and each
        /// match no more bits than it removes, so endOffset never passes readPos and unread input
        /// is never overwritten.
        /// </summary>
        public int Implode(int size, char modeChar)
        {
            int mode = modeChar;
            srcSize = size; readPos = 0; endOffset = 0; writeByte = 0; writeBitsCnt = 0; tokenRunLen = 0;
            if (mode >= 12) mode = 0;
            maxEncodedSize = (int)MaxSizes[mode] + 1;
            // Example: 300 input bytes at mode 11 cap the window at 299, and sizeDec stops at 2
            // because 298 exceeds 128 and 256 but not 512.
            if (maxEncodedSize > srcSize) maxEncodedSize = srcSize - 1;
            int sizeDec = 0;
            while (maxEncodedSize - 1 > MaxSizes[sizeDec]) sizeDec++;
            for (int i = 0; i < 12; i++)
            {
                runExtraBits[i] = ModeInit[sizeDec][i];
                runBaseOffs[i] = 1u << ModeInit[sizeDec][i];
            }
            // Bounds become cumulative. Entries 4..7 are updated before 8..11 add them, so row 0
            // yields 32, 64 and 128.
            for (int i = 0; i < 8; i++) runBaseOffs[4 + i] += runBaseOffs[i];

            writeBitsCnt = 7;
            // Positions from srcSize-2 onwards are left to the trailing literal loop.
            while (readPos < srcSize - 2)
            {
                FindRepeats();
                ushort maxCount = FindBestMatchAndEncode();
                if (maxCount == 0)
                {
                    src[endOffset++] = src[readPos++];
                    tokenRunLen++;
                    // Once a run reaches a length no match can encode, matching stops and the rest
                    // joins the trailing run, which the footer stores as a full long.
                    if (tokenRunLen >= 16402) break;
                    continue;
                }
                // The pending run is encoded inside this match, so it restarts at 0.
                tokenRunLen = 0;
                readPos += maxCount;
                // Explode reverses this order and reads the length code first.
                WriteBits(encodedOffsetBitsCnt, encodedOffset);
                WriteBits(encodedTokenLenBitsCnt, encodedTokenLen);
                if (encodedRepsBitsCnt != 13)
                {
                    WriteBits(encodedRepsBitsCnt, encodedReps);
                }
                else
                {
                    // The raw byte enters the stream before its five prefix bits are flushed, so
                    // reading backwards meets the prefix first and then fetches the byte.
                    src[endOffset++] = (byte)(encodedReps & 0xFF);
                    WriteBits(5, 0x1F);
                }
            }
            while (readPos != srcSize)
            {
                src[endOffset++] = src[readPos++];
                tokenRunLen++;
                if (readPos == srcSize) break;
            }

            // Fewer than 12 bytes would let the footer overlap the header. Requiring at least 55
            // saved bytes also makes the padded data plus its 50-byte footer fit inside the
            // input-sized buffer.
            if (endOffset < 12 || (srcSize - endOffset) <= 54) return 0;

            // Padding gives an even length for the word checksum. The flag word's high byte is
            // 0x00 with a pad or 0xFF without, and its low byte is the unfinished bit byte with a
            // 1 sentinel just below its bits.
            if ((endOffset & 1) != 0)
            {
                src[endOffset++] = 0;
                WrWord(src, endOffset + 16, (ushort)((writeByte & 0xFE) | (1 << writeBitsCnt)));
            }
            else
            {
                WrWord(src, endOffset + 16, (ushort)(0xFF00 | (writeByte & 0xFE) | (1 << writeBitsCnt)));
            }

            // The first 12 packed bytes are saved before the header overwrites them and go to the
            // footer in reverse order.
            uint h0 = RdDword(src, 0), h4 = RdDword(src, 4), h8 = RdDword(src, 8);
            WrDword(src, 0, 0x494D5021); // IMP!
            WrDword(src, 4, (uint)srcSize);
            WrDword(src, 8, (uint)endOffset);
            WrDword(src, endOffset, h8);
            WrDword(src, endOffset + 4, h4);
            WrDword(src, endOffset + 8, h0);
            WrDword(src, endOffset + 12, tokenRunLen);
            for (int i = 0; i < 8; i++) WrWord(src, endOffset + 18 + i * 2, (ushort)(runBaseOffs[i] & 0xFFFF));
            for (int i = 0; i < 12; i++) src[endOffset + 34 + i] = runExtraBits[i];
            // The checksum covers every word from the header through the last offset bit count.
            WrDword(src, endOffset + 46, Checksum(src, endOffset + 46));
            return endOffset + 46 + 4;
        }

        /// <summary>
        /// size is even here, so every byte is summed; the uint sum wraps modulo 2^32.
        /// </summary>
        private static uint Checksum(byte[] buf, int size)
        {
            uint sum = 0;
            int count = size >> 1;
            for (int i = 0; i < count; i++) sum += RdWord(buf, i * 2);
            return sum + 7;
        }
    }
}
