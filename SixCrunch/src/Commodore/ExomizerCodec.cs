using System.Globalization;
using SixCrunch.Commodore.Exomizer;

namespace SixCrunch.Commodore;

/// <summary>
/// Exomizer raw bitstream (Magnus Lind), derived from exomizer2. The decoder is
/// ported from exomizer2/src/exodec.c so the SixCrunch code stands alone; the
/// <seealso cref="ExomizerEncoder"/> ports match.c/search.c/optimal.c/output.c so
/// SixCrunch can <i>produce</i> streams a real Exomizer decruncher inflates, not
/// just read them.
/// <para>
/// The "backward" flag produces (and the decoder consumes) a right-to-left stream
/// whose markers invert (<c>80 00</c> at the start instead of <c>00 80</c> at the
/// end). On unpack, when the flag is not given, the direction is inferred from
/// those markers.
/// </para>
/// </summary>
public sealed class ExomizerCodec : CodecBase, IDetectable
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "exomizer",
        DisplayName = "Exomizer (raw; Magnus Lind)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Exomizer raw bitstream; round-trip (decoder zlib exodec.c, encoder Exomizer 2 optimal parser).",
        InputExtensions = new[] { "bin", "exo" },
        OutputExtensions = new[] { "exo" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "zlib (decoder) / non-commercial (encoder)",
        SourceProvenance = "decoder ported from exomizer2/src/exodec.c (Magnus Lind, zlib); "
            + "encoder ported from exomizer2/src match.c/search.c/optimal.c/output.c (non-commercial).",
        Parameters = new[]
        {
            new CodecParameter
            {
                // On unpack this flag has three states: absent means auto-detect, while set on or
                // off forces the direction.
                Name = "backward",
                Kind = CodecParameterKind.Flag,
                Default = "off",
                Description = "produce/consume a backward (right-to-left) stream; on unpack, default auto-detects from the 00 80 / 80 00 marker",
                AppliesToPack = true,
                AppliesToUnpack = true,
            },
            new CodecParameter
            {
                Name = "maxoutput",
                Kind = CodecParameterKind.Integer,
                Default = ExomizerDecompressor.DefaultMaxOutput.ToString(CultureInfo.InvariantCulture),
                Description = "sanity ceiling in bytes on the decoded size; a stream that grows past it is rejected as corrupt (0 = no ceiling)",
                AppliesToPack = false,
                AppliesToUnpack = true,
            },
        },
        Signatures = new[]
        {
            // The structural anchor: Exomizer forward streams end with 00 80,
            // backward streams start with 80 00. TryDetect checks both.
            new DetectionSignature
            {
                Description = "structural: forward stream ends 00 80, backward stream starts 80 00",
            },
        },
    };

    /// <summary>
    /// The same default ExomizerCrunchOptions serve both directions; only the "backward" flag
    /// changes the encoder entry point.
    /// </summary>
    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            // Empty input writes no bytes, so no end marker is emitted either; TryDetect would
            // reject the result.
            return;
        }

        var opts = new ExomizerCrunchOptions();
        var packed = options.GetFlag("backward", false)
            ? ExomizerEncoder.CrunchBackwards(data, opts)
            : ExomizerEncoder.Crunch(data, opts);
        output.Write(packed, 0, packed.Length);
    }

    /// <summary>
    /// The decoder only reads forward streams, so a backward stream is reversed before decoding and
    /// its output is reversed back.
    /// </summary>
    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            // Empty packed data returns before direction inference, which needs at least two
            // bytes.
            return;
        }

        // "backward" overrides auto-detect when set explicitly; default is to
        // infer from the marker bytes.
        var backward = options.Has("backward")
            ? options.GetFlag("backward", false)
            : SeemsBackward(data);

        // The optional output ceiling (CodecOption "maxoutput"). Omitting it
        // applies a 64 MiB default; 0 explicitly disables it.
        var maxOutput = options.GetInt("maxoutput", ExomizerDecompressor.DefaultMaxOutput);

        byte[] result;
        if (backward)
        {
            // The input is cloned so the caller's ReadAll buffer is not reversed in place.
            var reversed = (byte[])data.Clone();
            Array.Reverse(reversed);
            result = ExomizerDecompressor.Decompress(reversed, maxOutput);
            // Reversing the decoded bytes restores the original left-to-right order of the
            // payload.
            Array.Reverse(result);
        }
        else
        {
            result = ExomizerDecompressor.Decompress(data, maxOutput);
        }

        output.Write(result, 0, result.Length);
    }

    /// <summary>
    /// A two-byte stream such as 80 00 has neither a forward tail of 00 80 nor anything else, so it
    /// counts as backward. A stream that both starts 80 00 and ends 00 80 makes the two flags equal
    /// and falls to forward.
    /// </summary>
    private static bool SeemsBackward(byte[] data)
    {
        // Conservative: only accept when the leading marker is a backward 80 00,
        // OR the trailing marker is a forward 00 80. If both look plausible,
        // prefer forward.
        var backwardMarkerFront = data.Length >= 2 && data[0] == 0x80 && data[1] == 0x00;
        var forwardMarkerTail = data.Length >= 2 && data[^1] == 0x80 && data[^2] == 0x00;
        if (backwardMarkerFront != forwardMarkerTail)
        {
            return backwardMarkerFront;
        }

        // Also reached when neither marker is present; forward is then attempted and a malformed
        // stream is left for the decoder to reject.
        return false;
    }

    /// <summary>
    /// Identifies a raw Exomizer stream by its end marker: forward streams
    /// terminate with <c>00 80</c>; backward streams begin with <c>80 00</c>.
    /// Confidence is moderate (0.4) because the terminators are generic.
    /// </summary>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0;
        reason = null;
        var start = input.Position;
        try
        {
            // At least three bytes are needed, so a bare two-byte marker is not reported. The
            // length check runs from the current position, not from the start of the stream.
            if (input.Length - start < 3)
            {
                return false;
            }

            Span<byte> head = stackalloc byte[2];
            if (input.Read(head) != 2)
            {
                return false;
            }

            // The tail is read from the end of the stream, so anything after the packed data would
            // hide the forward marker.
            input.Seek(-2, SeekOrigin.End);
            Span<byte> tail = stackalloc byte[2];
            if (input.Read(tail) != 2)
            {
                return false;
            }

            var backwardMarker = head[0] == 0x80 && head[1] == 0x00;
            var forwardMarker = tail[0] == 0x00 && tail[1] == 0x80;
            // XOR rejects streams that carry both markers, and those that carry neither, as
            // ambiguous.
            if (backwardMarker ^ forwardMarker)
            {
                confidence = 0.4;
                reason = backwardMarker ? "exomizer raw backward marker 80 00 at start" : "exomizer raw forward marker 00 80 at end";
                return true;
            }

            return false;
        }
        finally
        {
            // The position is restored on every path, including the early returns, so the caller
            // can re-read from the same spot.
            input.Position = start;
        }
    }
}
