/*
 * Turns an LZEXE-packed DOS executable back into a plain MZ executable. TryVersion checks the
 * packed file's MZ header for the LZ09 or LZ91 signature. UnpackStream then takes the original
 * entry point, stack and memory fields from the head of the decompressor segment and expands the
 * LZSS data that follows the packed header; for LZ91 files it also reads the relocation list
 * stored behind the decompressor. Header fields, relocations and image go to MzBuilder.Build,
 * whose result is written out, and TryDetect reuses TryVersion.
 */
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Dos;

/// <summary>
/// LZEXE — DOS .exe compressor. Decoder for both v0.90 (<c>LZ09</c>) and v0.91 (<c>LZ91</c>).
///
/// Reference: <c>sources/lzexe/lzss.asm</c> / <c>lzexe.pas</c>. The packed image is LZSS on a 16-bit LE bitstream;
/// a long back-reference with a zero length byte terminates the stream.
///
/// For v0.91 the relocation table stored behind the decompressor is read back, so the rebuilt .exe gets its
/// relocations again. For v0.90 the relocation list is left empty.
/// </summary>
public sealed class LzexeCodec : CodecBase, IDetectable
{
    public LzexeCodec()
    {
        Descriptor = new CodecDescriptor
        {
            Id = "lzexe",
            DisplayName = "LZEXE (DOS .exe)",
            Platform = Platform.Dos,
            PayloadKind = PayloadKind.ExecutableCruncher,
            Description = "Fabrice Bellard's LZEXE-compressed DOS .exe (v0.90/0.91); decodes to the original executable.",
            InputExtensions = new[] { "exe" },
            OutputExtensions = new[] { "exe" },
            Capabilities = CodecCapabilities.DecodeOnly,
            License = "MIT",
            SourceProvenance = "sources/lzexe/lzss.asm + lzexe.pas (Fabrice Bellard, v0.91)",
            Signatures = new[]
            {
                // "LZ09" (v0.90) or "LZ91" (v0.91) at offset 28; "LZ" itself is used as the magic.
                new DetectionSignature { Offset = 28, Magic = new byte[] { (byte)'L', (byte)'Z' }, Description = "\"LZ09\"/\"LZ91\" at file offset 0x1C" },
            },
        };
    }

    public override CodecDescriptor Descriptor { get; }

    // ------------------------------------------------------------------ decode

    private const int SigLz = 0x5A4C;
    /// <summary>
    /// Words are read little-endian, so "LZ", "09" and "91" appear byte-swapped in these constants.
    /// </summary>
    private const int Sig90 = 0x3930;
    private const int Sig91 = 0x3139;
    /// <summary>
    /// Length of the v0.91 decompressor code between its 14-byte header and the relocation table.
    /// </summary>
    private const int Stub91Size = 330;

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        byte[] data = ReadAll(input);

        if (!TryVersion(data, out bool isV91))
            throw new InvalidDataException("not an LZEXE executable (\"LZ09\"/\"LZ91\" signature missing at 0x1C).");

        // The decompressor segment starts with the original entry point, stack and sizes.
        int newHeader       = (MzExe.Word(data, MzExe.WHeaderPar) + MzExe.Word(data, MzExe.WInitCs)) << 4;      // file offset of the decompressor segment
        // Header paragraphs plus initial CS, times 16, give the segment's byte offset, e.g. 2 and
        // 0x100 give 258 × 16 = 4128; the fields read below lie in its first 14 bytes, with offset
        // 8 skipped.
        if (newHeader + 14 > data.Length)
            throw new InvalidDataException("LZEXE: decompressor segment lies beyond the end of the file.");
        int startIP         = MzExe.U16(data, newHeader);
        int startCS         = MzExe.U16(data, newHeader + 2);
        int startSP         = MzExe.U16(data, newHeader + 4);
        int startSS         = MzExe.U16(data, newHeader + 6);
        int minalloc        = MzExe.U16(data, newHeader + 10);
        int stackPos        = MzExe.U16(data, newHeader + 12);

        int oldHeaderParas  = MzExe.Word(data, MzExe.WHeaderPar);
        // The packed data starts right after the packed file's header.
        int oldHeader       = oldHeaderParas << 4;

        var decode = DecompressLzss(data, oldHeader);

        List<RelocEntry> relocs;
        if (isV91)
        {
            // v0.91: the relocation table follows the 14-byte header and the fixed-size decompressor code.
            int relocStart = newHeader + 14 + Stub91Size;
            relocs = ReadRelocations91(data, relocStart);
        }
        else
        {
            relocs = new List<RelocEntry>();
        }

        var header = new int[16];
        header[MzExe.WInitIp] = startIP;
        header[MzExe.WInitCs] = startCS;
        header[MzExe.WInitSp] = startSP;
        header[MzExe.WInitSs] = startSS;

        // Paragraphs the packer added to the memory request: minalloc, plus the stack area rounded
        // up to whole paragraphs, plus 9; e.g. minalloc 0x20 and stack 0x80 give 32 + 8 + 9 = 49.
        int loadParas = minalloc + (stackPos + 15) / 16 + 9;

        // The & 0xFFFF wraps a negative difference instead of throwing; a maxalloc of 0xFFFF is
        // kept as is.
        header[MzExe.WMinAlloc] = (MzExe.Word(data, MzExe.WMinAlloc) - loadParas) & 0xFFFF;
        int maxAlloc = MzExe.Word(data, MzExe.WMaxAlloc);
        header[MzExe.WMaxAlloc] = maxAlloc == 0xFFFF ? 0xFFFF : (maxAlloc - loadParas) & 0xFFFF;

        byte[] exe = MzBuilder.Build(header, relocs, decode);
        output.Write(exe, 0, exe.Length);
    }

    private static byte[] DecompressLzss(byte[] data, int start)
    {
        var reader = new BitStream(data, start);
        var outBuf = new List<byte>();

        while (true)
        {
            // GetByte yields 0 past the end and only sets a flag, so a token that ran past the end
            // is caught here on the next pass.
            if (reader.Overrun)
                throw new EndOfStreamException("LZEXE: compressed data ends before the end-of-stream mark.");

            if (reader.GetBit() == 1)
            {
                outBuf.Add(reader.GetByte());
                continue;
            }

            int length, offset;
            if (reader.GetBit() == 0)
            {
                int cl = (reader.GetBit() << 1) | reader.GetBit();
                int c = reader.GetByte();
                length = cl + 2;
                offset = (short)(0xFF00 | c);       // 8-bit sign-extended: short-range match (-256..-1)
            }
            else
            {
                int a = reader.GetByte();
                int b = reader.GetByte();
                // 0xE000 sets the top three bits, so offsets span -8192 to -1; e.g. a = 0x00, b =
                // 0xF8 gives 0xFF00, which is -256.
                offset = (short)(0xE000 |
                                 ((b & 0xF8) << 5) |        // distance high 5 bits go to bits 12..8 of the 16-bit offset
                                 a);                        // low byte
                // Values 1 to 7 give lengths 3 to 9; 0 means a length byte follows, where 2 to 255
                // give 3 to 256.
                int len = b & 0x07;
                if (len != 0)
                {
                    length = len + 2;
                }
                else
                {
                    int longLen = reader.GetByte();
                    if (reader.Overrun) continue;           // zeros read past the end are no end mark; the loop's check throws
                    if (longLen == 0) break;                // end-of-stream mark
                    if (longLen == 1) continue;             // nop
                    length = longLen + 1;
                }
            }

            // E.g. with 100 bytes out, offset -2 starts the copy at index 98.
            int src = outBuf.Count + offset;
            if (src < 0)
                throw new InvalidDataException("LZEXE: back-reference before start of output.");
            // Each byte is added before the next is read, so offset -1 with length 4 repeats the
            // last byte four times.
            for (int i = 0; i < length; i++)
                outBuf.Add(outBuf[src + i]);                // safe: src + length may overlap the region being written
        }
        return outBuf.ToArray();
    }

    // ------------------------------------------------------------------ v0.91 relocation block (after stub header)

    private static List<RelocEntry> ReadRelocations91(byte[] data, int start)
    {
        // Entries stay normalised with offsets below 16: each delta adds to the offset and whole
        // paragraphs move into the segment, e.g. offset 0xA plus delta 0x20 is 0x2A, so the
        // segment grows by 2 and the offset stays 0xA.
        var result = new List<RelocEntry>();
        int p = start;

        byte Next() => p < data.Length ? data[p++] : throw new EndOfStreamException("LZEXE: relocation table ends before its end mark.");
        int NextWord() { var lo = Next(); var hi = Next(); return lo | (hi << 8); }

        int segment = 0;
        int offset = 0;
        while (true)
        {
            int delta = Next();
            if (delta != 0)
            {
                offset += delta;
                segment += offset >> 4;
                offset &= 0x0F;
                result.Add(new RelocEntry(segment, offset));
            }
            else
            {
                // A zero byte escapes to a little-endian word: 0 moves the segment 4095 paragraphs
                // (65520 bytes) on without an entry, 1 ends the list, and any other value is a
                // wider delta.
                int block = NextWord();
                if (block == 0) { segment += 4095; continue; }
                if (block == 1) break;                      // end of list
                offset += block;
                segment += offset >> 4;
                offset &= 0x0F;
                result.Add(new RelocEntry(segment, offset));
            }
        }
        return result;
    }

    // ------------------------------------------------------------------ bitstream + detection

    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0;
        reason = null;

        if (TryVersion(ReadAll(input), out bool isV91))
        {
            confidence = 0.95;
            reason = isV91 ? "LZEXE \"LZ91\" at 0x1C" : "LZEXE \"LZ09\" at 0x1C";
            return true;
        }
        return false;
    }

    private static bool TryVersion(byte[] data, out bool isV91)
    {
        isV91 = false;
        if (data.Length < 32) return false;
        if (MzExe.Word(data, MzExe.WSignature) != MzExe.Signature) return false;       // "MZ"
        if (MzExe.Word(data, MzExe.WRelocs) != 0) return false;            // no relocations in the packed file
        if (MzExe.Word(data, MzExe.WRelocOfs) != 0x1C) return false;        // relocation table offset
        // Word indices 14 and 15 cover the four bytes at 0x1C, the same offset the header gives
        // for its empty relocation table.
        if (MzExe.Word(data, 14) != SigLz) return false;

        int version = MzExe.Word(data, 15);
        if (version == Sig91)
        {
            isV91 = true;
            return true;
        }
        if (version == Sig90)
        {
            isV91 = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Control bits come from 16-bit little-endian words, lowest bit first, while literal and match
    /// bytes are read from the same position in between.
    /// </summary>
    private sealed class BitStream
    {
        private readonly byte[] _data;
        private int _pos;
        private int _bitBuf;
        private int _count;
        private bool _overrun;

        public BitStream(byte[] data, int start) { _data = data; _pos = start; }

        public bool Overrun => _overrun;

        public int GetBit()
        {
            // Only taken on the first call; the refill below keeps _count above 0 between calls.
            if (_count == 0)
            {
                int lo = GetByte();
                int hi = GetByte();
                _bitBuf = lo | (hi << 8);
                _count = 16;
            }
            int bit = _bitBuf & 1;
            _bitBuf >>= 1;
            _count--;
            // The next word is fetched as soon as the last bit is used, so in the file it comes
            // before any byte the current token reads next.
            if (_count == 0) { _bitBuf = GetByte() | (GetByte() << 8); _count = 16; }
            return bit;
        }

        public byte GetByte()
        {
            if (_pos < _data.Length)
                return _data[_pos++];
            _overrun = true;
            return 0;
        }
    }
}
