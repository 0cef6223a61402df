using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore;

/// <summary>
/// The <b>Library</b> (C64 DWB) archive family / <see cref="ICodec"/>: an uncompressed
/// file‑grouping archive that concatenates files into / out of one <c>.lbr</c> file
/// (no data compression).
/// </summary>
/// <remarks>
/// ### Format
/// <code>
/// offset  size  field
///   0     4     signature "DWB "  (0x44 0x57 0x42 0x20)
///   4     …     file count, ASCII decimal, then " \r"
///   …     repeated <i>count</i> times, one header record per entry:
///           …     filename, ASCII, up to the next 0x0D (at most 16 bytes are kept)
///           1     0x0D  (name delimiter)
///           1     file type letter
///           2     0x0D 0x20
///           …     file size in bytes, ASCII decimal
///           2     0x20 0x0D
/// then the file bodies, concatenated in directory order immediately after the
/// header.
/// </code>
/// </remarks>
public sealed class LibraryCodec : CodecBase
{
    /// <summary>Registry descriptor — id "lbr", archive, DWB signature, unpack + pack.</summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "lbr",
        DisplayName = "Library (C64 DWB archive)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.Archive,
        Description = "C64 \"DWB\" library archive (no compression); groups files into / unpacks from one .lbr.",
        InputExtensions = new[] { "lbr" },
        OutputExtensions = new[] { "prg", "seq", "usr" },
        Capabilities = new()
        {
            CanPack = true,
            CanUnpack = true,
            ConsumesMultipleFiles = true,
        },
        License = "own-project",
        SourceProvenance = "decode: ../6disk (cbmdisk Disk::FDeLbr); encode: format-derived, cross-checked vs emutil",
        Signatures = new[]
        {
            new DetectionSignature { Magic = new byte[] { 0x44, 0x57, 0x42, 0x20 }, Description = "\"DWB \" signature" },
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
    /// Construct the single <c>.lbr</c> from the input files (treated as the
    /// directory, in order): name truncated to 16, type from any <c>.LETTER</c>
    /// extension, body concatenated verbatim.
    /// </remarks>
    public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        if (input?.Members == null || input.Members.Count == 0)
        {
            throw new ArgumentException("LBR pack needs at least one input file.", nameof(input));
        }

        var files = new List<(string Name, CbmFileType Type, byte[] Data)>();
        foreach (var m in input.Members)
        {
            var (name, type) = ArchiveUtil.SplitNameType(m.Name);
            files.Add((name, type, ReadAll(m.Stream)));
        }

        var w = new MemoryStream();
        // The count is followed by a space and a carriage return, matching what Decode checks
        // right after reading the number.
        WriteAscii(w, $"DWB {files.Count} ");
        w.WriteByte((byte)'\r');
        foreach (var (name, type, data) in files)
        {
            // Names longer than 16 characters are cut here; Decode keeps at most 16 name bytes
            // anyway, so longer names would not survive a round trip.
            var truncated = name.Length > 16 ? name.Substring(0, 16) : name;
            WriteAscii(w, truncated);
            w.WriteByte((byte)'\r');
            WriteAscii(w, ArchiveUtil.TypeLetter(type).ToString());
            w.WriteByte((byte)'\r');
            w.WriteByte((byte)' ');
            // The size is the exact byte length, so Decode can slice each body directly without
            // any block rounding.
            WriteAscii(w, $"{data.Length}");
            w.WriteByte((byte)' ');
            w.WriteByte((byte)'\r');
        }

        // All directory records come first and then all bodies, in the same order, because Decode
        // walks the bodies by adding each size to a running position.
        foreach (var (_, _, data) in files)
        {
            w.Write(data, 0, data.Length);
        }

        // The archive is written as one unnamed output; members are grouped into a single stream.
        var outStream = output.Create(string.Empty);
        var bytes = w.ToArray();
        outStream.Write(bytes, 0, bytes.Length);
        outStream.Flush();
    }

    /// <summary>
    /// Writes the US-ASCII characters of <paramref name="text"/> byte for byte via
    /// <paramref name="s"/>.
    /// </summary>
    private static void WriteAscii(Stream s, string text)
    {
        foreach (char c in text)
        {
            s.WriteByte((byte)c);
        }
    }

    // ---- decode (library record) -------------------------------------

    /// <summary>Decodes the LBR header + concatenated bodies into ordered members.</summary>
    private static IEnumerable<ArchiveMember> Decode(byte[] data)
    {
        int cb = data.Length;
        // Ten bytes is the floor for the signature plus a minimal count and terminator, so shorter
        // input is rejected before any parsing.
        if (cb < 10 || data[0] != 'D' || data[1] != 'W' || data[2] != 'B' || data[3] != ' ')
        {
            throw new InvalidDataException("Not an LBR library (missing \"DWB \" signature).");
        }

        var r = new ArchiveReader(data, 4);
        int count = r.GetNumber();
        // Next returns -1 at end of data, so a truncated header fails this comparison instead of
        // throwing from the reader.
        if (Next(r) != ' ' || Next(r) != '\r')
        {
            throw new InvalidDataException("Malformed LBR header.");
        }

        var entries = new List<LbrEntry>();
        for (int i = 0; i < count; i++)
        {
            // The name field starts blank-filled with 0xA0 so that short names keep a fixed
            // 16-byte field; extra characters past 16 are still consumed but dropped.
            var name = new byte[16];
            for (int k = 0; k < 16; k++)
            {
                name[k] = ArchiveUtil.ShiftSpace;
            }

            int n = 0;
            while (!r.AtEnd && r.Peek() != '\r')
            {
                byte c = r.Next();
                if (n < 16)
                {
                    name[n++] = ArchiveUtil.FromAsciiChar((char)c);
                }
            }

            if (Next(r) != '\r')
            {
                throw new InvalidDataException("Truncated LBR name record.");
            }

            // A missing type byte at end of data is not guarded here; Next on the reader is called
            // directly.
            var type = ArchiveUtil.FileTypeFromChar((char)r.Next());
            if (Next(r) != '\r' || Next(r) != ' ')
            {
                throw new InvalidDataException("Malformed LBR type record.");
            }

            int size = r.GetNumber();
            if (Next(r) != ' ' || Next(r) != '\r')
            {
                throw new InvalidDataException("Malformed LBR size record.");
            }

            entries.Add(new LbrEntry { Name = name, Type = type, Size = size });
        }

        int pos = r.Position;
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Each body must fit in what remains after the previous bodies; a negative or
            // oversized size stops decoding with an error rather than slicing past the array.
            if (e.Size < 0 || e.Size > cb - pos)
            {
                throw new InvalidDataException("LBR body extends past the file.");
            }

            var body = e.Size > 0 ? data.AsSpan(pos, e.Size).ToArray() : Array.Empty<byte>();
            string nm = ArchiveUtil.NameToString(e.Name);
            // An entry whose name is empty gets a positional fallback such as file0, so every
            // member has a name.
            if (nm.Length == 0)
            {
                nm = $"file{i}";
            }

            yield return new ArchiveMember(nm, e.Type, body);
            // The position advances by the exact size, since LBR bodies are packed with no
            // padding.
            pos += e.Size;
        }
    }

    private static int Next(ArchiveReader r) => r.AtEnd ? -1 : r.Next();

    private struct LbrEntry
    {
        public byte[] Name;      // exactly 16 bytes, blank-filled
        public CbmFileType Type;
        public int Size;
    }
}
