/*
 * Unpacks every live member of a ZOO archive held entirely in memory and writes each under its
 * bare file name. Unpack checks the header magic, then walks the chain of directory entries, each
 * of which points at the next. It hands each member's packed bytes to Decode and checks the result
 * against the entry's CRC-16 before writing it. Decode picks a plain copy, the LzwDecoder or the
 * LzhDecoder by the method byte. Each decoder is a one-shot object that owns an output buffer
 * sized to the entry's original length and throws if it produces a different count.
 */
namespace SixCrunch.Common;

/// <summary>
/// Pure-managed unpacker for ZOO archives. Ported from unzoo.c and lzd.c.
/// Unpack-only; handles stored, lzd (LZW) and lzh (Huffman) members.
/// </summary>
public sealed class ZooCodec : CodecBase, IDetectable
{
    /// <summary>
    /// Stored little-endian, so on disk it appears as DC A7 C4 FD, matching the detection
    /// signature.
    /// </summary>
    private const uint ArchiveMagic = 0xFDC4A7DCu;

    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "zoo",
        DisplayName = "ZOO archive",
        Platform = Platform.CrossPlatform,
        PayloadKind = PayloadKind.Archive,
        Description = "Rahul Dhesi's ZOO archive; unpacks members (stored / lzd-LZW / lzh-Huffman).",
        InputExtensions = new[] { "zoo" },
        OutputExtensions = Array.Empty<string>(),
        Capabilities = new CodecCapabilities { CanPack = false, CanUnpack = true, ConsumesMultipleFiles = true },
        License = "public-domain",
        SourceProvenance = "sources/zoo-master/src/unzoo.c (Schoenert) + lzd.c (Dhesi)",
        Signatures = new[] { new DetectionSignature { Offset = 20, Magic = new byte[] { 0xDC, 0xA7, 0xC4, 0xFD }, Description = "ZOO binary magic 0xFDC4A7DC at offset 0x14" } },
    };

    public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
        // The whole archive is loaded up front because directory entries and member data are
        // reached by absolute offsets read from the file.
        byte[] arc = ReadAll(SingleMemberOf(input).Stream);
        // 28 bytes covers the magic at 20 and the 32-bit first-entry pointer at 24.
        if (arc.Length < 28 || ReadU32(arc, 20) != ArchiveMagic)
            throw new InvalidDataException("not a ZOO archive (magic 0xFDC4A7DC missing at offset 0x14).");

        // Offset 24 holds the position of the first directory entry; entries chain forward.
        long entry = ReadU32(arc, 24);
        int extracted = 0;
        // An entry needs 51 fixed bytes, so a zero pointer, or one whose fixed part would run past
        // the end, stops the walk; a 1000-byte archive accepts entries up to offset 949.
        while (entry > 0 && entry + 51 <= arc.Length)
        {
            int e = (int)entry;
            // Each entry repeats the archive magic at its start; anything else ends the walk
            // without an error.
            if (ReadU32(arc, e) != ArchiveMagic)
                break;
            byte type = arc[e + 4], method = arc[e + 5];
            long nextDir = ReadU32(arc, e + 6);
            long posDat = ReadU32(arc, e + 10);
            int storedCrc = ReadU16(arc, e + 18);
            long sizOrg = ReadU32(arc, e + 20);
            long sizNow = ReadU32(arc, e + 24);
            byte deleted = arc[e + 30];
            // Requiring the next pointer to move strictly forward means the loop ends even on a
            // chain that points back at itself; an entry whose pointer does not move forward is
            // itself not extracted.
            if (nextDir <= entry)
                break;
            entry = nextDir;

            // The pointer has already advanced, so skipping a deleted entry still continues the
            // chain.
            if (deleted == 1)
                continue;
            string name = ReadEntryName(arc, e, type);
            // checked makes an original size above int.MaxValue throw OverflowException before any
            // buffer is sized from it.
            byte[] data = Decode(arc, method, (int)posDat, checked((int)sizOrg), (int)sizNow);
            // The 16-bit CRC doubles as the integrity check on decode.
            if (Crc16(data) != storedCrc)
                throw new InvalidDataException($"ZOO member '{name}' failed CRC-16 check.");
            // Directory parts are stripped so members are written flat; a name that reduces to
            // nothing gets a numbered fallback, e.g. file2 when two members were already written.
            name = MemberFileName(name);
            if (name.Length == 0)
                name = $"file{extracted}";
            var sink = output.Create(name);
            sink.Write(data, 0, data.Length);
            sink.Flush();
            extracted++;
        }
        // Reached when the chain holds only deleted entries or the first pointer is zero or out of
        // range.
        if (extracted == 0)
            throw new InvalidDataException("ZOO archive contained no extractable members.");
    }

    /// <summary>
    /// Reads the first 24 bytes one at a time, leaving the stream advanced by what was read; a
    /// stream shorter than 24 bytes or with another value at offset 20 gives false with zero
    /// confidence.
    /// </summary>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0;
        reason = null;
        Span<byte> head = stackalloc byte[24];
        int got = 0, b;
        while (got < head.Length && (b = input.ReadByte()) >= 0)
            head[got++] = (byte)b;
        if (got >= 24 && ReadU32Span(head, 20) == ArchiveMagic)
        {
            confidence = 0.98;
            reason = "ZOO magic 0xFDC4A7DC at offset 0x14";
            return true;
        }
        return false;
    }

    // ───── entry header parsing ─────

    private static string ReadEntryName(byte[] data, int entryStart, byte type)
    {
        // Short NUL-terminated name (up to 13 bytes) at entry+38. Type 2 entries
        // may carry a longer name in the variable part of the header.
        string name = ReadAsciiZ(data, entryStart + 38, 13);
        // Only type 2 entries are searched for a long name; every other type keeps the short one.
        if (type != 2)
            return name;
        int varDesc = entryStart + 51;
        // A zero 16-bit value at entry+51 means no long name; otherwise the byte at entry+56 gives
        // its length and the name follows at entry+58.
        int descLen = ReadU16(data, varDesc) <= 0 ? 0 : data[varDesc + 5];
        if (descLen > 0)
        {
            int varHdr = varDesc + 7;
            // If the long name would run past the archive end, the short name is kept.
            if (varHdr + descLen <= data.Length)
                return ReadAsciiZ(data, varHdr, descLen);
        }
        return name;
    }

    /// <summary>
    /// Keeps the text after the last '/', '\' or ':', so "dir/sub\a.txt" becomes "a.txt"; "dir/",
    /// "." and ".." all become empty.
    /// </summary>
    private static string MemberFileName(string name)
    {
        string leaf = name[(name.LastIndexOfAny(new[] { '/', '\\', ':' }) + 1)..];
        return leaf is "." or ".." ? string.Empty : leaf;
    }

    /// <summary>
    /// Stops at a NUL, at max bytes or at the end of data, and maps any byte outside printable
    /// ASCII to '_', so the bytes 'a', 0x09 read as "a_".
    /// </summary>
    private static string ReadAsciiZ(byte[] data, int start, int max)
    {
        int len = 0;
        while (len < max && start + len < data.Length && data[start + len] != 0)
            len++;
        var chars = new char[len];
        for (int i = 0; i < len; i++)
        {
            byte c = data[start + i];
            chars[i] = c is >= 32 and < 127 ? (char)c : '_';
        }
        return new string(chars);
    }

    /// <summary>
    /// Only the stored method uses the packed size; both decoders run to their own end marker and
    /// then compare against the original size.
    /// </summary>
    private static byte[] Decode(byte[] data, byte method, int posdat, int sizorg, int siznow) => method switch
    {
        0 => ZooStored(data, posdat, sizorg, siznow),
        1 => new LzwDecoder(data, posdat, sizorg).Run(),
        2 => new LzhDecoder(data, posdat, sizorg).Run(),
        _ => throw new InvalidDataException($"ZOO: unsupported packing method {method}."),
    };

    private static byte[] ZooStored(byte[] data, int posdat, int sizorg, int siznow)
    {
        // The result is always sizorg bytes long; any bytes not copied stay zero.
        var outp = new byte[sizorg];
        // siznow can be over- or under-reported by broken writers; clamp to both
        // the output buffer and the bytes actually present in the archive.
        int n = Math.Max(0, Math.Min(sizorg, Math.Min(siznow, data.Length - posdat)));
        // Worked case: original 10, packed 20 and only 6 bytes left after posdat give n = 6, so
        // the last 4 output bytes stay zero; a posdat past the end makes the difference negative
        // and n becomes 0.
        if (n > 0)
            Array.Copy(data, posdat, outp, 0, n);
        return outp;
    }

    // Reflected CRC-16, polynomial 0xA001.
    private static readonly ushort[] CrcTab = BuildCrcTab();

    /// <summary>
    /// Each entry is the CRC of one byte value, found by shifting it right eight times and XORing
    /// in 0xA001 whenever a 1 bit falls out.
    /// </summary>
    private static ushort[] BuildCrcTab()
    {
        var tab = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            uint c = (uint)i;
            for (int k = 8; k > 0; k--)
                c = (c >> 1) ^ ((c & 1) != 0 ? 0xA001u : 0u);
            tab[i] = (ushort)c;
        }
        return tab;
    }

    /// <summary>
    /// Starts from 0 with no final XOR, feeding each byte through the table low bits first; empty
    /// input gives 0.
    /// </summary>
    private static int Crc16(byte[] data)
    {
        uint c = 0;
        foreach (byte b in data)
            c = (c >> 8) ^ CrcTab[(int)((c ^ b) & 0xff)];
        return (int)(c & 0xffff);
    }

    /// <summary>
    /// Both readers are little-endian, the order of the archive's header fields.
    /// </summary>
    private static int ReadU16(byte[] d, int at) => d[at] | (d[at + 1] << 8);
    private static uint ReadU32(byte[] d, int at) => (uint)(d[at] | (d[at + 1] << 8) | (d[at + 2] << 16) | (d[at + 3] << 24));

    /// <summary>
    /// Same as ReadU32 but over the stack buffer used by TryDetect.
    /// </summary>
    private static uint ReadU32Span(ReadOnlySpan<byte> d, int at) =>
        (uint)(d[at] | (d[at + 1] << 8) | (d[at + 2] << 16) | (d[at + 3] << 24));

    // ───── lzh: LZ77 + per-block static Huffman codes ─────

    /// <summary>
    /// Decoder for the lzh method: three canonical Huffman codes per block —
    /// literal/length (511 symbols), distance log (14), and a 19-symbol
    /// pre-code that describes the literal/length code's own lengths.
    /// </summary>
    private sealed class LzhDecoder
    {
        /// <summary>
        /// Literal/length symbols 0..255 are bytes; 256..510 are match lengths, symbol minus 256
        /// plus 3, so 256 means 3 and 510 means 257.
        /// </summary>
        private const int MaxLit = 0xff, MinLen = 0x3, MaxLen = 0x100, MaxCode = 510, BitsCode = 9;
        /// <summary>
        /// Log symbols 0..13 pick a distance range and pre-code symbols 0..18 describe
        /// literal/length code lengths; each Bits constant is the width of that table's
        /// symbol-count field.
        /// </summary>
        private const int MaxLog = 13, BitsLog = 4, MaxPre = 18, BitsPre = 5;

        // Canonical-Huffman decode trees; node indices are reused across the
        // three codes (shared treeLeft/treeRight pool).
        private readonly ushort[] _treeLeft = new ushort[2 * MaxCode + 1], _treeRight = new ushort[2 * MaxCode + 1];
        /// <summary>
        /// Root lookup tables indexed by the next input bits: 4096 slots (12 bits) for
        /// literal/length and 256 (8 bits) for the other two.
        /// </summary>
        private readonly ushort[] _tabCode = new ushort[1 << (BitsCode + 3)], _tabLog = new ushort[1 << 8], _tabPre = new ushort[1 << 8];
        /// <summary>
        /// Code length per symbol; 0 marks a symbol that has no code.
        /// </summary>
        private readonly byte[] _lenCode = new byte[MaxCode + 1], _lenLog = new byte[MaxLog + 1], _lenPre = new byte[MaxPre + 1];

        private readonly byte[] _arc;
        private int _pos;
        private readonly int _end;
        /// <summary>
        /// _bits holds the unread bits with the next one at position _bitc-1; a Flush of at most 16
        /// bits leaves _bitc between 16 and 31, so a 16-bit Peek then has enough data.
        /// </summary>
        private ulong _bits;
        private int _bitc;
        private readonly byte[] _out;
        private int _oi;

        public LzhDecoder(byte[] arc, int start, int outSize)
        {
            _arc = arc;
            _pos = start;
            _end = arc.Length;
            _out = new byte[outSize];
        }

        /// <summary>
        /// Reads a big-endian 16-bit word, padding with zeros past the archive end instead of
        /// throwing.
        /// </summary>
        private int FlahRead()
        {
            int hi = _pos < _end ? _arc[_pos++] : 0;
            int lo = _pos < _end ? _arc[_pos++] : 0;
            return (hi << 8) | lo;
        }

        /// <summary>
        /// Returns the next n bits, most significant first, without consuming them.
        /// </summary>
        private long Peek(int n) => (long)(_bits >> (_bitc - n)) & ((1L << n) - 1);

        private void Flush(int n)
        {
            _bitc -= n;
            if (_bitc < 16)
            {
                _bits = (_bits << 16) + (uint)FlahRead();
                _bitc += 16;
            }
        }

        public byte[] Run()
        {
            _bits = 0;
            _bitc = 0;
            // Flush(0) on the empty buffer loads the first word; each block then begins with a
            // 16-bit count of the symbols it holds, and a count of 0 ends the member.
            Flush(0);
            long chunkSize = Peek(16);
            Flush(16);

            while (chunkSize != 0)
            {
                // The order matters: literal/length lengths are coded with the pre-code, and
                // log-tree nodes (numbered from 14) may overwrite pre-code nodes (from 19), which
                // are no longer needed by then; literal/length nodes start at 511 and stay clear
                // of both.
                ReadPreTable();
                ReadCodeTable();
                ReadLogTable();

                while (chunkSize-- > 0)
                {
                    long code = DecodeSymbol(_tabCode, _lenCode, BitsCode + 3, MaxCode);
                    if (code <= MaxLit)
                    {
                        _out[_oi++] = (byte)code;
                    }
                    else
                    {
                        // Example: code 260 gives length 260 - 256 + 3 = 7.
                        int length = (int)(code - MaxLen + MinLen);
                        long logRaw = DecodeSymbol(_tabLog, _lenLog, 8, MaxLog);
                        // Log symbol 0 means distance 0; otherwise the distance is 2^(logRaw-1)
                        // plus logRaw-1 extra bits, so logRaw 4 with extra bits 101 gives 8 + 5 =
                        // 13. The copy starts distance+1 bytes back, so distance 0 repeats the
                        // previous byte.
                        long log = logRaw == 0 ? 0 : (1L << (int)(logRaw - 1)) + Peek((int)(logRaw - 1));
                        if (logRaw != 0)
                            Flush((int)(logRaw - 1));
                        int from = (int)(_oi - log - 1);
                        if (from < 0)
                            throw new InvalidDataException("ZOO lzh: back-reference before start of output.");
                        // Copying byte by byte lets a match overlap its own output, so a short
                        // pattern repeats to fill a longer length.
                        for (int i = 0; i < length; i++)
                            _out[_oi++] = _out[from++];
                    }
                }
                chunkSize = Peek(16);
                Flush(16);
            }

            if (_oi != _out.Length)
                throw new InvalidDataException($"ZOO lzh: produced {_oi} bytes, header claimed {_out.Length}.");
            return _out;
        }

        /// <summary>Decode one symbol against a code with lengths in `len[]` (0..maxSym).</summary>
        private long DecodeSymbol(ushort[] tab, byte[] len, int tableBits, int maxSym)
        {
            // Table values up to maxSym are symbols whose code fits the root table, so only the
            // true length is consumed. Larger values are tree node ids, so the full root width is
            // consumed and the rest is walked one bit at a time, with 1 going right.
            int code = tab[Peek(tableBits)];
            if (code <= maxSym)
            {
                Flush(len[code]);
            }
            else
            {
                Flush(tableBits);
                do
                {
                    code = Peek(1) != 0 ? _treeRight[code] : _treeLeft[code];
                    Flush(1);
                }
                while (code > maxSym);
            }
            return code;
        }

        private void ReadPreTable()
        {
            // A 5-bit count of 0 means a one-symbol code: every root slot holds that symbol and
            // all lengths are 0, so decoding it consumes no bits. Otherwise each length is 3 bits,
            // and 7 grows by one per following 1 bit up to a terminating 0, so 111 1 1 0 gives 9.
            long n = Peek(BitsPre);
            Flush(BitsPre);
            if (n == 0)
            {
                long which = Peek(BitsPre);
                Flush(BitsPre);
                for (int i = 0; i < MaxLen; i++)
                    _tabPre[i] = (ushort)which;
                for (int i = 0; i <= MaxPre; i++)
                    _lenPre[i] = 0;
                return;
            }
            int k = 0;
            while (k < n)
            {
                long x = Peek(3);
                Flush(3);
                if (x == 7)
                {
                    while (Peek(1) != 0) { x++; Flush(1); }
                    Flush(1);
                }
                _lenPre[k++] = (byte)x;
                // After the third length, 2 bits give a run of zero lengths; bits 10 insert two
                // zeros, so the next length read belongs to symbol 5.
                if (k == MinLen)
                {
                    long num0 = Peek(2);
                    Flush(2);
                    while (num0-- > 0)
                        _lenPre[k++] = 0;
                }
            }
            while (k <= MaxPre)
                _lenPre[k++] = 0;
            if (!MakeTable(MaxPre + 1, _lenPre, 8, _tabPre))
                throw new InvalidDataException("ZOO lzh: pre-code description corrupted.");
        }

        private void ReadCodeTable()
        {
            // The 9-bit count and one-symbol case mirror ReadPreTable, but each length here is
            // read through the pre-code, decoded inline against its 8-bit root table and shared
            // tree.
            long n = Peek(BitsCode);
            Flush(BitsCode);
            if (n == 0)
            {
                long which = Peek(BitsCode);
                Flush(BitsCode);
                for (int i = 0; i < (1 << (BitsCode + 3)); i++)
                    _tabCode[i] = (ushort)which;
                for (int i = 0; i <= MaxCode; i++)
                    _lenCode[i] = 0;
                return;
            }
            int k = 0;
            while (k < n)
            {
                int x = _tabPre[Peek(8)];
                if (x > MaxPre)
                {
                    Flush(8);
                    do
                    {
                        x = Peek(1) != 0 ? _treeRight[x] : _treeLeft[x];
                        Flush(1);
                    }
                    while (x > MaxPre);
                }
                else
                {
                    Flush(_lenPre[x]);
                }

                // Pre-code symbols 0, 1 and 2 are runs of 1, 3..18 or 20..531 zero lengths; any
                // other symbol x is a real length x-2, so symbol 5 means a 3-bit code.
                if (x <= 2)
                {
                    if (x == 0)
                    {
                        x = 1;
                    }
                    else if (x == 1)
                    {
                        x = (int)Peek(4) + 3;
                        Flush(4);
                    }
                    else
                    {
                        x = (int)Peek(9) + 20;
                        Flush(9);
                    }
                    while (x-- > 0)
                        _lenCode[k++] = 0;
                }
                else
                {
                    _lenCode[k++] = (byte)(x - 2);
                }
            }
            while (k <= MaxCode)
                _lenCode[k++] = 0;
            if (!MakeTable(MaxCode + 1, _lenCode, BitsCode + 3, _tabCode))
                throw new InvalidDataException("ZOO lzh: literal/length code description corrupted.");
        }

        private void ReadLogTable()
        {
            // Same layout as the pre-code but with a 4-bit count and no zero-run field.
            long n = Peek(BitsLog);
            Flush(BitsLog);
            if (n == 0)
            {
                long which = Peek(BitsLog);
                Flush(BitsLog);
                for (int i = 0; i < MaxLen; i++)
                    _tabLog[i] = (ushort)which;
                for (int i = 0; i <= MaxLog; i++)
                    _lenLog[i] = 0;
                return;
            }
            int k = 0;
            while (k < n)
            {
                long x = Peek(3);
                Flush(3);
                if (x == 7)
                {
                    while (Peek(1) != 0) { x++; Flush(1); }
                    Flush(1);
                }
                _lenLog[k++] = (byte)x;
            }
            while (k <= MaxLog)
                _lenLog[k++] = 0;
            if (!MakeTable(MaxLog + 1, _lenLog, 8, _tabLog))
                throw new InvalidDataException("ZOO lzh: log code description corrupted.");
        }

        /// <summary>
        /// Build a packed decode table for a canonical Huffman code. Codes longer
        /// than the root table tail off into the shared treeLeft/treeRight pool.
        /// </summary>
        private bool MakeTable(int nchar, byte[] bitlen, int tableBits, ushort[] table)
        {
            var count = new int[17];
            for (int i = 0; i < nchar; i++)
                count[bitlen[i]]++;
            // Each length-i code covers 2^(16-i) of a 16-bit code space, so start[i] becomes the
            // first 16-bit code of length i in canonical order.
            var start = new int[18];
            start[1] = 0;
            for (int i = 1; i <= 16; i++)
                start[i + 1] = start[i] + (count[i] << (16 - i));
            // A complete code fills exactly 65536: lengths 1,2,2 give 32768+16384+16384 and pass,
            // while 1,2 gives 49152 and is rejected; all-zero lengths sum to 0 and also pass.
            if ((start[17] & 0xffff) != 0)
                return false; // bad code description
            // Lengths that fit the root table get starts scaled to table indices and a weight
            // equal to the slots they fill (with 8 table bits, a 3-bit code fills 32); longer
            // lengths keep 16-bit starts and weights.
            int shift = 16 - tableBits;
            var weight = new int[17];
            for (int i = 1; i <= tableBits; i++)
            {
                start[i] >>= shift;
                weight[i] = 1 << (tableBits - i);
            }
            for (int i = tableBits + 1; i <= 16; i++)
                weight[i] = 1 << (16 - i);

            Array.Clear(table, 0, 1 << tableBits);
            // New tree nodes are numbered from nchar upward, so any value above the largest symbol
            // is a node, which is how the decoders tell nodes from symbols. Only the root table is
            // cleared; each new node clears its own children, and 0 in a slot means no node yet.
            int avail = nchar;
            int mask = 1 << (15 - tableBits);
            for (int ch = 0; ch < nchar; ch++)
            {
                int len = bitlen[ch];
                if (len == 0)
                    continue;
                if (len <= tableBits)
                {
                    int codeBeg = start[len];
                    for (int i = 0; i < weight[len]; i++)
                        table[i + codeBeg] = (ushort)ch;
                }
                else
                {
                    // code uses more bits than the root table: tail off the subtree
                    int codeBeg = start[len];
                    int leafType = 0;
                    // codeBeg >> shift is the root slot for the code's first tableBits bits; mask
                    // then tests the next bit below them as codeBeg shifts left each step.
                    int ptr = codeBeg >> shift;
                    for (int cnt = len - tableBits; cnt != 0; cnt--)
                    {
                        // leafType says where ptr points: 0 the root table, 1 a left child, 2 a
                        // right child.
                        int nxt = leafType switch { 1 => _treeLeft[ptr], 0 => table[ptr], _ => _treeRight[ptr] };
                        if (nxt == 0)
                        {
                            _treeLeft[avail] = _treeRight[avail] = 0;
                            nxt = avail++;
                            if (leafType == 0) table[ptr] = (ushort)nxt;
                            else if (leafType == 1) _treeLeft[ptr] = (ushort)nxt;
                            else _treeRight[ptr] = (ushort)nxt;
                        }
                        if ((codeBeg & mask) != 0)
                        {
                            leafType = 2;
                            ptr = nxt;
                        }
                        else
                        {
                            leafType = 1;
                            ptr = nxt;
                        }
                        codeBeg <<= 1;
                    }
                    if (leafType == 0) table[ptr] = (ushort)ch;
                    else if (leafType == 1) _treeLeft[ptr] = (ushort)ch;
                    else _treeRight[ptr] = (ushort)ch;
                }
                // Advancing by weight gives the next symbol of the same length the next canonical
                // code.
                start[len] += weight[len];
            }
            return true;
        }
    }

    // ───── lzd: LZW with 9..13-bit codes and stack emit ─────

    /// <summary>LZW decoder for the lzd method (code width 9 to 13 bits).</summary>
    private sealed class LzwDecoder
    {
        /// <summary>
        /// Masks[n] keeps the low n bits and is only meaningful for widths 9..13.
        /// </summary>
        private static readonly int[] Masks = { 0, 0, 0, 0, 0, 0, 0, 0, 0, 511, 1023, 2047, 4095, 8191 };
        /// <summary>
        /// Code 256 resets the dictionary, 257 ends the data, and new strings are numbered from
        /// 258.
        /// </summary>
        private const int MaxBits = 13, Clear = 0x100, ZEof = 0x101, FirstFree = 0x102, MaxMax = 1 << MaxBits;

        private readonly byte[] _arc;
        private readonly int _base;
        private readonly int _end;
        /// <summary>
        /// Each dictionary entry is a last byte (_zch) and a prefix code (_next); following _next
        /// from any code reaches a value 0..255, the string's first byte.
        /// </summary>
        private readonly int[] _next = new int[MaxMax + 10];
        private readonly byte[] _zch = new byte[MaxMax + 10];
        /// <summary>
        /// Bytes are pushed last to first and popped to the output in order.
        /// </summary>
        private readonly int[] _stack = new int[MaxMax + 10];
        private long _bitOffset;
        private int _nbits;
        private int _maxCode;
        private int _freeCode;
        private int _sp;
        private readonly byte[] _out;
        private int _oi;

        public LzwDecoder(byte[] arc, int start, int outSize)
        {
            _arc = arc;
            _base = start;
            _end = arc.Length;
            _out = new byte[outSize];
        }

        /// <summary>
        /// Reads outside the archive yield 0; the unsigned compare also rejects a negative index.
        /// </summary>
        private int ByteAt(int i) => (uint)(_base + i) < (uint)_end ? _arc[_base + i] : 0;

        /// <summary>
        /// Codes are packed low bit first; with _bitOffset 13 and 9-bit codes, pos is 5 and ofs 1,
        /// so bits 5..7 of byte 1, all of byte 2 and bits 0..2 of byte 3 (through the mask) form
        /// the code.
        /// </summary>
        private int RdCode()
        {
            int pos = (int)(_bitOffset & 7);
            int ofs = (int)(_bitOffset >> 3);
            _bitOffset += _nbits;
            // read across up to 3 bytes
            int r = ByteAt(ofs) | (ByteAt(ofs + 1) << 8);
            if (pos != 0)
                r = (r >> pos) | (ByteAt(ofs + 2) << (16 - pos));
            return r & Masks[_nbits];
        }

        /// <summary>
        /// Width starts at 9 bits and grows each time the next free code reaches _maxCode (512,
        /// then 1024 and so on).
        /// </summary>
        private void InitTab()
        {
            _nbits = 9;
            _maxCode = 0x200;
            _freeCode = FirstFree;
        }

        private void Push(int v) => _stack[_sp++] = v;
        private int Pop() => _stack[--_sp];
        private void Wr(int ch) => _out[_oi++] = (byte)ch;

        public byte[] Run()
        {
            InitTab();
            _sp = 0;

            int oldCode = 0, inCode = 0;
            int code = RdCode();
            while (code != ZEof)
            {
                if (code == Clear)
                {
                    InitTab();
                    // After a reset the next code is a plain byte; it is written directly and
                    // becomes the prefix for the next dictionary entry.
                    code = oldCode = inCode = RdCode();
                    if (code == ZEof)
                        break;
                    Wr(inCode);
                    code = RdCode();
                    continue;
                }

                int curCode = code;
                // A code not yet in the dictionary can only be the previous string plus its own
                // first byte, so the previous code is decoded with that byte pushed first, making
                // it come out last.
                if (code >= _freeCode)
                {
                    code = oldCode;
                    Push(inCode);
                }
                while (code > 0xff)
                {
                    Push(_zch[code]);
                    code = _next[code];
                }
                // After the walk, code is the string's first byte, which also becomes the last
                // byte of the entry added below.
                inCode = code;
                Push(inCode);
                while (_sp != 0)
                    Wr(Pop());

                _zch[_freeCode] = (byte)inCode;
                _next[_freeCode] = oldCode;
                _freeCode++;
                // Example: when _freeCode reaches 512 the width becomes 10 and _maxCode 1024; at
                // 13 bits the width stops growing.
                if (_freeCode >= _maxCode && _nbits < MaxBits)
                {
                    _nbits++;
                    _maxCode <<= 1;
                }
                // oldCode keeps the code as read, not the value walked down to, so the next
                // entry's prefix is the whole previous string.
                oldCode = curCode;
                code = RdCode();
            }
            if (_oi != _out.Length)
                throw new InvalidDataException($"ZOO lzd: produced {_oi} bytes, header claimed {_out.Length}.");
            return _out;
        }
    }
}
