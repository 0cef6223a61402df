using System.IO;
using System.IO.Compression;

namespace SixCrunch.Common;

/// <summary>
/// A PKWARE ZIP archive via the .NET <see cref="ZipArchive"/>. An ARCHIVE: Pack bundles the inputs into
/// one .zip; Unpack extracts the entries back out.
/// </summary>
public sealed class ZipCodec : CodecBase, IDetectable
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "zip",
        DisplayName = "ZIP (PKWARE archive)",
        Platform = Platform.CrossPlatform,
        PayloadKind = PayloadKind.Archive,
        Description = "PKWARE ZIP archive; bundles input members into one .zip and unpacks entries back out.",
        InputExtensions = ["zip"],
        OutputExtensions = ["zip"],
        Capabilities = new() { CanPack = true, CanUnpack = true, ConsumesMultipleFiles = true },
        License = "MIT",
        SourceProvenance = "System.IO.Compression.ZipArchive (BCL)",
        Parameters = [DeflateShared.LevelParameter],
        Signatures = [new() { Offset = 0, Magic = [0x50, 0x4B, 0x03, 0x04], Description = "ZIP local file header \"PK\\x03\\x04\"" }],
    };

    /// <inheritdoc />
    public override void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        options ??= CodecOptions.None;
        var level = DeflateShared.ParseLevel(options);
        // All members go into one archive, created under an empty name.
        var dest = output.Create("");
        using (var zip = new ZipArchive(dest, ZipArchiveMode.Create, leaveOpen: true))
        {
            int n = 0;
            foreach (var m in input.Members)
            {
                // An unnamed member is named after its position among all members, so the second
                // member with no name becomes file1.
                var name = string.IsNullOrEmpty(m.Name) ? $"file{n}" : m.Name!;
                var entry = zip.CreateEntry(name, level);
                using var es = entry.Open();
                m.Stream.CopyTo(es);
                n++;
            }
        }
        // Disposing the archive above writes the central directory, so flushing after that block
        // sends out the complete file.
        dest.Flush();
    }

    /// <inheritdoc />
    public override void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
        var member = SingleMemberOf(input);
        // The whole input is buffered because ZipArchive in read mode needs a seekable stream to
        // find the central directory.
        var data = ReadAll(member.Stream);
        using var ms = new MemoryStream(data, writable: false);
        using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            // Skip directory entries (their full name ends with a slash / back-slash and have no data).
            if (entry.Length == 0 && (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')))
                continue;
            // Every entry name is checked before anything is written for it. A name that escapes
            // stops the unpack and throws.
            if (!IsRelativeEntryName(entry.FullName))
                throw new InvalidDataException($"zip: entry name '{entry.FullName}' leaves the output location.");
            var dest = output.Create(entry.FullName);
            using var es = entry.Open();
            es.CopyTo(dest);
            dest.Flush();
        }
    }

    /// <summary>
    /// True if <paramref name="name"/> is a relative path with no <c>..</c> segment, so that it names a place
    /// below the output location.
    /// </summary>
    private static bool IsRelativeEntryName(string name)
    {
        // A leading separator is rejected explicitly, because whether Path.IsPathRooted treats it
        // as rooted depends on the platform.
        if (name.Length > 0 && (name[0] == '/' || name[0] == '\\')) return false;
        if (Path.IsPathRooted(name)) return false;
        // Both separators are split on, so ..\ is caught even where the platform uses /.
        foreach (var part in name.Split('/', '\\'))
        {
            if (part == "..") return false;
        }
        return true;
    }

    /// <summary>
    /// Detects a zip via <c>PK\x03\x04</c> (local file header) and also <c>PK\x05\x06</c> (empty archive
    /// central directory) and <c>PK\x07\x08</c> (a spanned archive's first part). 97 % is enough for these.
    /// </summary>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0; reason = null;
        int a = input.ReadByte(), b = input.ReadByte(), c = input.ReadByte(), d = input.ReadByte();
        if (a == 0x50 && b == 0x4B)
        {
            // All three signatures report the same reason text, which names only the local header.
            if ((c == 0x03 && d == 0x04) || (c == 0x05 && d == 0x06) || (c == 0x07 && d == 0x08))
            { confidence = 0.97; reason = "ZIP signature PK\\x03\\x04"; return true; }
        }
        return false;
    }
}
