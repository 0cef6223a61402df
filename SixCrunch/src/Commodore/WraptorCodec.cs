using System;
using System.Collections.Generic;
using System.IO;
using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore;

/// <summary>
/// Wraptor archive (C64/GEOS archiver; .wra for v1/v2, .wr3 for v3). UNPACK walks the
/// records and decodes each one's bit stream; PACK writes PRG/SEQ/USR members with an LZ encoder of its own.
/// </summary>
/// <remarks>
/// <code>
/// per member: $FF $42 $4C $FF ("BL"), name, $00, type (1 SEQ, 2 PRG, 3 USR, 4 GEOS),
///             bit stream (MSB first) padded to a byte, 2-byte check value (low byte first)
/// bit stream: 0 + 8 bits              literal byte
///             1 + width bits = p > 0  then 5 bits n: copy n bytes from buffer position p-1 on
///             1 + width zero bits + 1 widen the position field by one bit (it starts at 8)
///             1 + width zero bits + 0 end of member
/// </code>
/// Positions count inside a 32768-byte buffer that the output fills and starts over. The check value is
/// not described by the format notes; the one written here (shift left, bit in at the bottom, $A001 when
/// the top bit falls out, from 0) is the one that reproduces the notes' sample, and unpack does not test it.
/// GEOS members come out as their raw decoded stream, the VLIR rebuilding being undocumented.
/// </remarks>
public sealed class WraptorCodec : CodecBase, IDetectable
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "wraptor",
        DisplayName = "Wraptor (C64/GEOS archive)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.Archive,
        Description = "C64 Wraptor archive (LZ, 9+ bit codes); unpacks its files (GEOS as raw streams), packs PRG/SEQ/USR files into one .wr3.",
        InputExtensions = new[] { "wr3", "wra" },
        OutputExtensions = new[] { "prg", "seq", "usr" },
        Capabilities = new CodecCapabilities { CanPack = true, CanUnpack = true, ConsumesMultipleFiles = true },
        License = "own-project",
        SourceProvenance = "format-derived: WRA-WR3.TXT rev 1.4 (P. Schepers; Loadstar); check value inferred from its sample",
        Signatures = new[]
        {
            new DetectionSignature { Magic = Signature, Description = "\"\\xFFBL\\xFF\" member signature" },
        },
    };

    private static readonly byte[] Signature = { 0xFF, 0x42, 0x4C, 0xFF };
    private const int BufferSize = 32768, MinMatch = 3, MaxMatch = 31, StartWidth = 8;
    private const int TypeSeq = 1, TypePrg = 2, TypeUsr = 3, TypeGeos = 4;

    public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
        byte[] data = ReadAll(SingleMemberOf(input).Stream);
        if (data.Length == 0) throw new InvalidDataException("Wraptor archive is empty.");
        int pos = 0, index = 0;
        while (pos < data.Length)
        {
            if (!data.AsSpan(pos).StartsWith(Signature))
                throw new InvalidDataException($"no Wraptor signature at offset {pos}.");
            int nameStart = pos + 4;
            int nameEnd = Array.IndexOf(data, (byte)0, nameStart);
            if (nameEnd < 0 || nameEnd + 1 >= data.Length) throw new InvalidDataException("Wraptor member header is cut off.");
            byte[] rawName = data[nameStart..nameEnd];
            int type = data[nameEnd + 1];
            var reader = new BitReader(data, nameEnd + 2);
            byte[] body = Decode(reader);
            pos = reader.BytePosition + 2;              // the 2-byte check value
            if (pos > data.Length) throw new InvalidDataException("Wraptor member ends without its check value.");

            var cbmType = type switch
            {
                TypeSeq => CbmFileType.Seq,
                TypePrg => CbmFileType.Prg,
                TypeUsr or TypeGeos => CbmFileType.Usr,
                _ => throw new InvalidDataException($"Wraptor member has unknown file type {type}."),
            };
            string name = ArchiveUtil.NameToString(rawName);
            if (name.Length == 0) name = $"file{index}";
            ArchiveUtil.Emit(output, new ArchiveMember(name, cbmType, body, rawName));
            index++;
        }
    }

    public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        if (input?.Members is null || input.Members.Count == 0)
            throw new ArgumentException("Wraptor pack needs at least one input file.", nameof(input));
        var w = new MemoryStream();
        foreach (var m in input.Members)
        {
            var (name, type) = ArchiveUtil.SplitNameType(m.Name);
            int code = type switch
            {
                CbmFileType.Seq => TypeSeq,
                CbmFileType.Prg => TypePrg,
                CbmFileType.Usr => TypeUsr,
                _ => throw new NotSupportedException($"Wraptor holds PRG, SEQ and USR files only: '{m.Name}'."),
            };
            byte[] body = ReadAll(m.Stream);
            w.Write(Signature);
            if (name.Length > 16) name = name[..16];
            foreach (char c in name) w.WriteByte(ArchiveUtil.FromAsciiChar(c));
            w.WriteByte(0);
            w.WriteByte((byte)code);
            byte[] bits = Encode(body);
            w.Write(bits, 0, bits.Length);
            int check = Check(body);
            w.WriteByte((byte)check); w.WriteByte((byte)(check >> 8));
        }
        var sink = output.Create(string.Empty);
        var bytes = w.ToArray();
        sink.Write(bytes, 0, bytes.Length);
        sink.Flush();
    }

    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0; reason = null;
        long start = input.Position;
        Span<byte> h = stackalloc byte[6];
        int n = input.Read(h);
        input.Position = start;
        if (n < 6 || !h.StartsWith(Signature)) return false;
        confidence = 0.9; reason = "Wraptor member signature $FF 'BL' $FF";
        return true;
    }

    /// <summary>Decodes one member's bit stream, through the 32 KB buffer the positions refer to.</summary>
    private static byte[] Decode(BitReader r)
    {
        var buffer = new byte[BufferSize];
        var output = new MemoryStream();
        int ptr = 0, width = StartWidth;
        void Put(byte b)
        {
            buffer[ptr++] = b;
            output.WriteByte(b);
            if (ptr == BufferSize) ptr = 0;
        }
        while (true)
        {
            if (r.Read(1) == 0) { Put((byte)r.Read(8)); continue; }
            int p = r.Read(width);
            if (p == 0)
            {
                if (r.Read(1) == 0) return output.ToArray();
                if (++width > 16) throw new InvalidDataException("Wraptor position field grows past 16 bits.");
                continue;
            }
            int n = r.Read(5);
            if (p - 1 + n > BufferSize) throw new InvalidDataException("Wraptor copy runs past the 32 KB buffer.");
            for (int i = 0; i < n; i++) Put(buffer[p - 1 + i]);
        }
    }

    /// <summary>Greedy LZ over the current 32 KB block: each copy source lies before the copy inside the
    /// block, so its buffer position is the block offset, and no copy crosses a block end.</summary>
    private static byte[] Encode(byte[] data)
    {
        var bw = new BitWriter();
        int width = StartWidth;
        var head = new Dictionary<int, int>();
        var prev = new int[data.Length];
        for (int i = 0; i < data.Length;)
        {
            int blockStart = i - i % BufferSize;
            int limit = Math.Min(MaxMatch, Math.Min(data.Length, blockStart + BufferSize) - i);
            int bestLen = 0, bestAt = 0;
            if (limit >= MinMatch)
            {
                int key = data[i] | data[i + 1] << 8 | data[i + 2] << 16;
                for (int c = head.GetValueOrDefault(key, -1), tries = 0; c >= blockStart && tries < 256; c = prev[c], tries++)
                {
                    int len = 0;
                    while (len < limit && data[c + len] == data[i + len]) len++;
                    if (len > bestLen) { bestLen = len; bestAt = c; }
                    if (len == limit) break;
                }
            }
            int step = 1;
            if (bestLen >= MinMatch)
            {
                int p = bestAt - blockStart + 1;
                while (p >> width != 0) { bw.Write(1, 1); bw.Write(0, width); bw.Write(1, 1); width++; }
                bw.Write(1, 1); bw.Write(p, width); bw.Write(bestLen, 5);
                step = bestLen;
            }
            else
            {
                bw.Write(0, 1); bw.Write(data[i], 8);
            }
            for (int k = 0; k < step; k++, i++)
            {
                if (i + 2 >= data.Length) continue;
                int key = data[i] | data[i + 1] << 8 | data[i + 2] << 16;
                prev[i] = head.GetValueOrDefault(key, -1);
                head[key] = i;
            }
        }
        bw.Write(1, 1); bw.Write(0, width); bw.Write(0, 1);   // end of member
        return bw.ToArray();
    }

    /// <summary>The 16-bit check value over the plain bytes: shift left taking each bit in MSB first,
    /// XOR $A001 when a set bit falls out of the top.</summary>
    private static int Check(byte[] data)
    {
        int crc = 0;
        foreach (byte b in data)
            for (int j = 7; j >= 0; j--)
            {
                bool top = (crc & 0x8000) != 0;
                crc = (crc << 1 | b >> j & 1) & 0xFFFF;
                if (top) crc ^= 0xA001;
            }
        return crc;
    }

    private sealed class BitReader
    {
        private readonly byte[] _data;
        private long _bit;

        public BitReader(byte[] data, int start) { _data = data; _bit = start * 8L; }

        /// <summary>The byte after the last one a bit was taken from.</summary>
        public int BytePosition => (int)((_bit + 7) >> 3);

        public int Read(int count)
        {
            int v = 0;
            for (int k = 0; k < count; k++, _bit++)
            {
                if (_bit >> 3 >= _data.Length) throw new InvalidDataException("Wraptor bit stream ends without its end code.");
                v = v << 1 | _data[_bit >> 3] >> (7 - (int)(_bit & 7)) & 1;
            }
            return v;
        }
    }

    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = new();
        private int _acc, _used;

        public void Write(int value, int count)
        {
            for (int k = count - 1; k >= 0; k--)
            {
                _acc = _acc << 1 | value >> k & 1;
                if (++_used == 8) { _bytes.Add((byte)_acc); _acc = 0; _used = 0; }
            }
        }

        /// <summary>The bytes so far, the last one padded with zero bits.</summary>
        public byte[] ToArray()
        {
            if (_used > 0) { _bytes.Add((byte)(_acc << (8 - _used))); _acc = 0; _used = 0; }
            return _bytes.ToArray();
        }
    }
}
