using SixCrunch.Commodore.TimeCruncher;

namespace SixCrunch.Commodore;

/// <summary>
/// Time Cruncher v5.0 (C64/VIC20 executable), derived from the 6502 stub of a
/// real TC5.0.prg. Stub: DEX/TXS/INC $01/copy $08
/// /LDX #$80;LDA $0900,X;STA $00F9,X;DEX;BNE. Core-3 nibble-Elias grammar (B/P/C
/// /0+E/1+B prefix code, token range [$78,$BB], offset DEC $2B+tok, Elias length)
/// decoded backwards. Encoding is done by <see cref="TimeCruncherCompressor"/>
/// and fed to the <see cref="TimeCruncherContainer"/>.
/// </summary>
public sealed class TimeCruncherCodec : CodecBase
{
    /// <summary>
    /// The encoder writes TC5.0 only, while the decoder also takes 5.1, 5.2, 5.3 and 5GEN, so
    /// repacking may change the variant.
    /// </summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "timecrunch5",
        DisplayName = "Time Cruncher v5.0 (Matcham/1001)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "Backwards-LZ self-extracting C64 cruncher; decodes TC5.0/5.1/5.2/5.3/5GEN, encodes TC5.0.",
        InputExtensions = new[] { "prg" },
        OutputExtensions = new[] { "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "algorithm reverse-engineered from the 6502 stub; decode validated vs unp64 v2.40, encode self-verified against the decoder (round-trip byte-exact)",
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "TC5 loader: A2 FF 9A / BD 37 08 9D F8 00 body-copy + A0 xx 4C 00 01 (JMP $0100) at $0833; covers 5.0/5.1/5.2/5.3/5GEN; identify via unp64 layer",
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
        // A fixed TC5.0 container is produced with no tunable options.
        var packed = TimeCruncherCompressor.Compress(data);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return;
        }
        // The variant is chosen inside the decompressor from the stub; empty input never reaches
        // it.
        var result = TimeCruncherDecompressor.Decompress(data);
        output.Write(result, 0, result.Length);
    }
}
