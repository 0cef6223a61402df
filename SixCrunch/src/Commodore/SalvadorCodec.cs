/*
 * Routes ZX0 packing and unpacking through option-driven choices. Packing picks either the
 * backward compressor or the forward ZX0Compressor, using a clamped effort level and, on the
 * forward path only, the gamma style. Unpacking runs SalvadorDecompressor directly, or on a
 * reversed copy whose output is reversed back. The classic and backward flags must match between
 * pack and unpack for the stream to decode, and empty input gives empty output.
 */
using SixCrunch.Commodore.Salvador;
using SixCrunch.Commodore.Zx0;

namespace SixCrunch.Commodore;

/// <summary>
/// salvador (ZX0): Emmanuel Marty's fast near-optimal ZX0 packer.
/// salvador's optimal LZ match parser produces the standard ZX0 bitstream grammar,
/// so this codec reuses the in-tree ported <see cref="ZX0Compressor"/> LZ parser
/// and only swaps in a port of salvador's <c>expand.c</c> decoder. See
/// <see cref="SalvadorDecompressor"/> for the verification chain.
/// </summary>
public sealed class SalvadorCodec : CodecBase
{
    /// <summary>
    /// Nine is the top of the 1..9 range that PackStream clamps to, so omitting the option asks for
    /// the slowest, best-ratio parse.
    /// </summary>
    private const int DefaultEffort = 9;

    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "salvador",
        DisplayName = "salvador (ZX0; Emmanuel Marty)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Fast near-optimal compressor for the ZX0 format; decoder ported from Marty's expand.c.",
        InputExtensions = new[] { "bin" },
        OutputExtensions = new[] { "zx0" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "zlib",
        SourceProvenance = "decoder ported from ../6pack/other_packers/salvador-main (expand.c, Emmanuel Marty, zlib); encoder reuses SixCrunch ZX0 (Einar Saukas format)",
        Parameters = new[]
        {
            new CodecParameter
            {
                // Effort is read only when packing, and out-of-range values are clamped rather
                // than rejected.
                Name = "effort",
                Kind = CodecParameterKind.Integer,
                Default = DefaultEffort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Description = "optimal-parser effort 1..9 (higher = better ratio, slower)",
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
                Description = "produce/consume a stream decoded right-to-left",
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

        // Clamp examples: effort 0 becomes 1, effort 15 becomes 9, and effort 5 stays 5.
        var effort = System.Math.Clamp(options.GetInt("effort", DefaultEffort), 1, 9);
        var classic = options.GetFlag("classic", false);
        var backward = options.GetFlag("backward", false);
        // The backward path calls ZX0BackwardCompressor without the classic flag, so classic has
        // no effect on backward streams.
        var packed = backward
            ? ZX0BackwardCompressor.Compress(data, effort)
            : ZX0Compressor.Compress(data, effort, classic);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return; // empty packed -> empty payload
        }

        var classic = options.GetFlag("classic", false);
        byte[] decoded;
        if (options.GetFlag("backward", false))
        {
            // The reversal runs on a clone, leaving data untouched. The decoder then reads the
            // reversed bytes forward, and reversing its output restores the original byte order.
            var reversed = (byte[])data.Clone();
            Array.Reverse(reversed);
            // Passing flags 0 mirrors the pack side: backward streams are decoded without
            // FlagInverted, whatever classic says.
            decoded = SalvadorDecompressor.Decompress(reversed, 0);
            Array.Reverse(decoded);
        }
        else
        {
            // Forward decoding picks the gamma style from classic: set gives flags 0 (classic V1),
            // unset gives FlagInverted (modern V2). This matches the classic argument given to
            // ZX0Compressor on pack.
            decoded = SalvadorDecompressor.Decompress(data, classic ? 0 : SalvadorDecompressor.FlagInverted);
        }

        output.Write(decoded, 0, decoded.Length);
    }
}
