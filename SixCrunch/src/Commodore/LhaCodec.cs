/*
 * Reads and writes C64 LHA archives whose entries are either stored (-lh0-) or compressed with
 * LZSS and an adaptive Huffman code (-lh1-). Unpack can skip a self-extractor prefix chosen by one
 * byte. It then runs the Decoder, which walks the headers one after another, checks each header's
 * byte sum and yields one member per entry. The Huffman tree is reset at every entry. Pack writes
 * each input as a stored entry with a CRC-16 and a header sum, and ends the stream with a single
 * zero byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore {
    public sealed class LhaCodec : CodecBase {
        /// <summary>
        /// Symbols 0..255 are literals and 256..313 are match codes. The tree has 2*314-1 nodes.
        /// The fixed header is the 22 bytes that come before the name.
        /// </summary>
        private const int LzssChars = 314, HuffNodes = 627, FixedHeader = 22;
        /// <summary>
        /// Each row is the code-value limit for one more read bit, and the amount subtracted to get
        /// the upper 6 distance bits. GetUpper6 walks these rows in order.
        /// </summary>
        private static readonly (int Limit, int Minus)[] H6 = {
            (1, 0), (5, 1), (18, 6), (48, 24), (120, 72), (256, 192),
        };

        public override CodecDescriptor Descriptor { get; } = new CodecDescriptor {
            Id = "c64lha", DisplayName = "LHA (C64 self-dissolving archive)", Platform = Platform.Commodore,
            PayloadKind = PayloadKind.Archive,
            Description = "C64 self-dissolving LHA (unpack -lh0-/-lh1-, pack -lh0- stored); multi-file.",
            InputExtensions = new[] { "lha", "sfx" }, OutputExtensions = new[] { "prg", "seq", "usr" },
            Capabilities = new CodecCapabilities { CanPack = true, CanUnpack = true, ConsumesMultipleFiles = true },
            License = "own-project",
            SourceProvenance = "decode: ../6disk (cbmdisk CDeArc::FDeLHA); encode: -lh0- stored, format-derived",
            Parameters = new[] {
                new CodecParameter { Name = "sfx", Kind = CodecParameterKind.Flag, AppliesToPack = false, AppliesToUnpack = true,
                    Description = "input is a self-extracting .sfx (strip the C64 loader before the LHA stream)." },
            },
            Signatures = new[] { new DetectionSignature { Offset = 2, Magic = new byte[] { 0x2D, 0x6C, 0x68 }, Description = "\"-lh0-\"/\"-lh1-\" method tag" } },
        };

        public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options) {
            RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
            options ??= CodecOptions.None;
            byte[] d = ReadAll(SingleMemberOf(input).Stream);
            // With the sfx flag set, decoding starts after a self-extractor prefix; otherwise it
            // starts at byte 0.
            int origin = options.GetFlag("sfx", false) ? SfxOrigin(d) : 0;
            // Run is an iterator, so members yielded before a later throw have already been
            // emitted.
            foreach (ArchiveMember mem in new Decoder(d, origin).Run()) ArchiveUtil.Emit(output, mem);
        }

        public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options) {
            RequireCapability(Descriptor.Capabilities.CanPack, "pack");
            if (input?.Members == null || input.Members.Count == 0) throw new ArgumentException("LHA pack needs at least one input file.", nameof(input));
            using var ms = new MemoryStream();
            foreach (CodecMember m in input.Members) {
                (string baseName, CbmFileType type) = ArchiveUtil.SplitNameType(m.Name);
                byte[] data = ReadAll(m.Stream);
                // The base name is cut to 14 characters, so the name field, with its 0 byte and
                // type letter, is at most 16 bytes.
                string shown = baseName.Length > 14 ? baseName.Substring(0, 14) : baseName;   // at most 14 chars before the 0 and type bytes
                var fname = new List<byte>();
                foreach (char c in shown) fname.Add(ArchiveUtil.FromAsciiChar(c));
                fname.Add(0); fname.Add((byte)ArchiveUtil.TypeLetter(type));
                // Example: "HELLO" of type PRG gives a 7-byte name. total is 29, and the header
                // array is 31 bytes because it ends with the CRC.
                int nameLength = fname.Count, total = FixedHeader + nameLength;
                var h = new byte[total + 2];
                h[0] = (byte)total;                          // headerLength != 0 ⇒ not end-of-stream
                h[2] = 0x2D; h[3] = 0x6C; h[4] = 0x68; h[5] = 0x30; h[6] = 0x2D;   // "-lh0-"
                WriteU32(h, 7, data.Length); WriteU32(h, 11, data.Length);         // compressed = uncompressed
                h[20] = 0x00; h[21] = (byte)nameLength;                             // attribute, length
                for (int i = 0; i < nameLength; i++) h[FixedHeader + i] = fname[i];
                ushort crc = Amiga.RncCodec.Crc16(data, 0, data.Length);           // CRC-16 of the data, in the checksum
                h[total] = (byte)crc; h[total + 1] = (byte)(crc >> 8);
                int sum = 0;
                // The byte sum runs from byte 2 through the CRC bytes. This is the range the
                // Decoder also adds up, so the sum byte checks.
                for (int i = 2; i < total + 2; i++) sum += h[i];
                h[1] = (byte)(sum & 0xFF);
                ms.Write(h, 0, h.Length);
                ms.Write(data, 0, data.Length);
            }
            // A zero header length marks the end. The Decoder stops there because the method bytes
            // then fail to match.
            ms.WriteByte(0);                                 // end of stream
            Stream w = output.Create("");
            byte[] bytes = ms.ToArray();
            w.Write(bytes, 0, bytes.Length);
            w.Flush();
        }

        /// <summary>
        /// Writes the low 32 bits of v, least significant byte first.
        /// </summary>
        private static void WriteU32(byte[] buf, int at, long v) {
            buf[at] = (byte)(v & 0xFF); buf[at + 1] = (byte)((v >> 8) & 0xFF);
            buf[at + 2] = (byte)((v >> 16) & 0xFF); buf[at + 3] = (byte)((v >> 24) & 0xFF);
        }

        private static int SfxOrigin(byte[] data) {
            if (data.Length < 3711) throw new InvalidDataException("SFX is too short.");
            // The byte at 0x67 selects one of two fixed prefix lengths; any other value is
            // rejected.
            int offset = data[0x67] switch { 0xC4 => 3711, 0xCE => 3721, _ => throw new InvalidDataException("Unrecognized SFX self-extractor.") };
            if (offset > data.Length) throw new InvalidDataException("SFX self-extractor length is out of range.");
            return offset;
        }

        private sealed class Decoder {
            private readonly byte[] _data;
            private readonly int _origin;
            /// <summary>
            /// Node arrays: _weight counts, _byte is a leaf's symbol, _child is the left child
            /// index (the right child is +1, and -1 marks a leaf), _parent links upward, and
            /// _nodeOf maps a symbol to its leaf.
            /// </summary>
            private readonly int[] _weight = new int[HuffNodes];
            private readonly int[] _byte = new int[HuffNodes];
            private readonly int[] _child = new int[HuffNodes];
            private readonly int[] _parent = new int[HuffNodes];
            private readonly int[] _nodeOf = new int[LzssChars];
            /// <summary>
            /// Bit cursor for NextBit: _pos is the byte, and _bit is the mask, read most
            /// significant bit first.
            /// </summary>
            private int _pos, _bit;

            public Decoder(byte[] data, int origin) { _data = data; _origin = origin; _pos = origin; }

            public IEnumerable<ArchiveMember> Run() {
                int off = _origin;
                long remaining = _data.Length - off;
                int files = 0;
                // Fewer than 26 bytes left cannot hold another entry.
                while (remaining > 25) {
                    // The tree is rebuilt for each entry, so no -lh1- entry depends on the state
                    // left by an earlier one.
                    InitTree();
                    if (off + FixedHeader > _data.Length) break;
                    int headerLen = _data[off];
                    if (_data[off + 2] != 0x2D || _data[off + 3] != 0x6C || _data[off + 4] != 0x68 || _data[off + 6] != 0x2D) break;
                    char method = (char)_data[off + 5];
                    if (method != '0' && method != '1') break;   // -lh0- stored, -lh1- adaptive Huffman LZSS
                    long cbCompressed = ReadU32(off + 7);
                    long cbUncompressed = ReadU32(off + 11);
                    int cbFileName = _data[off + 21];
                    // yield break skips the no-entries check below. A first header whose length
                    // byte disagrees therefore ends with no members and no exception.
                    if (FixedHeader + cbFileName != headerLen) yield break;
                    int sum = 0;
                    for (int i = 2; i < headerLen + 2 && off + i < _data.Length; i++) sum += _data[off + i];
                    if (_data[off + 1] != (sum & 0xFF)) break;
                    int namePos = off + FixedHeader;
                    if (namePos + cbFileName + 2 > _data.Length) break;
                    CbmFileType type = CbmFileType.Prg;
                    // A type letter is used only when it follows a 0 byte in the name; otherwise
                    // the entry is PRG.
                    if (cbFileName >= 2 && _data[namePos + cbFileName - 2] == 0) type = ArchiveUtil.FileTypeFromChar((char)_data[namePos + cbFileName - 1]);
                    var name = new byte[16];
                    for (int i = 0; i < 16; i++) name[i] = ArchiveUtil.ShiftSpace;
                    for (int i = 0; i < 16 && i < cbFileName; i++) {
                        // A 0 byte ends the name, and the rest of the 16-byte buffer stays shifted
                        // spaces.
                        byte b = _data[namePos + i]; if (b == 0) { for (int j = i; j < 16; j++) name[j] = ArchiveUtil.ShiftSpace; break; }
                        name[i] = ArchiveUtil.FromAsciiChar((char)b);
                    }
                    int dataPos = namePos + cbFileName;
                    _pos = dataPos + 2; _bit = 0x80;   // the two CRC bytes are skipped, not checked
                    // Sizes above 2 MiB throw, after any earlier members were already yielded.
                    if (cbUncompressed < 0 || cbUncompressed > 2L * 1024 * 1024) throw new InvalidDataException("Implausible LHA uncompressed size.");
                    var outBuf = new byte[(int)cbUncompressed];
                    bool ok = true;
                    if (method == '0') {
                        // A stored entry shorter than its size field is copied as far as the data
                        // reaches; the rest of outBuf stays zero.
                        int len = (int)Math.Min(cbUncompressed, _data.Length - _pos);
                        Array.Copy(_data, _pos, outBuf, 0, len);
                    } else {
                        ok = DecodeLh1(outBuf);
                    }
                    if (!ok) break;
                    string fileName = ArchiveUtil.NameToString(name);
                    if (fileName.Length == 0) fileName = $"file{files}";
                    yield return new ArchiveMember(fileName, type, outBuf);
                    files++;
                    long consumed = cbCompressed + 2;
                    // The next header follows the name, the two CRC bytes and cbCompressed data
                    // bytes.
                    off = namePos + cbFileName + 2 + (int)cbCompressed;
                    // Stops once this entry reaches the end of the remaining data.
                    if (remaining <= FixedHeader + cbFileName + consumed) break;
                    remaining = _data.Length - off;
                }
                if (files == 0) throw new InvalidDataException("LHA stream contained no entries.");
            }

            // ---- -lh1- decode (LZSS with adaptive Huffman codes) ----
            private bool DecodeLh1(byte[] outBuf) {
                // The output size comes from the header, so decoding stops exactly at cnt rather
                // than at an end code.
                int outPos = 0, cnt = outBuf.Length;
                while (outPos < cnt) {
                    int c = GetHuffChar();
                    // The tree is updated after every symbol, literal or match, so the bit stream
                    // must be decoded in the order it was written.
                    UpdateTree(c);
                    if (c < 256) { outBuf[outPos++] = (byte)c; }
                    else {
                        int u = GetUpper6();
                        if (u < 0) return false;
                        // Each distance has 6 variable-coded high bits and 6 plain low bits.
                        u |= GetHighBits(6);
                        int i = outPos - u - 1;
                        // Match code c copies c-253 bytes, giving lengths 3 to 60. Example: c=256
                        // with u=0 copies 3 bytes starting at the previous byte, repeating it.
                        int j = c - 255 + 2;
                        // A match that would run past the declared size aborts the entry instead
                        // of being cut short.
                        if (outPos + j > cnt) return false;
                        for (int k = 0; k < j; k++) {
                            byte b = i < 0 ? (byte)0x20 : outBuf[i];   // out-of-range copies emit space
                            i++; outBuf[outPos++] = b;
                        }
                    }
                }
                return true;
            }

            private void InitTree() {
                Array.Clear(_weight, 0, _weight.Length); Array.Clear(_byte, 0, _byte.Length);
                Array.Clear(_child, 0, _child.Length); Array.Clear(_parent, 0, _parent.Length);
                int par = LzssChars;
                // Leaves 0..313 get weight 1. par advances after every odd i, so leaves 0 and 1
                // share parent 314, leaves 2 and 3 share 315, and so on.
                for (int i = 0; i < LzssChars; i++) { _byte[i] = i; _weight[i] = 1; _parent[i] = par; _child[i] = -1; _nodeOf[i] = i; par += i % 2; }
                int chl = 0;
                // Internal nodes take child pairs in order, and each weight is the sum of its
                // pair. The root, 626, gets parent 627, which ends UpdateTree's climb.
                for (int i = LzssChars; i < HuffNodes; i++) { _child[i] = chl; _weight[i] = _weight[chl] + _weight[chl + 1]; _parent[i] = par; chl += 2; par += i % 2; }
            }

            private int GetHuffChar() {
                // Starts at the root and takes the left child on a 0 bit and the right child on a
                // 1 bit until it reaches a leaf.
                int cur = HuffNodes - 1;
                while (_child[cur] != -1) cur = _child[cur] + (NextBit() ? 1 : 0);
                return _byte[cur];
            }

            private void UpdateTree(int c) {
                // Climbs from the symbol's leaf. At each node it swaps with the last node of equal
                // weight, raises that weight by one, then moves to its parent. This keeps the
                // weights in nondecreasing index order.
                int cur = _nodeOf[c];
                while (cur < HuffNodes) {
                    int next = cur + 1;
                    while (next < HuffNodes && _weight[cur] == _weight[next]) next++;
                    next--;
                    if (next >= HuffNodes) { _weight[cur]++; break; }   // root: bump and stop
                    if (next != cur) {
                        // Only subtrees and symbols are swapped; the weights are equal, so they
                        // stay in place. The parent links of the moved children and the leaf map
                        // are then fixed.
                        int cc = _child[cur], cn = _child[next];
                        _child[cur] = cn; _child[next] = cc;
                        if (cc != -1) { _parent[cc] = next; _parent[cc + 1] = next; }
                        if (cn != -1) { _parent[cn] = cur; _parent[cn + 1] = cur; }
                        int tb = _byte[cur]; _byte[cur] = _byte[next]; _byte[next] = tb;
                        if (_child[cur] == -1) _nodeOf[_byte[cur]] = cur;
                        if (_child[next] == -1) _nodeOf[_byte[next]] = next;
                    }
                    _weight[next]++;
                    cur = _parent[next];
                }
            }

            private int GetUpper6() {
                // Example: the bits 001 give 1, which is not under 1. One more bit makes 2 or 3,
                // which is under 5, giving 1 or 2, returned shifted left by 6.
                int pos = GetHighBits(3);
                for (int i = 0; i < 6; i++) {
                    if (pos < H6[i].Limit) return (pos - H6[i].Minus) << 6;
                    pos = (pos << 1) | (NextBit() ? 1 : 0);
                }
                return -1;
            }

            /// <summary>
            /// Reads n bits, most significant bit first, into an int.
            /// </summary>
            private int GetHighBits(int n) { int v = 0; while (n-- > 0) { v <<= 1; if (NextBit()) v |= 1; } return v; }

            private bool NextBit() {
                // Past the end of the data every bit reads as 0, so a truncated stream decodes as
                // zeros instead of throwing.
                if (_pos >= _data.Length) return false;
                bool b = (_data[_pos] & _bit) != 0;
                _bit >>= 1;
                if (_bit == 0) { _bit = 0x80; _pos++; }
                return b;
            }

            /// <summary>
            /// Little-endian; the cast to uint keeps a set top bit from making the result negative.
            /// </summary>
            private long ReadU32(int at) => (uint)(_data[at] | (_data[at + 1] << 8) | (_data[at + 2] << 16) | (_data[at + 3] << 24));
        }
    }
}
