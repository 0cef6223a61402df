using SixCrunch.Commodore.TimeCruncher;

namespace SixCrunch.Commodore;

/// <summary>
/// Time Cruncher v4 (C64 executable). Facade over <see cref="TimeCruncher4Compressor"/>/<see cref="TimeCruncher4Decompressor"/> (TC4.0 encoder
/// + TC4.x decoder, all four wire variants). Mechanism derived by reading the
/// actual 6502 machine code; the decoder is unp64-validated across
/// 4.0/4.2/4.3/4.4. Encode is TC4.0, self-verified against the decoder.
/// </summary>
public sealed class TimeCruncher4Codec : CodecBase
{
    /// <summary>
    /// No parameters or detection are implemented. The encoder always writes TC4.0 while the
    /// decoder accepts 4.0, 4.2, 4.3 and 4.4, so repacking a 4.2 to 4.4 file changes its variant.
    /// </summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "timecrunch4",
        DisplayName = "Time Cruncher v4 (Matcham/1001)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "Backwards-LZ self-extracting C64 cruncher; decodes TC4.0/4.2/4.3/4.4, encodes TC4.0.",
        InputExtensions = new[] { "prg" },
        OutputExtensions = new[] { "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "algorithm reverse-engineered from the 6502 stub; decode validated vs unp64 v2.40 across 4.0/4.2/4.3/4.4 (39 corpus samples); encode self-verified against the decoder",
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "TC4 loader: two copy loops (ZP->$00FA, decruncher->$033x) + reloc->$07E8; identify via unp64 layer",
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
        // The output is always the TC4.0 wire variant.
        var packed = TimeCruncher4Compressor.Compress(data);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return;
        }
        // The wire variant is chosen inside the decompressor from the data itself; no option
        // selects it.
        var result = TimeCruncher4Decompressor.Decompress(data);
        output.Write(result, 0, result.Length);
    }
}
