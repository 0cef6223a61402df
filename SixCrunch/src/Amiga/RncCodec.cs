/*
 * Checks an RNC header, decodes the packed body, and only returns the output if a CRC-16 of it
 * matches the value stored in the header. The stream must start with big-endian magic, raw size
 * and packed size, followed by two CRC-16 words, then the packed body at offset 18. The body is
 * split into blocks. Each block first reads three Huffman tables from a little-endian 16-bit bit
 * reader (literal-run lengths, match offsets, match lengths). It then reads a chunk count and
 * alternates literal runs with back-references into a forward output buffer. Literal bytes are
 * taken straight from the same byte cursor that refills the bit reader, so bits and bytes
 * interleave in stream order.
 */
using System;
using System.IO;

namespace SixCrunch.Amiga
{
    /// <summary>
    /// Rob Northen Compression / ProPack (RNC1 "new format"). Signature
    /// <c>"RNC\x01"</c> over 18-byte BE header (magic, rawSize, packedSize,
    /// unpackedCRC16, packedCRC16, ...). Decode follows RNCDecompressor.cpp
    /// (ancient). RNC is decode-only.
    /// </summary>
    public sealed class RncCodec : CodecBase, IDetectable
    {
        public override CodecDescriptor Descriptor { get; } = new CodecDescriptor
        {
            Id = "rnc",
            DisplayName = "RNC ProPack (RNC1)",
            Platform = Platform.Amiga,
            PayloadKind = PayloadKind.StreamCompressor,
            Description = "Rob Northen Compression ProPack; decode-only (new-format RNC1).",
            InputExtensions = new[] { "rnc" },
            OutputExtensions = new[] { "bin" },
            Capabilities = CodecCapabilities.DecodeOnly,
            License = "BSD-2 (ancient decoder)",
            SourceProvenance = "sources/ancient-master/src/RNCDecompressor.cpp (RNC1DecompressNew)",
            Signatures = new[] { new DetectionSignature { Offset = 0, Magic = new byte[] { 0x52, 0x4E, 0x43, 0x01 }, Description = "\"RNC\\x01\" (RNC1) magic" },
                                 new DetectionSignature { Offset = 0, Magic = new byte[] { 0x52, 0x4E, 0x43, 0x02 }, Description = "\"RNC\\x02\" (RNC2) magic" } },
        };

        private const int HeaderSize = 18;

        protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
        {
            byte[] data = ReadAll(input);
            // A 12-byte minimum only covers the fields read here; IsNewFormat returns false for
            // anything of 18 bytes or less, so data[12] and data[13] further down are always in
            // range.
            if (data.Length < 12) throw new InvalidDataException("rnc: stream too short for a header.");
            uint magic = ReadBE32(data, 0);
            uint rawSize = ReadBE32(data, 4);
            uint packedSize = ReadBE32(data, 8);
            if (rawSize == 0 || packedSize == 0) throw new InvalidDataException("rnc: zero raw/packed size.");
            if (magic != 0x524E4301)
            {
                if (magic == 0x524E4302)
                    throw new NotSupportedException("rnc: RNC2 is recognised but not supported (no fixtures to validate against).");
                throw new InvalidDataException("rnc: not an RNC stream (expected \"RNC\\x01\").");
            }
            // This test runs before the packed-size bound check, so it must cope with a packedSize
            // that points past the buffer.
            if (!IsNewFormat(data, packedSize))
                throw new NotSupportedException("rnc: this looks like the old RNC1 format, which is not supported (no fixtures to validate against).");
            if (HeaderSize + packedSize > data.Length) throw new InvalidDataException("rnc: packed size exceeds the stream.");

            ushort wantedCrc = (ushort)((data[12] << 8) | data[13]);
            byte[] rawData = DecodeRnc1New(data, (int)packedSize, (int)rawSize);
            if (Crc16(rawData, 0, rawData.Length) != wantedCrc)
                throw new InvalidDataException("rnc: decoded-data CRC mismatch (corrupt stream or unsupported variant).");
            output.Write(rawData, 0, rawData.Length);
        }

        /// <summary>
        /// Tells the new layout from the old one by heuristics. Any of these makes the stream count
        /// as new: the byte at packedSize + 11 lies outside the buffer, or that byte has its top
        /// bit clear. Otherwise the first packed byte must have its low two bits clear and at least
        /// one of bits 2–6 set, and the CRC-16 of the packed body must equal the big-endian word at
        /// offsets 14–15.
        /// </summary>
        private static bool IsNewFormat(byte[] data, uint packedSize)
        {
            if (data.Length <= HeaderSize) return false;
            long endpos = packedSize + 11L;
            if (endpos >= data.Length) return true;
            byte bitByte = data[HeaderSize];
            if ((data[endpos] & 0x80) == 0) return true;
            if ((bitByte & 3) != 0 || (bitByte & 124) == 0) return false;
            if (data.Length >= HeaderSize + packedSize && Crc16(data, HeaderSize, (int)packedSize) == ((data[14] << 8) | data[15]))
                return true;
            return false;
        }

        private static byte[] DecodeRnc1New(byte[] data, int packedSize, int rawSize)
        {
            // The one-byte overrun allowance lets the final bit-word refill or literal read go one
            // byte past the packed data and receive zero instead of failing.
            var reader = new Rnc1Reader(data, HeaderSize, HeaderSize + packedSize, 1);
            byte[] raw = new byte[rawSize];
            var outStream = new ForwardOutput(raw, 0, rawSize);

            reader.ReadBits(2); // skip the first 2 bits
            while (!outStream.Eof)
            {
                HuffmanDecoder literalCounts = ReadHuffmanTable(reader);
                HuffmanDecoder matchOffsets = ReadHuffmanTable(reader);
                HuffmanDecoder matchLengths = ReadHuffmanTable(reader);
                uint chunkCount = reader.ReadBits(16);
                // A chunk count of N gives N-1 literal-run-plus-match pairs and then one closing
                // literal run. A count of 0 or 1 gives only the closing run.
                for (uint chunk = 1; chunk < chunkCount; chunk++)
                {
                    CopyLiteralRun(literalCounts, reader, outStream);
                    // Adding 1 makes the smallest distance 1, and adding 2 makes the shortest
                    // match 2 bytes.
                    uint matchOffset = Decode(matchOffsets, reader) + 1;
                    uint matchLength = Decode(matchLengths, reader) + 2;
                    outStream.Copy((int)matchOffset, (int)matchLength);
                }
                CopyLiteralRun(literalCounts, reader, outStream);
            }
            return raw;
        }

        private static HuffmanDecoder ReadHuffmanTable(Rnc1Reader reader)
        {
            uint count = reader.ReadBits(5);
            // A null table is only rejected later, in Decode, if a symbol is actually read from
            // it.
            if (count == 0) return null; // empty table — only legal if nothing decodes it
            var lengths = new byte[count];
            // Each code length is 4 bits, so lengths run 0–15, and 0 means the symbol has no code.
            for (uint i = 0; i < count; i++) lengths[i] = (byte)reader.ReadBits(4);
            return BuildOrderlyHuffman(lengths, (int)count);
        }

        /// <summary>
        /// Bit reader that draws bits LSB-first from little-endian 16-bit words. It shares one byte
        /// cursor with ReadByte, which literal runs use directly.
        /// </summary>
        private sealed class Rnc1Reader
        {
            private readonly byte[] _buf;
            private readonly int _end;     // exclusive
            private int _pos;
            private int _overrun;          // "over read" allowance for output completion
            private uint _bitContent;
            private int _bitLength;

            public Rnc1Reader(byte[] buf, int start, int end, int overrunAllowance)
            { _buf = buf; _pos = start; _end = end; _overrun = overrunAllowance; }

            public byte ReadByte()
            {
                if (_pos >= _end)
                {
                    if (_overrun > 0) { _overrun--; return 0; }
                    throw new InvalidDataException("rnc: read past end of packed data.");
                }
                return _buf[_pos++];
            }

            private uint ReadLE16()
            {
                byte lo = ReadByte(), hi = ReadByte();
                return (uint)(lo | (hi << 8));
            }

            public uint ReadBits(uint count)
            {
                if (count > 32) throw new InvalidDataException("rnc: bad bit count.");
                uint value = 0;
                int shift = 0, remaining = (int)count;
                while (remaining != 0)
                {
                    if (_bitLength == 0) { _bitContent = ReadLE16(); _bitLength = 16; }
                    int take = Math.Min(remaining, _bitLength);
                    // Bits taken from a later word land above those taken earlier, so a read
                    // spanning a refill is still LSB-first overall.
                    value |= (_bitContent & ((1u << take) - 1)) << shift;
                    _bitContent >>= take;
                    _bitLength -= take;
                    remaining -= take;
                    shift += take;
                }
                return value;
            }

            public uint ReadBit() => ReadBits(1);
        }

        /// <summary>
        /// Gives codes in order of increasing length, and within a length in symbol order. The code
        /// counter is kept at the widest length and shifted down for each shorter code. Example:
        /// lengths [1,2,2] yield 0, 10, 11 for symbols 0, 1, 2.
        /// </summary>
        private static HuffmanDecoder BuildOrderlyHuffman(byte[] bitLengths, int count)
        {
            int lowBit = 32, highBit = 0;
            for (int i = 0; i < count; i++)
            {
                int len = bitLengths[i];
                if (len == 0) continue;
                if (len > 32) throw new InvalidDataException("rnc: bad Huffman code length.");
                if (len < lowBit) lowBit = len;
                if (len > highBit) highBit = len;
            }
            if (highBit == 0) throw new InvalidDataException("rnc: empty Huffman table.");
            var dec = new HuffmanDecoder(Array.Empty<(int, int, int)>());
            uint code = 0;
            for (int bit = lowBit; bit <= highBit; bit++)
                for (int i = 0; i < count; i++)
                    if (bitLengths[i] == bit)
                    {
                        // Unsigned shift right of the counter by (highBit - bit) gives this code's
                        // value at its own length.
                        dec.Insert(bit, unchecked((int)code >>> (highBit - bit)), i);
                        code += 1u << (highBit - bit);
                    }
            return dec;
        }

        private static uint Decode(HuffmanDecoder dec, Rnc1Reader reader)
        {
            if (dec == null) throw new InvalidDataException("rnc: use of an empty Huffman table.");
            uint v = (uint)dec.Decode(reader.ReadBit);
            // Symbols 0 and 1 are literal values. A symbol v ≥ 2 means a leading 1 bit followed by
            // v-1 extra bits, so symbol 4 decodes to 8–15 depending on 3 more bits.
            if (v >= 2) v = (1u << ((int)v - 1)) | reader.ReadBits(v - 1);
            return v;
        }

        private static void CopyLiteralRun(HuffmanDecoder dec, Rnc1Reader reader, ForwardOutput outStream)
        {
            uint n = Decode(dec, reader);
            for (uint i = 0; i < n; i++) outStream.WriteByte(reader.ReadByte());
        }

        // CRC-16 (bit-reflected polynomial 0xA001).
        internal static ushort Crc16(byte[] data, int offset, int len)
        {
            ushort crc = 0;
            for (int i = 0; i < len; i++)
            {
                // Reflected CRC with initial value 0 and no final XOR. It checks the decoded
                // output against header bytes 12–13, and the packed body against bytes 14–15.
                crc ^= data[offset + i];
                for (int b = 0; b < 8; b++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        private static uint ReadBE32(byte[] b, int o) => ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

        /// <inheritdoc />
        public bool TryDetect(Stream input, out double confidence, out string reason)
        {
            confidence = 0; reason = null;
            Span<byte> hdr = stackalloc byte[4];
            int read = 0;
            // Stops early at end of stream, so inputs shorter than 4 bytes are rejected and not
            // misread.
            while (read < 4) { int b = input.ReadByte(); if (b < 0) break; hdr[read++] = (byte)b; }
            if (read < 4) return false;
            // Both RNC1 and RNC2 magics are reported with the same confidence, even though
            // unpacking rejects RNC2.
            if (hdr[0] == 'R' && hdr[1] == 'N' && hdr[2] == 'C' && (hdr[3] == 1 || hdr[3] == 2))
            { confidence = 0.9; reason = $"\"RNC\\x0{hdr[3]}\" magic"; return true; }
            return false;
        }
    }
}
