using SixCrunch.Commodore.TsCrunch;

namespace SixCrunch.Commodore;

/// <summary>
/// TSCrunch v1.3 (Antonio Savona) headless memory stream: an optimal byte-aligned LZ+RLE hybrid
/// (literal, RLE, zero-run, 1-byte LZ2, short and long LZ tokens) behind a one-byte zero-run
/// header and a $20 terminator. Packs with the <see cref="TsCrunchCompressor"/> optimal parser,
/// decodes with <see cref="TsCrunchDecompressor"/>.
/// </summary>
public sealed class TsCrunchCodec : CodecBase
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "tscrunch",
        DisplayName = "TSCrunch (Antonio Savona)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "Optimal byte-aligned LZ+RLE hybrid built for very fast 6502 decode.",
        InputExtensions = new[] { "bin" },
        OutputExtensions = new[] { "ts" },
        Capabilities = CodecCapabilities.RoundTrip,
        SourceProvenance = "SixCrunch Commodore/TsCrunch engine; format of TSCrunch 1.3 by Antonio Savona",
        Signatures = new[]
        {
            new DetectionSignature
            {
                Description = "no magic — headless TSCrunch stream (zero-run header byte, $20 terminator)",
            },
        },
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        // The compressor turns an empty input into an empty stream, with no header.
        var packed = TsCrunchCompressor.Compress(ReadAll(input));
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var decoded = TsCrunchDecompressor.Decompress(ReadAll(input));
        output.Write(decoded, 0, decoded.Length);
    }
}
