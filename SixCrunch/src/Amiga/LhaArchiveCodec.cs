using System;
using System.IO;
using Hst.Compression.Lha;

namespace SixCrunch.Amiga
{
    /// <summary>
    /// LHA/LZH archive as the Amiga used it (LhA, LZX's forerunner on Aminet): header levels 0–2,
    /// methods -lh0- (stored), -lh1- … -lh7-, -lzs-/-lz4-/-lz5- and -lhd- directory entries.
    /// Decode-only. The header walk, the decompressors and the CRC-16 checks are handed to
    /// Hst.Compression's <see cref="LhaArchive"/>; this codec drops directory entries and the
    /// Amiga file comment that LhA stores after a NUL in the name. The C64 self-dissolving
    /// form is <see cref="Commodore.LhaCodec"/> (id <c>c64lha</c>).
    /// </summary>
    public sealed class LhaArchiveCodec : CodecBase, IDetectable
    {
        public override CodecDescriptor Descriptor { get; } = new()
        {
            Id = "lha", DisplayName = "LHA/LZH (Amiga archive)", Platform = Platform.Amiga,
            PayloadKind = PayloadKind.Archive,
            Description = "Amiga LhA/LZH archive; decode-only. Header levels 0-2; methods -lh0-..-lh7-, -lzs-, -lz4-, -lz5-.",
            InputExtensions = ["lha", "lzh"], OutputExtensions = [],
            Capabilities = new() { CanPack = false, CanUnpack = true, ConsumesMultipleFiles = true },
            License = "MIT",
            SourceProvenance = "Hst.Compression 0.4.96 (NuGet) Hst.Compression.Lha.LhaArchive",
            Signatures = [new() { Offset = 2, Magic = [(byte)'-', (byte)'l'], Description = "\"-lh?-\"/\"-lz?-\" method tag of the first header" }],
        };

        public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
        {
            RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
            byte[] src = ReadAll(SingleMemberOf(input).Stream);
            if (!LooksLikeHeader(src, out _)) throw new InvalidDataException("LHA: no -lh?- / -lz?- header at the start.");
            using var ms = new MemoryStream(src, writable: false);
            using var archive = new LhaArchive(ms, LhaOptions.AmigaLhaOptions);
            int n = 0;
            foreach (var entry in archive.Entries().GetAwaiter().GetResult())
            {
                if (entry.Method == "-lhd-") continue;              // directory entry, no data
                // LhA keeps the file comment after a NUL in the name field.
                string name = entry.Name ?? "";
                int nul = name.IndexOf('\0');
                if (nul >= 0) name = name[..nul];
                if (name.Length == 0) name = $"file{n}";
                var sink = output.Create(name);
                archive.Extract(entry, sink);                        // throws on a CRC-16 mismatch
                sink.Flush();
                n++;
            }
            if (n == 0) throw new InvalidDataException("LHA: archive holds no files.");
        }

        /// <summary>
        /// The first header's method tag ("-lh?-", "-lz?-") and level byte (0..2); for levels 0/1
        /// also the header checksum byte, which lifts the confidence.
        /// </summary>
        public bool TryDetect(Stream input, out double confidence, out string? reason)
        {
            confidence = 0; reason = null;
            var head = new byte[258];
            int got = 0, r;
            while (got < head.Length && (r = input.Read(head, got, head.Length - got)) > 0) got += r;
            if (!LooksLikeHeader(head.AsSpan(0, got).ToArray(), out bool summed)) return false;
            string method = System.Text.Encoding.ASCII.GetString(head, 2, 5);
            confidence = summed ? 0.95 : 0.85;
            reason = $"LHA \"{method}\" header, level {head[20]}" + (summed ? ", checksum ok" : "");
            return true;
        }

        private static bool LooksLikeHeader(byte[] d, out bool summed)
        {
            summed = false;
            if (d.Length < 24 || d[2] != '-' || d[3] != 'l' || d[6] != '-') return false;
            if (d[4] != 'h' && d[4] != 'z') return false;
            int level = d[20];
            if (level > 2) return false;
            if (level < 2)
            {
                int size = d[0];
                if (size < 20 || size + 2 > d.Length) return false;
                int sum = 0;
                for (int i = 2; i < size + 2; i++) sum += d[i];
                summed = (byte)sum == d[1];
                return summed;
            }
            return (d[0] | (d[1] << 8)) >= 26;
        }
    }
}
