/*
 * Exposes the Exploding Cruncher v2 format to the codec framework. Packing reads the whole input
 * and passes it, with an optional start address, to ExplodingEncoder. Unpacking passes the whole
 * file and the force flag to ExplodingDecoder. Detection buffers the stream and asks
 * ExplodingFormat.Probe to locate a depacker. Empty input writes nothing in both directions, and
 * no state is kept between calls.
 */
using SixCrunch.Commodore.Exploding;

namespace SixCrunch.Commodore;

/// <summary>
/// Exploding Cruncher v2.x / v2.1 / v2.2 and Exploding Faces v2.x, C64 backwards
/// LZ77 with interleaved length codes and nested (recursive, file-carried)
/// offset classes. Facade over the bit-cursor stream coder in
/// <see cref="ExplodingDecoder"/> / <see cref="ExplodingEncoder"/>.
///
/// The containers are headerless, so <see cref="PackStream"/>/
/// <see cref="UnpackStream"/> speak the depacker's backward byte stream with the
/// 254-byte pad (the layout the self-extracting .prg carries). Detection is a
/// structural port of unp64 v2.41's Scn_ExplCrunch/Scn_ExplFaces.
/// </summary>
public sealed class ExplodingCodec : CodecBase, IDetectable
{
    /// <summary>
    /// Of the two parameters, run is read only by PackStream and force only by UnpackStream below.
    /// </summary>
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "exploding",
        DisplayName = "Exploding Cruncher v2 (C64)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.ExecutableCruncher,
        Description = "Exploding Cruncher v2.x / v2.1 / v2.2 and Exploding Faces v2.x: backwards LZ77 with interleaved length codes and nested, file-carried offset classes. Self-extracting .prg.",
        InputExtensions = new[] { "prg" },
        OutputExtensions = new[] { "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "own-project",
        SourceProvenance = "algorithm reverse-engineered from the 6502 depacker; detection follows "
            + "unp64 v2.41's Scn_ExplCrunch / Scn_ExplFaces. Decode validated byte-for-byte "
            + "against the unp64 oracle across the wild corpus; encode self-verified and "
            + "confirmed by running the emitted .prg through unp64's 6502 emulation.",
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "run",
                Kind = CodecParameterKind.String,
                Default = "",
                Description = "address the depacked program is started at (decimal or $hex); "
                    + "defaults to the target's load address",
            },
            new CodecParameter
            {
                Name = "force",
                Kind = CodecParameterKind.Flag,
                Default = "off",
                Description = "take the depacked output even when it does not end where the "
                    + "file's own relocation loop expects it to (expert override; the result "
                    + "may be wrong)",
            },
        },
        Signatures = new[]
        {
            new DetectionSignature
            {
                // Both signatures are descriptive text with no Offset or Magic. Actual recognition
                // is done by ExplodingFormat.Probe in TryDetect.
                Description = "Exploding Cruncher v2.x/v2.1/v2.2: stub relocates the depacker to $0410, JMP $0410",
            },
            new DetectionSignature
            {
                Description = "Exploding Faces v2.x: stub seeds $fb..$ff itself and JMPs to $0334",
            },
        },
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        // An empty input writes nothing and never reaches the encoder.
        if (data.Length == 0)
        {
            return;
        }

        // The run address comes from the "run" option, with 0xFFFF as the fallback given to
        // GetAddress. The encoder receives it as a nullable int.
        int? run = options.GetAddress("run", 0xFFFF);
        var packed = ExplodingEncoder.Encode(data, run);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return;
        }

        // The force flag defaults to false and is passed straight to the decoder along with the
        // whole file.
        var depacked = ExplodingDecoder.Decode(data, options.GetFlag("force", false));
        output.Write(depacked, 0, depacked.Length);
    }

    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0;
        reason = null;
        byte[] data;
        // Everything from the stream's current position onward is copied into a byte array,
        // because Probe works on arrays rather than streams.
        using (var ms = new MemoryStream())
        {
            input.CopyTo(ms);
            data = ms.ToArray();
        }

        var p = ExplodingFormat.Probe(data);
        // A null probe result means no known depacker was found, so the file is rejected with
        // confidence 0.
        if (p is null)
        {
            return false;
        }

        // Any successful probe gets the same 0.95 confidence. The reason formats DepackerBase as
        // four lowercase hex digits, so a base of 0x0410 reads "$0410".
        confidence = 0.95;
        reason = $"Exploding Cruncher v2 depacker at ${p.DepackerBase:x4}";
        return true;
    }
}
