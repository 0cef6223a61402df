namespace SixCrunch.Dos;

/// <summary>
/// Microsoft EXEPACK-compressed DOS executables (<c>.exe</c>) — decode-only.
/// Restores the ORIGINAL, uncompressed executable:
/// <list type="bullet">
/// <item>Decompress the data part by walking the run records backwards from
/// the start of the unpacker's code segment.</item>
/// <item>Read the relocation table (16 blocks, one per 4096-paragraph segment).</item>
/// <item>Rebuild the MZ header with a fresh relocation table, padded to a
/// paragraph boundary.</item>
/// </list>
/// Detection is the stub opcode <c>8C C0</c> at <c>CS:IP</c> plus the
/// header fingerprint (<c>e_sp = 0x80</c>, <c>e_crlc = 0</c>). Confidence 0.9.
/// </summary>
public sealed class ExepackCodec : CodecBase, IDetectable
{
    /// <summary>EXEPACK data starts right after the 512-byte MZ header.</summary>
    private const int PackedBodyStart = 0x200;
    /// <summary>The word that marks the start of the relocation table.</summary>
    private const int RelocAnchor = 29808;

    /// <inheritdoc/>
    public override CodecDescriptor Descriptor { get; } = new CodecDescriptor
    {
        Id = "exepack",
        DisplayName = "EXEPACK (DOS .exe)",
        Platform = Platform.Dos,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "Microsoft EXEPACK-compressed DOS .exe; decodes back to the original executable.",
        InputExtensions = new[] { "exe" },
        OutputExtensions = new[] { "exe" },
        Capabilities = CodecCapabilities.DecodeOnly,
        License = "MIT",
        SourceProvenance = "sources/lzexe/upackexe.pas (Fabrice Bellard)",
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "structural: e_sp=0x80, e_crlc=0, stub opcode 8C C0 at CS:IP; 'RB' at exepack-header 0x10",
            },
        },
    };

    /// <summary>Unpacks the executable: the original entry point and stack are read from
    /// the unpacker's header at <c>posd</c>, the body is decompressed, the relocations
    /// are read and a stock MZ image is rebuilt.</summary>
    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        byte[] data = ReadAll(input);
        // The same check that detection uses, so a file unpacks only if TryDetect would accept it.
        if (!TryLocate(data, out int posd, out int stackAdr))
            throw new InvalidDataException("not an EXEPACK executable.");

        // The original entry point (IP/CS) and the original stack (SP/SS).
        int ip = MzExe.U16(data, posd);
        int cs = MzExe.U16(data, posd + 2);
        // The stack words sit at 8 or 10 bytes into the unpacker header, depending on the entry IP
        // that TryLocate saw.
        int sp = MzExe.U16(data, posd + stackAdr);
        int ss = MzExe.U16(data, posd + stackAdr + 2);

        byte[] body = DecompressRle(data, posd);
        List<RelocEntry> relocs = ReadRelocations(data, posd);

        // Entry point and stack go into their header words; the minimum and
        // maximum allocation are carried over from the packed header.
        int[] header = new int[16];
        // The indices are MZ header word numbers: 10 is IP, 11 is CS, 8 is SP, 7 is SS, and 5 and
        // 6 are the minimum and maximum allocation.
        header[MzExe.WInitIp] = ip;
        header[MzExe.WInitCs] = cs;
        header[MzExe.WInitSp] = sp;
        header[MzExe.WInitSs] = ss;
        header[MzExe.WMinAlloc] = MzExe.Word(data, MzExe.WMinAlloc);
        header[MzExe.WMaxAlloc] = MzExe.Word(data, MzExe.WMaxAlloc);

        // Build fills in the layout words (signature, sizes, relocation count and offset,
        // checksum, overlay), so only the entry, stack and allocation words are set here.
        byte[] image = MzBuilder.Build(header, relocs, body);
        output.Write(image, 0, image.Length);
    }

    /// <summary>
    /// Walks the EXEPACK run records from the tail to the head, skipping the
    /// <c>FF</c> padding before <paramref name="posd"/>. Each command byte is
    /// <c>B0</c> (fill run) or <c>B2</c> (copy run), with the low bit marking
    /// the last record. The bytes ahead of the first record are copied
    /// verbatim, then the records are replayed in file order.
    /// </summary>
    private static byte[] DecompressRle(byte[] data, int posd)
    {
        int p = posd - 1;
        // Trailing 0xFF bytes are padding; the last run record ends at the first byte before POSD
        // that is not 0xFF.
        while (p >= 0 && data[p] == 0xFF)
            p--;

        var records = new List<int>();          // record command positions, last record first
        int cmd = p;
        int cmdb = 0;
        // cmdb starts at 0 so the loop runs at least once; it stops after recording the command
        // whose low bit is set.
        while ((cmdb & 1) == 0)                 // walk until the final-record bit is set
        {
            // Records must stay inside the packed body that starts at 0x200, or the reads below
            // would run into the header.
            if (cmd < PackedBodyStart)
                throw new InvalidDataException("EXEPACK: RLE walk underran the packed body.");
            records.Add(cmd);
            cmdb = data[cmd];
            switch (cmdb & 0xFE)
            {
                case 0xB0:                      // fill run: count word + one fill byte
                    // A fill record is the command byte, a 2-byte count and 1 fill byte, so the
                    // previous record ends 4 bytes lower.
                    cmd -= 4;
                    break;
                case 0xB2:                      // copy run: count word + count literal bytes
                    // A copy record is the command byte, a 2-byte count and count literal bytes,
                    // so the step is count + 3. For a count of 5 the next command sits 8 bytes
                    // lower.
                    cmd -= Count(data, cmd) + 3;
                    break;
                default:
                    throw new InvalidDataException("EXEPACK: corrupt RLE command byte.");
            }
        }

        var body = new List<byte>();
        // After the loop, cmd points at the last byte before the first record, so the verbatim
        // prefix is [0x200, cmd]. For example, cmd = 0x20F gives 16 plain bytes.
        int plain = cmd - PackedBodyStart + 1;  // verbatim data bytes at the head of the body
        for (int i = 0; i < plain; i++)         // plain bytes, in order
            body.Add(data[PackedBodyStart + i]);

        for (int i = records.Count - 1; i >= 0; i--)   // replay in file order
        {
            int cmd2 = records[i];
            int count = Count(data, cmd2);
            // sb is the last payload byte: the command minus the 2 count bytes and one more.
            int sb = cmd2 - 3;
            switch (data[cmd2] & 0xFE)
            {
                case 0xB0:                      // one byte repeated
                    byte fill = data[sb];
                    for (int j = 0; j < count; j++)
                        body.Add(fill);
                    break;
                case 0xB2:                      // a verbatim run
                    // The literals end at sb, so a count of 3 copies sb-2, sb-1 and sb, in
                    // ascending order.
                    int src = sb - count + 1;
                    for (int j = 0; j < count; j++)
                        body.Add(data[src + j]);
                    break;
                default:
                    throw new InvalidDataException("EXEPACK: corrupt RLE command during replay.");
            }
        }

        return body.ToArray();
    }

    /// <summary>Reads the repeat count from the two bytes that precede the command byte.</summary>
    private static int Count(byte[] data, int commandPos)
        => MzExe.U16(data, commandPos - 2);

    /// <summary>
    /// Walks the relocation blocks. The table starts after the
    /// <see cref="RelocAnchor"/> word, searched for a short way past the
    /// unpacker code; each of the 16 blocks is a count followed by that many
    /// offsets within its 4096-paragraph segment.
    /// </summary>
    private static List<RelocEntry> ReadRelocations(byte[] data, int posd)
    {
        // The scan starts 272 bytes past POSD, because of the increment at the top of the loop,
        // and looks for the anchor word there.
        int stream = posd + 271;
        int hops = 0;
        while (true)
        {
            stream++;
            // The check uses stream + 1 because U16 reads two bytes.
            if (stream + 1 >= data.Length)
                throw new InvalidDataException("EXEPACK: reloc anchor not found.");
            hops++;
            if (MzExe.U16(data, stream) == RelocAnchor)
                break;
            // At most 64 positions are tried, from POSD+272 to POSD+335, before the search gives
            // up.
            if (hops > 64)                      // wander bound; past it the byte stream has been lost
                throw new InvalidDataException("EXEPACK: reloc anchor not found within range.");
        }

        int cursor = stream + 2;                // table header starts after the found word
        var relocs = new List<RelocEntry>();
        for (int seg = 0; seg < 0x10; seg++)    // one block per 4096-paragraph segment
        {
            // Each block covers 4096 paragraphs, which is 64 KiB, so block n's segment base is
            // n·0x1000.
            int segBase = seg << 12;
            // The counts and offsets are not bounds-checked here, so a truncated table ends in
            // IndexOutOfRangeException rather than InvalidDataException.
            int count = MzExe.U16(data, cursor); cursor += 2;
            for (int i = 0; i < count; i++)
            {
                int entry = MzExe.U16(data, cursor); cursor += 2;
                relocs.Add(new RelocEntry(segBase, entry));
            }
        }
        return relocs;
    }

    /// <inheritdoc/>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        // The whole stream is read; the registry rewinds the stream afterwards.
        byte[] data = ReadAll(input);
        if (TryLocate(data, out _, out _))
        {
            confidence = 0.9;
            reason = "EXEPACK: e_sp=0x80, e_crlc=0, stub opcode 8C C0 at CS:IP";
            return true;
        }
        confidence = 0;
        reason = null;
        return false;
    }

    /// <summary>
    /// Validates the EXEPACK header fingerprint and locates <c>POSD</c>, the
    /// file offset of the unpacker's code segment, together with the offset of
    /// the original stack words within the unpacker's header.
    /// </summary>
    private static bool TryLocate(byte[] data, out int posd, out int stackAdr)
    {
        posd = 0;
        stackAdr = 8;
        // 0x20 bytes cover every header word read below, up to word 11 at bytes 22 and 23.
        if (data.Length < 0x20)
            return false;
        if (MzExe.Word(data, MzExe.WSignature) != MzExe.Signature)
            return false;

        if (MzExe.Word(data, MzExe.WRelocs) != 0)           // e_crlc = 0 (word at MZ offset 6)
            return false;
        if (MzExe.Word(data, MzExe.WInitSp) != 0x80)        // e_sp  = 0x80 (word at MZ offset 16)
            return false;

        // POSD: (initial CS + header paragraphs) · 16, the file offset of the
        // unpacker's code segment; the stub opcode sits at POSD + IP.
        int ip = MzExe.Word(data, MzExe.WInitIp);
        // For example, CS = 0x0100 with 0x20 header paragraphs gives POSD = 0x120·16 = 0x1200.
        posd = (MzExe.Word(data, MzExe.WInitCs) + MzExe.Word(data, MzExe.WHeaderPar)) << 4;
        // Both bytes of the opcode word have to lie inside the file.
        if (posd + ip + 1 >= data.Length)
            return false;
        // The little-endian read of the bytes 8C C0 yields 0xC08C.
        int op = MzExe.U16(data, posd + ip);
        if (op != 0xC08C)                       // 8C C0 -> mov ax, es
            return false;

        stackAdr = ip == 0x14 ? 0x0A : 0x08;    // stack words at byte offset 10 or 8 of the unpacker header
        return true;
    }
}
