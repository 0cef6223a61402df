using System.IO;
using System.IO.Compression;

namespace SixCrunch.Common;

/// <summary>gzip (RFC 1952) stream via the .NET <see cref="GZipStream"/>. General codec.</summary>
public sealed class GzipCodec : CodecBase, IDetectable
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "gzip",
        DisplayName = "gzip",
        Platform = Platform.CrossPlatform,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "gzip stream (RFC 1952): DEFLATE + CRC-32/ISIZE framing, via System.IO.Compression.",
        InputExtensions = ["bin"],
        OutputExtensions = ["gz"],
        Capabilities = CodecCapabilities.RoundTrip,
        License = "MIT",
        SourceProvenance = "System.IO.Compression.GZipStream (BCL)",
        Parameters = [DeflateShared.LevelParameter],
        Signatures = [new() { Offset = 0, Magic = [0x1F, 0x8B, 0x08], Description = "gzip magic 1F 8B, DEFLATE method" }],
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        // GZipStream writes nothing at all for no bytes: an empty member is the 10-byte header (no
        // flags, no time, OS unknown), the empty DEFLATE block, and a CRC-32 and size of 0.
        if (data.Length == 0) { output.Write([0x1F, 0x8B, 0x08, 0, 0, 0, 0, 0, 0, 0xFF, .. DeflateShared.EmptyBlock, 0, 0, 0, 0, 0, 0, 0, 0]); return; }
        // Disposing the stream at the end of the method writes the final block and the gzip
        // trailer into the caller's still-open output.
        using var gz = new GZipStream(output, DeflateShared.ParseLevel(options), leaveOpen: true);
        gz.Write(data, 0, data.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        // Decompression stops at the end of the DEFLATE data. Any bytes left in the input after
        // that are not read.
        using var gz = new GZipStream(input, CompressionMode.Decompress, leaveOpen: true);
        gz.CopyTo(output);
    }

    /// <summary>
    /// Detects gzip via <c>1F 8B 08</c> (magic plus the DEFLATE method byte); the 4th byte, the header
    /// flags (FLG), can vary (FNAME etc.) and is not checked.
    /// </summary>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0; reason = null;
        int a = input.ReadByte(), b = input.ReadByte(), c = input.ReadByte();
        // The FLG byte is not read, so any header flags pass detection.
        if (a == 0x1F && b == 0x8B && c == 0x08)
        { confidence = 0.98; reason = "gzip magic 1F 8B 08"; return true; }
        return false;
    }
}
