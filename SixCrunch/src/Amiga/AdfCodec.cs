/*
 * Converts between AmigaDOS OFS/FFS floppy images and sets of files. Unpack checks the boot
 * signature, walks the root's hash table recursively and rebuilds each file from its pointer
 * tables and extension chain. Pack builds the image in memory through the private Volume class,
 * which allocates blocks in ascending order from block 2, creates directories on demand, writes
 * data and pointer blocks, and links each entry into its parent's hash chain. Volume.Finish must
 * run last, because it builds the bitmap from the allocation flags and computes every checksum
 * after all hash links are in place. TryDetect peeks four bytes and restores the stream position.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SixCrunch.Amiga
{
    /// <summary>
    /// Amiga Disk File — an AmigaDOS floppy image carrying one OFS or FFS filesystem.
    /// <para/>
    /// On-disk layout as handled here:
    /// <list type="bullet">
    ///   <item>Block = 512 bytes; 80 cylinders × 2 heads × 11 sectors (DD) = 1760 blocks, or the
    ///   1.76 MB high-density variant with 22 sectors per track = 3520 blocks.</item>
    ///   <item>Blocks 0–1: boot block. "DOS" plus a flag byte (bit 0 set = FFS), the checksum at
    ///   offset 4 and the root block pointer at offset 8. The root lives at block
    ///   <c>numBlocks/2</c>.</item>
    ///   <item>Root block (type 2, sec type 1): 72-entry hash table at offset 24, bitmap flag at
    ///   offset 312, bitmap pointer at offset 316, volume name (length-prefixed) at offset 432.</item>
    ///   <item>File header (type 2, sec type −3): 72 data-block pointers filled from the top
    ///   of the table downwards, byte size at offset 324, file name at offset 432, parent
    ///   directory at offset 500, extension chain at offset 504.</item>
    ///   <item>Data blocks: OFS starts every block with a 24-byte header
    ///   (type/header-key/seq/size/next/checksum; payload offset 24, only 488 bytes used); FFS
    ///   data blocks are pure payload.</item>
    /// </list>
    /// The block checksum is the two's complement of the sum of all other longwords; the boot
    /// block checksum is the ones' complement of the add-with-carry sum of both boot sectors
    /// with the checksum field zeroed.
    /// </summary>
    public sealed class AdfCodec : CodecBase, IDetectable
    {
        /// <summary>
        /// Describes the codec to the host; the "DOS" signature is matched at offset 0, and the
        /// three pack parameters are read back in Pack, where "ofs" is inverted into the FFS switch
        /// and "label" is later cut to 30 bytes by PutName.
        /// </summary>
        public override CodecDescriptor Descriptor { get; } = new CodecDescriptor
        {
            Id = "adf",
            DisplayName = "ADF (Amiga floppy image)",
            Platform = Platform.Amiga,
            PayloadKind = PayloadKind.Archive,
            Description = "Amiga Disk File — an AmigaDOS OFS/FFS floppy image; packs files into "
                          + "/ extracts files from an .adf.",
            InputExtensions = new[] { "adf" },
            OutputExtensions = new[] { "adf" },
            Capabilities = new CodecCapabilities
            {
                CanPack = true,
                CanUnpack = true,
                ConsumesMultipleFiles = true,
            },
            License = "own-project",
            SourceProvenance = "AmigaDOS on-disk format (OFS/FFS); block structures cross-checked vs ADFlib",
            Parameters = new[]
            {
                new CodecParameter
                {
                    Name = "ofs", Kind = CodecParameterKind.Flag, AppliesToPack = true,
                    Description = "write the Original File System (\"DOS\\0\") instead of FFS",
                },
                new CodecParameter
                {
                    Name = "hd", Kind = CodecParameterKind.Flag, AppliesToPack = true,
                    Description = "1.76 MB high-density geometry instead of 880 KB DD",
                },
                new CodecParameter
                {
                    Name = "label", Kind = CodecParameterKind.String, Default = "6crunch", AppliesToPack = true,
                    Description = "volume name (max 30 chars)",
                },
            },
            Signatures = new[]
            {
                new DetectionSignature { Magic = new byte[] { (byte)'D', (byte)'O', (byte)'S' }, Description = "\"DOS\" at offset 0 (AmigaDOS boot block)" },
            },
        };

        private const int BSIZE = 512;
        /// <summary>
        /// 1760 × 512 = 901,120 bytes, the exact size TryDetect rates highest.
        /// </summary>
        private const int DdBlocks = 80 * 2 * 11;          // 1760
        /// <summary>
        /// 3520 × 512 = 1,802,240 bytes.
        /// </summary>
        private const int HdBlocks = 80 * 2 * 22;          // 3520

        private const int THeader = 2;        // T_HEADER type
        private const int TData = 8;          // T_DATA (OFS data blocks)
        private const int TList = 16;         // T_LIST (file extension blocks)
        private const int StRoot = 1;
        private const int StUserDir = 2;
        /// <summary>
        /// 0xFFFFFFFD is −3 as a signed 32-bit value; BE returns signed ints, so a sec type read
        /// from disk compares equal to this constant directly.
        /// </summary>
        private const int StFile = unchecked((int)0xFFFFFFFD);

        /// <summary>
        /// Used both as the number of hash slots at offset 24 of a directory block and as the
        /// modulus in HashName.
        /// </summary>
        private const int HtSize = 72;
        private const int MaxDataBlk = 72;    // data-block pointers per header / extension
        /// <summary>
        /// 488 payload bytes per OFS data block once its 24-byte header is taken off.
        /// </summary>
        private const int OfsDataBytes = BSIZE - 24;

        // ----- unpack --------------------------------------------------------------------

        public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
        {
            RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
            var member = SingleMemberOf(input);
            var img = ReadAll(member.Stream);
            // At least the two boot sectors must be present, and a trailing partial block is
            // rejected rather than ignored.
            if (img.Length < 2 * BSIZE || (img.Length % BSIZE) != 0)
                throw new InvalidDataException("not an ADF: length is not a whole number of 512-byte blocks.");
            if (img[0] != 'D' || img[1] != 'O' || img[2] != 'S')
                throw new InvalidDataException("not an ADF: missing \"DOS\" boot-block signature.");
            // Bit 0 of the flag byte selects FFS; other flag bits are not examined here.
            bool ffs = (img[3] & 0x01) != 0;
            int numBlocks = img.Length / BSIZE;
            // The root is found from the geometry, numBlocks/2 (880 for a 1760-block disk), not
            // from the pointer at boot offset 8.
            int rootBlock = numBlocks / 2;

            // ReadDirectory is lazy, so each file is read from the image only when this loop
            // reaches it; the visited set is shared by every level of recursion, so a directory
            // reachable twice is walked once.
            foreach (var (path, data) in ReadDirectory(img, rootBlock, "", ffs, new HashSet<int>()))
            {
                var target = output.Create(path);
                target.Write(data, 0, data.Length);
                target.Flush();
            }
        }

        /// <summary>Shared OFS/FFS directory walk over the whole image buffer, addressed by
        /// block*512+offset.</summary>
        private IEnumerable<(string Path, byte[] Data)> ReadDirectory(
            byte[] img, int dirBlock, string prefix, bool ffs, HashSet<int> visited)
        {
            // Stops a directory that lists itself or an ancestor, which would otherwise recurse
            // without end.
            if (!visited.Add(dirBlock))
                yield break;                                 // hostile self-reference

            // The set is per directory: it ends a hash_next chain that loops, and it stops a block
            // listed in two slots from being emitted twice.
            var seen = new HashSet<int>();                   // hash_next looping back
            for (int slot = 0; slot < HtSize; slot++)
            {
                int b = BE(img, dirBlock * BSIZE + 24 + slot * 4);
                // Zero ends a chain; pointers with the top bit set read as negative and also end
                // it, as do pointers past the image end.
                while (b > 0 && b < img.Length / BSIZE && seen.Add(b))
                {
                    int off = b * BSIZE;
                    // The sec type is in the last longword (offset 508): 2 is a user directory and
                    // −3 is a file, while any other type is skipped but its chain is still
                    // followed.
                    int secType = BE(img, off + BSIZE - 4);
                    string name = ReadName(img, off);
                    // Names with separators, colons or dot components are dropped, so every
                    // yielded path is built from single components; the chain is still followed so
                    // entries sharing the slot are kept.
                    if (!IsPlainEntryName(name))
                    {
                        b = BE(img, off + BSIZE - 16);      // hash chain via hash_next
                        continue;
                    }
                    string path = prefix.Length == 0 ? name : prefix + "/" + name;

                    if (secType == StUserDir)
                    {
                        foreach (var entry in ReadDirectory(img, b, path, ffs, visited))
                            yield return entry;
                    }
                    else if (secType == StFile)
                    {
                        yield return (path, ReadFile(img, b, ffs));
                    }

                    b = BE(img, off + BSIZE - 16);          // hash chain via hash_next
                }
            }
        }

        private static byte[] ReadFile(byte[] img, int headerBlock, bool ffs)
        {
            int off0 = headerBlock * BSIZE;
            // byte_size sits at offset 324 (512−188), and a negative value is read as an empty
            // file.
            int size = BE(img, off0 + BSIZE - 188);
            if (size < 0)
                size = 0;
            // The buffer is sized from the header alone; if the pointer tables run out early, the
            // tail stays zero-filled.
            var data = new byte[size];
            int written = 0;

            int link = headerBlock;
            while (link > 0 && link < img.Length / BSIZE && written < size)
            {
                int off = link * BSIZE;
                // Offset 8 holds this table's pointer count; it is clamped to 72, and a negative
                // count yields no pointers.
                int count = Math.Min(BE(img, off + 8), MaxDataBlk);
                for (int i = 0; i < count && written < size; i++)
                {
                    // Pointers fill the table from the top: entry i is at slot 71−i, so the first
                    // data block is at offset 24+71×4 = 308.
                    int dataBlock = BE(img, off + 24 + (MaxDataBlk - 1 - i) * 4);
                    // A null or out-of-range pointer ends this table, but the extension chain is
                    // still followed.
                    if (dataBlock <= 0 || dataBlock >= img.Length / BSIZE)
                        break;
                    int doff = dataBlock * BSIZE;
                    if (ffs)
                    {
                        // FFS blocks are raw payload, so a 1000-byte file copies 512 bytes from
                        // its first block and 488 from its second.
                        int n = Math.Min(BSIZE, size - written);
                        Array.Copy(img, doff, data, written, n);
                        written += n;
                    }
                    else
                    {
                        int n = BE(img, doff + 12);          // OFS data carries its own size
                        // An implausible data_size falls back to a full 488-byte block or to what
                        // remains; either way the copy is capped at the bytes still owed.
                        if (n <= 0 || n > OfsDataBytes)
                            n = Math.Min(OfsDataBytes, size - written);
                        n = Math.Min(n, size - written);
                        Array.Copy(img, doff + 24, data, written, n);
                        written += n;
                    }
                }
                // The header and each T_LIST extension keep list_next at offset 504, and zero ends
                // the file.
                link = BE(img, off + BSIZE - 8);             // extension chain via list_next
            }
            return data;
        }

        /// <summary>An entry name must be one path component: non-empty, not "." or "..",
        /// and free of path separators and device colons.</summary>
        private static bool IsPlainEntryName(string name) =>
            name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0;

        private static string ReadName(byte[] img, int blockOff)
        {
            // The name length byte is at offset 432 and the characters start at 433; a length over
            // 30 gives an empty name, which IsPlainEntryName then rejects.
            int len = img[blockOff + BSIZE - 80];
            if (len < 0 || len > 30)
                len = 0;
            var name = new System.Text.StringBuilder(len);
            for (int i = 0; i < len; i++)
                name.Append((char)img[blockOff + BSIZE - 79 + i]);
            return name.ToString();
        }

        // ----- pack ----------------------------------------------------------------------

        public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
        {
            RequireCapability(Descriptor.Capabilities.CanPack, "pack");
            if (input?.Members == null || input.Members.Count == 0)
                throw new ArgumentException("ADF pack needs at least one input file.", nameof(input));
            // Null options fall back to the defaults.
            options ??= CodecOptions.None;
            // FFS is the default, and the "ofs" flag switches to OFS.
            bool ffs = !options.GetFlag("ofs", false);
            int numBlocks = options.GetFlag("hd", false) ? HdBlocks : DdBlocks;
            string label = options.GetString("label", "6crunch");

            var vol = new Volume(numBlocks, ffs, label);
            foreach (var member in input.Members)
            {
                var data = ReadAll(member.Stream);
                // Each name is cut to the 30 characters stored, so it is hashed and matched as stored.
                var parts = member.Name.Replace('\\', '/').Split('/').Select(p => p.Length > 30 ? p.Substring(0, 30) : p).ToArray();
                // Directory components are created or reused starting at the root; empty
                // components from leading, trailing or doubled separators are skipped.
                int dir = vol.RootBlock;
                for (int i = 0; i < parts.Length - 1; i++)
                    if (parts[i].Length > 0)
                        dir = vol.EnsureDir(dir, parts[i]);
                string name = parts[parts.Length - 1];
                // A path that ends in a separator still yields an entry, named "file".
                if (name.Length == 0)
                    name = "file";
                vol.WriteFile(dir, name, data);
            }
            // Must come after every WriteFile, because it builds the bitmap and computes the
            // checksums, which later links would leave stale.
            vol.Finish();

            // The whole image is written as a single output with an empty name.
            var dst = output.Create("");
            dst.Write(vol.Image, 0, vol.Image.Length);
            dst.Flush();
        }

        /// <summary>
        /// In-memory image builder. Metadata checksums wait until Finish because LinkIntoHash later
        /// rewrites hash slots and hash_next fields in blocks that were already written.
        /// </summary>
        private sealed class Volume
        {
            public readonly byte[] Image;
            public readonly int RootBlock;
            private readonly int _numBlocks;
            private readonly bool _ffs;
            private readonly int _bitmapBlock;
            /// <summary>
            /// One flag per block; Finish marks every false entry as free in the bitmap.
            /// </summary>
            private readonly bool[] _used;
            private readonly List<int> _metaBlocks = new List<int>();   // blocks needing a checksum pass
            /// <summary>
            /// Allocation starts after the boot block and only moves forward, so no block is handed
            /// out twice.
            /// </summary>
            private int _nextFree = 2;

            public Volume(int numBlocks, bool ffs, string label)
            {
                _numBlocks = numBlocks;
                _ffs = ffs;
                Image = new byte[numBlocks * BSIZE];
                _used = new bool[numBlocks];
                _used[0] = _used[1] = true;                  // boot block

                RootBlock = numBlocks / 2;
                // The bitmap sits right after the root, for example blocks 880 and 881 on a DD
                // disk; both are reserved here so Alloc skips them.
                _bitmapBlock = RootBlock + 1;
                _used[RootBlock] = _used[_bitmapBlock] = true;

                int ro = RootBlock * BSIZE;
                PutBE(ro, THeader);                          // type
                PutBE(ro + 12, HtSize);                      // hashtable_size
                // −1 in bm_flag (offset 312) marks the bitmap valid, and bmpages[0] at 316 points
                // at the single bitmap block.
                PutBE(ro + BSIZE - 200, -1);                 // bmflag (valid)
                PutBE(ro + BSIZE - 196, _bitmapBlock);       // bmpages[0]
                PutName(ro, label);                          // volume name
                PutBE(ro + BSIZE - 4, StRoot);
                _metaBlocks.Add(RootBlock);
            }

            public int EnsureDir(int parentBlock, string name)
            {
                // Reuse matches user-directory entries by name without regard to case, so "Foo"
                // and "foo" share one directory.
                int existing = FindEntry(parentBlock, name, StUserDir);
                if (existing != 0)
                    return existing;

                int b = Alloc();
                int o = b * BSIZE;
                PutBE(o, THeader);
                // own_key is at offset 4 and the parent pointer at offset 500 (512−12).
                PutBE(o + 4, b);                             // own_key
                PutName(o, name);
                PutBE(o + BSIZE - 12, parentBlock);
                PutBE(o + BSIZE - 4, StUserDir);
                _metaBlocks.Add(b);
                LinkIntoHash(parentBlock, name, b);
                return b;
            }

            public void WriteFile(int parentBlock, string name, byte[] body)
            {
                // The header is allocated before its data blocks, so on a fresh disk the data
                // directly follows the header.
                int header = Alloc();

                int perBlock = _ffs ? BSIZE : OfsDataBytes;
                // Ceiling division: a 1000-byte file needs 3 OFS blocks (488+488+24) or 2 FFS
                // blocks, and an empty body needs none.
                int nData = (body.Length + perBlock - 1) / perBlock;
                var dataBlocks = new int[nData];
                // All data blocks are allocated first so that each OFS block can store its
                // successor's number in next_data.
                for (int i = 0; i < nData; i++)
                    dataBlocks[i] = Alloc();

                for (int i = 0; i < nData; i++)
                {
                    int dOff = dataBlocks[i] * BSIZE;
                    int src = i * perBlock;
                    int len = Math.Min(perBlock, body.Length - src);
                    if (_ffs)
                    {
                        Array.Copy(body, src, Image, dOff, len);
                    }
                    else
                    {
                        PutBE(dOff, TData);
                        PutBE(dOff + 4, header);             // header key
                        PutBE(dOff + 8, i + 1);              // seq_num
                        PutBE(dOff + 12, len);               // data_size
                        PutBE(dOff + 16, i + 1 < nData ? dataBlocks[i + 1] : 0);  // next_data
                        Array.Copy(body, src, Image, dOff + 24, len);
                        // OFS data blocks do not change after this point, so they are checksummed
                        // at offset 20 now rather than in Finish.
                        Checksum(dOff, 20);
                    }
                }

                // The header is the first pointer block; any extension blocks are allocated after
                // the data blocks.
                WritePointerList(header, header, parentBlock, dataBlocks, isHeader: true,
                    byteSize: body.Length, firstData: nData > 0 ? dataBlocks[0] : 0);

                PutName(header * BSIZE, name);
                LinkIntoHash(parentBlock, name, header);
            }

            /// <summary>Writes the data-block pointer blocks of a file: the header's own table
            /// (72 entries), extended through T_LIST extension blocks. Entries are filled
            /// from the top of the table downwards.</summary>
            private void WritePointerList(int firstBlock, int headerBlock, int parentBlock,
                int[] dataBlocks, bool isHeader, int byteSize, int firstData)
            {
                int index = 0;
                int b = firstBlock;
                bool first = true;
                while (true)
                {
                    int o = b * BSIZE;
                    int capacity = MaxDataBlk;               // 72 in both header and extensions
                    // For example, 100 data blocks put 72 pointers in the header and 28 in one
                    // T_LIST extension.
                    int count = Math.Min(capacity, dataBlocks.Length - index);
                    if (first && isHeader)
                    {
                        PutBE(o, THeader);
                        PutBE(o + 4, headerBlock);
                        PutBE(o + 16, firstData);            // first_data
                        PutBE(o + BSIZE - 188, byteSize);
                    }
                    else
                    {
                        PutBE(o, TList);
                        PutBE(o + 4, b);                     // own_key
                    }
                    // Offset 8 holds this table's pointer count, which bounds the loop in
                    // ReadFile.
                    PutBE(o + 8, count);
                    for (int i = 0; i < count; i++)
                        PutBE(o + 24 + (MaxDataBlk - 1 - i) * 4, dataBlocks[index + i]);
                    PutBE(o + BSIZE - 12, parentBlock);
                    PutBE(o + BSIZE - 4, StFile);
                    _metaBlocks.Add(b);
                    index += count;
                    // An empty file exits right after the header, so a zero-length file gets no
                    // extension blocks.
                    if (index >= dataBlocks.Length)
                        break;

                    int next = Alloc();
                    PutBE(o + BSIZE - 8, next);              // extension chain (list_next)
                    b = next;
                    // Extension blocks point their parent field at the file header, not at the
                    // directory.
                    parentBlock = headerBlock;
                    first = false;
                }
            }

            public void Finish()
            {
                int bo = _bitmapBlock * BSIZE;
                for (int blk = 2; blk < _numBlocks; blk++)
                    if (!_used[blk])
                    {
                        // Bit 0 of the map is block 2, because the boot blocks are not tracked;
                        // block 40 gives bit 38, which is longword 1, bit 6, at offset 8 after the
                        // checksum longword.
                        int bit = blk - 2;
                        int longIdx = bit / 32;
                        int bitPos = bit % 32;
                        int off = bo + 4 + longIdx * 4;
                        int v = BE(Image, off);
                        PutBE(off, v | (1 << bitPos));       // set = free
                    }
                // The bitmap keeps its checksum in the first longword, not at offset 20.
                Checksum(bo, 0);

                foreach (int blk in _metaBlocks)
                    Checksum(blk * BSIZE, 20);

                // boot block: "DOS" + FFS flag bit 0, root pointer, ones'-complement checksum
                Image[0] = (byte)'D'; Image[1] = (byte)'O'; Image[2] = (byte)'S'; Image[3] = (byte)(_ffs ? 1 : 0);
                // The root pointer goes at boot offset 8. The boot checksum covers these freshly
                // written bytes, so it must be computed last.
                PutBE(8, RootBlock);
                BootChecksum();
            }

            // ----- block builders -----

            private void LinkIntoHash(int dirBlock, string name, int block)
            {
                int slot = HashName(name);
                int slotOff = dirBlock * BSIZE + 24 + slot * 4;
                // A new entry goes to the tail of its slot's chain, which keeps insertion order;
                // an empty slot takes the entry directly.
                int head = BE(Image, slotOff);
                if (head == 0)
                {
                    PutBE(slotOff, block);
                    return;
                }
                int cur = head;
                while (true)
                {
                    // hash_next is at offset 496 (512−16) of each entry block.
                    int o = cur * BSIZE + BSIZE - 16;
                    int next = BE(Image, o);
                    if (next == 0)
                    {
                        PutBE(o, block);
                        return;
                    }
                    cur = next;
                }
            }

            private int FindEntry(int dirBlock, string name, int wantSecType)
            {
                int slot = HashName(name);
                int b = BE(Image, dirBlock * BSIZE + 24 + slot * 4);
                while (b != 0)
                {
                    int off = b * BSIZE;
                    if (BE(Image, off + BSIZE - 4) == wantSecType &&
                        string.Equals(ReadName(Image, off), name, StringComparison.OrdinalIgnoreCase))
                        return b;
                    b = BE(Image, off + BSIZE - 16);
                }
                // 0 can mean "not found" because block 0 is the boot block and is never allocated.
                return 0;
            }

            private static int HashName(string name)
            {
                // AmigaDOS name hash: start from the length, fold in each character upper-cased
                // (a–z only) as h = (h·13 + c) & 0x7FF, then take the result mod 72. For "a": 1·13
                // + 65 = 78, and 78 mod 72 gives slot 6.
                uint h = (uint)name.Length;
                foreach (char ch in name)
                {
                    // Characters above 0xFF lose their high byte here, in the same way PutName
                    // stores them.
                    byte c = (byte)ch;
                    byte up = (c >= 'a' && c <= 'z') ? (byte)(c - 32) : c;
                    h = h * 13 + up;
                    h &= 0x7FF;
                }
                return (int)(h % HtSize);
            }

            private int Alloc()
            {
                while (_nextFree < _numBlocks && _used[_nextFree])
                    _nextFree++;
                // Throws once the forward scan has passed the last block.
                if (_nextFree >= _numBlocks)
                    throw new InvalidDataException("ADF pack: files do not fit on the disk image (out of blocks).");
                _used[_nextFree] = true;
                return _nextFree++;
            }

            private void PutName(int blockOff, string name)
            {
                // Longer names are cut to 30 so that the length byte and the characters fit the
                // 30-byte name field.
                if (name.Length > 30)
                    name = name.Substring(0, 30);
                Image[blockOff + BSIZE - 80] = (byte)name.Length;
                for (int i = 0; i < name.Length; i++)
                    Image[blockOff + BSIZE - 79 + i] = (byte)name[i];
            }

            private void PutBE(int offset, int value)
            {
                // Big-endian store, the counterpart of BE.
                Image[offset] = (byte)(value >> 24);
                Image[offset + 1] = (byte)(value >> 16);
                Image[offset + 2] = (byte)(value >> 8);
                Image[offset + 3] = (byte)value;
            }

            /// <summary>Standard AmigaDOS block checksum: two's complement of the sum of all
            /// 128 longwords with the checksum field zeroed.</summary>
            private void Checksum(int blockOff, int checksumFieldOffset)
            {
                PutBE(blockOff + checksumFieldOffset, 0);
                uint sum = 0;
                for (int o = 0; o < BSIZE; o += 4)
                    sum += (uint)BE(Image, blockOff + o);
                // Storing −sum makes the block's 128 longwords, checksum included, add up to zero
                // modulo 2^32.
                PutBE(blockOff + checksumFieldOffset, unchecked((int)(0u - sum)));
            }

            /// <summary>Boot-block checksum: ones' complement of the longword sum across both
            /// sectors with an add-with-carry fold (a wrap-around adds one), the checksum field
            /// skipped during the pass.</summary>
            private void BootChecksum()
            {
                PutBE(4, 0);
                uint sum = 0;
                // Covers both boot sectors (256 longwords) and skips the checksum at offset 4.
                for (int o = 0; o < 2 * BSIZE; o += 4)
                {
                    if (o == 4)
                        continue;
                    uint v = (uint)BE(Image, o);
                    // A wrapped addition adds the carry back: sum 0xFFFFFFFF plus v = 2 becomes 0
                    // and then 2, which is the end-around carry of 0x1_00000001.
                    if (sum + v < sum)
                        sum += 1;                            // add-with-carry
                    sum += v;
                }
                PutBE(4, unchecked((int)~sum));
            }
        }

        // ----- detection -----

        public bool TryDetect(Stream input, out double confidence, out string reason)
        {
            confidence = 0;
            reason = null;
            // The finally block restores the position on every exit, including the early returns;
            // Position and Length mean the stream must be seekable.
            long start = input.Position;
            try
            {
                var boot = new byte[4];
                if (input.Read(boot, 0, 4) < 4)
                    return false;
                // Only flag values 0–7 are accepted, because the top five bits of the fourth byte
                // must be clear.
                if (boot[0] != 'D' || boot[1] != 'O' || boot[2] != 'S' || (boot[3] & 0xF8) != 0)
                    return false;
                long len = input.Length - start;
                // 901,120 and 1,802,240 are the exact DD and HD image sizes. Other whole-block
                // sizes rate 0.70 and anything else 0.40.
                bool exactGeometry = len == 901_120 || len == 1_802_240;
                confidence = exactGeometry ? 0.95 : (len % BSIZE == 0 ? 0.70 : 0.40);
                reason = $"AmigaDOS \"DOS\\{boot[3]}\" ({((boot[3] & 1) != 0 ? "FFS" : "OFS")}) boot block, {len} bytes";
                return true;
            }
            finally
            {
                input.Position = start;
            }
        }

        /// <summary>
        /// Big-endian signed read: a longword with the top bit set comes back negative, so pointer
        /// checks of the form "&gt; 0" also reject such values.
        /// </summary>
        private static int BE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
    }
}
