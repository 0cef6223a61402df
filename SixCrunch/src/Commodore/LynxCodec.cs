using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore;

/// <summary>
/// The <b>Lynx</b> (C64) archive family / <see cref="ICodec"/>: the C64 ".lnx" archive
/// convention — an uncompressed file‑grouping archive that concatenates files into /
/// out of one <c>.lnx</c> file (no data compression).
/// </summary>
/// <remarks>
/// ### Format (as written by the encoder)
/// <code>
///   BASIC stub (a small program telling the user to dissolve the file with Lynx)
///   " &lt;directory blocks&gt;  " + signature, $0D
///   " &lt;count&gt; ", $0D
///   per file: &lt;16‑byte name&gt; $0D " &lt;blocks&gt;" $0D &lt;type letter&gt; $0D
///             [REL only: " &lt;record length&gt; " $0D]
///             " &lt;last‑sector byte count&gt; " $0D
///   each file's bytes, verbatim, starting at a 254‑byte block boundary after the
///   directory blocks
/// </code>
/// The decoder accepts both the BASIC‑stub form and the standalone form that starts
/// with a space.
/// </remarks>
public sealed class LynxCodec : CodecBase
{
    /// <summary>The Lynx signature carried in the directory header.</summary>
    private const string LynxSig = "*LYNX BY CBMCONVERT 2.0*";

    /// <summary>The BASIC stub every Lynx archive written here starts with.</summary>
    private static readonly byte[] BasicHeader =
    {
        0x01, 0x08, 0x5B, 0x08, 0x0A, 0x00, 0x97, 0x35, 0x33, 0x32, 0x38, 0x30, 0x2C, 0x30,
        0x3A, 0x97, 0x35, 0x33, 0x32, 0x38, 0x31, 0x2C, 0x30, 0x3A, 0x97, 0x36, 0x34, 0x36,
        0x2C, 0xC2, 0x28, 0x31, 0x36, 0x32, 0x29, 0x3A, 0x99, 0x22, 0x93, 0x11, 0x11, 0x11,
        0x11, 0x11, 0x11, 0x11, 0x11, 0x22, 0x3A, 0x99, 0x22, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x55, 0x53, 0x45, 0x20, 0x4C, 0x59, 0x4E, 0x58, 0x20, 0x54, 0x4F, 0x20, 0x44, 0x49,
        0x53, 0x53, 0x4F, 0x4C, 0x56, 0x45, 0x20, 0x54, 0x48, 0x49, 0x53, 0x20, 0x46, 0x49,
        0x4C, 0x45, 0x22, 0x3A, 0x89, 0x31, 0x30, 0x00, 0x00, 0x00, 0x0D,
    };

    /// <summary>Registry descriptor — id "lynx", archive, text‑directory signature, unpack + pack.</summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "lynx",
        DisplayName = "Lynx (C64 archive)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.Archive,
        Description = "C64 file-grouping archive (no compression); groups files into / unpacks from one .lnx.",
        InputExtensions = new[] { "lnx" },
        OutputExtensions = new[] { "prg", "seq", "usr" },
        Capabilities = new()
        {
            CanPack = true,
            CanUnpack = true,
            ConsumesMultipleFiles = true,
        },
        License = "own-project; encoder GPL-2.0 (cbmconvert)",
        SourceProvenance = "decode: ../6disk (cbmdisk Disk::FDeLnx); encode: cbmconvert ArchiveLynx",
        Signatures = new[]
        {
            new DetectionSignature { Description = "text directory with a \"…LYNX…\" banner; .lnx extension" },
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
    /// Construct the single <c>.lnx</c> from the input files (treated as the
    /// directory, in order): name truncated to 16, type from any <c>.LETTER</c>
    /// extension, body stored verbatim at 254‑byte block boundaries.
    /// </remarks>
    public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        if (input?.Members == null || input.Members.Count == 0)
        {
            throw new ArgumentException("Lynx pack needs at least one input file.", nameof(input));
        }

        var files = new List<Entry>(input.Members.Count);
        foreach (var m in input.Members)
        {
            var (name, type) = ArchiveUtil.SplitNameType(m.Name);
            files.Add(new Entry
            {
                Name = ArchiveUtil.EncodeName16(name),
                Type = type,
                Body = ReadAll(m.Stream),
            });
        }

        var archive = Encode(files);
        var outStream = output.Create(string.Empty);
        outStream.Write(archive, 0, archive.Length);
        outStream.Flush();
    }

    // ---- decode ------------------------------------------------------

    /// <summary>
    /// Decodes a Lynx directory + data into ordered members (standalone and
    /// BASIC‑stub forms, the last‑block size rule, the block‑aligned data offset).
    /// </summary>
    private static IEnumerable<ArchiveMember> Decode(byte[] data)
    {
        byte[] buf = data;
        int cb = buf.Length;
        if (cb < 256)
        {
            throw new InvalidDataException("Lynx file is too short.");
        }

        var r = new ArchiveReader(buf, 0);
        int mode;
        int blkCount = 0;          // 0 means “not given in the header”
        // A leading space marks the standalone form, which has no BASIC stub and no directory
        // block count.
        if (buf[0] == ' ')
        {
            mode = 1;              // standalone: starts with a space
            r.SkipLine();
        }
        else
        {
            // Otherwise the data is treated as a BASIC program: walk the line links until a zero
            // link to find where the text directory begins.
            mode = 17;             // assume a full BASIC stub; validate the link list
            int idx = 0;
            // The first two bytes are the load address, used as the base for converting each
            // absolute line link into a relative step.
            int linkAddress = buf[idx] | (buf[idx + 1] << 8);
            idx += 2;
            int lineCount = buf[idx] | (buf[idx + 1] << 8);
            while (lineCount != 0 && idx < cb)
            {
                // A link below the load address cannot point forward, so the walk stops there.
                if (lineCount < linkAddress)
                {
                    lineCount = 0;
                }
                else
                {
                    // Subtracting the load address and the current index turns the link into the
                    // distance to the next line; for example, with load address 0x0801 and a link
                    // of 0x085B at index 2, the step is 0x085B - 0x0801 - 2 = 88.
                    lineCount -= linkAddress + idx;
                    idx += lineCount + 2;
                    lineCount = idx < cb - 1 ? buf[idx] | (buf[idx + 1] << 8) : 0;
                }
            }

            idx += 2;              // skip the end-of-program marker
            // A nonzero link left over means the walk ran off the end of the data without reaching
            // the end-of-program marker.
            if (lineCount != 0)
            {
                throw new InvalidDataException("Malformed Lynx BASIC stub.");
            }

            r.Position = idx;
        }

        if (mode == 17)
        {
            r.SkipLine();
            blkCount = r.GetNumber();
            if (blkCount == 0)
            {
                throw new InvalidDataException("Lynx directory sector count is zero.");
            }

            // The directory is stored in 254-byte blocks, so blocks times 254 may not exceed the
            // file length.
            if (blkCount * 254 > cb)
            {
                throw new InvalidDataException("Lynx directory extends past the file.");
            }

            r.SkipLine();
            if (r.AtEnd)
            {
                throw new InvalidDataException("Truncated Lynx directory.");
            }
        }

        int fileCount = r.GetNumber();
        if (fileCount == 0)
        {
            throw new InvalidDataException("Lynx archive contains no files.");
        }

        var entries = new List<Entry>();
        for (int j = 0; j < fileCount; j++)
        {
            if (r.AtEnd)
            {
                throw new InvalidDataException("Truncated Lynx directory.");
            }

            var e = new Entry { Name = new byte[16] };
            for (int k = 0; k < 16; k++)
            {
                e.Name[k] = ArchiveUtil.ShiftSpace;
            }

            r.SkipLine();
            int n = 0;
            while (!r.AtEnd && r.Peek() != '\r')
            {
                byte c = r.Next();
                if (n < 16)
                {
                    e.Name[n++] = c;
                }
            }

            r.SkipLine();
            int blocks = r.GetNumber();
            r.SkipLine();
            char t = (char)r.Next();
            e.Type = ArchiveUtil.FileTypeFromChar(t);
            if (char.ToUpperInvariant(t) == 'R')
            {
                r.SkipLine();
                e.RecordLength = (byte)r.GetNumber();
            }

            r.SkipLine();
            int lastSectorBytes = 0;
            // In the standalone form the last entry carries no last-sector count; it stays 0 and
            // the body is later taken to the end of the file.
            if (mode != 1 || j != fileCount - 1)
            {
                lastSectorBytes = r.GetNumber();
            }

            // The size is (blocks - 1) * 254 + last - 1; for example, 3 blocks with a last count
            // of 101 gives 2 * 254 + 100 = 608 bytes.
            long size = (blocks - 1) * 254L + lastSectorBytes - 1L;
            if (blocks == 0 || ((blocks - 1) * 254 + lastSectorBytes) == 0)
            {
                size = 0;
            }

            e.Blocks = blocks;
            e.LastSectorBytes = lastSectorBytes;
            e.Size = size;
            entries.Add(e);
        }

        if (blkCount == 0)
        {
            // Without a stored count, the data starts at the first 254-byte block boundary after
            // the directory text.
            blkCount = r.Position / 254 + 1;
        }

        long offset = (long)blkCount * 254;
        for (int i = 0; i < entries.Count; ++i)
        {
            var e = entries[i];
            long size = e.Size;
            int blocks = 0;

            // REL files are preceded by side-sector blocks: one block per 120 data blocks,
            // counted in the entry's blocks, skipped before the body.
            if (e.Type == CbmFileType.Rel)
            {
                int coefficient = (e.Blocks + 120) / 121;
                offset += 254L * coefficient;
                size -= 254L * coefficient;
            }

            blocks += (int)((size + 254L - 1L) / 254L);

            // In the standalone form the last member takes all remaining bytes, because it has no
            // exact size.
            if (mode == 1 && i == entries.Count - 1)
            {
                size = cb > offset ? cb - offset : 0;
            }
            else if (size > 0 && offset + size > cb)
            {
                size = cb > offset ? cb - offset : 0;
            }

            if (size < 0)
            {
                size = 0;
            }

            long avail = Math.Max(0L, cb - offset);
            int writeLength = (int)Math.Min(size, avail);
            var body = new byte[writeLength];
            if (writeLength > 0)
            {
                Array.Copy(buf, (int)offset, body, 0, writeLength);
            }

            string nm = ArchiveUtil.NameToString(e.Name);
            if (nm.Length == 0)
            {
                nm = $"file{i}";
            }

            yield return new ArchiveMember(nm, e.Type, body, e.Name, e.RecordLength);
            // The offset moves by whole blocks computed from the directory size, not from the
            // clipped length, so later members stay aligned.
            offset += blocks * 254L;
        }
    }

    private static int RoundDiv(int a, int b) => (a + b - 1) / b;

    /// <summary>
    /// Encodes files as a Lynx archive: BASIC stub + sized directory header,
    /// then the bodies at 254‑byte block boundaries.
    /// </summary>
    private static byte[] Encode(List<Entry> files)
    {
        // This is a first estimate of the directory blocks, assuming about 36 bytes per entry; the
        // loop below grows it until the header fits.
        int blockCounter = RoundDiv(BasicHeader.Length + 20 + (LynxSig.Length + 1) + 36 * files.Count, 254);
        byte[] header;
        while (true)
        {
            // The block count is printed inside the header, so its digit width can change the
            // header length; the rebuild repeats until the count covers the header.
            header = BuildHeader(files, blockCounter);
            int headerBlocks = RoundDiv(header.Length, 254);
            if (headerBlocks <= blockCounter)
            {
                break;
            }

            blockCounter = headerBlocks;
        }

        var w = new MemoryStream();
        w.Write(header, 0, header.Length);
        foreach (var f in files)
        {
            int blk = RoundDiv(f.Body.Length, 254);
            // REL bodies get side-sector room reserved before them, matching the skip in Decode.
            if (f.Type == CbmFileType.Rel)
            {
                blockCounter += RoundDiv(blk, 120);
            }

            long pos = (long)blockCounter * 254;
            // Each body is zero-padded forward to its block boundary.
            while (w.Length < pos)
            {
                w.WriteByte(0);
            }

            w.Write(f.Body, 0, f.Body.Length);
            blockCounter += blk;
        }

        return w.ToArray();
    }

    /// <summary>Builds the directory header for the given directory block count.</summary>
    private static byte[] BuildHeader(List<Entry> files, int blockCounter)
    {
        var w = new MemoryStream();
        w.Write(BasicHeader, 0, BasicHeader.Length);
        WriteAscii(w, $" {blockCounter}  ");
        WriteAscii(w, LynxSig);
        w.WriteByte(0x0D);
        WriteAscii(w, $" {files.Count} ");
        w.WriteByte(0x0D);
        foreach (var e in files)
        {
            int size = e.Body.Length;
            int blk = RoundDiv(size, 254);
            /* name: 16 bytes, an embedded CR shown as '.' */
            for (int i = 0; i < 16; i++)
            {
                w.WriteByte(e.Name[i] == 0x0D ? (byte)'.' : e.Name[i]);
            }

            // For REL entries the block count includes the side-sector blocks.
            int entryBlocks = e.Type == CbmFileType.Rel ? blk + RoundDiv(blk, 120) : blk;
            w.WriteByte(0x0D);
            WriteAscii(w, $" {entryBlocks}");
            w.WriteByte(0x0D);
            // The lookup string is indexed by the low 3 bits of the type value; this assumes the
            // enum's numeric order matches D, S, P, U, R.
            w.WriteByte((byte)"DSPUR"[(byte)e.Type & 7]);
            w.WriteByte(0x0D);
            if (e.Type == CbmFileType.Rel)
            {
                WriteAscii(w, $" {e.RecordLength} ");
                w.WriteByte(0x0D);
            }

            /* last-sector byte count: 0 for an empty file, 255 when the size is an
               exact 254-multiple, else size - 254*(blk-1) + 1. */
            int last = size == 0 ? 0 : (size % 254) != 0 ? size - 254 * (blk - 1) + 1 : 255;
            // For example, a 300-byte file has 2 blocks and 300 - 254 + 1 = 47; a 508-byte file
            // writes 255.
            WriteAscii(w, $" {last} ");
            w.WriteByte(0x0D);
        }

        return w.ToArray();
    }

    /// <summary>Writes the US-ASCII characters of <paramref name="text"/> byte for byte via <paramref name="s"/>.</summary>
    private static void WriteAscii(Stream s, string text)
    {
        foreach (char c in text)
        {
            s.WriteByte((byte)c);
        }
    }

    /// <summary>One Lynx archive member (decode + encode share the shape).</summary>
    private struct Entry
    {
        public byte[] Name;            // exactly 16 bytes, blank-filled (encode: ASCII-converted)
        public CbmFileType Type;
        public int Blocks;
        public int LastSectorBytes;
        public int RecordLength;       // REL only; 0 otherwise
        public long Size;              // decode only
        public byte[] Body;            // encode: the payload
    }
}
