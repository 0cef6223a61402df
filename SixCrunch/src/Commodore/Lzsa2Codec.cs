using SixCrunch.Commodore.Lzsa2;

namespace SixCrunch.Commodore;

/// <summary>
/// LZSA2 (Emmanuel Marty). LZ77 with a 32 KB window, variable-width offsets
/// (4/8/12/16-bit) and nibble match/literal-length encoding — a strong-ratio
/// modern packer with very fast decode.
///
/// Ported (to .NET via the SixCrunch <see cref="Lzsa2Compressor"/> optimal
/// parser) from 6pack's round-trip LZSA2 implementation
/// (<c>../6pack/6pack.Core/Compression/LZSA2</c>).
/// </summary>
public sealed class Lzsa2Codec : CodecBase, IInPlaceSurplus
{
    /// <summary>
    /// Default match-finder effort. The optimal pass is the expensive part and
    /// scales with the effort; the caller may change it through the "effort"
    /// option.
    /// </summary>
    private const int DefaultEffort = 9;

    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "lzsa2",
        DisplayName = "LZSA2 (Emmanuel Marty)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "LZ77 with variable-width offsets + nibble encoding; strong ratio, fast decode.",
        InputExtensions = new[] { "bin" },
        OutputExtensions = new[] { "lzsa2" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "zlib",
        SourceProvenance = "ported from ../6pack (6pack.Core/Compression/LZSA2); algorithm by Emmanuel Marty",
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "effort",
                Kind = CodecParameterKind.Integer,
                Default = DefaultEffort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Description = "match-finder effort (higher = better ratio, slower)",
                AppliesToPack = true,
                AppliesToUnpack = false,
            },
            new CodecParameter
            {
                Name = "backward",
                Kind = CodecParameterKind.Flag,
                Default = "off",
                Description = "produce/consume a stream decoded right-to-left",
                AppliesToPack = true,
                AppliesToUnpack = true,
            },
        },
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "no magic — raw LZSA2 block (EOD marker terminated)",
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

        // The effort is passed through unclamped; range checking, if any, is left to
        // Lzsa2Compressor.
        var effort = options.GetInt("effort", DefaultEffort);
        var backward = options.GetFlag("backward", false);
        if (backward)
        {
            // This reverses the buffer ReadAll returned, which is owned here. The compressor then
            // sees the payload right-to-left, and reversing the packed bytes gives the backward
            // stream.
            Array.Reverse(data);
        }

        var packed = Lzsa2Compressor.Compress(data, effort);
        if (backward)
        {
            // Reversing after compression lets a right-to-left decoder consume the stream from its
            // end. Unpack undoes both reversals in the opposite order.
            Array.Reverse(packed);
        }

        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return; // empty packed -> empty payload
        }

        var backward = options.GetFlag("backward", false);
        if (backward)
        {
            // The steps mirror PackStream: reverse the packed bytes, decode forward, then reverse
            // the decoded payload back.
            Array.Reverse(data);
        }

        var decoded = Lzsa2Decompressor.Decompress(data);
        if (backward)
        {
            Array.Reverse(decoded);
        }

        output.Write(decoded, 0, decoded.Length);
    }

    /// <summary>
    /// Max(write_index - read_index) when this stream is decoded in place at its
    /// own load address (the <see cref="IInPlaceSurplus"/> capability). Delegates
    /// to <see cref="Lzsa2Decompressor.ComputeMaxSurplus"/>, a port of 6pack's
    /// identical in-place-decompression metric.
    /// </summary>
    /// <param name="options">
    /// If "backward" is set, the packed stream is reversed first: the
    /// backward-decode surplus profile equals the forward profile of the reversed
    /// stream (the same mirror <see cref="UnpackStream"/> does on decode), so the
    /// computed surplus is for the stream as the decoder sees it.
    /// </param>
    public int ComputeMaxSurplus(Stream packed, CodecOptions options)
    {
        // The result is the largest amount the write pointer runs ahead of the read pointer. A
        // load area needs that many extra bytes so in-place decoding never overwrites unread
        // packed data.
        var data = ReadAll(packed);
        if (data.Length == 0)
        {
            return 0; // nothing packed, nothing written, no surplus
        }

        // A null options value is treated as no options, so forward decoding is assumed.
        if ((options ?? CodecOptions.None).GetFlag("backward", false))
        {
            // The data is cloned before Array.Reverse so the buffer from ReadAll is not altered
            // for other users.
            data = (byte[])data.Clone();
            Array.Reverse(data);
        }

        return Lzsa2Decompressor.ComputeMaxSurplus(data);
    }
}
