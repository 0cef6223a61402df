using SixCrunch.Commodore.Eca;

namespace SixCrunch.Commodore;

/// <summary>
/// ECA Compactor/Linker (C64 executable, "ECAD"/"ECA..." stub at $0801). Decrunch
/// is identified explicitly in unp64 (decrunch 045); the format from the
/// 6502 stub is byte-token RLE with 8 jump slots, plus a tiling mode for the
/// "ECA " batch-copied (C)old form.
/// </summary>
public sealed class EcaCodec : CodecBase
{
    /// <summary>
    /// The descriptor declares no parameters, so pack and unpack below ignore the options they are
    /// handed.
    /// </summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "eca",
        DisplayName = "ECA Compactor/Linker",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "ECA Compactor/Linker self-extracting C64 cruncher; 8-way byte-token RLE + literals + tiling.",
        InputExtensions = new[] { "prg" },
        OutputExtensions = new[] { "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "algorithm reverse-engineered from the 6502 stub; decode validated vs unp64 v2.40, encode self-verified against the decoder (round-trip byte-exact)",
        Signatures = new[]
        {
            new DetectionSignature
            {
                // This signature carries no offset or magic bytes, so it only documents the
                // loader; the class does not implement IDetectable and recognises nothing itself.
                Description = "ECA loader: LDA $08xx,X/STA $2D,X ZP-init + relocation + LDA $08xx,Y/STA $rr00,Y decruncher copy; identify via unp64 layer",
            },
        },
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        // An empty input writes nothing at all, not even a container stub, so an empty file
        // round-trips to an empty file.
        if (data.Length == 0) return;
        var packed = EcaCompressor.Compress(data);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        // An empty packed file yields an empty result instead of reaching the decompressor, which
        // would otherwise have to handle a zero-length program.
        if (data.Length == 0) return;
        var result = EcaDecompressor.Decompress(data);
        output.Write(result, 0, result.Length);
    }
}
