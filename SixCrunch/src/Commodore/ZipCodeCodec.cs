using System;
using System.Collections.Generic;
using System.IO;
using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore;

/// <summary>
/// C64 disk-packed ZipCode: one 35-track 1541 disk split into four files
/// <c>1!name</c> .. <c>4!name</c>. UNPACK rebuilds the D64 from the four parts; PACK splits a D64 into them.
/// </summary>
/// <remarks>
/// <code>
/// file   header                               tracks
/// 1!     $FE $03 (load $03FE), 2-byte disk id  1-8
/// 2!     $00 $04 (load $0400)                  9-16
/// 3!     $00 $04                               17-25
/// 4!     $00 $04                               26-35
/// then one record per sector:
///   byte 0  bits 7-6 mode (00 stored, 01 fill, 10 RLE, 11 unused), bits 5-0 track
///   byte 1  sector
///   stored: 256 data bytes; fill: 1 fill byte;
///   RLE: length N, mark byte, N bytes in which "mark count value" stands for count x value
/// </code>
/// Sectors of a track are written 0, h, 1, h+1, ... with h = half the track's sectors rounded up.
/// </remarks>
public sealed class ZipCodeCodec : CodecBase, IDetectable
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "zipcode",
        DisplayName = "ZipCode (C64 disk pack, 1!..4!)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.Archive,
        Description = "C64 4-file disk-packed ZipCode; unpacks the 1!..4! parts into one .d64, packs a .d64 into them.",
        OutputExtensions = new[] { "d64" },
        Capabilities = new CodecCapabilities
        {
            CanPack = true, CanUnpack = true, ConsumesMultipleFiles = true, ProducesMultipleFiles = true,
        },
        License = "own-project",
        SourceProvenance = "format-derived: ZIPCODE.TXT (J. Forster) and ZIP_DISK.TXT rev 1.2 (P. Schepers)",
        Signatures = new[]
        {
            new DetectionSignature { Magic = new byte[] { 0xFE, 0x03 }, Description = "part 1!: load address $03FE, first record track 1 sector 0" },
        },
    };

    private const int SectorSize = D64Geometry.SectorSize;
    private const int ModeStored = 0, ModeFill = 1, ModeRle = 2;

    /// <summary>First track of each part; the last part ends at track 35.</summary>
    private static readonly int[] FirstTrack = { 1, 9, 17, 26, 36 };

    public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
        if (input?.Members is null || input.Members.Count == 0)
            throw new ArgumentException("ZipCode unpack needs the 1!..4! files.", nameof(input));

        var image = new byte[D64Geometry.StandardSize];
        var seen = new bool[D64Geometry.StandardSize / SectorSize];
        foreach (var member in input.Members)
            DecodePart(ReadAll(member.Stream), image, seen);

        for (int t = 1; t <= D64Geometry.StandardTracks; t++)
            for (int s = 0; D64Geometry.IsValid(t, s); s++)
                if (!seen[D64Geometry.ByteOffset(t, s) / SectorSize])
                    throw new InvalidDataException($"ZipCode set is incomplete: track {t} sector {s} is missing (all of 1!..4! are needed).");

        string name = BaseName(input.Members[0].Name);
        var sink = output.Create(name.Length > 0 ? name + ".d64" : string.Empty);
        sink.Write(image, 0, image.Length);
        sink.Flush();
    }

    public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        var member = SingleMemberOf(input);
        byte[] d64 = ReadAll(member.Stream);
        if (d64.Length != D64Geometry.StandardSize && d64.Length != 175531)   // 175531: with the error bytes, dropped
            throw new InvalidDataException($"ZipCode pack expects a 174848-byte 35-track D64, got {d64.Length} bytes.");

        string name = Path.GetFileNameWithoutExtension(member.Name);
        if (name.Length == 0) name = "disk";
        int bam = D64Geometry.ByteOffset(18, 0);
        for (int part = 0; part < 4; part++)
        {
            var w = new MemoryStream();
            if (part == 0)
            {
                w.WriteByte(0xFE); w.WriteByte(0x03);
                w.WriteByte(d64[bam + 0xA2]); w.WriteByte(d64[bam + 0xA3]);   // disk id, taken from the BAM
            }
            else
            {
                w.WriteByte(0x00); w.WriteByte(0x04);
            }
            for (int t = FirstTrack[part]; t < FirstTrack[part + 1]; t++)
            {
                int n = SectorsOf(t), half = (n + 1) / 2;
                for (int i = 0; i < n; i++)
                    EncodeSector(w, t, i % 2 == 0 ? i / 2 : half + i / 2, d64);
            }
            var sink = output.Create($"{part + 1}!{name}");
            var bytes = w.ToArray();
            sink.Write(bytes, 0, bytes.Length);
            sink.Flush();
        }
    }

    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0; reason = null;
        long start = input.Position;
        Span<byte> h = stackalloc byte[6];
        int n = input.Read(h);
        input.Position = start;
        if (n < 6 || h[0] != 0xFE || h[1] != 0x03) return false;
        if ((h[4] & 0x3F) != 1 || h[5] != 0 || h[4] >> 6 == 3) return false;
        confidence = 0.6; reason = "ZipCode part 1! (load $03FE, first record track 1 sector 0)";
        return true;
    }

    /// <summary>Decodes one part into the image; the part's header tells part 1 (with the id) from the others.</summary>
    private static void DecodePart(byte[] data, byte[] image, bool[] seen)
    {
        if (data.Length < 2) throw new InvalidDataException("ZipCode part is too short.");
        int load = data[0] | data[1] << 8;
        int pos = load switch
        {
            0x03FE => 4,
            0x0400 => 2,
            _ => throw new InvalidDataException($"not a ZipCode part (load address ${load:X4})."),
        };
        while (pos < data.Length)
        {
            if (AllSame(data, pos)) break;                 // trailing filler after the last record
            if (pos + 2 > data.Length) throw new InvalidDataException("ZipCode part ends inside a record header.");
            int mode = data[pos] >> 6, track = data[pos] & 0x3F, sector = data[pos + 1];
            pos += 2;
            if (track > D64Geometry.StandardTracks && track <= 40)
                throw new NotSupportedException("40-track (5-file) ZipCode sets are not supported.");
            if (!D64Geometry.IsValid(track, sector))
                throw new InvalidDataException($"ZipCode record names an invalid sector {track}/{sector}.");
            int at = D64Geometry.ByteOffset(track, sector);
            seen[at / SectorSize] = true;
            switch (mode)
            {
                case ModeStored:
                    Need(data, pos, SectorSize);
                    Array.Copy(data, pos, image, at, SectorSize);
                    pos += SectorSize;
                    break;
                case ModeFill:
                    Need(data, pos, 1);
                    Array.Fill(image, data[pos++], at, SectorSize);
                    break;
                case ModeRle:
                    Need(data, pos, 2);
                    int len = data[pos], mark = data[pos + 1];
                    pos += 2;
                    Need(data, pos, len);
                    int end = pos + len, o = 0;
                    while (pos < end)
                    {
                        byte b = data[pos++];
                        if (b != mark) { Put(image, at, ref o, b, 1); continue; }
                        if (pos + 2 > end) throw new InvalidDataException("ZipCode RLE run is cut off.");
                        Put(image, at, ref o, data[pos + 1], data[pos]);
                        pos += 2;
                    }
                    if (o != SectorSize) throw new InvalidDataException($"ZipCode RLE sector {track}/{sector} gives {o} bytes, not 256.");
                    break;
                default:
                    throw new InvalidDataException($"ZipCode record {track}/{sector} has the unused mode 3.");
            }
        }
    }

    private static void Put(byte[] image, int at, ref int o, byte value, int count)
    {
        if (o + count > SectorSize) throw new InvalidDataException("ZipCode RLE data overflows its sector.");
        Array.Fill(image, value, at + o, count);
        o += count;
    }

    private static void Need(byte[] data, int pos, int count)
    {
        if (pos + count > data.Length) throw new InvalidDataException("ZipCode part ends inside a sector.");
    }

    /// <summary>True when the rest of the part is one repeated byte that cannot head a record.</summary>
    private static bool AllSame(byte[] data, int pos)
    {
        if (data.Length - pos < 2) return true;        // a lone byte cannot start a record
        for (int i = pos + 1; i < data.Length; i++)
            if (data[i] != data[pos]) return false;
        return !D64Geometry.IsValid(data[pos] & 0x3F, data[pos]);
    }

    /// <summary>Writes one sector as fill, RLE or stored, whichever is shortest.</summary>
    private static void EncodeSector(Stream w, int track, int sector, byte[] d64)
    {
        var s = new ReadOnlySpan<byte>(d64, D64Geometry.ByteOffset(track, sector), SectorSize);
        if (s.IndexOfAnyExcept(s[0]) < 0)
        {
            w.WriteByte((byte)(ModeFill << 6 | track)); w.WriteByte((byte)sector); w.WriteByte(s[0]);
            return;
        }
        byte[]? rle = Rle(s);
        w.WriteByte((byte)((rle != null ? ModeRle : ModeStored) << 6 | track));
        w.WriteByte((byte)sector);
        if (rle != null) w.Write(rle, 0, rle.Length);
        else w.Write(s);
    }

    /// <summary>Length, mark and runs of the sector, or null when RLE would not be shorter than 256 bytes.</summary>
    private static byte[]? Rle(ReadOnlySpan<byte> s)
    {
        Span<bool> used = stackalloc bool[256];
        foreach (byte b in s) used[b] = true;
        int mark = used.IndexOf(false);
        if (mark < 0) return null;                      // every byte value occurs: no free mark byte
        var r = new List<byte> { 0, (byte)mark };
        for (int i = 0; i < s.Length;)
        {
            int run = 1;
            while (i + run < s.Length && s[i + run] == s[i]) run++;
            if (run > 3) { r.Add((byte)mark); r.Add((byte)run); r.Add(s[i]); }
            else for (int k = 0; k < run; k++) r.Add(s[i]);
            i += run;
        }
        if (r.Count - 2 > 253) return null;            // length, mark and N bytes must beat 256 stored bytes
        r[0] = (byte)(r.Count - 2);
        return r.ToArray();
    }

    private static int SectorsOf(int track)
    {
        int n = 0;
        while (D64Geometry.IsValid(track, n)) n++;
        return n;
    }

    /// <summary>"1!game" gives "game"; a name without the digit-and-bang prefix is kept whole.</summary>
    private static string BaseName(string name)
    {
        name = Path.GetFileName(name);
        return name.Length >= 2 && char.IsDigit(name[0]) && name[1] == '!' ? name[2..] : name;
    }
}
