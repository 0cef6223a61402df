using SixCrunch.Commodore.SledgeHammer;

namespace SixCrunch.Commodore;

/// <summary>
/// SledgeHammer C64 cruncher, the whole observed family in ONE codec: v1.0/v1.1
/// (C64 Gold), v2.0/v2.3/Trap (3-Sector Loader) and v3.0 (Nine Inch Nails).
/// Facade over the per-variant streaming decoders in
/// <see cref="SledgeHammerDecoder"/> and the run-description encoder in
/// <see cref="SledgeHammerEncoder"/>.
///
/// The file's own embedded 6502 stub IS the depacker, and the codec
/// AUTO-DETECTS the variant from that stub.
///
/// The containers are headerless, so the base <see cref="PackStream"/>/
/// <see cref="UnpackStream"/> formats speak the depacker's backward stream WITH
/// its 254-byte pad (the layout the self-extracting .prg carries).
/// </summary>
public sealed class SledgeHammerCodec : CodecBase, IDetectable
{
    /// <summary>
    /// There is no "force" parameter here. Decode is always automatic, with the variant picked from
    /// the embedded stub.
    /// </summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "sledgehammer",
        DisplayName = "SledgeHammer (C64)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "SledgeHammer C64 cruncher family: v1.0/v1.1 command-nibble RLE, v2.0/v2.3/Trap marker-byte RLE, and v3.0 dual-marker multi-part linker. Self-extracting .prg.",
        InputExtensions = new[] { "prg" },
        OutputExtensions = new[] { "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "algorithms reverse-engineered from the 6502 stubs; decode validated byte-for-byte vs unp64 v2.40 across the c64-corpus (v1.0 8/8, v1.1 7/7, v2.0 4/4, v2.3 8/8, v3.0 8/8, Trap 4/4 vs the true 6502 output). Encode (v1.0 grammar) self-verified against the decoder.",
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "run",
                Kind = CodecParameterKind.String,
                Default = "",
                Description = "address the depacked program is started at (decimal or $hex); defaults to the target's load address",
            },
        },
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "v1.0/v1.1: LDA #$05/STA $01 zp-table copy + JMP $0400 command-RLE decruncher",
            },
            new DetectionSignature
            {
                Description = "v2.0/v2.3/Trap: page-1 relocated marker-RLE decruncher (LDY #$78/STY $01 copy, CPY end-marker)",
            },
            new DetectionSignature
            {
                Description = "v3.0: LDA #$30/STA $01, $0428 dual-marker decruncher (CMP $04cf/$04d0), multi-part loop",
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

        // When "run" is absent, 0xFFFF is handed to GetAddress as its fallback. The encoder emits
        // the v1.0 grammar only, whichever variant was unpacked.
        var run = options.GetAddress("run", 0xFFFF);
        var packed = SledgeHammerEncoder.Encode(data, run);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return; // empty packed -> empty payload
        }

        // No options reach the decoder; variant selection rests entirely on the stub inside the
        // data.
        var depacked = SledgeHammerDecoder.Decode(data);
        output.Write(depacked, 0, depacked.Length);
    }

    /// <summary>
    /// Identifies a SledgeHammer .prg from its embedded stub, following the
    /// markers unp64's sledge scanner looks for. Confidence 0.95 when a supported
    /// variant is found.
    /// </summary>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0;
        reason = null;
        // The whole remaining stream is copied and its position is not restored, so the caller
        // must rewind before reusing it.
        byte[] data;
        using (var ms = new MemoryStream())
        {
            input.CopyTo(ms);
            data = ms.ToArray();
        }

        var variant = SledgeHammerFormat.Detect(data);
        // A recognised but unsupported variant is rejected the same way as an unknown stub.
        if (!SledgeHammerFormat.IsSupported(variant))
        {
            return false;
        }

        confidence = 0.95;
        reason = $"SledgeHammer {variant} depacker";
        return true;
    }
}
