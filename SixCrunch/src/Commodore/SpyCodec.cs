using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore;

/// <summary>
/// The <b>SPY</b> (C64) archive family / <see cref="ICodec"/>: the C64 SPYne archive — an
/// uncompressed file‑grouping archive that packs/unpacks files into/out of one
/// <c>.spy</c> file (no data compression).
/// </summary>
/// <remarks>
/// ### Format
/// <code>
///   OFFSET 0, length 3810  — the loader region, treated as OPAQUE. The data container
///     zero‑fills it; the sfx mode embeds the loader stub from
///     Resources/spyne-loader.bin.
///
///   Then, starting at offset 3810, the directory: records 32 bytes apart, 8 records per
///   254‑byte directory sector. Entry + data offsets:
///       dir_offset(n)   = 3810 + (n/8)*254 + (n%8)*32
///       data_offset(n)  = 3810 + ((recordCount+7)/8)*254 + Σ_{j&lt;n} blocks_j * 254
///
///   PER‑FILE RECORD (byte offsets within the record):
///       +0     attr : 0x80|typeCode; typeCode DEL=0, SEQ=1, PRG=2, USR=3.
///       +3..18 name (16 bytes).
///       +23,24 checksum (16‑bit, little‑endian: sum of the file's bytes mod 65536).
///       +25    size - (sectors-1)*254 + 1 (the last‑sector byte count).
///       +26    0xFF = another entry follows, anything else = last entry.
///       +28,29 number of 254‑byte sectors (at least 1, little‑endian).
///
/// then the files' data in directory order (each file rounded to whole 254‑byte
///     sectors, the tail zero‑padded), followed by zero pad up to 4318 bytes when the
///     image is shorter.
/// </code>
/// </remarks>
public sealed class SpyCodec : CodecBase
{
    /// <summary>The SPY "sector" size used by the directory + data layout (SD = 254).</summary>
    private const int SD = 254;

    /// <summary>Registry descriptor — id "spy", archive, fixed‑size image, unpack + pack.</summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "spy",
        DisplayName = "SPYne (C64 archive)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.Archive,
        Description = "C64 SPYne archive (no compression); unpacks into its files / packs a data container.",
        InputExtensions = new[] { "spy" },
        OutputExtensions = new[] { "prg", "seq", "usr" },
        Capabilities = new()
        {
            CanPack = true,
            CanUnpack = true,
            ConsumesMultipleFiles = true,
        },
        License = "own-project",
        SourceProvenance = "decode: ../6disk (cbmdisk Disk::FDeSpy); encode: format-derived, validated byte-identical vs a real SPYne file (intrspct.rpg.spy). Bootable SFX (--sfx) embeds a captured SPYne loader stub.",
        /* Opt-in pack-time switch: write the captured loader stub instead of a
           zero-filled loader region. Applies to Pack only. */
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "sfx",
                Kind = CodecParameterKind.Flag,
                Description = "emit a bootable self-extractor: prepend a real captured SPYne loader instead of a zero-filled loader region (data-container default).",
                AppliesToPack = true,
                AppliesToUnpack = false,
            },
        },
        Signatures = new[]
        {
            new DetectionSignature { Description = "15-sector loader + packed 30-byte directory; .spy extension" },
        },
    };

    /// <inheritdoc />
    public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
        var data = ReadAll(SingleMemberOf(input).Stream);
        foreach (var member in Decode(data))
        {
            ArchiveUtil.Emit(output, member);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Construct a SPY image from the input files (treated as the directory, in order):
    /// name truncated/padded to 16, type from any <c>.LETTER</c> extension, body stored
    /// in 254-byte sectors. By default the loader region (0..3810) is written
    /// ZERO-FILLED.
    ///
    /// <para>
    /// BOOTABLE SFX MODE (<paramref name="options"/> flag <c>sfx</c>; read via
    /// <see cref="CodecOptions.GetFlag"/>): instead of zero-filling the 3810-byte
    /// loader region, copy in the loader stub from <c>Resources/spyne-loader.bin</c>.
    /// Decoding is unaffected by the choice — <see cref="Decode"/> treats the region as
    /// opaque either way.
    /// </para>
    /// </remarks>
    public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        if (input?.Members == null || input.Members.Count == 0)
        {
            throw new ArgumentException("SPY pack needs at least one input file.", nameof(input));
        }

        var files = new List<(byte[] Name, CbmFileType Type, byte[] Data)>();
        foreach (var m in input.Members)
        {
            var (name, type) = ArchiveUtil.SplitNameType(m.Name);
            files.Add((EncodeNameSpace16(name), type, ReadAll(m.Stream)));
        }

        int recordCount = files.Count;
        // Directory records are 32 bytes apart, 8 per 254-byte sector; for example, 9 files need 2
        // directory sectors.
        int dirSectors = (recordCount + 7) / 8;          // 8 records per directory sector
        int dirOffset = 3810;                            // first directory record

        // Loader region + directory sectors. The loader region stays zero-filled unless
        // the bootable SFX flag asks for the loader stub.
        var image = new byte[dirOffset + dirSectors * SD];
        if (options != null && options.GetFlag("sfx", false))
        {
            var stub = LoadLoaderStub();
            // The stub is copied only up to 3810 bytes, so a longer resource cannot overlap the
            // directory.
            Array.Copy(stub, 0, image, 0, Math.Min(stub.Length, dirOffset));
        }

        var dataBytes = new MemoryStream();

        for (int i = 0; i < recordCount; ++i)
        {
            var (nm, type, body) = files[i];
            int size = body.Length;
            // An empty file still counts as 1 sector; then lastBytes becomes 1, which Decode reads
            // back as size 0.
            int sectors = Math.Max(1, (size + SD - 1) / SD);    // blocksize in 254-byte sectors
            // For example, 300 bytes gives 2 sectors and a last-sector byte count of 300 - 254 + 1
            // = 47.
            int lastBytes = size - (sectors - 1) * SD + 1;       // last-sector byte count

            // Checksum: 16-bit sum of the file's bytes.
            int checksum = 0;
            for (int b = 0; b < size; ++b)
            {
                checksum += body[b];
            }

            checksum &= 0xFFFF;

            // Directory record: 32 bytes apart, 8 per sector.
            int rec = dirOffset + i / 8 * SD + i % 8 * 32;
            image[rec] = (byte)(0x80 | TypeCode(type));
            Array.Copy(nm, 0, image, rec + 3, 16);
            image[rec + 23] = (byte)(checksum & 0xFF);
            image[rec + 24] = (byte)((checksum >> 8) & 0xFF);
            image[rec + 25] = (byte)lastBytes;
            // Only the final record has a byte other than 0xFF here, and Decode stops the
            // directory walk at that record.
            image[rec + 26] = (byte)(i == recordCount - 1 ? 0x00 : 0xFF);
            image[rec + 28] = (byte)(sectors & 0xFF);
            image[rec + 29] = (byte)((sectors >> 8) & 0xFF);

            // Data: the record's sectors, tail zero-padded.
            dataBytes.Write(body, 0, size);
            for (int p = size; p < sectors * SD; ++p)
            {
                dataBytes.WriteByte(0x00);
            }
        }

        var outFile = output.Create(string.Empty);
        outFile.Write(image, 0, image.Length);
        var tail = dataBytes.ToArray();
        outFile.Write(tail, 0, tail.Length);

        // Pad up to the minimum image size.
        for (long pad = image.Length + tail.Length; pad < 4318; ++pad)
        {
            outFile.WriteByte(0x00);
        }

        outFile.Flush();
    }

    /// <summary>
    /// Encodes a filename as the SPY 16-byte name field: ASCII→PETSCII conversion
    /// (<see cref="ArchiveUtil.FromAsciiChar"/>), truncated to 16, padded to 16 with
    /// spaces. Used by <see cref="Pack"/>.
    /// </summary>
    private static byte[] EncodeNameSpace16(string name)
    {
        var nm = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            nm[i] = 0x20;
        }

        int n = Math.Min(16, name.Length);
        for (int i = 0; i < n; i++)
        {
            nm[i] = ArchiveUtil.FromAsciiChar(name[i]);
        }

        return nm;
    }

    /// <summary>
    /// Loads the embedded SPYne loader stub (<c>Resources/spyne-loader.bin</c>).
    /// </summary>
    private static byte[] LoadLoaderStub()
    {
        var asm = typeof(SpyCodec).Assembly;
        using var stream = asm.GetManifestResourceStream("SixCrunch.Commodore.Archives.Resources.spyne-loader.bin")
            ?? throw new InvalidOperationException("SPYne loader stub resource is missing from the assembly.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Maps a <see cref="CbmFileType"/> to the SPY 2-bit type code (DEL=0, SEQ=1, PRG=2, USR=3).</summary>
    private static int TypeCode(CbmFileType type) => type switch
    {
        CbmFileType.Del => 0,
        CbmFileType.Seq => 1,
        CbmFileType.Prg => 2,
        _ => 3,
    };

    // ---- decode -------------------------------------------------------

    /// <summary>Decodes the SPY image + directory + data into ordered members.</summary>
    private static IEnumerable<ArchiveMember> Decode(byte[] data)
    {
        int cb = data.Length;
        if (cb < 4318)
        {
            throw new InvalidDataException("SPY image is too short.");
        }

        // This only rejects data that starts with 0xA7 followed by something other than 0x02; any
        // other loader bytes are accepted.
        if (data[0] == 0xA7 && data[1] != 0x02)
        {
            throw new InvalidDataException("Not a SPYne image.");
        }

        // Walk the directory at 3810.
        int de = 3810;
        var files = new List<SpyFile>();
        bool last = false;
        int records = 0; // loop counter
        // The loop reads records until one lacks the 0xFF continue marker or fewer than 31 bytes
        // remain.
        while (de + 30 < cb && !last)
        {
            int type = data[de] & 0x07;
            // Type values 4 to 7 from the low 3 bits are all mapped to USR.
            if (type > 3)
            {
                type = 3;
            }

            var nm = new byte[16];
            Array.Copy(data, de + 3, nm, 0, 16);
            int lastByteCount = data[de + 25];
            last = data[de + 26] != 0xFF;          // 0xFF = another entry follows
            int blocks = data[de + 28] + data[de + 29] * 256;
            long dataSize = (blocks - 1) * (long)SD + lastByteCount - 1L;
            if (dataSize < 0)
            {
                dataSize = 0;
            }

            files.Add(new SpyFile
            {
                Name = nm,
                Type = type switch
                {
                    0 => CbmFileType.Del,
                    1 => CbmFileType.Seq,
                    2 => CbmFileType.Prg,
                    _ => CbmFileType.Usr,
                },
                LastSectorBytes = lastByteCount,
                Blocks = blocks,
                Size = dataSize,
            });

            records++;
            de += 30;
            // Records are 30 bytes of data on a 32-byte spacing, except that the eighth in a
            // sector is followed by the 2-byte sector edge; for example, the eighth record starts
            // at 3810 + 224 and the next one at 3810 + 254.
            if (records % 8 != 0)
            {
                de += 2; // records are 32 bytes apart; the 8th ends at the sector edge
            }
        }

        // After a partial last sector, skip the unused record slots so that the data starts at the
        // next sector boundary.
        if (records % 8 != 0)
        {
            de += (8 - records % 8) * 32 - 2;
        }

        // de now points at the start of the data.
        int offset = de;
        for (int i = 0; i < files.Count; ++i)
        {
            var f = files[i];
            long size = f.Size;
            // The offset advances by sectors computed from the directory size, at least the one
            // sector the directory counts for an empty file, matching Pack.
            int blocks = (int)Math.Max(1L, (size + SD - 1L) / SD);

            // A body that runs past the end of the image is clipped to the bytes that remain.
            if (size > 0 && offset + size > cb)
            {
                size = cb > offset ? cb - offset : 0;
            }

            var body = size > 0 ? data.AsSpan(offset, (int)size).ToArray() : Array.Empty<byte>();

            string nm = ArchiveUtil.NameToString(f.Name);
            if (nm.Length == 0)
            {
                nm = $"file{i}";
            }

            // RecordLength is REL-only; SPY has no REL.
            yield return new ArchiveMember(nm, f.Type, body, f.Name, 0);
            offset += blocks * SD;
        }
    }

    /// <summary>One file decoded from a SPY directory (decode shape).</summary>
    private struct SpyFile
    {
        public byte[] Name;            // exactly 16 bytes
        public CbmFileType Type;
        public int LastSectorBytes;
        public int Blocks;
        public long Size;
    }
}
