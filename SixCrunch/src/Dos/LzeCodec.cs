/*
 * Packs and unpacks a headerless LZSS stream: a 4-byte big-endian length, the first data byte as
 * is, then groups made of one control byte followed by the literal and match bytes its bits
 * announce. Packing reads the whole input and asks MatchFinder for the longest earlier match at
 * each position. Encoder picks the literal, short or long form and returns how many bytes that
 * covered, and those positions are then inserted into the hash chains. Unpacking replays the
 * tokens through a 16384-byte ring, stops at a long match with a zero length byte, and checks the
 * byte count against the header.
 */
using System;
using System.IO;

namespace SixCrunch.Dos;

/// <summary>
/// LZE — a small LZSS-family stream compressor descended from LZEXE 0.91.
/// Reference: <c>sources/dos-lze/</c> (lze.c / lzedec.c / lze.h).
///
/// <para>Format (no magic on disk): a 4-byte big-endian length of the uncompressed data, the first data byte raw,
/// then the LZSS bitstream.</para>
///
/// Bitstream (LZEXE family):
/// <list type="bullet">
///   <item>Control bits are read MSB first, 8 at a time; bit=1 literal, bit=0 match.</item>
///   <item>Match after a 0-bit:
///     <list type="bullet">
///       <item>If next bit is 0: short match, 2 bits of count, then a distance byte.</item>
///       <item>If next bit is 1: long match, 13 bits of distance and a 3-bit count in two bytes; a zero count is followed
///       by a length byte, where 0 ends the stream.</item>
///     </list>
///   </item>
/// </list>
/// </summary>
public sealed class LzeCodec : CodecBase
{
    /// <summary>
    /// The window is a ring of N bytes indexed through &amp; NMask, so N must stay a power of two
    /// with NMask = N - 1; it holds twice the 8192-byte longest distance.
    /// </summary>
    private const int N = 16384;        // ring size
    private const int NMask = 16383;
    private const int F = 256;
    /// <summary>
    /// Short matches reach 1 to 256 bytes back, stored as one byte holding 256 minus the distance;
    /// long matches reach 1 to 8192 back, stored as 13 bits holding 8192 minus the distance.
    /// </summary>
    private const int MaxShortDist = 256;
    private const int MaxLongDist = 8192;
    private const int MaxChain = 2048;

    public LzeCodec()
    {
        Descriptor = new CodecDescriptor
        {
            Id = "lze",
            DisplayName = "LZE (GORRY)",
            Platform = Platform.Dos,
            PayloadKind = PayloadKind.StreamCompressor,
            Description = "Small LZSS-family stream compressor in the LZEXE lineage (GORRY, 1995/2008).",
            InputExtensions = new[] { "bin" },
            OutputExtensions = new[] { "lze" },
            Capabilities = CodecCapabilities.RoundTrip,
            License = "public-domain",
            SourceProvenance = "sources/dos-lze/ (lze.c, lzedec.c)",
            Signatures = new[]
            {
                new DetectionSignature { Description = "no magic — 4-byte big-endian raw length header + LZSS bitstream" },
            },
        };
    }

    public override CodecDescriptor Descriptor { get; }

    // ------------------------------------------------------------------ decode

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        long uncomplen = ReadUInt32BE(input);

        byte[] win = new byte[N];
        int r = 16128;          // N - F

        int first = input.ReadByte();
        // A missing first byte is accepted only when the header said 0 or was itself short (-1).
        if (first < 0)
        {
            if (uncomplen > 0) throw new EndOfStreamException("truncated LZE stream (first byte).");
            return;             // no payload
        }
        output.WriteByte((byte)first);
        win[r] = (byte)first;
        r = (r + 1) & NMask;

        uint flags = 0;
        int flagsCount = 0;
        long written = 1;

        while (GetBit(input, ref flags, ref flagsCount, out bool literalFlag))
        {
            if (literalFlag)
            {
                int ch = input.ReadByte();
                if (ch < 0) break;
                output.WriteByte((byte)ch);
                win[r] = (byte)ch;
                r = (r + 1) & NMask;
                written++;
                continue;
            }

            // Match
            int count, offset;
            if (GetBit(input, ref flags, ref flagsCount, out bool longFlag) == false)
                throw new EndOfStreamException("truncated LZE stream (match selector).");

            if (longFlag)
            {
                int hi = input.ReadByte();
                int lo = input.ReadByte();
                if (hi < 0 || lo < 0) throw new EndOfStreamException("truncated LZE long match.");
                // The two bytes are big-endian: the top 13 bits hold 8192 minus the distance and
                // the low 3 bits the count field; e.g. 0xFC 0xE2 gives field 2, length 4, and
                // 0x1F9C = 8092, distance 100.
                int packed = (hi << 8) | lo;
                int countField = packed & 7;
                packed >>= 3;

                // A 0 count field means a length byte follows: 0 is the end mark and n gives n +
                // 1; fields 1 to 7 give lengths 3 to 9.
                if (countField == 0)
                {
                    int c = input.ReadByte();
                    if (c < 0) throw new EndOfStreamException("truncated LZE length byte.");
                    if (c == 0) break;       // end mark
                    count = c + 1;
                }
                else
                {
                    count = countField + 2;
                }
                // A negative result is fine: & NMask below wraps it into the ring because N is a
                // power of two.
                offset = r - (MaxLongDist - packed);     // 13-bit distance back
            }
            else
            {
                if (GetBit(input, ref flags, ref flagsCount, out bool c1) == false)
                    throw new EndOfStreamException("truncated LZE short count.");
                if (GetBit(input, ref flags, ref flagsCount, out bool c2) == false)
                    throw new EndOfStreamException("truncated LZE short count.");
                count = (c1 ? 2 : 0) + (c2 ? 1 : 0) + 2;

                int dist = input.ReadByte();
                if (dist < 0) throw new EndOfStreamException("truncated LZE short distance.");
                offset = r - (MaxShortDist - dist);
            }

            // Each copied byte is written into the ring before the next is read, so a match may
            // overlap its own output; e.g. distance 1, length 4 repeats the last byte four times.
            for (int i = 0; i < count; i++)
            {
                byte b = win[(offset + i) & NMask];
                output.WriteByte(b);
                win[r] = b;
                r = (r + 1) & NMask;
                written++;
            }
        }

        // Ending at the end mark or at the end of input both pass only if the byte count equals
        // the header.
        if (uncomplen >= 0 && written != uncomplen)
            throw new InvalidDataException($"LZE decode produced {written} bytes, header claimed {uncomplen}.");
    }

    /// <summary>
    /// Returns false only when a new control byte is needed and none is left. The byte sits in the
    /// low 8 bits of flags, and each call shifts left once and tests bit 8, so bits come out most
    /// significant first, e.g. 0xA0 gives 1, 0, 1, 0, 0, 0, 0, 0. The count drops below 0 once 8
    /// bits are used, and the reload sets it to 7 for the bit returned now.
    /// </summary>
    private static bool GetBit(Stream input, ref uint flags, ref int flagsCount, out bool bit)
    {
        if (--flagsCount < 0)
        {
            int b = input.ReadByte();
            if (b < 0) { bit = false; return false; }
            flags = (uint)b;
            flagsCount += 8;
        }
        flags <<= 1;
        bit = (flags & 0x100) != 0;
        return true;
    }

    // ------------------------------------------------------------------ encode

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        byte[] data = ReadAll(input);

        WriteUInt32BE(output, (uint)data.Length);
        if (data.Length == 0)
            return;

        output.WriteByte(data[0]);          // first byte raw (the dictionary won't have it yet when we write bit 0)

        var encoder = new Encoder(output);
        var mf = new MatchFinder(data);
        int pos = 1;

        // Emit returns how many bytes its token covered, 1 for a literal and the match length
        // otherwise; each is inserted into the chains before the next search so later matches can
        // reach it.
        while (pos < data.Length)
        {
            mf.FindLongest(pos, out int matchLen, out int matchPos);
            int consumed = encoder.Emit(matchLen, matchPos, data[pos]);
            for (int i = 0; i < consumed; i++)
            {
                mf.Insert(pos);
                pos++;
            }
        }

        encoder.Finish();
    }

    private static long ReadUInt32BE(Stream s)
    {
        int b0 = s.ReadByte(), b1 = s.ReadByte(), b2 = s.ReadByte(), b3 = s.ReadByte();
        if ((b0 | b1 | b2 | b3) < 0)
            return -1;
        return ((long)b0 << 24) | ((long)b1 << 16) | ((long)b2 << 8) | (long)b3;
    }

    private static void WriteUInt32BE(Stream s, uint v)
    {
        s.WriteByte((byte)(v >> 24));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)(v));
    }

    /// <summary>
    /// Holds pending control bits in _flags/_flagsCount and buffers, from index 1 of _code, the
    /// data bytes announced by the current control byte. Index 0 gets the control byte once its 8
    /// bits are known, and the group is written in one go, control byte first, the order in which
    /// UnpackStream reads it back.
    /// </summary>
    private sealed class Encoder
    {
        private readonly Stream _out;
        private uint _flags;
        private int _flagsCount;
        private int _code2Size;         // number of extra post-header bytes to write after the control byte
        private readonly byte[] _code = new byte[256];
        private int _codePtr = 1;
        private readonly byte[] _code2 = new byte[4];

        public Encoder(Stream output) => _out = output;

        public int Emit(int matchLen, int matchPos, byte literal)
        {
            uint f = _flags;
            int  fc = _flagsCount;

            int encoded;

            if (matchLen < 2)
            {
                // pack literal (1 bit)
                encoded = 1;
                f  = (f << 1) | 1;
                fc += 1;
                _code2[0] = literal;
                _code2Size = 1;
            }
            else if (matchLen < 6 && matchPos < MaxShortDist + 1)
            {
                // short: '00' + 2-bit count, then the distance byte = 4 control bits + 8 bits
                encoded = matchLen;
                // The short form is tried first, so lengths 3 to 5 within 256 bytes cost 12 bits
                // instead of 18. The 4 bits are 0, 0 and the 2-bit value matchLen - 2; e.g. length
                // 4 adds 0010.
                f = (f << 4) + (uint)(matchLen - 2);
                fc += 1 + 3;
                int singleDist = MaxShortDist - matchPos;
                _code2[0] = (byte)singleDist;
                _code2Size = 1;
            }
            else if (matchLen > 9)
            {
                // long: '01' + two distance bytes with zero count + length byte = 2+8+8+8 = 26 bits
                encoded = matchLen;
                f = (f << 2) + 1;
                fc += 2;

                // 8192 minus the distance fits 13 bits: the high 8 go in the first byte and the
                // low 5 at the top of the second, e.g. distance 100 gives 8092 = 0x1F9C, bytes
                // 0xFC and 0xE0.
                int dist = MaxLongDist - matchPos;
                _code2[0] = (byte)((dist >> 5) & 0xFF);          // high byte of 13-bit distance
                _code2[1] = (byte)((dist << 3) & 0xFF);          // low byte, shifted
                // With the count field left 0, this byte holds the length minus 1: lengths 10 to
                // 256 give 9 to 255, so it never equals the 0 end mark.
                _code2[2] = (byte)(matchLen - 1);
                _code2Size = 3;
            }
            else if (matchLen > 2)
            {
                // long: '01' + two distance bytes carrying a 3-bit count = 2+8+8 = 18 bits
                encoded = matchLen;
                f = (f << 2) + 1;
                fc += 2;

                int dist = MaxLongDist - matchPos;
                _code2[0] = (byte)((dist >> 5) & 0xFF);
                // Lengths 3 to 9 fill the low 3 bits as 1 to 7; e.g. distance 100, length 4 gives
                // second byte 0xE2.
                _code2[1] = (byte)(((dist << 3) & 0xF8) | (matchLen - 2));
                _code2Size = 2;
            }
            else
            {
                // a 2-byte match too far for the short form goes out as a literal
                encoded = 1;
                f  = (f << 1) | 1;
                fc += 1;
                _code2[0] = literal;
                _code2Size = 1;
            }

            // Write the control byte(s)
            if (fc > 8)
            {
                // Flushing waits until the bits exceed 8, not just reach it. The decoder reads a
                // token's data bytes right after that token's last control bit, so a token that
                // exactly completes a byte must keep its data inside the current group. On a flush
                // the top 8 bits form the control byte and the 1 to 4 bits left belong to this
                // token, whose data bytes then open the next group.
                fc -= 8;
                _code[0] = (byte)(f >> fc);
                for (int i = 0; i < _codePtr; i++) _out.WriteByte(_code[i]);

                _codePtr = 1;
                f &= (uint)(0xFF >> (8 - fc));
            }

            for (int i = 0; i < _code2Size; i++) _code[_codePtr++] = _code2[i];

            _flags = f;
            _flagsCount = fc;
            return encoded;
        }

        public void Finish()
        {
            // end mark: '01' long match with zero count and a zero length byte
            _flags <<= 1;
            // With the shift above this appends control bits 0 then 1, selecting the long form
            // that the zero bytes below turn into the end mark.
            _flags = (_flags << 1) | 1;
            _flagsCount += 2;

            _code2[0] = 0;                 // length byte (long, count=0) ⇒ end-of-stream sentinel
            _code2[1] = 0;
            _code2[2] = 0;
            _code2Size = 3;

            if (_flagsCount > 8)
            {
                _flagsCount -= 8;
                _code[0] = (byte)(_flags >> _flagsCount);
                for (int i = 0; i < _codePtr; i++) _out.WriteByte(_code[i]);
                _codePtr = 1;
                _flags &= (uint)(0xFF >> (8 - _flagsCount));
            }
            for (int i = 0; i < _code2Size; i++) _code[_codePtr++] = _code2[i];

            // The leftover bits move to the top of the last control byte because the decoder reads
            // from the top; the zero bits under them are never read, as decoding stops at the end
            // mark.
            if (_flagsCount > 0)
                _code[0] = (byte)(_flags << (8 - _flagsCount));

            if (_codePtr > 1)
            {
                for (int i = 0; i < _codePtr; i++) _out.WriteByte(_code[i]);
            }
        }
    }

    /// <summary>
    /// Hash chains keyed by the first two bytes: _head holds the newest position for each 16-bit
    /// pair and _prev links each position to the previous one with the same pair, so every
    /// candidate already shares two bytes with the search position.
    /// </summary>
    private sealed class MatchFinder
    {
        private readonly byte[] _data;
        private readonly int[] _head;
        private readonly int[] _prev;

        public MatchFinder(byte[] data)
        {
            _data = data;
            _head = new int[1 << 16];
            Array.Fill(_head, -1);
            _prev = new int[data.Length];
            Insert(0);
        }

        private int Hash(int pos) => (_data[pos] << 8) | _data[pos + 1];

        public void Insert(int pos)
        {
            if (pos + 1 >= _data.Length)
                return;
            int h = Hash(pos);
            _prev[pos] = _head[h];
            _head[h] = pos;
        }

        public void FindLongest(int pos, out int bestLen, out int bestDist)
        {
            bestLen = 0;
            bestDist = 0;

            if (pos + 1 >= _data.Length)
                return;

            int maxLen = Math.Min(MaxShortDist, _data.Length - pos);
            // Chains run from newest to oldest, so the first candidate more than 8192 bytes back,
            // beyond the long form's reach, ends the search.
            int earliest = Math.Max(0, pos - MaxLongDist);
            int chainLeft = MaxChain;

            int candidate = _head[Hash(pos)];
            while (candidate >= earliest && chainLeft-- > 0)
            {
                // A candidate can only beat bestLen if it also agrees at index bestLen, so that
                // byte is checked before the full compare.
                if (bestLen <= 0 || _data[candidate + bestLen] == _data[pos + bestLen])
                {
                    int len = 0;
                    while (len < maxLen && _data[candidate + len] == _data[pos + len])
                        len++;
                    if (len > bestLen)
                    {
                        bestLen = len;
                        bestDist = pos - candidate;
                        if (len >= maxLen)
                            break;
                    }
                }
                candidate = _prev[candidate];
            }

            // A 2-byte match has only the short form, which reaches 256 back; a farther one is
            // dropped so the caller emits a literal.
            if (bestLen == 2 && bestDist > MaxShortDist)
                bestLen = 0;
        }
    }
}
