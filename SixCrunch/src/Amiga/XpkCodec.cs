/*
 * Decodes XPK-packed data. UnpackStream reads the whole input, checks the header, and picks a
 * chunk decoder from a table keyed by the big-endian sub-format tag. It then walks the chunk
 * headers once to check that their unpacked sizes add up to the declared length, allocates the
 * output, and walks them again. On that second walk stored chunks are copied and compressed chunks
 * go to the decoder. DecodeSqsh is the only registered decoder; it rebuilds bytes from an
 * MSB-first bit stream as runs of delta-coded literals and back-reference copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SixCrunch.Amiga
{
    /// <summary>
    /// XPK — Amiga packed-chunk container (decode-only). Reads the chunk stream and
    /// dispatches each compressed chunk to a per-sub-format routine. Only `SQSH` is
    /// implemented; other sub-formats throw <see cref="NotSupportedException"/>.
    /// </summary>
    public sealed class XpkCodec : CodecBase, IDetectable
    {
        /// <summary>
        /// Marks the codec decode-only and advertises the same offset-0 magic that TryDetect
        /// checks.
        /// </summary>
        public override CodecDescriptor Descriptor { get; } = new()
        {
            Id = "xpk", DisplayName = "XPK (SQSH)", Platform = Platform.Amiga,
            PayloadKind = PayloadKind.StreamCompressor,
            Description = "Amiga XPK container; decode-only. Implemented sub-format: SQSH.",
            InputExtensions = ["xpk"], OutputExtensions = ["bin"],
            Capabilities = CodecCapabilities.DecodeOnly,
            License = "BSD-2",
            SourceProvenance = "sources/ancient-master/src/XPKMain.cpp + SQSHDecompressor.cpp",
            Signatures = [new() { Offset = 0, Magic = [(byte)'X',(byte)'P',(byte)'K',(byte)'F'], Description = "\"XPKF\" magic" }],
        };

        // Sub-format dispatch table: the 4-byte ASCII name → decode routine.
        private static readonly Dictionary<uint, Action<byte[], int, int, byte[], int, int>> SubFormats = new()
        {
            [FourCc("SQSH")] = DecodeSqsh,
        };

        protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
        {
            // The whole input is buffered because every chunk position below is an absolute index
            // into src.
            byte[] src = ReadAll(input);
            if (src.Length < 44) throw new InvalidDataException("XPK: stream too short.");
            if (src[0] != 'X' || src[1] != 'P' || src[2] != 'K' || src[3] != 'F') throw new InvalidDataException("XPK: bad magic (expected \"XPKF\").");
            // The packed size counts only the bytes after the first eight, so every end bound
            // below is totalPacked + 8.
            long totalPacked = BE32(src, 4);
            uint type = (uint)BE32(src, 8);
            long decLength = BE32(src, 12);
            if (decLength == 0 || totalPacked == 0) throw new InvalidDataException("XPK: zero size field.");
            if (totalPacked + 8 > src.Length) throw new InvalidDataException("XPK: packed size exceeds the stream.");
            byte flags = src[32];
            bool longHdr = (flags & 0x01) != 0;        // long chunk headers
            bool password = (flags & 0x02) != 0;       // password-protected
            // The base header is 36 bytes; flag 0x04 adds a 16-bit length at offset 36 plus its
            // own two bytes, so a stored value of 10 puts the first chunk at 48.
            int chunkStart = (flags & 0x04) != 0       // optional extra header field
                ? 38 + BE16(src, 36) : 36;
            if (password) throw new NotSupportedException("XPK: password-protected files are not supported.");

            // Look up the sub-format used to decode this file's chunks.
            if (!SubFormats.TryGetValue(type, out var dec))
                throw new NotSupportedException($"XPK: sub-format '{FourCcName(type)}' is not implemented (only SQSH is).");

            // A long header is 12 bytes with 32-bit sizes at +4 and +8; a short one is 8 bytes
            // with 16-bit sizes at +4 and +6.
            int hdr = longHdr ? 12 : 8;
            long maxEnd = totalPacked + 8;
            // Rejecting this before the first pass keeps the later allocation within the array
            // limit.
            if (decLength > Array.MaxLength) throw new InvalidDataException("XPK: decompressed size too large.");

            // Sum the sizes the chunk headers declare before allocating the output buffer.
            long declared = 0;
            // The first pass only sums sizes; it stops at maxEnd or at the first chunk whose type
            // is neither 0 nor 1, such as the end marker 15.
            for (int p = chunkStart; p < maxEnd; )
            {
                if (p + hdr > src.Length) throw new InvalidDataException("XPK: chunk header past end.");
                int t = src[p + 0];
                if (t != 0 && t != 1) break;
                int ps = longHdr ? (int)BE32(src, p + 4) : BE16(src, p + 4);
                int us = longHdr ? (int)BE32(src, p + 8) : BE16(src, p + 6);
                // A 32-bit size with its top bit set becomes negative after the int cast and is
                // rejected here.
                if (ps < 0 || ps > maxEnd) throw new InvalidDataException("XPK: chunk packed size out of range.");
                // The running total is checked at every chunk, so it fails as soon as it passes
                // decLength.
                if (us < 0 || (declared += us) > decLength) throw new InvalidDataException("XPK: decompressed size mismatch.");
                // Packed data is padded to four bytes, so a short-header chunk with 5 packed bytes
                // advances p by 8 + 8 = 16.
                p += hdr + ((ps + 3) & ~3);
            }
            // An exact match means the buffer below is exactly the size the chunks declare.
            if (declared != decLength) throw new InvalidDataException("XPK: decompressed size mismatch.");

            var dest = new byte[decLength];

            // Walk the chunk stream.
            int destIdx = 0, pos = 0;
            bool done = false;
            bool first = true;
            // The second pass moves pos past the previous chunk at the top of each later
            // iteration, so after an end marker done is set without advancing.
            while (pos < maxEnd && !done)
            {
                if (first) { pos = chunkStart; first = false; }
                else
                {
                    int ps = longHdr ? (int)BE32(src, pos + 4) : BE16(src, pos + 4);
                    ps = (ps + 3) & ~3;                // chunks are 4-byte aligned
                    pos += hdr + ps;
                    if (pos >= maxEnd) break;      // the chunks fill the packed size without an end marker
                }
                if (pos + hdr > src.Length) throw new InvalidDataException("XPK: chunk header past end.");
                int packedSize = longHdr ? (int)BE32(src, pos + 4) : BE16(src, pos + 4);
                int unpackedSize = longHdr ? (int)BE32(src, pos + 8) : BE16(src, pos + 6);
                int chunkType = src[pos + 0];
                int dataStart = pos + hdr;
                switch (chunkType)
                {
                    case 0:                            // stored chunk: raw copy
                        // A stored chunk is a raw copy, so its packed and unpacked sizes must
                        // agree.
                        if (unpackedSize != packedSize) throw new InvalidDataException("XPK: stored chunk size mismatch.");
                        if (destIdx + unpackedSize > dest.Length || dataStart + packedSize > src.Length) throw new InvalidDataException("XPK: stored chunk out of range.");
                        Array.Copy(src, dataStart, dest, destIdx, unpackedSize);
                        destIdx += unpackedSize;
                        break;
                    case 1:                            // compressed chunk
                        if (destIdx + unpackedSize > dest.Length || dataStart + packedSize > src.Length) throw new InvalidDataException("XPK: compressed chunk out of range.");
                        // A compressed chunk that declares zero output bytes is skipped without
                        // calling the decoder.
                        if (unpackedSize != 0) dec(src, dataStart, packedSize, dest, destIdx, unpackedSize);
                        destIdx += unpackedSize;
                        break;
                    case 15:                           // end marker
                        done = true;
                        break;
                    default:
                        throw new InvalidDataException($"XPK: unknown chunk type {chunkType}.");
                }
            }
            // This catches an end marker that arrives before all the declared bytes have been
            // written.
            if (destIdx != decLength) throw new InvalidDataException("XPK: decompressed size mismatch.");
            output.Write(dest, 0, dest.Length);
        }

        // ---- SQSH sub-format ---------------------------------------------------------------

        /// <summary>
        /// Decodes one SQSH-compressed chunk into <paramref name="dest"/>. The chunk starts
        /// with a 16-bit big-endian raw size followed by the bit stream.
        /// </summary>
        private static void DecodeSqsh(byte[] chunk, int chunkStart, int chunkLen, byte[] dest, int destStart, int rawSize)
        {
            if (chunkLen < 3) throw new InvalidDataException("SQSH: chunk too short.");
            // The first two bytes of the chunk hold the raw size big-endian, so a chunk whose raw
            // size needs more than 16 bits fails here.
            if (((chunk[chunkStart] << 8) | chunk[chunkStart + 1]) != rawSize) throw new InvalidDataException("SQSH: raw-size mismatch.");

            // The bit stream starts after the two size bytes and is bounded by the chunk's end.
            var inp = new ForwardInput(chunk, chunkStart + 2, chunkStart + chunkLen);
            var reader = new MsbBitReader(inp);
            var outp = new ForwardOutput(dest, destStart, destStart + rawSize);

            var mods    = new HuffmanDecoder([(1, 1, 0), (2, 0, 1), (3, 2, 2), (4, 6, 3), (4, 7, 4)]);
            var repdists= new HuffmanDecoder([(1, 0, 0), (2, 2, 1), (3, 6, 2), (4, 14, 3), (4, 15, 4)]);
            var dists   = new HuffmanDecoder([(1, 1, 1), (2, 0, 0), (2, 1, 2)]);

            // The first output byte is stored raw and seeds the delta chain for literals.
            byte last = inp.ReadByte();
            outp.WriteByte(last);

            // repindex counts literal runs, capped at 31 and lowered by longer copies; at 8 or
            // above the mode comes from the mods table. accum2 decays each step, and prevBits
            // holds the width of the last literal run.
            uint repindex = 0, accum2 = 0, prevBits = 0;
            // Bit-length table indexed by (previous bit length - 2) and (mode - 1).
            var bitLengthTable = new int[][]
            {
                new[] { 2, 3, 4, 5, 6, 7, 8, 0 }, new[] { 3, 2, 4, 5, 6, 7, 8, 0 },
                new[] { 4, 3, 5, 2, 6, 7, 8, 0 }, new[] { 5, 4, 6, 2, 3, 7, 8, 0 },
                new[] { 6, 5, 7, 2, 3, 4, 8, 0 }, new[] { 7, 6, 8, 2, 3, 4, 5, 0 },
                new[] { 8, 7, 6, 2, 3, 4, 5, 0 },
            };
            var count1 = new VlcDecoder([1, 1, 1, 3, 5]);
            var count2 = new VlcDecoder([8, 12, 14]);

            int bits = 0;
            uint count = 0;

            // This sign-extends an n-bit value: with n = 3, a raw 6 (binary 110) has its top bit
            // set and becomes 6 | -8 = -2.
            int ReadSignedBits(int n)
            {
                int v = (int)reader.ReadBits(n);
                if (n > 0 && (v & (1 << (n - 1))) != 0) v |= -1 << n;
                return v;
            }

            // At 8-bit width the run is one literal while accum2 is below 20, otherwise two with
            // accum2 raised by 8; any other width gives five literals.
            void HandleCondCase()
            {
                if (bits == 8)
                {
                    if (accum2 < 20) count = 1; else { count = 2; accum2 += 8; }
                }
                else
                {
                    count = 5;
                    accum2 += 8;
                }
            }

            // The row comes from the previous width and the column from the chosen index: prevBits
            // 4 with newBits 3 reads row 2, column 2, which is 5 bits.
            void HandleTable(int newBits)
            {
                if (prevBits < 2 || newBits == 0) throw new InvalidDataException("SQSH: bad table index.");
                bits = bitLengthTable[(int)prevBits - 2][newBits - 1];
                if (bits == 0) throw new InvalidDataException("SQSH: zero bit length.");
                HandleCondCase();
            }

            while (!outp.Eof)
            {
                bits = 0; count = 0;
                bool newmode = false;
                // Below eight, one bit picks between a copy and a single 8-bit literal.
                if (repindex >= 8)
                {
                    // coding flag from `mods`
                    switch (mods.Decode(reader.ReadBit))
                    {
                        case 0:    // reuse the previous bit length
                            if (prevBits == 8) { bits = 8; HandleCondCase(); break; }
                            bits = (int)prevBits; count = 5; accum2 += 8; break;
                        case 1:    // copy match
                            newmode = true; break;
                        case 2:
                            HandleTable(2); break;
                        case 3:
                            HandleTable(3); break;
                        case 4:
                            HandleTable((int)reader.ReadBits(2) + 4); break;
                        default:
                            throw new InvalidDataException("SQSH: bad mod symbol.");
                    }
                }
                else
                {
                    if (reader.ReadBit() != 0) newmode = true;     // copy match
                    else { count = 1; bits = 8; }
                }

                if (newmode)
                {
                    // The copy length is at least 2 and the offset computed below is at least 1.
                    count = count1.Decode(reader.ReadBits,
                                          repdists.Decode(reader.ReadBit)) + 2;
                    // A length-3 copy lowers repindex by one and a longer copy by two, never below
                    // zero; with length 4 and repindex 5 it becomes 3.
                    if (count >= 3) { if (repindex > 0) repindex--; }
                    if (count > 3 && repindex > 0) repindex--;
                    uint offset = count2.Decode(reader.ReadBits,
                                          dists.Decode(reader.ReadBit)) + 1;
                    // The length is clamped to the bytes still unwritten, so the final copy cannot
                    // run past rawSize.
                    count = Math.Min(count, (uint)(rawSize - outp.Offset));
                    last = outp.Copy((int)offset, (int)count);      // last = lastbyte after copy
                }
                else
                {
                    count = Math.Min(count, (uint)(rawSize - outp.Offset));
                    for (uint i = 0; i < count; i++)
                    {
                        // Each literal is the previous byte minus a signed delta: last 0x10 with
                        // delta -2 gives 0x12.
                        last = (byte)(last - ReadSignedBits(bits));
                        outp.WriteByte(last);
                    }
                    if (repindex != 31) repindex++;
                    prevBits = (uint)bits;
                }
                // accum2 loses an eighth of itself each iteration, so 40 becomes 35.
                accum2 -= accum2 >> 3;
            }
        }

        // ---- helpers -----------------------------------------------------------------------

        private static uint FourCc(string s) => ((uint)s[0] << 24) | ((uint)s[1] << 16) | ((uint)s[2] << 8) | s[3];

        private static string FourCcName(uint v)
        {
            // Bytes outside printable ASCII appear as '?' in the error message.
            char C(int sh) { int c = (int)((v >> sh) & 0xFF); return c >= 32 && c < 127 ? (char)c : '?'; }
            return $"{C(24)}{C(16)}{C(8)}{C(0)}";
        }

        private static int BE16(byte[] b, int o) => (b[o] << 8) | b[o + 1];
        private static long BE32(byte[] b, int o) => ((long)b[o] << 24) | ((long)b[o + 1] << 16) | ((long)b[o + 2] << 8) | b[o + 3];

        public bool TryDetect(Stream input, out double confidence, out string? reason)
        {
            confidence = 0; reason = null;
            // Four bytes are consumed from the current position and not rewound; ReadByte returns
            // -1 at the end of the stream, so a short stream fails the match.
            int a = input.ReadByte(), b = input.ReadByte(), c = input.ReadByte(), d = input.ReadByte();
            if (a == 'X' && b == 'P' && c == 'K' && d == 'F') { confidence = 0.9; reason = "\"XPKF\" magic"; return true; }
            return false;
        }
    }
}
