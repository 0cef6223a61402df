/*
 * Expands PKLITE-compressed data from a DOS executable into the raw program image, starting at the
 * byte offset given by the "start" option. The stream mixes 16-bit words of control bits with
 * plain bytes. A 0 bit is a literal, XOR-ed with the number of control bits left in the current
 * word, and a 1 bit is a back-reference whose length and distance high byte are prefix codes
 * looked up in two tables. TryDetect only looks for the MZ signature and a "PKLITE" string near
 * the start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SixCrunch.Dos;

/// <summary>
/// PKLITE (DOS .exe) — decode-only (see <c>sources/pklite_specification.md</c>): the compressed data is unpacked to the
/// program image; no executable header is rebuilt.
///
/// Banner detection is best-effort: PKLITE V1.12 has a readable "PKLITE" string near the start of the file. The start of the
/// compressed data is given by the "start" option.
/// </summary>
public sealed class PkliteCodec : CodecBase, IDetectable
{
    public PkliteCodec()
    {
        Descriptor = new CodecDescriptor
        {
            Id = "pklite",
            DisplayName = "PKLITE (DOS .exe, V1.12)",
            Platform = Platform.Dos,
            PayloadKind = PayloadKind.ExecutableCruncher,
            Description = "PKLITE V1.12 decompressor; emits the decompressed program image (decode-only).",
            InputExtensions = new[] { "exe" },
            OutputExtensions = new[] { "bin" },
            Capabilities = CodecCapabilities.DecodeOnly,
            License = "RE'd-spec",
            SourceProvenance = "sources/pklite_specification.md (V1.12 reverse-engineering)",
            Parameters = new[]
            {
                new CodecParameter
                {
                    Name = "start",
                    Kind = CodecParameterKind.Integer,
                    Description = "byte offset of the compressed data (default 0x2F0 = 752).",
                    Default = DefaultStart.ToString(),
                    AppliesToPack = false,
                    AppliesToUnpack = true,
                },
            },
            Signatures = new[]
            {
                new DetectionSignature { Description = "\"PKLITE\" copyright string in the stub (V1.12 only)" },
            },
        };
    }

    public override CodecDescriptor Descriptor { get; }

    private const int DefaultStart = 752;

    // ------------------------------------------------------------------ decode

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        byte[] data = ReadAll(input);
        int start = options.GetInt("start", DefaultStart);
        if (start < 0 || start >= data.Length)
            throw new InvalidDataException("PKLITE: compressed-data start is out of range.");

        byte[] result = Decompress(data, start);
        output.Write(result, 0, result.Length);
    }

    /// <summary>
    /// Codes are bit strings in the order GetBit returns them; no code is a prefix of another, so
    /// DecodePrefix can take the first exact match. Lengths run 2 to 24, plus the escape.
    /// </summary>
    private static readonly (string Code, int Value)[] LengthTable =
    {
        ("10", 2), ("11", 3),
        ("000", 4), ("0010", 5), ("0011", 6), ("0100", 7),
        ("01010", 8), ("01011", 9), ("01100", 10),
        ("011010", 11), ("011011", 12), ("011100", SpecialLength),        // -1: escape, the length comes from the next byte
        ("0111010", 13), ("0111011", 14), ("0111100", 15),
        ("01111010", 16), ("01111011", 17), ("01111100", 18),
        ("011111010", 19), ("011111011", 20), ("011111100", 21),
        ("011111101", 22), ("011111110", 23), ("011111111", 24),
    };

    /// <summary>
    /// Values 0 to 31 are the high byte of a distance, so distances reach 31 × 256 + 255 = 8191.
    /// </summary>
    private static readonly (string Code, int Value)[] OffsetHighTable =
    {
        ("1", 0),
        ("0000", 1), ("0001", 2),
        ("00100", 3), ("00101", 4), ("00110", 5), ("00111", 6),
        ("010000", 7), ("010001", 8), ("010010", 9), ("010011", 10),
        ("010100", 11), ("010101", 12), ("010110", 13),
        ("0101110", 14), ("0101111", 15), ("0110000", 16), ("0110001", 17), ("0110010", 18), ("0110011", 19),
        ("0110100", 20), ("0110101", 21), ("0110110", 22), ("0110111", 23), ("0111000", 24), ("0111001", 25),
        ("0111010", 26), ("0111011", 27), ("0111100", 28), ("0111101", 29), ("0111110", 30), ("0111111", 31),
    };

    private const int SpecialLength = -1;

    private static byte[] Decompress(byte[] data, int start)
    {
        var r = new Reader(data, start);
        var outBuf = new List<byte>();

        while (true)
        {
            if (r.Overrun)
                throw new EndOfStreamException("PKLITE: compressed data ends before the end-of-stream code.");

            // A 0 flag is a literal. Key is read after that bit is used, so the byte is XOR-ed
            // with the bits left in the current word, 1 to 16; e.g. after the fifth bit of a word
            // the key is 11.
            if (r.GetBit() == 0)
            {
                int k = r.Key();
                outBuf.Add((byte)(r.Next() ^ k));
                continue;
            }

            int length = DecodeLength(r);

            // The escape reads a byte: 254 copies nothing, 255 ends the stream, and any other v
            // gives length v + 25, so 25 to 278.
            if (length == SpecialLength)
            {
                byte v = r.Next();
                if (v == 254) continue;             // FE → jmp loop
                if (v == 255) break;                // FF → popf ; ret
                length = v + 25;
            }

            int location;
            // Length-2 matches carry one distance byte; longer ones put a coded high byte in
            // front, e.g. high 3 and byte 0x10 give 0x310 = 784.
            if (length == 2)
                location = r.Next();
            else
                location = (DecodeOffsetHigh(r) << 8) | r.Next();

            if (location == 0)
                throw new InvalidDataException("PKLITE: zero back-reference offset.");

            int src = outBuf.Count - location;
            if (src < 0)
                throw new InvalidDataException("PKLITE: back-reference before start of output.");

            // Byte-by-byte copying lets a match overlap its own output, e.g. location 1 and length
            // 4 repeat the last byte four times.
            for (int i = 0; i < length; i++)
                outBuf.Add(outBuf[src + i]);
        }

        return outBuf.ToArray();
    }

    private static int DecodeLength(Reader r) => DecodePrefix(r, LengthTable);

    private static int DecodeOffsetHigh(Reader r) => DecodePrefix(r, OffsetHighTable);

    /// <summary>
    /// Appends one bit at a time and scans the whole table after each; nine bits, the longest code,
    /// without a hit means the data holds no valid code.
    /// </summary>
    private static int DecodePrefix(Reader r, (string Code, int Value)[] table)
    {
        var sb = new StringBuilder(9);
        for (int i = 0; i < 9; i++)
        {
            sb.Append(r.GetBit() == 1 ? '1' : '0');
            string s = sb.ToString();
            foreach (var (code, value) in table)
            {
                if (code == s) return value;
            }
        }
        throw new InvalidDataException("PKLITE: unrecognised prefix code.");
    }

    // ------------------------------------------------------------------ decompressor reader

    private sealed class Reader
    {
        /// <summary>
        /// Bits come from 16-bit little-endian words, lowest first, and plain bytes come from the
        /// same position. Like the LZEXE reader, it loads the next word as soon as the current one
        /// is used up, so that word precedes any byte the current token still reads.
        /// </summary>
        private readonly byte[] _data;
        private readonly int _end;
        private int _pos;
        private int _chunk;                                // next 16-bit chunk on the bitstream
        private int _unread;                              // bits remaining in the *current* 16-bit chunk
        private bool _overrun;

        public bool Overrun => _overrun;

        public Reader(byte[] data, int start)
        {
            _data = data;
            _end = data.Length;
            _pos = start;
            // The first word is loaded up front, so GetBit starts with 16 bits ready.
            _chunk = Word();
            _unread = 16;
        }

        private int Raw()
        {
            // Past the end this returns 0 and flags the overrun; Decompress checks the flag at the
            // top of each pass.
            if (_pos >= _end)
            {
                _overrun = true;
                return 0;
            }
            return _data[_pos++];
        }

        private int Word()
        {
            int low = Raw();
            int high = Raw();
            return low | (high << 8);
        }

        public int GetBit()
        {
            int bit = _chunk & 1;
            _chunk >>= 1;
            _unread--;
            // As in the LZEXE reader, the next chunk is fetched as soon as the last bit is used,
            // before any byte that follows.
            if (_unread == 0)
            {
                _chunk = Word();
                _unread = 16;
            }
            return bit;
        }

        /// <returns>Bits remaining in the current 16-bit chunk, or 16 when none are left.</returns>
        public int Key()
        {
            return _unread != 0 ? _unread : 16;
        }

        public byte Next() => (byte)Raw();
    }

    // ------------------------------------------------------------------ detection

    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0;
        reason = null;

        byte[] header = ReadAll(input);
        if (header.Length < 32) return false;
        if (MzExe.Word(header, MzExe.WSignature) != MzExe.Signature) return false;

        ReadOnlySpan<byte> matcher = "PKLITE"u8;
        // Tries offsets 0 through 0x200, fewer on short inputs, so the six-byte compare stays in
        // bounds.
        int probeLimit = Math.Min(header.Length - matcher.Length, 0x200);
        for (int i = 0; i <= probeLimit; i++)
        {
            if (new ReadOnlySpan<byte>(header, i, matcher.Length).SequenceEqual(matcher))
            {
                confidence = 0.85;
                reason = $"\"PKLITE\" copyright string at offset 0x{i:X}";
                return true;
            }
        }
        return false;
    }
}
