using System;
using System.IO;

namespace SixCrunch.Common;

/// <summary>
/// BSD compress (<c>.Z</c>): LZW with a clear code and variable-width codes.
/// Ported from ancient's <c>CompressDecompressor</c> (sources/ancient-master/src/CompressDecompressor.cpp). Decode-only.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>A 3-byte header: magic <c>0x1F 0x9D</c>, then a flags byte. Bit 7 of flags = "block mode": code 256 is a
/// clear code and the first free dictionary code is 257. The low 7 bits = maxbits (9..16).</item>
/// <item>Codes are read low-bit-first, starting at 9 bits, in groups of 8. When the free index reaches the limit of
/// the current width (up to maxbits), the reader skips to the end of the current group and widens the code.
/// A clear code likewise skips to the end of the group and resets the width to 9 bits.</item>
/// <item>Decoder: LZW, prefix/suffix tables of size 2^maxbits.</item>
/// </list>
/// </remarks>
public sealed class CompressCodec : CodecBase, IDetectable
{
    private const int InitBits = 9;
    private const int ClearCode = 256;  // c_CompressBlockCode
    private const int StackLength = 1 << 13;

    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "compress",
        DisplayName = "compress (.Z)",
        Platform = Platform.CrossPlatform,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Classic UNIX compress LZW (.Z); decode-only, ported from ancient.",
        InputExtensions  = ["z"],
        OutputExtensions = ["bin"],
        Capabilities = CodecCapabilities.DecodeOnly,
        License = "BSD-2",
        SourceProvenance = "sources/ancient-master/src/CompressDecompressor.cpp + LZWDecoder",
        Signatures = [new() { Offset = 0, Magic = [0x1F, 0x9D], Description = "compress magic 1F 9D" }],
    };

    /// <summary>
    /// Detects the two magic bytes <c>1F 9D</c> plus a plausible maxbits value (9-16, low 7 bits of the flags byte).
    /// A flags byte with other bits set in the low 7 (e.g. <c>0x31</c>) is not detected.
    /// </summary>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0; reason = null;
        // All three bytes are read before testing, so a stream shorter than three bytes gives -1
        // for the missing ones and fails one of the checks below.
        int b0 = input.ReadByte(), b1 = input.ReadByte(), b2 = input.ReadByte();
        if (b0 == 0x1F && b1 == 0x9D)
        {
            int maxBits = b2 & 0x7F;
            // b2 >= 0 rejects end-of-stream (-1), whose low 7 bits would otherwise pass as 127 and
            // fail only by accident.
            if (b2 >= 0 && maxBits >= InitBits && maxBits <= 16)
            {
                confidence = 0.9;
                reason = "compress magic 1F 9D + valid maxbits";
                return true;
            }
        }
        return false;
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length < 3) throw new InvalidDataException("compress: stream too short for a header.");
        if (data[0] != 0x1F || data[1] != 0x9D) throw new InvalidDataException("compress: bad magic (expected 1F 9D).");

        byte flags = data[2];
        bool blockMode = (flags & 0x80) != 0;       // BLOCK_MODE = bit 7
        int maxBits = flags & 0x7F;                  // bits 0-6
        if (maxBits < InitBits || maxBits > 16) throw new InvalidDataException($"compress: implausible maxbits {maxBits}.");
        // A header with no code after it decodes to nothing, which avoids ReadBits throwing on the
        // first code.
        if (data.Length == 3) return;                // just the header — valid empty stream

        // In block mode code 256 is reserved for clear, so dictionary entries start one higher.
        int literals = blockMode ? 257 : 256;        // first free dictionary code
        var bits = new BitInput(data, 3, data.Length);
        // The dictionary can hold at most 2^maxbits codes. For maxbits 16 that is 65536, so there
        // are 65280 slots above 256 literals.
        var decoder = new Lzw(1 << maxBits, literals);

        int codeBits = InitBits;
        // This is the byte offset where the current group of 8 codes began. Reset adds codeBits to
        // it, because 8 codes of codeBits bits fill exactly codeBits bytes. For example, 8 × 9
        // bits = 72 bits = 9 bytes.
        int prevCodePos = bits.Offset;               // codeCount alignment tracking
        bool maxReached = false;

        // First code is a literal ("is_first" in the reference).
        uint code = bits.ReadBits(codeBits);
        // The first code has no previous string, so it only seeds prevCode and adds no dictionary
        // entry.
        decoder.ResetDictionary(code);
        decoder.Write(code, false, output);
        int codeCounter = 1;

        // This jumps to the end of the current group even when fewer than 8 codes were read, and
        // drops any bits still buffered. The encoder pads in the same way, so skipping that
        // padding keeps later codes aligned.
        void Reset()
        {
            bits.FlushPartialByte();
            prevCodePos += codeBits;
            bits.SetOffset(prevCodePos);
        }

        // Reads the next code from the 8-codes-at-a-time group structure: when the code width has to grow,
        // skip to the end of the current group first. Reading past the source throws.
        uint ReadCode()
        {
            // The width grows as soon as the next free code would not fit in codeBits bits. For
            // example, at 9 bits that happens once FreeIndex reaches 512.
            if (!maxReached && decoder.FreeIndex >= (1 << codeBits))
            {
                Reset();                                  // skip to the end of the group
                codeCounter = 0;
                // Once the width equals maxBits it stays there and this check is disabled until a
                // clear code sets maxReached back to false.
                if (codeBits != maxBits || maxBits == 9)
                    codeBits++;                           // bump width
                else
                    maxReached = true;                    // width cap reached
                if (codeBits > 16) throw new InvalidDataException("compress: code width exceeded 16 bits.");
            }

            // The group start is recorded only when a new group begins, so that a later Reset can
            // compute where that group ends.
            if (codeCounter == 0) prevCodePos = bits.Offset;  // marker at the start of each group
            if (++codeCounter == 8) codeCounter = 0;
            return bits.ReadBits(codeBits);
        }

        // Main loop. A clear code (256) only happens in block-mode.
        while (!bits.Eof)
        {
            code = ReadCode();

            // Outside block mode, 256 is an ordinary dictionary code.
            if (blockMode && code == ClearCode)
            {
                Reset();
                codeCounter = 0;
                // A clear code may be the last thing in the stream. The skip then lands exactly at
                // the end of the data, and no further literal is read.
                if (bits.Eof) break;                      // EOF right after a trailing clear code
                codeBits = InitBits;
                maxReached = false; // We just reset codeBits.
                // Re-bind the is_first semantics: a fresh dictionary with the first literal.
                code = bits.ReadBits(codeBits);
                decoder.ResetDictionary(code);
                decoder.Write(code, false, output);
                codeCounter++;
            }
            else
            {
                // A code that is not yet defined is the case where the code equals the next free
                // index. Its string is the previous string plus that string's own first byte.
                decoder.Write(code, addNew: !decoder.IsLiteral(code), output);
                // The entry is added after writing, because its suffix is the first byte of the
                // string just written.
                decoder.Add(code);
            }
        }
    }

    /// <summary>
    /// Bit reader for the .Z stream. <see cref="ReadBits"/> reads <paramref name="count"/> bits starting from
    /// the LSB of the current byte, rolling to the next byte as needed; reading past the source throws.
    /// </summary>
    private sealed class BitInput
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _offset;
        private uint _buf;
        private int _bufBits;

        public BitInput(byte[] data, int start, int end) { _data = data; _end = end; _offset = start; }

        public int Offset => _offset;
        public bool Eof => _offset >= _end;

        public uint ReadBits(int count)
        {
            uint value = 0;
            int resultOffset = 0;
            while (count > 0)
            {
                if (_bufBits == 0)
                {
                    // Running past the end in the middle of a code throws, rather than padding
                    // with zero bits.
                    if (_offset >= _end) throw new EndOfStreamException("compress: read past end of stream.");
                    _buf = _data[_offset++];
                    _bufBits = 8;
                }
                int take = Math.Min(count, _bufBits);
                value |= (_buf & ((1u << take) - 1u)) << resultOffset;
                _buf >>= take;
                _bufBits -= take;
                count -= take;
                resultOffset += take;
            }
            return value;
        }

        /// <summary>Discards any remaining bits in the current buffered byte (the reference's Reset()).</summary>
        public void FlushPartialByte() { _buf = 0; _bufBits = 0; }

        public void SetOffset(int offset)
        {
            // An offset equal to _end is allowed and makes Eof true, so a final group that is
            // padded short still ends cleanly.
            if (offset > _end) throw new InvalidDataException("compress: alignment ran past end of stream.");
            _offset = offset;
        }
    }

    /// <summary>
    /// LZW dictionary: parallel prefix-chain and suffix tables, indexed by code minus <c>literalCodes</c>.
    /// Port of ancient's <c>LZWDecoder</c>: codes below literal-codes are literals, codes from literal-codes up to
    /// the free index address the dictionary.
    /// </summary>
    private sealed class Lzw
    {
        private readonly int _maxCode;
        private readonly int _literalCodes;
        private readonly uint[] _prefix;
        private readonly byte[] _suffix;
        private readonly byte[] _stack = new byte[StackLength];
        private int _freeIndex;
        private uint _prevCode;
        private uint _newCode;

        public Lzw(int maxCode, int literalCodes)
        {
            _maxCode = maxCode;
            _literalCodes = literalCodes;
            // Only codes at or above literalCodes need table slots, since literals decode to
            // themselves.
            _prefix = new uint[maxCode - literalCodes];
            _suffix = new byte[maxCode - literalCodes];
            _freeIndex = literalCodes;
        }

        public int FreeIndex => _freeIndex;
        /// <summary>
        /// This is true for any code already defined, whether a literal or a dictionary entry. It
        /// is false only for FreeIndex or beyond.
        /// </summary>
        public bool IsLiteral(uint code) => code < _freeIndex;

        public void ResetDictionary(uint firstCode)
        {
            _freeIndex = _literalCodes;
            _prevCode = firstCode;
        }

        /// <summary>
        /// Deferred dictionary growth, per ancient's LZWDecoder::Add(): new entry = (prevCode, first byte of the
        /// string last written); then <paramref name="code"/> becomes the previous code.
        /// </summary>
        public void Add(uint code)
        {
            // When the table is full, no new entries are added, but prevCode still advances so
            // decoding can continue.
            if (_freeIndex < _maxCode)
            {
                _suffix[_freeIndex - _literalCodes] = (byte)_newCode;
                _prefix[_freeIndex - _literalCodes] = _prevCode;
                _freeIndex++;
            }
            _prevCode = code;
        }

        public void Write(uint code, bool addNew, Stream output)
        {
            int stackOffset = 0;
            // The first byte of the previous string, needed when the current code is not yet
            // defined.
            uint prevNewCode = _newCode;

            if (addNew)
                code = _prevCode;   // handle STRING + X where STRING+X wasn't in the dictionary

            _newCode = SuffixLookup(code);

            // The prefix chain is walked from the last byte back to the first. The stack then
            // reverses it into output order.
            while (code >= _literalCodes)
            {
                // One slot is kept free for the final literal pushed after the loop. Chains longer
                // than the 8192-byte stack throw.
                if (stackOffset + 1 >= StackLength) throw new InvalidDataException("compress: string stack overflow.");
                _stack[stackOffset++] = (byte)_newCode;
                code = _prefix[code - _literalCodes];
                _newCode = SuffixLookup(code);
            }

            _stack[stackOffset++] = (byte)_newCode;
            // After this loop, _newCode holds the string's first byte, which Add uses as the
            // suffix of the next entry.
            while (stackOffset > 0)
                output.WriteByte(_stack[--stackOffset]);

            if (addNew)
                output.WriteByte((byte)prevNewCode);
        }

        private uint SuffixLookup(uint value)
        {
            // Any code at or past the free index is rejected here, so the prefix and suffix
            // indexes never exceed what has been filled.
            if (value >= _freeIndex)
                throw new InvalidDataException("compress: code out of range.");
            return value < _literalCodes ? value : _suffix[value - _literalCodes];
        }
    }
}
