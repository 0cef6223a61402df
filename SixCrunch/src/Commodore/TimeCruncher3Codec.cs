using SixCrunch.Commodore.TimeCruncher;

namespace SixCrunch.Commodore;

/// <summary>
/// Time Cruncher v3 (C64/VIC20 executable): backwards-LZ bit-stream with
/// Elias-gamma coded lengths + a 25-slot offset prefix code. Round-trip: the
/// TC3.3-core grammar is both decoded and encoded.
///
/// Decoder spec derived from the 6502 stub disassembly, implemented independently
/// here as a clean-room C# port and validated against unp64.
/// </summary>
public sealed class TimeCruncher3Codec : CodecBase
{
    /// <summary>
    /// Parameterless and not detectable; the loader signature below has no magic and only documents
    /// the stub.
    /// </summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "timecrunch3",
        DisplayName = "Time Cruncher v3 (Matcham/1001)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "Backwards-LZ self-extracting C64 cruncher; decodes the TC3.3-core grammar, encodes it too.",
        InputExtensions = new[] { "prg" },
        OutputExtensions = new[] { "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "algorithm reverse-engineered from the 6502 stub; decode validated vs unp64 v2.40 across the TC3.3-core family (v3.3/HTL/FBI/Fast-Pack'Em/v3.1+), the TDF/ATC/HSCG/Unknown family, the Generic Hack clones (incl. Speed-Packer/sys2072) and v3.0 (79/80 corpus byte-exact); encode self-verified against the decoder (36/36 real programs round-trip byte-exact)",
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "TC3 loader: ZP->$00F8 + decruncher->$0333 copy loops, reloc->$07E8; identify via unp64 layer",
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
        // The compressor takes no options, so every pack uses the same fixed settings and output.
        var packed = TimeCruncher3Compressor.Compress(data);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return;
        }
        // One decompressor serves every TC3 family variant the descriptor lists; no variant hint
        // is passed.
        var result = TimeCruncher3Decompressor.Decompress(data);
        output.Write(result, 0, result.Length);
    }
}
