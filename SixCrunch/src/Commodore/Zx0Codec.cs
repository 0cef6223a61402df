using SixCrunch.Commodore.Salvador;
using SixCrunch.Commodore.Zx0;

namespace SixCrunch.Commodore;

/// <summary>
/// ZX0 (Einar Saukas): LZ77 with an optimal parser, a repeat-offset command and interlaced Elias
/// gamma codes; offsets up to 32640. The modern (V2) stream inverts the gamma bits of the offset
/// high part; "classic" writes the V1 stream the 6502 decoders read. "backward" is the classic
/// stream of the reversed data, reversed, for right-to-left decoding.
/// </summary>
public sealed class Zx0Codec : CodecBase, IInPlaceSurplus
{
    private const int DefaultEffort = 9;

    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "zx0",
        DisplayName = "ZX0 (Einar Saukas)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Optimal LZ77 with repeat offsets and Elias gamma codes; small and fast 6502 decoder.",
        InputExtensions = new[] { "bin" },
        OutputExtensions = new[] { "zx0" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "BSD-3-Clause",
        SourceProvenance = "written from the ZX0 format description (Einar Saukas)",
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "effort",
                Kind = CodecParameterKind.Integer,
                Default = DefaultEffort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Description = "optimal-parser effort 1..9: 4, 8, 12, 16, 24, 32, 40, 56 or 72 slots per position",
                AppliesToPack = true,
                AppliesToUnpack = false,
            },
            new CodecParameter
            {
                Name = "classic",
                Kind = CodecParameterKind.Flag,
                Default = "off",
                Description = "use classic (V1) Elias gamma instead of modern/inverted (V2)",
                AppliesToPack = true,
                AppliesToUnpack = true,
            },
            new CodecParameter
            {
                Name = "backward",
                Kind = CodecParameterKind.Flag,
                Default = "off",
                Description = "produce/consume a stream decoded right-to-left (always classic gamma)",
                AppliesToPack = true,
                AppliesToUnpack = true,
            },
        },
        Signatures = new[]
        {
            new DetectionSignature { Description = "no magic — raw ZX0 bitstream (EOF gamma(256) terminated)" },
        },
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return; // empty input -> empty packed stream
        }

        var effort = System.Math.Clamp(options.GetInt("effort", DefaultEffort), 1, 9);
        var packed = options.GetFlag("backward", false)
            ? ZX0BackwardCompressor.Compress(data, effort)
            : ZX0Compressor.Compress(data, effort, options.GetFlag("classic", false));
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return; // empty packed -> empty payload
        }

        byte[] decoded;
        if (options.GetFlag("backward", false))
        {
            Array.Reverse(data);
            decoded = Decompress(data, inverted: false);
            Array.Reverse(decoded);
        }
        else
        {
            decoded = Decompress(data, inverted: !options.GetFlag("classic", false));
        }

        output.Write(decoded, 0, decoded.Length);
    }

    /// <summary>
    /// Max(write_index - read_index) when the stream is decoded in place (the
    /// <see cref="IInPlaceSurplus"/> capability), from <see cref="ZX0StreamAnalyzer"/>; a backward
    /// stream is measured as the decoder sees it, reversed and classic.
    /// </summary>
    public int ComputeMaxSurplus(Stream packed, CodecOptions options)
    {
        var data = ReadAll(packed);
        if (data.Length == 0)
        {
            return 0;
        }

        options ??= CodecOptions.None;
        if (options.GetFlag("backward", false))
        {
            Array.Reverse(data);
            return ZX0StreamAnalyzer.Analyze(data, inverted: false).MaxSurplus;
        }

        return ZX0StreamAnalyzer.Analyze(data, inverted: !options.GetFlag("classic", false)).MaxSurplus;
    }

    /// <summary>The tree's ZX0 decoder, <see cref="SalvadorDecompressor"/>, forward.</summary>
    private static byte[] Decompress(byte[] packed, bool inverted) =>
        SalvadorDecompressor.Decompress(packed, inverted ? SalvadorDecompressor.FlagInverted : 0);
}
