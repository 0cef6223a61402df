using System;
using System.IO;

namespace SixCrunch.Amiga
{
    /// <summary>
    /// MMCMP (ziRCONia) — the music-module packer; decode-only. Layout (all little-endian):
    /// <list type="bullet">
    ///   <item>File header: "ziRCONia", header size (≥ 14) at 8, version at 10, block count at 12,
    ///   unpacked length at 14, block-table offset at 18.</item>
    ///   <item>Block table: one absolute file offset per block.</item>
    ///   <item>Block: unpacked size, packed size (counted from the data start, translation table
    ///   included), XOR check, sub-block count, flags, translation-table length, start bit width;
    ///   then the sub-blocks (output offset, length) and the data.</item>
    ///   <item>Flags: 1 compressed, 2 delta, 4 16-bit samples, 0x200 16-bit values taken as they
    ///   are (otherwise the sign bit is flipped). A block's data fills its sub-blocks in order.</item>
    /// </list>
    /// Compressed data is an LSB-first bit stream of (width + 1)-bit codes: a code below the
    /// width's command threshold is a value; at or above it, the code (plus a few fetched bits)
    /// names a new width, and naming the current width escapes to the top values or ends the block.
    /// 8-bit values index the translation table; 16-bit values are zig-zag signed.
    /// </summary>
    public sealed class MmcmpCodec : CodecBase, IDetectable
    {
        public override CodecDescriptor Descriptor { get; } = new()
        {
            Id = "mmcmp", DisplayName = "MMCMP (ziRCONia module packer)", Platform = Platform.Amiga,
            PayloadKind = PayloadKind.StreamCompressor,
            Description = "MMCMP-packed music module (ziRCONia); decode-only, stored and 8/16-bit delta/bit-width compressed blocks.",
            InputExtensions = ["mod", "s3m", "xm", "it", "mmcmp"], OutputExtensions = ["mod"],
            Capabilities = CodecCapabilities.DecodeOnly,
            License = "own-project",
            SourceProvenance = "format-derived: MMCMP header/block/sub-block layout and the 8/16-bit width-switching code",
            Signatures = [new() { Offset = 0, Magic = "ziRCONia"u8.ToArray(), Description = "\"ziRCONia\" magic" }],
        };

        private const int FlagComp = 0x0001, FlagDelta = 0x0002, Flag16 = 0x0004, FlagAbs16 = 0x0200;

        // Command threshold per width (code width = index + 1) and the bits fetched after it.
        private static readonly uint[] Cmd8 = [0x01, 0x03, 0x07, 0x0F, 0x1E, 0x3C, 0x78, 0xF8];
        private static readonly int[] Fetch8 = [3, 3, 3, 3, 2, 1, 0, 0];
        private static readonly uint[] Cmd16 =
        [
            0x0001, 0x0003, 0x0007, 0x000F, 0x001E, 0x003C, 0x0078, 0x00F0,
            0x01F0, 0x03F0, 0x07F0, 0x0FF0, 0x1FF0, 0x3FF0, 0x7FF0, 0xFFF0,
        ];
        private static readonly int[] Fetch16 = [4, 4, 4, 4, 3, 2, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0];

        protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
        {
            byte[] src = ReadAll(input);
            if (!HasMagic(src) || src.Length < 24) throw new InvalidDataException("MMCMP: bad magic (expected \"ziRCONia\").");
            if (U16(src, 8) < 14) throw new InvalidDataException("MMCMP: header too short.");
            int blocks = U16(src, 12);
            long fileSize = U32(src, 14);
            long table = U32(src, 18);
            if (blocks == 0 || fileSize == 0 || fileSize > Array.MaxLength) throw new InvalidDataException("MMCMP: bad block count or length.");
            if (table + 4L * blocks > src.Length) throw new InvalidDataException("MMCMP: block table past end.");
            var dest = new byte[fileSize];

            for (int b = 0; b < blocks; b++)
            {
                long blk = U32(src, (int)table + 4 * b);
                if (blk + 20 > src.Length) throw new InvalidDataException("MMCMP: block header past end.");
                int at = (int)blk;
                long packed = U32(src, at + 4);
                int subs = U16(src, at + 12), flags = U16(src, at + 14), tt = U16(src, at + 16), width = U16(src, at + 18);
                long data = blk + 20 + 8L * subs;
                if (data > src.Length) throw new InvalidDataException("MMCMP: sub-block table past end.");
                var pos = new long[subs];
                var len = new long[subs];
                for (int s = 0; s < subs; s++)
                {
                    pos[s] = U32(src, at + 20 + 8 * s);
                    len[s] = U32(src, at + 24 + 8 * s);
                    if (pos[s] + len[s] > fileSize) throw new InvalidDataException("MMCMP: sub-block outside the unpacked file.");
                }

                if ((flags & FlagComp) == 0)
                {
                    // Stored: the sub-blocks' bytes follow one another.
                    long p = data;
                    for (int s = 0; s < subs; s++)
                    {
                        if (p + len[s] > src.Length) throw new InvalidDataException("MMCMP: stored data past end.");
                        Array.Copy(src, p, dest, pos[s], len[s]);
                        p += len[s];
                    }
                    continue;
                }

                bool wide = (flags & Flag16) != 0;
                if (width >= (wide ? 16 : 8)) throw new InvalidDataException("MMCMP: bad start bit width.");
                if (data + tt > src.Length || data + packed > src.Length || tt > packed)
                    throw new InvalidDataException("MMCMP: compressed data past end.");
                var bits = new BitStream(src, (int)(data + tt), (int)(data + packed));
                uint old = 0;
                int sub = 0;
                long o = 0;                                  // offset within the current sub-block
                while (sub < subs)
                {
                    if (o >= len[sub]) { sub++; o = 0; continue; }
                    uint[] cmd = wide ? Cmd16 : Cmd8;
                    int[] fetch = wide ? Fetch16 : Fetch8;
                    uint code = bits.Read(width + 1);
                    uint value;
                    if (code < cmd[width]) value = code;
                    else
                    {
                        int f = fetch[width];
                        int next = (int)(((code - cmd[width]) << f) | bits.Read(f));
                        if (next != width) { width = next & (wide ? 0x0F : 0x07); continue; }
                        // The current width named again: an escape to the top values, or the end.
                        int topBits = wide ? 4 : 3;
                        uint d = bits.Read(topBits);
                        uint top = (1u << topBits) - 1;
                        if (d == top && bits.Read(1) != 0) break;           // end of block
                        value = (wide ? 0xFFF0u : 0xF8u) + d;
                    }

                    if (wide)
                    {
                        // Zig-zag: even codes are +v/2, odd ones -(v+1)/2.
                        uint v = (value & 1) != 0 ? (uint)-(int)((value + 1) >> 1) : value >> 1;
                        if ((flags & FlagDelta) != 0) { v += old; old = v; }
                        else if ((flags & FlagAbs16) == 0) v ^= 0x8000;
                        if (o + 1 >= len[sub]) throw new InvalidDataException("MMCMP: odd 16-bit sub-block length.");
                        dest[pos[sub] + o] = (byte)v;
                        dest[pos[sub] + o + 1] = (byte)(v >> 8);
                        o += 2;
                    }
                    else
                    {
                        if (value >= tt) throw new InvalidDataException("MMCMP: value outside the translation table.");
                        uint v = src[data + value];
                        if ((flags & FlagDelta) != 0) { v += old; old = v; }
                        dest[pos[sub] + o] = (byte)v;
                        o++;
                    }
                }
            }
            output.Write(dest, 0, dest.Length);
        }

        /// <inheritdoc />
        public bool TryDetect(Stream input, out double confidence, out string? reason)
        {
            confidence = 0; reason = null;
            var head = new byte[24];
            int got = 0, r;
            while (got < head.Length && (r = input.Read(head, got, head.Length - got)) > 0) got += r;
            if (got < 24 || !HasMagic(head)) return false;
            confidence = 0.97;
            reason = $"\"ziRCONia\" magic, {U16(head, 12)} block(s), {U32(head, 14)} bytes unpacked";
            return true;
        }

        private static bool HasMagic(byte[] d) => d.Length >= 8 && d.AsSpan(0, 8).SequenceEqual("ziRCONia"u8);

        private static int U16(byte[] d, int at) => d[at] | (d[at + 1] << 8);

        private static long U32(byte[] d, int at) => (uint)(d[at] | (d[at + 1] << 8) | (d[at + 2] << 16) | (d[at + 3] << 24));

        /// <summary>LSB-first bit reader; past the end it reads zeros.</summary>
        private sealed class BitStream(byte[] src, int pos, int end)
        {
            private ulong _buf;
            private int _count;

            public uint Read(int n)
            {
                if (n == 0) return 0;
                while (_count < n)
                {
                    _buf |= (ulong)(pos < end ? src[pos++] : 0) << _count;
                    _count += 8;
                }
                uint v = (uint)(_buf & ((1UL << n) - 1));
                _buf >>= n;
                _count -= n;
                return v;
            }
        }
    }
}
