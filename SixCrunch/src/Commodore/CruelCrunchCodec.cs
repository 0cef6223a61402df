using SixCrunch.Commodore.CruelCrunch;

namespace SixCrunch.Commodore;

/// <summary>
/// Cruel Crunch C64 cruncher: backwards LZ with interleaved control bits and 17-entry offset tables,
/// as a self-extracting .prg for programs that start at the BASIC start ($0801). Facade over
/// <see cref="CruelCrunchCompressor"/> and <see cref="CruelCrunchDecompressor"/>; the decruncher is
/// this project's own 6502 code (<see cref="CruelCrunchFormat"/>).
/// </summary>
public sealed class CruelCrunchCodec : CodecBase
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "cruelcrunch",
        DisplayName = "Cruel Crunch (C64)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "Backwards-LZ self-extracting C64 cruncher for BASIC-start programs: literal runs and matches under MSB-first control bits, 17-entry offset tables in a page-1 block, decruncher at $0100/$0720, RUN when done.",
        InputExtensions = new[] { "prg" },
        OutputExtensions = new[] { "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "own 6502 loader/decruncher and tables laid out as the compressor fixes them; decode is the C# inverse of the compressor, checked by running packed files in a 6502 emulator",
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "loader at $0801: SYS 2061, SEI / LDA #$34 / STA $01 / copy of the block at ($0815) to $0100, JMP $0135",
            },
        },
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return;
        }
        // The compressor's own NotSupportedException tells why an input cannot be packed.
        var packed = CruelCrunchCompressor.Compress(data);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return;
        }
        // Files from outside must carry this format's loader and block.
        var result = CruelCrunchDecompressor.Decompress(data, true);
        output.Write(result, 0, result.Length);
    }
}
