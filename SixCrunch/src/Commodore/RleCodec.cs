using SixCrunch.Commodore.Rle;

namespace SixCrunch.Commodore;

/// <summary>
/// Plain byte RLE baseline codec, ported from the existing 6pack implementation
/// (<c>../6pack/6pack.Core/Compression/RLE/RleCoder.cs</c>): 0x00 EOF marker,
/// run-of-8 when degenerate, odd-run alignment recursion, run-of-255 splitting.
/// </summary>
public sealed class RleCodec : CodecBase, IInPlaceSurplus
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "rle",
        DisplayName = "RLE (byte run-length)",
        Platform = Platform.CrossPlatform,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Simple byte-oriented run-length encoding; utility codec, not a historic format.",
        InputExtensions = new[] { "bin" },
        OutputExtensions = new[] { "rle" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "ported from ../6pack (6pack.Core/Compression/RLE)",
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "no magic — self-terminating RLE stream ($00 EOF)",
            },
        },
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        // Unlike the other codecs, empty input is not short-circuited; RleCompressor decides what
        // an empty stream packs to, for example a lone $00 EOF.
        var packed = RleCompressor.Compress(ReadAll(input));
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        // The stream is self-terminating at $00, so the decompressor receives the whole buffer and
        // finds its own end.
        var unpacked = RleDecompressor.Decompress(ReadAll(input));
        output.Write(unpacked, 0, unpacked.Length);
    }

    /// <summary>
    /// Peak surplus of in-place decompression (the optional
    /// <see cref="IInPlaceSurplus"/> capability), delegating to the
    /// <see cref="RleDecompressor.ComputeMaxSurplus"/> port of 6pack's
    /// RleCoder.ComputeMaxSurplus.
    /// </summary>
    public int ComputeMaxSurplus(Stream packed, CodecOptions options)
    {
        var data = ReadAll(packed);
        // An empty packed stream reports zero surplus without calling the decoder.
        return data.Length == 0 ? 0 : RleDecompressor.ComputeMaxSurplus(data);
    }
}
