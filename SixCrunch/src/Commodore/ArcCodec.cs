/*
 * Reads a C64 ARC or self-dissolving SDA image and returns each entry as a file, or writes a set
 * of files as a chain of uncompressed ARC entries. Unpack picks a start offset and passes the
 * bytes to the nested Decoder. The offset skips an SDA extractor when the flag is set or when
 * offset 0 fails the header check. Decoder.Run reads each header, pulls bytes through the reader
 * for that entry's mode, expands run-length codes and then jumps to the next entry by its block
 * count. Header parsing, Huffman tables and LZW codes all read through one shared byte position
 * and bit mask, in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore;

/// <summary>
/// Commodore C64 ARC archive (ARC230) with its .sda self-dissolving variant.
/// UNPACK is the faithful decoder from 6disk's cbmdisk (CSqueeze/CCrunch/CHuffman/
/// CLzw/CDeArc.cpp) — the reference. PACK writes stored ARC (v1) entries: a chain of uncompressed
/// 11-byte-header entries, each its own block run. ARKIVE is a separate codec (ArkiveCodec).
/// </summary>
public sealed class ArcCodec : CodecBase
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "arc",
        DisplayName = "ARC / SDA (C64 ARC230 archive)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.Archive,
        Description = "C64 ARC230 archive (RLE/squeeze/crunch/LZW) and self-dissolving .sda; unpacks into its files.",
        InputExtensions = new[] { "arc", "sda" },
        OutputExtensions = new[] { "prg", "seq", "usr" },
        Capabilities = new CodecCapabilities { CanPack = true, CanUnpack = true, ConsumesMultipleFiles = true },
        License = "own-project",
        SourceProvenance = "decode: ../6disk (cbmdisk CDeArc); encode: stored ARC230 v1, cross-checked vs cbmconvert/emutil",
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "sda",
                Kind = CodecParameterKind.Flag,
                Description = "input is a self-dissolving .sda (strip the self-extractor before the ARC stream).",
                AppliesToPack = false,
                AppliesToUnpack = true,
            },
        },
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "chain of 11-byte ARC entry headers; .arc/.sda extension",
            },
        },
    };

    /// <summary>
    /// Every offset calculation uses this block payload size. Each entry starts
    /// compressedBlocks*254 bytes after the previous entry's start, and version 2 archives also use
    /// the byte value 254 as their run-length marker.
    /// </summary>
    const int SD = 254;
    const int HeaderSize = 11;
    /// <summary>
    /// These are the mode byte values at offset 1 of each header. LooksLikeArcHeader accepts only 0
    /// through ModeOnePass, and Decoder.Unpack returns no bytes for any other mode.
    /// </summary>
    const int ModeStored = 0, ModePacked = 1, ModeSqueezed = 2, ModeCrunched = 3,
              ModeSqueezedPacked = 4, ModeOnePass = 5;

    public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
        options ??= CodecOptions.None;
        var data = ReadAll(SingleMemberOf(input).Stream);

        // A self-dissolving .sda carries its extractor ahead of the ARC stream; strip it when asked
        // or when the data does not start with an ARC entry header.
        int origin = (options.GetFlag("sda") || !LooksLikeArcHeader(data, 0)) ? SdaOrigin(data) : 0;

        // Entries are decoded lazily, one per iteration, so each member reaches the output before
        // the next header is read.
        var decoder = new Decoder(data, origin);
        foreach (var member in decoder.Run())
        {
            ArchiveUtil.Emit(output, member);
        }
    }

    public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        if (input?.Members is null || input.Members.Count == 0)
            throw new ArgumentException("ARC pack needs at least one input file.", nameof(input));

        var all = new MemoryStream();
        foreach (var member in input.Members)
        {
            var (nm, type) = ArchiveUtil.SplitNameType(member.Name);
            // Names are capped at 16 bytes; a longer name is truncated, and the header's length
            // byte records the truncated count.
            int nameLen = Math.Min(16, nm.Length);
            byte[] content = ReadAll(member.Stream);
            int size = content.Length;
            // The header checksum is the plain sum of all content bytes kept to 16 bits, e.g.
            // bytes 0xFF, 0xFF, 0x02 give 0x0200. The decoder here skips header bytes 2 and 3, so
            // this value is only written.
            int sum = 0;
            foreach (byte b in content) sum += b;
            sum &= 0xffff;

            // The decoder jumps from each header start by compressedBlocks*254, so the next entry
            // must begin exactly there. Example: a 5-character name with 300 bytes of content
            // needs 11+5+300 = 316 bytes, so (316+253)/254 = 2 blocks, and the entry is
            // zero-padded to 508 bytes.
            long dataStart = all.Length;
            // stored entries: compressed-block count covers header(11)+name+data, at 254 bytes/block.
            int compressedBlocks = (int)((HeaderSize + nameLen + (long)size + SD - 1) / SD);
            if (compressedBlocks == 0) compressedBlocks = 1;

            all.WriteByte(1);                            // version 1
            all.WriteByte(ModeStored);                   // mode 0: stored
            all.WriteByte((byte)(sum & 0xff));
            all.WriteByte((byte)((sum >> 8) & 0xff));
            // Size is stored as 24 bits little-endian in header bytes 4 to 6, the same bytes
            // ReadHeader combines into _fileSize.
            all.WriteByte((byte)(size & 0xff));
            all.WriteByte((byte)((size >> 8) & 0xff));
            all.WriteByte((byte)((size >> 16) & 0xff));
            all.WriteByte((byte)(compressedBlocks & 0xff));
            all.WriteByte((byte)((compressedBlocks >> 8) & 0xff));
            // Byte 9 carries the file type as a character, which the decoder maps back with
            // FileTypeFromChar.
            all.WriteByte((byte)ArchiveUtil.TypeLetter(type));
            all.WriteByte((byte)nameLen);
            for (int i = 0; i < nameLen; i++) all.WriteByte(ArchiveUtil.FromAsciiChar(nm[i]));

            all.Write(content, 0, size);

            // Zero padding fills the rest of the last block so the following header lands where
            // the decoder's block arithmetic expects it.
            long want = dataStart + compressedBlocks * (long)SD;
            while (all.Length < want) all.WriteByte(0);
        }

        // The whole archive goes to one output stream created with an empty name.
        var sink = output.Create(string.Empty);
        var bytes = all.ToArray();
        sink.Write(bytes, 0, bytes.Length);
        sink.Flush();
    }

    /// <summary>
    /// This quick plausibility test decides whether the input already starts with an ARC entry. It
    /// requires version 1 or 2, a known mode and a non-zero block count in bytes 7 and 8.
    /// </summary>
    private static bool LooksLikeArcHeader(byte[] data, int at)
    {
        if (at + HeaderSize > data.Length) return false;
        int version = data[at], mode = data[at + 1];
        int blocks = data[at + 7] | (data[at + 8] << 8);
        return (version == 1 || version == 2) && mode <= ModeOnePass && blocks > 0;
    }

    // The self-extractor spans (data[4] - 6) blocks of 254 bytes.
    private static int SdaOrigin(byte[] data)
    {
        // Inputs under 0x3f8 bytes are rejected before byte 4 is read.
        if (data.Length < 0x3f8) throw new InvalidDataException("SDA is too short.");
        int length = (data[4] - 6) * SD;
        // A byte 4 below 6 gives a negative span and is rejected; byte 4 = 10, for example, puts
        // the ARC stream at offset 4*254 = 1016.
        if (length < 0 || length > data.Length) throw new InvalidDataException("SDA self-extractor length is out of range.");
        return length;
    }

    /// <summary>The ARC230 decoder (6disk's CHuffman + LZW + CDeArc section decoders, unified).</summary>
    private sealed class Decoder
    {
        private readonly byte[] _data;
        private readonly int _origin;
        /// <summary>
        /// This is the shared read cursor. Byte reads advance it directly, while NextBit advances
        /// it only after all eight bits of the current byte are consumed.
        /// </summary>
        private int _pos;
        /// <summary>
        /// This is the mask of the next bit in data[_pos], starting at the least significant bit.
        /// ReadHeader resets it to 1 so each entry's bit stream starts at bit 0 of its first data
        /// byte.
        /// </summary>
        private int _bit = 1;
        private int _version, _mode, _type, _nameLen, _compressedBlocks;
        private int _entryStart;
        private byte[] _name = Array.Empty<byte>();
        private long _fileSize;
        /// <summary>
        /// This is the byte value that introduces a run: 0 for version 1 headers and 254 for later
        /// versions.
        /// </summary>
        private int _rleMarker;

        // Huffman table for the current entry (Huffman/Squeeze modes).
        private readonly int[] _huffCode = new int[256];
        private readonly byte[] _huffChar = new byte[256];
        private readonly byte[] _huffBits = new byte[256];
        /// <summary>
        /// This is the index of the first table entry with a non-zero code length after sorting;
        /// FindHuffman starts its search here.
        /// </summary>
        private int _huffFirst;

        // LZW dictionary for the current entry (Crunch/One-pass modes).
        private List<byte[]> _lzw = new();
        private byte[]? _lzwCurrent;
        /// <summary>
        /// _lzwCount is the code number of the most recently added dictionary entry, _lzwBits the
        /// current code width, and _lzwNext the read position inside _lzwCurrent.
        /// </summary>
        private int _lzwNext, _lzwBits, _lzwCount, _lzwPrev;

        public Decoder(byte[] data, int origin) { _data = data; _origin = origin; _pos = origin; }

        public IEnumerable<ArchiveMember> Run()
        {
            if (_data.Length - _origin < HeaderSize)
                throw new InvalidDataException("ARC stream is too short.");
            int files = 0;
            while (ReadHeader())
            {
                // The output buffer is sized from the header but never above 2,097,152 bytes.
                long expected = Math.Min(_fileSize, 2_097_152);
                var buf = new byte[expected];
                int written = 0;
                while (written < expected && _pos < _data.Length)
                {
                    if (!Unpack(out byte b)) break;
                    // Run expansion applies only to packed, squeezed-packed, crunched and one-pass
                    // modes. The marker is followed by a count and a value, and a count of 0 means
                    // 255 in version 1 and 256 otherwise.
                    if (b == _rleMarker && _mode != ModeStored && _mode != ModeSqueezed)
                    {
                        if (!Unpack(out byte cb)) break;
                        int count = cb;
                        if (count == 0) count = _version == 1 ? 0xff : 0x100;
                        if (!Unpack(out b)) break;
                        while (--count > 0 && written < expected - 1L) buf[written++] = b;
                    }
                    // The inner loop writes count-1 copies and this line writes the last, so
                    // marker, 5, 'A' yields five 'A's. The loop stops one short of expected so the
                    // final write still fits.
                    if (written >= expected) break;
                    buf[written++] = b;
                }

                var type = ArchiveUtil.FileTypeFromChar((char)_type);
                string name = ArchiveUtil.NameToString(_name);
                // Unnamed entries get a placeholder built from their position, e.g. file0.
                if (name.Length == 0) name = $"file{files}";
                var content = new byte[written];
                Array.Copy(buf, content, written);
                yield return new ArchiveMember(name, type, content, _name);
                files++;

                // The next header is found by block arithmetic rather than by where decoding
                // stopped, so padding or unread bits never shift it. A span that does not move
                // forward or runs off the data ends the walk.
                long next = _entryStart + _compressedBlocks * (long)SD;
                if (next <= _entryStart || next >= _data.Length) break;
                _pos = (int)next;
            }
            // An input whose first header is an end marker or fails the checks throws here instead
            // of yielding nothing.
            if (files == 0) throw new InvalidDataException("ARC stream contained no entries.");
        }

        /// <summary>
        /// Parses the entry at _pos and leaves _pos at the first data byte, preparing the Huffman
        /// table for squeezed modes and a fresh LZW dictionary otherwise. It returns false at an
        /// end marker, a zero block count or truncated input.
        /// </summary>
        private bool ReadHeader()
        {
            _bit = 1;
            Array.Clear(_huffCode, 0, _huffCode.Length);
            Array.Clear(_huffChar, 0, _huffChar.Length);
            Array.Clear(_huffBits, 0, _huffBits.Length);
            _huffFirst = 0;
            if (_pos + HeaderSize > _data.Length) return false;

            _version = _data[_pos];
            _mode = _data[_pos + 1];
            int sizeLo = _data[_pos + 4], sizeMid = _data[_pos + 5], sizeHi = _data[_pos + 6];
            _compressedBlocks = _data[_pos + 7] | (_data[_pos + 8] << 8);
            _type = _data[_pos + 9];
            _nameLen = _data[_pos + 10];

            // A header with version, mode and type all zero terminates the archive.
            if (_mode == ModeStored && _type == 0 && _version == 0) return false;     // end marker
            if (_compressedBlocks == 0) return false;

            _entryStart = _pos;
            _pos += HeaderSize;

            int nameLenData = Math.Min(16, _nameLen);
            // The full name length from the header is skipped even though at most 16 bytes are
            // kept. A zero byte ends the kept name, and the remaining positions stay ShiftSpace.
            if (_pos + _nameLen > _data.Length) return false;
            var name = new byte[16];
            for (int i = 0; i < 16; i++) name[i] = ArchiveUtil.ShiftSpace;
            for (int i = 0; i < nameLenData; i++)
            {
                byte nb = _data[_pos + i];
                if (nb == 0) break;
                name[i] = nb;
            }
            _name = name;
            _pos += _nameLen;

            // Headers above version 1 carry three more bytes before the data, which are skipped
            // unread.
            if (_version > 1)
            {
                if (_pos + 3 > _data.Length) return false;
                _pos++;        // directory number
                _pos += 2;     // length of directory entry
                _rleMarker = SD;
            }
            else _rleMarker = 0;

            if (_data.Length < _compressedBlocks * (long)SD) return false;

            _fileSize = sizeLo + sizeMid * 256 + sizeHi * 65536;
            // For one-pass entries the header size is replaced by 131072, which becomes the output
            // cap in Run. NextLzw reads a 24-bit length after it meets code 256.
            if (_mode == ModeOnePass) _fileSize = 131072L;

            if (_mode == ModeSqueezed || _mode == ModeSqueezedPacked) return ReadHuffmanTable();
            ResetLzw();
            return true;
        }

        /// <summary>
        /// For each of the 256 byte values in turn, this reads a 5-bit length least significant bit
        /// first, then a code of that many bits. A length of zero marks a value with no code, and
        /// lengths above 24 fail the entry.
        /// </summary>
        private bool ReadHuffmanTable()
        {
            int usedZero = 0;
            for (int i = 0; i < 256; i++)
            {
                _huffChar[i] = (byte)i;
                if (_pos + 1 > _data.Length) return false;
                int bits = GetBitsLsb(5);
                if (bits > 24) return false;
                _huffBits[i] = (byte)bits;
                if (bits > 0)
                {
                    if (_pos + (bits + 7) / 8 > _data.Length) return false;
                    _huffCode[i] = GetBitsLsb(bits);
                }
                else usedZero++;
            }
            // Sort by code length (shortest first) to speed decoding.
            var order = new int[256];
            for (int i = 0; i < 256; i++) order[i] = i;
            // After sorting by length, zero-length entries come first and usedZero of them are
            // skipped through _huffFirst, so FindHuffman scans only real codes in ascending
            // length.
            Array.Sort(order, (a, b) => _huffBits[a].CompareTo(_huffBits[b]));
            var tCode = new int[256]; var tChar = new byte[256]; var tBits = new byte[256];
            for (int i = 0; i < 256; i++) { tCode[i] = _huffCode[order[i]]; tChar[i] = _huffChar[order[i]]; tBits[i] = _huffBits[order[i]]; }
            Array.Copy(tCode, _huffCode, 256); Array.Copy(tChar, _huffChar, 256); Array.Copy(tBits, _huffBits, 256);
            _huffFirst = usedZero;
            return true;
        }

        private void ResetLzw()
        {
            _lzwBits = 9;
            _lzwCurrent = null;
            _lzwNext = 0;
            _lzwCount = 257;
            _lzwPrev = 0;
            _lzw = new List<byte[]>(4096);
            // Codes 0 to 257 start as single-byte entries, so the first added entry lands at list
            // index 258, equal to _lzwCount after its first increment.
            for (int i = 0; i <= 257; i++) _lzw.Add(new[] { (byte)i });
        }

        /// <summary>
        /// Returns one byte for the current mode, before run expansion. False means the stream
        /// ended or failed, which makes Run stop the entry.
        /// </summary>
        private bool Unpack(out byte b)
        {
            switch (_mode)
            {
                case ModeStored or ModePacked:
                    if (_pos >= _data.Length) { b = 0; return false; }
                    b = _data[_pos++];
                    return true;
                case ModeSqueezed or ModeSqueezedPacked:
                    return FindHuffman(out b);
                case ModeCrunched or ModeOnePass:
                    return NextLzw(out b);
                default:
                    b = 0;
                    return false;
            }
        }

        /// <summary>
        /// Builds the code one bit at a time, placing the i-th bit read at bit position i-1, and
        /// after each bit compares it with every table entry of exactly that length. After reading
        /// 1 then 0 the code is 0b01, and only 2-bit entries are checked. It fails after 24 bits or
        /// at the table end.
        /// </summary>
        private bool FindHuffman(out byte b)
        {
            int code = 0;
            int first = _huffFirst;
            for (int bits = 1; bits < 25; bits++)
            {
                if (NextBit()) code |= 1 << (bits - 1);
                while (first < 256 && _huffBits[first] == bits)
                {
                    if (_huffCode[first] == code) { b = _huffChar[first]; return true; }
                    first++;
                }
                if (first >= 256) break;
            }
            b = 0;
            return false;
        }

        /// <summary>
        /// Serves bytes from the current dictionary string and reads a new code only when that
        /// string is used up. Codes are read most significant bit first. The width starts at 9 and
        /// grows by one, up to 12, when _lzwCount reaches 2^width - 2, e.g. at 510 for 9 bits.
        /// </summary>
        private bool NextLzw(out byte b)
        {
            if (_lzwCurrent == null || _lzwNext >= _lzwCurrent.Length)
            {
                int index = GetBitsMsb(_lzwBits);
                if (index == 256)                                   // end of stream
                {
                    if (_mode == ModeOnePass)
                    {
                        GetBitsMsb(16);
                        _fileSize = GetBitsMsb(24);                 // file length from the end
                    }
                    b = 0;
                    return false;
                }
                // For a known code, the new entry is the previous string plus the first byte of
                // this code's string. For the code one past the dictionary end, _lzwPrev keeps the
                // previous code, the entry becomes the previous string plus its own first byte,
                // and that new entry is what gets output.
                if (index < _lzw.Count) _lzwPrev = index;
                if (_lzwPrev >= _lzw.Count) { b = 0; return false; }
                byte[]? w = null;
                if (_lzwCurrent != null)
                {
                    // No entry is added for the first code after a reset because there is no
                    // previous string yet.
                    _lzwCount++;
                    if (_lzwBits < 12 && _lzwCount == (1 << _lzwBits) - 2) _lzwBits++;
                    w = new byte[_lzwCurrent.Length + 1];
                    Array.Copy(_lzwCurrent, w, _lzwCurrent.Length);
                    w[_lzwCurrent.Length] = _lzw[_lzwPrev][0];
                    _lzw.Add(w);
                }
                _lzwCurrent = (index == _lzwCount) ? w : _lzw[_lzwPrev];
                if (_lzwCurrent == null) { b = 0; return false; }
                _lzwNext = 0;
            }
            b = _lzwCurrent[_lzwNext++];
            return true;
        }

        /// <summary>
        /// Reads bits least significant first within each byte. Past the end of data it returns 0
        /// without advancing, so the readers above see zero bits there.
        /// </summary>
        private bool NextBit()
        {
            if (_pos >= _data.Length) return false;
            bool bit = (_data[_pos] & _bit) != 0;
            _bit <<= 1;
            if (_bit == 256) { _bit = 1; _pos++; }
            return bit;
        }

        private int GetBitsLsb(int n)
        {
            int val = 0;
            for (int i = 0; i < n; i++) if (NextBit()) val |= 1 << i;
            return val;
        }

        /// <summary>
        /// Places the first bit read in the highest position: bits 1, 1, 0 give 6 here but 3 from
        /// GetBitsLsb.
        /// </summary>
        private int GetBitsMsb(int n)
        {
            int val = 0;
            for (int i = 0; i < n; i++) val = (val << 1) | (NextBit() ? 1 : 0);
            return val;
        }
    }
}
