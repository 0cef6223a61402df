/*
 * Groups C64 files into an uncompressed Arkive image and splits such an image back into files.
 * Both directions use one layout. It starts with a count byte and 29-byte directory records padded
 * to whole 254-byte blocks. Each file's data follows, padded to its own block count, so Pack and
 * Decode must agree on this arithmetic for offsets to line up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SixCrunch.Commodore.Archives;

namespace SixCrunch.Commodore;

/// <summary>
/// Commodore C64 Arkive archive: a file-grouping archive with NO compression. A
/// directory of up to 255 29-byte records leads the file data. PACK builds the
/// directory and lays the files out; UNPACK walks it. Format per the cbmdisk reference's Arkive.h
/// and Disk::FDeArk.
/// </summary>
public sealed class ArkiveCodec : CodecBase
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "ark",
        DisplayName = "Arkive (C64 archive)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.Archive,
        Description = "C64 file-grouping archive (no compression); groups files into / unpacks from one .ark.",
        InputExtensions = new[] { "ark" },
        OutputExtensions = new[] { "prg", "seq", "usr" },
        Capabilities = new CodecCapabilities { CanPack = true, CanUnpack = true, ConsumesMultipleFiles = true },
        License = "own-project",
        SourceProvenance = "decode: ../6disk (cbmdisk Disk::FDeArk); encode: format-derived, cross-checked vs cbmconvert",
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "count byte + 29-byte directory records; .ark extension",
            },
        },
    };

    private const int SD = 254;
    private const int RecordSize = 0x1d;   // 29 bytes

    public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
        var data = ReadAll(SingleMemberOf(input).Stream);
        foreach (var member in Decode(data))
            ArchiveUtil.Emit(output, member);
    }

    public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        if (input?.Members is null || input.Members.Count == 0)
            throw new ArgumentException("Arkive pack needs at least one input file.", nameof(input));
        // The file count is stored in a single byte at offset 0, so more than 255 files are
        // refused.
        if (input.Members.Count > 255)
            throw new ArgumentException("Arkive holds at most 255 files.", nameof(input));

        // Gather members (so the directory can be laid down before the data, reference order).
        var members = new List<(byte[] Name16, CbmFileType Type, byte[] Bytes)>();
        foreach (var m in input.Members)
        {
            var (name, type) = ArchiveUtil.SplitNameType(m.Name);
            members.Add((ArchiveUtil.EncodeName16(name), type, ReadAll(m.Stream)));
        }

        int fileCount = members.Count;
        // The directory holds the count byte plus one record per file, rounded up to 254-byte
        // blocks. 8 files need 1+232 bytes and fit in one block; 9 files need 262 and take two.
        int dirBlocks = (fileCount * RecordSize + SD) / SD;
        // The directory is padded to a block boundary.
        var directory = new byte[dirBlocks * SD];
        directory[0] = (byte)fileCount;

        var dataStream = new MemoryStream();
        int rec = 1;
        foreach (var (name16, type, bytes) in members)
        {
            int size = bytes.Length;
            int csFile = Math.Max(1, (size + SD - 1) / SD);          // ceil(size/254), min 1
            // lastByte encodes how much of the final block is used. 300 bytes give csFile 2 and
            // lastByte 300+255-508 = 47, which Decode turns back into 254+47-1 = 300. An empty
            // file gets csFile 1 and lastByte 1, decoding to 0 bytes.
            int lastByte = size + 0xff - SD * csFile;                 // reference Arc::Pack arithmetic

            // The type byte keeps the low three bits of the file type with bit 7 set; Decode masks
            // with 0xc7 to read it back.
            directory[rec + 0] = (byte)(0x80 | ((int)type & 7));
            directory[rec + 1] = (byte)lastByte;
            Array.Copy(name16, 0, directory, rec + 2, 16);
            directory[rec + 27] = (byte)(csFile & 0xff);
            directory[rec + 28] = (byte)((csFile >> 8) & 0xff);
            rec += RecordSize;

            dataStream.Write(bytes, 0, bytes.Length);
            // pad the file to a csFile*254 boundary ("closed" layout, cbmconvert-pinned) with zeros
            for (int i = size; i < csFile * SD; i++) dataStream.WriteByte(0);
        }

        var sink = output.Create(string.Empty);
        sink.Write(directory, 0, directory.Length);
        var body = dataStream.ToArray();
        sink.Write(body, 0, body.Length);
        sink.Flush();
    }

    private static IEnumerable<ArchiveMember> Decode(byte[] data)
    {
        int cb = data.Length;
        // 0x1e bytes covers the count byte and one full record.
        if (cb < 0x1e) throw new InvalidDataException("Arkive is too short.");
        int fileCount = data[0];
        int rec = 1;
        int dirBlocks = (fileCount * RecordSize + SD) / SD;
        int dataPos = dirBlocks * SD;
        if (dataPos > cb) throw new InvalidDataException("Arkive directory extends past the file.");

        for (int i = 0; i < fileCount; i++)
        {
            var type = ArchiveUtil.FileTypeFromByte((byte)(data[rec] & 0xc7));
            int lastByte = data[rec + 1];
            var name16 = new byte[16];
            Array.Copy(data, rec + 2, name16, 0, 16);
            int csFile = data[rec + 27] + (data[rec + 28] * 256);
            // For REL files, byte 25 of the record counts side-sector blocks that follow the data
            // and are skipped when moving to the next file.
            int sideSectorBytes = data[rec + 25] * SD;

            // Body inside this file's 254-byte-aligned span: (csFile-1)*254 + (lastByte-1).
            long content = (csFile == 0 ? 0L : (csFile - 1) * (long)SD) + lastByte - 1L;
            if (content < 0) content = 0;
            if (dataPos + content > cb)
                throw new InvalidDataException("Arkive file body extends past the file.");
            var bytes = content > 0 ? data.AsSpan(dataPos, (int)content).ToArray() : Array.Empty<byte>();

            string name = ArchiveUtil.NameToString(name16);
            if (name.Length == 0) name = $"file{i}";
            yield return new ArchiveMember(name, type, bytes, name16);

            if (type != CbmFileType.Rel) sideSectorBytes = 0;        // only REL has side sectors
            // Each file occupies csFile whole blocks from its start regardless of lastByte,
            // matching the zero padding Pack writes.
            dataPos += csFile * SD + sideSectorBytes;
            rec += RecordSize;
        }
    }
}
