/*
 * Raw DEFLATE codec, plus the level parsing, empty-block constant and Adler-32 helper that the
 * gzip, zlib and ZIP codecs also use. Packing reads the whole input and compresses it in one
 * write. Unpacking streams straight through the decompressor.
 */
using System.IO;
using System.IO.Compression;

namespace SixCrunch.Common;

/// <summary>Raw (headerless) DEFLATE, via the .NET <see cref="DeflateStream"/>. A general codec.</summary>
public sealed class DeflateCodec : CodecBase
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "deflate",
        DisplayName = "DEFLATE (raw)",
        Platform = Platform.CrossPlatform,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Raw headerless DEFLATE bitstream (RFC 1951), via System.IO.Compression.",
        InputExtensions = ["bin"],
        OutputExtensions = ["deflate", "zz"],
        Capabilities = CodecCapabilities.RoundTrip,
        License = "MIT",
        SourceProvenance = "System.IO.Compression.DeflateStream (BCL)",
        Parameters = [DeflateShared.LevelParameter],
        Signatures = [DetectionSignature.None],
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        // An empty input short-circuits here so the output is still a complete DEFLATE stream
        // instead of zero bytes.
        if (data.Length == 0) { output.Write(DeflateShared.EmptyBlock); return; }
        // Disposing the stream at the end of the method writes the final block; leaveOpen keeps
        // the caller's output usable afterwards.
        using var def = new DeflateStream(output, DeflateShared.ParseLevel(options), leaveOpen: true);
        def.Write(data, 0, data.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        using var inf = new DeflateStream(input, CompressionMode.Decompress, leaveOpen: true);
        inf.CopyTo(output);
    }
}

/// <summary>Shared level parsing and Adler-32.</summary>
internal static class DeflateShared
{
    public static CodecParameter LevelParameter { get; } = new()
    {
        Name = "level",
        Kind = CodecParameterKind.Enum,
        Description = "compression level (encode).",
        Default = "optimal",
        AllowedValues = ["optimal", "fastest", "none"],
        AppliesToPack = true,
        AppliesToUnpack = false,
    };

    /// <summary>
    /// A final fixed-Huffman block holding only end-of-block: the raw DEFLATE of an empty input, which
    /// <see cref="DeflateStream"/> leaves unwritten when it is given no bytes.
    /// </summary>
    public static byte[] EmptyBlock { get; } = [0x03, 0x00];

    /// <summary>
    /// Matching is case-insensitive, so "STORE" becomes NoCompression; any unknown or missing value
    /// falls back to Optimal.
    /// </summary>
    public static CompressionLevel ParseLevel(CodecOptions options) => options.GetString("level", "optimal").ToLowerInvariant() switch
    {
        "fastest" or "fast" => CompressionLevel.Fastest,
        "none" or "store" or "0" => CompressionLevel.NoCompression,
        _ => CompressionLevel.Optimal,
    };

    public static uint Adler32(byte[] data)
    {
        // An empty array gives 1, since a starts at 1 and b at 0.
        uint a = 1, b = 0;
        foreach (var x in data)
        {
            // Reducing by 65521 at each byte keeps a and b below 65521, so the sums never overflow
            // a uint.
            a = (a + x) % 65521;
            b = (b + a) % 65521;
        }
        // For example, the single byte 0x01 gives a = 2 and b = 2, so the result is 0x00020002.
        return (b << 16) | a;
    }
}
