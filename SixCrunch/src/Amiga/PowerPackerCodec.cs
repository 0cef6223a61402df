using System;
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Amiga
{
    /// <summary>
    /// PowerPacker PP20 — reverse-order LZSS. Signature "PP20" ("PX20" marks an
    /// encrypted file, which is not supported). The file is <c>"PP20"</c> +
    /// 4-byte offset-length table + packed chunk + a 4-byte footer
    /// <c>[BE24 unpacked-length][1B skip-bits]</c>.
    /// Decode: follows ppdepack.c. The chunk is a sequence of bit-flagged literal
    /// runs and matches; bits are consumed from the chunk read BACKWARDS (after
    /// skipping the padding bits), and output is filled backwards. Encode: a
    /// hash-chain matcher emitting a compatible backward bit stream.
    /// </summary>
    public sealed class PowerPackerCodec : CodecBase, IDetectable
    {
        public override CodecDescriptor Descriptor { get; } = new CodecDescriptor
        {
            Id = "powerpacker",
            DisplayName = "PowerPacker (PP20)",
            Platform = Platform.Amiga,
            PayloadKind = PayloadKind.StreamCompressor,
            Description = "Amiga PowerPacker PP20 data cruncher — reverse-order LZSS. Round-trip; PX20 (encrypted) not supported.",
            InputExtensions = new[] { "pp" },
            OutputExtensions = new[] { "bin" },
            Capabilities = CodecCapabilities.RoundTrip,
            License = "public-domain",
            SourceProvenance = "sources/amigadepacker-master/ppdepack.c (decode); format-derived reverse-LZSS (encode)",
            Signatures = new[] { new DetectionSignature { Offset = 0, Magic = new byte[] { (byte)'P', (byte)'P', (byte)'2', (byte)'0' }, Description = "\"PP20\" magic" } },
        };

        // Offset bit widths for match lengths 2/3/4/(5+).
        private static readonly byte[] OffsetLens = { 9, 10, 11, 11 };
        private const int MaxDistance = 2048;

        protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
        {
            byte[] whole = ReadAll(input);
            // Twelve bytes is the smallest file: signature, 4-byte offset-width table and 4-byte
            // footer around an empty chunk, which decodes to zero bytes.
            if (whole.Length < 12)
                throw new InvalidDataException("PP: stream too short to be a PP20 file.");
            if (whole[0] == 'P' && whole[1] == 'X' && whole[2] == '2' && whole[3] == '0')
                throw new NotSupportedException("PP: PX20 files are encrypted (password / brute-force key) — not supported.");
            if (whole[0] != 'P' || whole[1] != 'P' || whole[2] != '2' || whole[3] != '0')
                throw new InvalidDataException("PP: bad signature (expected \"PP20\").");
            // The packer pads the chunk to whole 32-bit words, so signature, table, chunk and
            // footer always come in 4-byte units.
            if ((whole.Length & 3) != 0)
                throw new InvalidDataException("PP: file length is not a multiple of 4.");

            int srcLeft = whole.Length - 12;
            // Unpacked length is a big-endian 24-bit value in footer bytes -4..-2; the last byte
            // counts the padding bits to discard before decoding.
            int destLen = (whole[whole.Length - 4] << 16) | (whole[whole.Length - 3] << 8) | whole[whole.Length - 2];
            byte skipBits = whole[whole.Length - 1];
            // Decoding uses the widths stored in the file at bytes 4..7, indexed by the 2-bit
            // match code, not the static OffsetLens; the packer writes OffsetLens there.
            byte[] offsetLens = whole; // offset-length table follows the signature
            int offsetLensOff = 4;
            byte[] dest = Decrunch(whole, 8, srcLeft, offsetLens, offsetLensOff, destLen, skipBits);
            output.Write(dest, 0, dest.Length);
        }

        private static byte[] Decrunch(byte[] src, int srcOff, int srcLen, byte[] offLens, int offLensOff,
                                       int destLen, byte skipBits)
        {
            byte[] dest = new byte[destLen];
            int bufSrc = srcOff + srcLen;   // one past the end; decremented while reading bytes
            int outPos = destLen;           // next write index for backward output
            uint bitBuffer = 0;
            int bitsLeft = 0;
            int written = 0;                // bytes output so far (for the "stop when full" test)

            // Bytes are pulled from the chunk end and stacked above the bits still held, so each
            // byte is consumed LSB-first; the first bit consumed becomes the top bit of the result
            // (1,0,1 gives 5).
            uint ReadBits(int count)
            {
                while (bitsLeft < count)
                {
                    if (bufSrc <= srcOff) throw new InvalidDataException("PP: ran out of source bits.");
                    bitBuffer |= (uint)src[--bufSrc] << bitsLeft;
                    bitsLeft += 8;
                }
                uint v = 0;
                bitsLeft -= count;
                while (count-- > 0) { v = (v << 1) | (bitBuffer & 1); bitBuffer >>= 1; }
                return v;
            }
            void ByteOut(byte b)
            {
                if (outPos <= 0) throw new InvalidDataException("PP: output overflow.");
                dest[--outPos] = b;
                written++;
            }

            // The padding comes first in consumption order and must go before the first flag bit.
            ReadBits(skipBits);
            while (written < destLen)
            {
                // Flag 0 means a literal run followed by a match with no second flag; flag 1 means
                // a match alone, so two literal runs are never adjacent.
                uint b = ReadBits(1);
                if (b == 0)
                {   // literal run: length = 1 + sum of 2-bit groups
                    uint litLen = 1;
                    // Groups continue while a group is 3: groups 3,1 give 1+3+1 = 5.
                    do { b = ReadBits(2); litLen += b; } while (b == 3);
                    while (litLen-- > 0) ByteOut((byte)ReadBits(8));
                    // Only a full output lets a literal run end the stream without the match that
                    // otherwise must follow.
                    if (written == destLen) break;
                }
                // The 2-bit code picks both the offset width and a base length of code+2, so codes
                // 0..2 mean lengths 2..4 and code 3 starts at 5.
                b = ReadBits(2);
                int offsetLen = offLens[offLensOff + b];
                uint matchLen = b + 2;
                uint matchOff;
                if (b == 3)
                {   // longer match: a bit may shorten the offset's extra-bit count
                    // A 0 bit selects a 7-bit offset instead of the table width; length grows by
                    // 3-bit groups while a group is 7: groups 7,0 give 12.
                    if (ReadBits(1) == 0) offsetLen = 7;
                    matchOff = ReadBits(offsetLen);
                    do { b = ReadBits(3); matchLen += b; } while (b == 7);
                }
                else
                {
                    matchOff = ReadBits(offsetLen);
                }
                // The source is read before ByteOut decrements outPos, so it lies matchOff+1 bytes
                // above the new byte and must already be written. Later sources move down with
                // outPos, so one check covers them; offsets below the length repeat freshly
                // written bytes.
                if (outPos + (int)matchOff >= destLen)
                    throw new InvalidDataException("PP: match offset overflow.");
                while (matchLen-- > 0)
                    ByteOut(dest[outPos + (int)matchOff]);
            }
            return dest;
        }

        protected override void PackStream(Stream input, Stream output, CodecOptions options)
        {
            byte[] data = ReadAll(input);
            if (data.Length > 0xFFFFFF) throw new NotSupportedException("PP: input exceeds the 24-bit (16 MB) length field.");
            int n = data.Length;

            // Reverse the data so the decoder's backward output order maps onto
            // a forward encoding pass.
            byte[] r = new byte[n];
            // The decoder fills output from the end, so r[0] is the first byte it produces and
            // matching can run forward over r.
            for (int i = 0; i < n; i++) r[i] = data[n - 1 - i];

            // Bit values are collected in the order the decoder consumes them and
            // packed into the chunk at the end.
            var bits = new List<byte>(n * 2 + 16);   // bit values, in decoder-consumption order

            void PutBit(int b) { bits.Add((byte)(b & 1)); }
            // Written MSB-first because ReadBits puts the first consumed bit highest.
            void PutBits(int value, int count)
            {
                for (int i = count - 1; i >= 0; i--) bits.Add((byte)((value >> i) & 1));
            }

            // ---- literal-run encoding helpers ----
            void PutRunLen(int len)   // slices of 3; each slice adds 2 bits; decoder stops when a slice != 3
            {
                // Length 5 gives rem 4: groups 3 then 1. A final group below 3, even 0, is always
                // written so the decoder stops.
                int rem = len - 1;
                while (rem >= 3) { PutBits(3, 2); rem -= 3; }
                PutBits(rem, 2);
            }
            void EmitLiteralRun(List<byte> run)
            {
                PutBit(0);
                PutRunLen(run.Count);
                foreach (byte b in run) PutBits(b, 8);
            }
            void EmitMatch(int distance, int length)
            {
                // The decoder adds one back to the stored offset, so distance 1 is stored as 0.
                uint distExtra = (uint)(distance - 1);
                if (length <= 4)
                {
                    int t = length - 2;                 // 0, 1, or 2
                    PutBits(t, 2);
                    PutBits((int)distExtra, OffsetLens[t]);
                }
                else
                {
                    PutBits(3, 2);                       // index 3 → may need the +length slice
                    // Distances up to 128 take the 7-bit form behind a 0 selector bit.
                    if (distExtra < 128) { PutBit(0); PutBits((int)distExtra, 7); }
                    else { PutBit(1); PutBits((int)distExtra, OffsetLens[3]); }
                    // A remainder of exactly 7 writes 7 then 0, since a 7 group tells the decoder
                    // to read on.
                    int rem = length - 5;
                    while (rem >= 7) { PutBits(7, 3); rem -= 7; }
                    PutBits(rem, 3);
                }
            }

            // ---- matching over the reversed buffer ----
            var head = new int[65536];
            var prev = new int[n];
            for (int i = 0; i < head.Length; i++) head[i] = -1;
            // The key is the two bytes themselves, so every chained candidate matches at least two
            // bytes; callers need p+1 < n.
            int Hash(int p) => (r[p] << 8) | r[p + 1];
            void Register(int p)
            {
                if (p + 1 < n)
                {
                    int h = Hash(p);
                    prev[p] = head[h];
                    head[h] = p;
                }
            }

            var run = new List<byte>();
            int pos = 0;
            while (pos < n)
            {
                int bestLen = 0, bestDist = 0;
                if (pos + 1 < n)
                {
                    int h = Hash(pos);
                    int cand = head[h];
                    int walked = 0;
                    int maxLen = n - pos;
                    // Caps the chain walk at 256 candidates per position to bound packing time.
                    while (cand >= 0 && walked < 256)
                    {
                        int dist = pos - cand;
                        if (dist > MaxDistance) break;   // chain is position-ordered → all older ones are too far
                        // A candidate may overlap pos, which the decoder's overlapping copy
                        // reproduces.
                        int l = 0;
                        while (l < maxLen && r[cand + l] == r[pos + l]) l++;
                        // Only keep candidates the decoder can encode.
                        if (l >= 2 && IsEncodable(l, dist) && l > bestLen)
                        { bestLen = l; bestDist = dist; if (l >= maxLen) break; }
                        cand = prev[cand];
                        walked++;
                    }
                }

                // Trim the last byte off a match that would end exactly at the end.
                if (bestLen >= 2 && pos + bestLen == n) bestLen--;

                // Trimming can move a length-4 match into the length-3 class with its 10-bit
                // offset, so encodability is checked again; a failing or too-short match falls
                // back to a literal. The trim also makes the stream always end with a literal run.
                if (bestLen >= 2 && IsEncodable(bestLen, bestDist))
                {
                    // After a run the decoder reads the match without a flag, so the 1 flag is
                    // written only when no run is pending.
                    if (run.Count > 0) { EmitLiteralRun(run); run.Clear(); }
                    else PutBit(1);                       // empty-run marker
                    EmitMatch(bestDist, bestLen);
                    // Every covered position is chained so later matches can start inside this
                    // one.
                    for (int k = 0; k < bestLen; k++) Register(pos + k);
                    pos += bestLen;
                }
                else
                {
                    run.Add(r[pos]);
                    Register(pos);
                    pos++;
                }
            }
            // The trailing run has no match after it; the decoder stops because the output is
            // full.
            if (run.Count > 0) EmitLiteralRun(run);

            // ---- assemble the chunk: pad to a multiple of 32 bits; the padding is
            //      consumed first by the decoder (skip bits). The decoder reads the
            //      chunk bytes backwards, LSB first, so chunk bit k (counted MSB-first,
            //      forward) holds consumption index totalBits-1-k.
            int bitCount = bits.Count;
            // 70 bits give skip 26 and a 12-byte chunk; empty input gives an empty chunk and a
            // 12-byte file.
            int skip = (32 - (bitCount % 32)) % 32;
            int totalBits = skip + bitCount;
            byte[] chunk = new byte[totalBits / 8];
            for (int k = 0; k < totalBits; k++)
            {
                int srcBit = totalBits - 1 - k;      // consumption index of this chunk bit
                int v;
                if (srcBit >= skip) v = bits[srcBit - skip];
                else v = 0;                                    // padding
                if (v != 0) chunk[k >> 3] |= (byte)(0x80 >> (k & 7));
            }

            var o = new MemoryStream();
            o.WriteByte((byte)'P'); o.WriteByte((byte)'P'); o.WriteByte((byte)'2'); o.WriteByte((byte)'0');
            o.Write(OffsetLens, 0, 4);
            o.Write(chunk, 0, chunk.Length);
            o.WriteByte((byte)((n >> 16) & 0xFF));
            o.WriteByte((byte)((n >> 8) & 0xFF));
            o.WriteByte((byte)(n & 0xFF));
            o.WriteByte((byte)skip);
            output.Write(o.ToArray(), 0, (int)o.Length);
        }

        /// <summary>A match is encodable only if its distance-1 fits the offset
        /// width of its length category.</summary>
        private static bool IsEncodable(int length, int distance)
        {
            int distExtra = distance - 1;
            if (length <= 4)
                return distExtra < (1 << OffsetLens[length - 2]);
            return distExtra < (1 << OffsetLens[3]);
        }

        /// <inheritdoc />
        public bool TryDetect(Stream input, out double confidence, out string reason)
        {
            confidence = 0; reason = null;
            int b0 = input.ReadByte(), b1 = input.ReadByte(),
                b2 = input.ReadByte(), b3 = input.ReadByte();
            if (b0 == 'P' && b1 == 'P' && b2 == '2' && b3 == '0')
            { confidence = 0.90; reason = "\"PP20\" magic"; return true; }
            // PX20 is still recognised, although unpacking throws NotSupportedException.
            if (b0 == 'P' && b1 == 'X' && b2 == '2' && b3 == '0')
            { confidence = 0.85; reason = "\"PX20\" magic (encrypted — decode unsupported)"; return true; }
            return false;
        }
    }
}
