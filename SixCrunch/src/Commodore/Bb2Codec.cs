using SixCrunch.Commodore.Bb2;

namespace SixCrunch.Commodore;

/// <summary>
/// ByteBoozer 2 style raw stream: greedy LZ with interleaved bit bytes, literal runs of up to 255
/// bytes, tiered offsets (3/6/8/10 bits for 2-byte matches, 4/7/10/13 bits otherwise) and a
/// length-255 match as end marker. Packs with <see cref="Bb2Compressor"/>, decodes with
/// <see cref="Bb2Decompressor"/>.
/// </summary>
public sealed class Bb2Codec : CodecBase, IInPlaceSurplus
{
    /// <summary>
    /// Default match-finder effort, the one <see cref="Bb2Compressor.Compress"/> takes; the
    /// caller may change it through the "effort" option.
    /// </summary>
    private const int DefaultEffort = 9;

    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "bb2",
        DisplayName = "ByteBoozer 2 (raw stream)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Greedy LZ with tiered offsets and gamma lengths in a mixed bit/byte stream; small, fast 6502 decode.",
        InputExtensions = new[] { "bin" },
        OutputExtensions = new[] { "bb2" },
        Capabilities = CodecCapabilities.RoundTrip,
        SourceProvenance = "SixCrunch Commodore/Bb2 engine (shared with 6pack's -a bb2)",
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "effort",
                Kind = CodecParameterKind.Integer,
                Default = DefaultEffort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Description = "match-finder effort: effort*256 candidate offsets per position (higher = better ratio, slower)",
                AppliesToPack = true,
                AppliesToUnpack = false,
            },
        },
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "no magic — raw BB2 stream (length-255 match terminated)",
            },
        },
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return; // empty input -> empty packed stream
        }

        var packed = Bb2Compressor.Compress(data, options.GetInt("effort", DefaultEffort));
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            // Empty is the packed form of empty input, which has no end marker.
            return;
        }

        var decoded = Bb2Decompressor.Decompress(data);
        output.Write(decoded, 0, decoded.Length);
    }

    /// <summary>
    /// Peak lead of the write index over the read index when the stream is decoded in place (the
    /// <see cref="IInPlaceSurplus"/> capability), from <see cref="Bb2Decompressor.ComputeMaxSurplus"/>.
    /// </summary>
    public int ComputeMaxSurplus(Stream packed, CodecOptions options)
    {
        var data = ReadAll(packed);
        return data.Length == 0 ? 0 : Bb2Decompressor.ComputeMaxSurplus(data);
    }
}
