using SixCrunch.Commodore.Eca;

namespace SixCrunch.Commodore;

/// <summary>
/// Original 1985-era ECA packer (310 bytes): forward byte-token RLE in ONE window,
/// with E37A..E382 the only byte-value runs, copied per-literal from the packed
/// stream. No jump table, no tiling. Kept distinct from the Compactor/Linker
/// (<see cref="EcaCodec"/>), which is a different program.
/// </summary>
public sealed class EcaOldCodec : CodecBase
{
    /// <summary>
    /// The descriptor declares no parameters, so the options passed to pack and unpack are never
    /// read.
    /// </summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "ecaold",
        DisplayName = "ECA (old packer)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "1985-era ECA self-extracting C64 cruncher; forward byte-token RLE + literals.",
        InputExtensions = new[] { "prg" },
        OutputExtensions = new[] { "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "algorithm reverse-engineered from the 6502 stub; decode validated vs unp64 v2.40, encode self-verified against the decoder (round-trip byte-exact)",
        Signatures = new[]
        {
            new DetectionSignature
            {
                // The description names the loader bytes but sets no offset or magic; no detection
                // is performed by this codec.
                Description = "old-ECA loader at $081B: A9 34 85 01 ... relocation + JMP $0100 decruncher; identify via unp64 layer",
            },
        },
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        // Zero-length input produces zero-length output and never reaches the compressor.
        if (data.Length == 0) return;
        var packed = EcaOldCompressor.Compress(data);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        // Zero-length packed data produces an empty payload without calling the decompressor.
        if (data.Length == 0) return;
        var result = EcaOldDecompressor.Decompress(data);
        output.Write(result, 0, result.Length);
    }
}
