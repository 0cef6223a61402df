/*
 * Converts between a set of named files and a 35-track 1541 disk image held in one byte array.
 * Pack splits each member name into a base name and a file type. The private D64Image builder then
 * formats a blank image and, for each file, takes a directory slot, allocates a block chain
 * through the BAM bitmap and writes the data. Unpack walks the directory chain from track 18 and
 * each file's block chain, stopping if either chain loops, and emits each used slot as a file with
 * a type suffix. TryDetect judges a stream by its length and the first BAM bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore {
    public sealed class D64Codec : CodecBase, IDetectable {
        private const string DefaultTitle = "CBMCONVERT   2.0";
        private const string DefaultId = "98";
        /// <summary>
        /// Track whose sector 0 holds the BAM and directory link, and whose sector 1 starts the
        /// directory chain; reading, writing and detection all locate structures from it.
        /// </summary>
        private const int DirTrack = 18;

        public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options) {
            RequireCapability(Descriptor.Capabilities.CanPack, "pack");
            // A null input, a null member list or an empty member list is rejected before any
            // image is built.
            if (input?.Members == null || input.Members.Count == 0) throw new ArgumentException("D64 pack needs at least one input file.", nameof(input));
            options ??= CodecOptions.None;
            // Only the first 16 title bytes and the first two id characters end up in the image
            // (see Format).
            string title = options.Get("title") ?? DefaultTitle;
            string id = options.Get("id") ?? DefaultId;

            var image = new D64Image(title, id);
            foreach (CodecMember m in input.Members) {
                (string baseName, CbmFileType type) = ArchiveUtil.SplitNameType(m.Name);
                // This throws partway through the loop, so files before the REL member are already
                // in the in-memory image, but nothing is written to the output.
                if (type == CbmFileType.Rel) throw new NotSupportedException(
                    $"D64 pack cannot write REL files (no side-sector writer): '{m.Name}'.");
                image.WriteFile(ArchiveUtil.EncodeName16(baseName), type, ReadAll(m.Stream));
            }
            byte[] data = image.ToArray();
            // The whole image goes out as one stream with an empty name.
            Stream w = output.Create("");
            w.Write(data, 0, data.Length);
            w.Flush();
        }

        public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options) {
            RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
            // NormalizeImage runs before any directory read, so every offset used below is inside
            // a standard-sized buffer.
            byte[] d64 = NormalizeImage(ReadAll(SingleMemberOf(input).Stream));
            foreach ((string fileName, byte[] data) in ReadDirectory(d64)) {
                Stream w = output.Create(fileName);
                w.Write(data, 0, data.Length);
                w.Flush();
            }
        }

        private static byte[] NormalizeImage(byte[] data) {
            // An image that is exactly the standard size is used as is, without copying.
            if (data.Length == D64Geometry.StandardSize) return data;
            // An input of exactly 175531 bytes is cut down to its first standard-size bytes; any
            // other length throws.
            if (data.Length == 175531) {
                var b = new byte[D64Geometry.StandardSize]; Array.Copy(data, b, b.Length); return b;
            }
            throw new InvalidDataException($"D64 unpack expects a 174848-byte 35-track image, got {data.Length} bytes.");
        }

        private static IEnumerable<(string, byte[])> ReadDirectory(byte[] d64) {
            // The first two bytes of the BAM sector link to the first directory sector.
            int offset = D64Geometry.ByteOffset(DirTrack, 0);
            int track = d64[offset], sector = d64[offset + 1];
            // Keys are track * 256 + sector, so each track/sector pair is visited at most once
            // even if the links form a cycle.
            var seen = new HashSet<int>();
            var result = new List<(string, byte[])>();
            while (track != 0 && D64Geometry.IsValid(track, sector)) {
                int key = track * 256 + sector;
                if (!seen.Add(key)) break;   // directory chain loops back on itself
                int sectorBase = D64Geometry.ByteOffset(track, sector);
                // Each directory sector holds 8 entries of 32 bytes: +2 type, +3/+4 first data
                // block, +5..+20 name. Entry 0 shares its first two bytes with the sector's link.
                for (int e = 0; e < 8; e++) {
                    int entry = sectorBase + e * 32;
                    byte rawType = d64[entry + 2];
                    if (rawType == 0) continue;   // deleted slot
                    CbmFileType type = ArchiveUtil.FileTypeFromByte(rawType);
                    int startTrack = d64[entry + 3];
                    int startSector = d64[entry + 4];
                    string name = ArchiveUtil.NameToString(new ReadOnlySpan<byte>(d64, entry + 5, 16));
                    // An empty name becomes "file" plus the number of files already collected, for
                    // example "file3" for the fourth.
                    if (name.Length == 0) name = $"file{result.Count}";
                    byte[] data = ReadChain(d64, startTrack, startSector);
                    result.Add((name + SuffixFor(type), data));
                }
                // The link bytes of the sector just read give the next directory sector; a zero
                // track ends the walk.
                track = d64[sectorBase]; sector = d64[sectorBase + 1];
            }
            return result;
        }

        /// <summary>Follows a file's block chain: each block = track,sector then 254 bytes; the last
        /// block holds 0,(bytes used + 1).</summary>
        private static byte[] ReadChain(byte[] d64, int track, int sector) {
            // Each block contributes up to 254 data bytes after its two link bytes.
            var ms = new MemoryStream();
            var visited = new HashSet<int>();
            while (track != 0 && D64Geometry.IsValid(track, sector)) {
                // A block seen before ends the file, so a cyclic chain yields the bytes read so
                // far.
                if (!visited.Add(track * 256 + sector)) break;
                int p = D64Geometry.ByteOffset(track, sector);
                int nextT = d64[p], nextS = d64[p + 1];
                // A nonzero link means a full block: all 254 data bytes are kept and the walk
                // follows the link.
                if (nextT != 0) { ms.Write(d64, p + 2, ArchiveUtil.SectorData); track = nextT; sector = nextS; }
                else {
                    int n = nextS - 1;        // last block: sector byte holds (bytes used + 1)
                    // Example: a last block with sector byte 47 gives 46 bytes; a value of 0 or 1
                    // adds nothing; Math.Min caps a value of 255 at 254.
                    if (n > 0) ms.Write(d64, p + 2, Math.Min(n, ArchiveUtil.SectorData));
                    break;
                }
            }
            return ms.ToArray();
        }

        /// <summary>Maps a directory file type to its file-name suffix.</summary>
        private static string SuffixFor(CbmFileType type) => type switch {
            CbmFileType.Del => ".del", CbmFileType.Seq => ".seq", CbmFileType.Usr => ".usr", CbmFileType.Rel => ".rel", _ => ".prg",
        };

        /// <summary>
        /// Reads only from the current position and puts the position back before returning, so a
        /// caller can probe several formats on one stream.
        /// </summary>
        public bool TryDetect(Stream input, out double confidence, out string? reason) {
            confidence = 0.0; reason = null;
            long start = input.Position;
            long len = input.Length - start;
            // The length is measured from the current position, not from the stream start.
            if (len != D64Geometry.StandardSize && len != 175531) return false;

            long bamOffset = start + D64Geometry.ByteOffset(DirTrack, 0);
            input.Position = bamOffset;
            Span<byte> bam = stackalloc byte[4];
            int n = input.Read(bam);
            // The position is restored before n is checked, so a short read also leaves the stream
            // unmoved.
            input.Position = start;
            if (n < 4) return false;
            // A strong match needs the BAM to link to 18/1 and to carry the format byte that
            // Format writes.
            if (bam[0] == DirTrack && bam[1] == 1 && bam[2] == 0x41) {   // BAM at 18/0, dir link, 'A'
                confidence = 0.85; reason = "35-track D64 (BAM at 18/0, dir link 18/1, format 'A')"; return true;
            }
            // A weaker match needs only the right length and a format byte of 'A' or zero.
            if (bam[2] == 0x41 || bam[2] == 0) { confidence = 0.5; reason = "174848-byte image (1541-sized), structural D64"; return true; }
            return false;
        }

        /// <summary>
        /// The title and id parameters here feed the options.Get calls in Pack; Unpack ignores
        /// them.
        /// </summary>
        public override CodecDescriptor Descriptor { get; } = new CodecDescriptor {
            Id = "d64", DisplayName = "D64 (1541 disk image)", Platform = Platform.Commodore,
            PayloadKind = PayloadKind.Archive,
            Description = "C64 1541 disk image as a file container; groups files into / extracts files from one .d64.",
            InputExtensions = new[] { "d64" }, OutputExtensions = new[] { "d64", "prg", "seq", "usr", "del" },
            Capabilities = new CodecCapabilities { CanPack = true, CanUnpack = true, ConsumesMultipleFiles = true },
            Parameters = new[] {
                new CodecParameter { Name = "title", Kind = CodecParameterKind.String, Default = DefaultTitle, AppliesToPack = true, AppliesToUnpack = false,
                    Description = "16-char disk title written into the BAM header (pack)" },
                new CodecParameter { Name = "id", Kind = CodecParameterKind.String, Default = DefaultId, AppliesToPack = true, AppliesToUnpack = false,
                    Description = "2-char disk id written into the BAM header (pack)" },
            },
            License = "own-project; writer GPL-2.0 (cbmconvert image.c)",
            SourceProvenance = "encode: cbmconvert 2.1.4 WriteImage/Im1541 — byte-identical for DEL/SEQ/PRG/USR, incl. its block allocator (findNextFree restarts each track from the original sector); decode: standard 1541 BAM/directory/chain walk, cross-checked vs cbmconvert and VICE c1541",
            Signatures = new[] { new DetectionSignature { Description = "174848-byte 35-track image; BAM at track 18 sector 0 with format id 'A' ($41)" } },
        };

        /// <summary>Builds a 35-track 1541 image: BAM, directory and file block chains.</summary>
        private sealed class D64Image {
            private const int Tracks = 35, SectorSize = 256;
            /// <summary>
            /// The whole image lives in this one buffer, and each BAM or directory access is an
            /// offset into it.
            /// </summary>
            private readonly byte[] _buf = new byte[D64Geometry.StandardSize];
            /// <summary>
            /// BAM layout: for track t, byte t*4 is the free count, followed by three bitmap bytes
            /// where a set bit means the sector is free.
            /// </summary>
            private readonly int _bam = D64Geometry.ByteOffset(DirTrack, 0);

            public D64Image(string title, string id) {
                Format(title, id);
            }

            /// <summary>
            /// Returns the builder's own buffer, not a copy.
            /// </summary>
            public byte[] ToArray() => _buf;

            private static int Off(int track, int sector) => D64Geometry.ByteOffset(track, sector);

            private void Format(string title, string id) {
                // The Clear also zeroes the directory sector 18/1, so all its type bytes start as
                // 0 (free slots).
                Array.Clear(_buf, 0, _buf.Length);
                _buf[_bam] = DirTrack; _buf[_bam + 1] = 1;          // directory link 18/1
                _buf[Off(DirTrack, 1) + 0] = 0;                     // end of directory
                _buf[Off(DirTrack, 1) + 1] = 0xFF;                  // next sector = EOD
                _buf[_bam + 2] = 0x41;                              // format id 'A'
                // The pad loop below must run before the id and DOS bytes are written, because
                // those writes overwrite parts of the pad. Shifted spaces remain at +160, +161,
                // +164 and +167..+170.
                _buf[_bam + 3] = 0x00;
                Array.Copy(ArchiveUtil.EncodeName16(title ?? DefaultTitle), 0, _buf, _bam + 144, 16);   // header name off 144
                for (int i = 0; i < 11; i++) _buf[_bam + 160 + i] = ArchiveUtil.ShiftSpace;        // name pad + shifted spaces
                _buf[_bam + 165] = 50; _buf[_bam + 166] = 0x41;                 // DOS rev 50, 'A'
                // A null or empty id falls back to the default; a one-character id is padded with
                // a space, and any characters past the second are ignored.
                string d = string.IsNullOrEmpty(id) ? DefaultId : id!;
                _buf[_bam + 162] = ArchiveUtil.FromAsciiChar(d[0]);
                _buf[_bam + 163] = ArchiveUtil.FromAsciiChar(d.Length > 1 ? d[1] : ' ');
                // This sets the free count and bitmap bytes for tracks 1 to 35 (offsets 4..143) to
                // 0xFF before each track is corrected below.
                for (int i = 0; i < 140; i++) _buf[_bam + 4 + i] = 0xFF;        // all sectors free
                for (int t = 1; t <= Tracks; t++) {
                    int nSects = Sectors[t];
                    _buf[_bam + (t << 2)] = (byte)nSects;
                    // Example: track 18 has 19 sectors, so bits 19..23 are cleared. All of them
                    // are in the third bitmap byte (bit 3 up to bit 7), which leaves 0x07 there.
                    for (int s = nSects; s < 24; s++) _buf[_bam + (t << 2) + 1 + (s >> 3)] &= (byte)~(1 << (s & 7));
                }
                int track = DirTrack, sector = 0;   // mark dir 18/0...
                // AllocBlock claims 18/0 and advances the cursor, but the advanced position is
                // discarded.
                AllocBlock(ref track, ref sector);
                // The directory block is read back from the BAM link bytes rather than hard-coded,
                // and then claimed the same way.
                track = _buf[_bam]; sector = _buf[_bam + 1];   // ...then allocate the dir link from the BAM
                AllocBlock(ref track, ref sector);
            }

            /// <summary>
            /// Uses the same bit layout as AllocBlock: sector s is bit s&amp;7 of bitmap byte
            /// s&gt;&gt;3 for track t.
            /// </summary>
            private bool IsFreeBlock(int t, int s) => (_buf[_bam + (t << 2) + 1 + (s >> 3)] & (1 << (s & 7))) != 0;

            /// <summary>Claims one free block in the BAM, then moves track/sector on to the next free block.</summary>
            private bool AllocBlock(ref int t, ref int s) {
                // Rejects out-of-range positions and blocks that are already used, without
                // touching the BAM.
                if (t < 1 || t > Tracks || s >= Sectors[t]) return false;
                int mask = 1 << (s & 7);
                if ((_buf[_bam + (t << 2) + 1 + (s >> 3)] & mask) == 0) return false;
                _buf[_bam + (t << 2)]--;
                _buf[_bam + (t << 2) + 1 + (s >> 3)] &= (byte)~mask;
                // FindNextFree's result is not checked. If no block is free, t/s stay on the block
                // just claimed, so the next AllocBlock on them fails.
                FindNextFree(ref t, ref s);
                return true;
            }

            /// <summary>Finds the next free block. Every track scan starts at the ORIGINAL sector and
            /// steps by the track's interleave; from the directory track or above it searches upward,
            /// then from track 17 down; below it, downward, then from track 19 up, then the directory track.</summary>
            private bool FindNextFree(ref int track, ref int sector) {
                // origS is kept because every track scan, not just the first, begins at this
                // sector number.
                int refT = track, origS = sector;
                if (refT < 1 || refT > Tracks || origS >= Sectors[refT]) return false;
                int foundT = 0, foundS = 0;

                bool Scan(int tt) {
                    // Example on track 19 (19 sectors, interleave 10) from sector 0: the scan
                    // tries 0, 10, 1, 11, 2 and so on. Each step wraps modulo the sector count.
                    int newS = origS;
                    ulong visited = 0;   // sectors already visited on this track
                    for (int i = Sectors[tt]; i > 0; i--) {
                        if (IsFreeBlock(tt, newS)) { foundT = tt; foundS = newS; return true; }
                        visited |= 1UL << newS;
                        newS = (newS + Interleave[tt]) % Sectors[tt];
                        // If the step lands on a sector already tried, the scan moves up one
                        // sector at a time, wrapping to 0. Each wrap uses up one try of the outer
                        // count.
                        while ((visited & (1UL << newS)) != 0) {
                            if (++newS == Sectors[tt]) { newS = 0; if (i == 1) break; i--; }
                        }
                    }
                    return false;
                }

                bool found = false;
                // From track 18 or above, tracks refT..35 are searched, then 17 down to 1. Below
                // 18, tracks refT down to 1 are searched, then 19..35, and track 18 only last.
                if (refT >= DirTrack) {
                    for (int tt = refT; tt <= Tracks && !found; tt++) found = Scan(tt);
                    for (int tt = 17; tt >= 1 && !found; tt--) found = Scan(tt);            // below dir track
                } else {
                    for (int tt = refT; tt >= 1 && !found; tt--) found = Scan(tt);
                    for (int tt = 19; tt <= Tracks && !found; tt++) found = Scan(tt);
                    if (!found) found = Scan(DirTrack);
                }

                if (found) { track = foundT; sector = foundS; }
                return found;
            }

            /// <summary>Writes the data as a block chain starting at track/sector: full blocks link to the
            /// next allocated block, the last block links (0, bytesInBlock+1). Blocks are claimed via
            /// <see cref="AllocBlock"/>.</summary>
            private void WriteInode(int track, int sector, byte[] buf, int size) {
                int t = track, s = sector;
                // The o == 0 test forces one pass, so a zero-length file still gets one block with
                // link 0,1 and no data.
                for (int o = 0; o == 0 || o < size; o += ArchiveUtil.SectorData) {   // an empty file still takes one block
                    // p is taken before AllocBlock advances t/s. As a result p is the block being
                    // filled, while t/s already name the free block that becomes its link.
                    int p = Off(t, s);
                    if (!AllocBlock(ref t, ref s)) throw new InvalidOperationException("D64 pack ran out of free blocks.");
                    // Example: 300 bytes. At o=0, 254 < 300, so a full block links onward. At
                    // o=254, the block is last: its sector byte is 47 and it holds 46 bytes.
                    // Exactly 254 bytes fit in one last block with sector byte 255.
                    if (o + ArchiveUtil.SectorData < size) {
                        _buf[p] = (byte)t; _buf[p + 1] = (byte)s;
                        Array.Copy(buf, o, _buf, p + 2, ArchiveUtil.SectorData);
                    } else {                                 // final (possibly partial) block: count byte
                        _buf[p] = 0; _buf[p + 1] = (byte)(size - o + 1);
                        Array.Copy(buf, o, _buf, p + 2, size - o);
                    }
                }
            }

            /// <summary>Returns a cleared directory slot: reuses an unused slot in the chain; failing that,
            /// extends the last dir sector if it has room, else chains a new dir sector allocated via
            /// the BAM.</summary>
            private int GetDirEnt() {
                // Walks the directory chain from 18/1 and returns the first slot whose type byte
                // is 0.
                int track = DirTrack, sector = 1;
                int dirEnt = Off(track, sector);
                while (true) {
                    int ent = Off(track, sector); dirEnt = ent;
                    int nextT = _buf[ent], nextS = _buf[ent + 1];
                    // Format and new directory sectors store 0xFF here, so all 8 slots of a last
                    // sector are scanned.
                    int n = nextT != 0 ? SectorSize : nextS;    // last sector: byte[1] = bytes used
                    for (int off = 0; off < n; off += 32)
                        if (_buf[ent + off + 2] == 0) { ClearEntry(ent + off, off >> 5); return ent + off; }
                    if (nextT == 0) break;
                    track = nextT; sector = nextS;
                }
                // Reached only when every scanned slot is in use; dir is the last sector of the
                // chain.
                int dir = dirEnt; int dirLen = _buf[dir + 1];
                // Example: a last sector with byte 1 = 64 gives maxIndex 2. Byte 1 becomes 96, and
                // the slot at offset 64 is returned. A value of 0xFF gives 8, which falls through
                // to chaining a new sector.
                int maxIndex = _buf[dir] != 0 ? (SectorSize >> 5) : Math.Min(SectorSize >> 5, (dirLen + 31) / 32);
                if (maxIndex < SectorSize >> 5) {
                    _buf[dir + 1] = (byte)(32 * (1 + dirLen / 32));
                    int freeAt = dir + maxIndex * 32; ClearEntry(freeAt, maxIndex);
                    return freeAt;
                }
                int t = DirTrack, s = 1;
                // Searching from 18/1 goes upward from the directory track first, so new directory
                // sectors stay on track 18 while it has room.
                if (!FindNextFree(ref t, ref s)) throw new InvalidOperationException("D64 pack: no room for another directory block.");
                _buf[dir] = (byte)t; _buf[dir + 1] = (byte)s;        // new block appended to the chain
                // The link is written first; AllocBlock then claims the block on copies of t/s, so
                // the later Off(t, s) still points at the new sector.
                int pt = t, ps = s; AllocBlock(ref pt, ref ps);
                int newAt = Off(t, s);
                Array.Clear(_buf, newAt, SectorSize); _buf[newAt + 1] = 0xFF;   // next sector = EOD
                ClearEntry(newAt, 0); return newAt;
            }

            private void ClearEntry(int e, int indexInSector) {
                // Slot 0 shares bytes +0..+1 with the sector's chain link, so only the slot's own
                // bytes are cleared.
                if (indexInSector != 0) Array.Clear(_buf, e, 32);
                else Array.Clear(_buf, e + 2, 32 - 2);   // +0..+1 are track/sector, both already 0
            }

            /// <summary>Takes a directory slot, finds the first data block searching from track 19
            /// sector 0, writes the block chain, then stamps the type byte (closed, no locked bit),
            /// start (track,sector) and block count little-endian.</summary>
            public void WriteFile(byte[] name16, CbmFileType type, byte[] data) {
                // The slot is taken before the data search, so a newly chained directory sector is
                // allocated before the file's first block.
                int entOff = GetDirEnt();
                Array.Copy(name16, 0, _buf, entOff + 5, 16);
                // Starting at 19/0 searches 19..35, then 17..1, so a file's first block is never
                // placed on track 18.
                int t = 19, s = 0;                                       // init allocation track
                if (!FindNextFree(ref t, ref s)) throw new InvalidOperationException("D64 pack: disk full (no start block for file).");
                _buf[entOff + 3] = (byte)t; _buf[entOff + 4] = (byte)s;
                // The block count matches WriteInode's chain: 300 bytes gives (300+253)/254 = 2,
                // and an empty file counts 1. It is stored little-endian at +30/+31.
                int sz = Math.Max(1, (data.Length + 253) / 254);
                _buf[entOff + 30] = (byte)sz; _buf[entOff + 31] = (byte)(sz >> 8);
                WriteInode(t, s, data, data.Length);
                // The type byte is set last. If WriteInode throws, the slot still has type 0 and
                // reads as free.
                _buf[entOff + 2] = (byte)((byte)type | 0x80);
            }

            // sectors per track and interleave, indexed by track (1-based); only track 18 uses interleave 3.
            private static readonly int[] Sectors = {
                0,
                21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21, 21,
                19, 19, 19, 19, 19, 19, 19,
                18, 18, 18, 18, 18, 18,
                17, 17, 17, 17, 17,
            };
            /// <summary>
            /// Indexed like Sectors; Scan steps sector numbers by this value modulo the track's
            /// sector count.
            /// </summary>
            private static readonly int[] Interleave = {
                0,
                10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10,
                3,
                10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10,
            };
        }
    }
}
