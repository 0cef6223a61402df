using SixCrunch.Commodore.Pucrunch;

namespace SixCrunch.Commodore;

/// <summary>
/// PuCrunch stream-compressor codec: the headerless "pu" stream consumed by
/// pucrunch's generic decompressor (<c>pucrunch -c0</c>), produced by
/// <see cref="PucrunchEncoder"/>, or, with the "sfx" flag, a C64 self-extracting
/// .prg carrying a 6502 decrunch stub.
///
/// Encoder is a C# port of pucrunch.c (LGPL): PackLz77 + the
/// OptimizeLength / OptimizeEscape / OptimizeRle optimisation passes, emitting the
/// bit stream via SavePack's forward WriteBits/EndPack templates. Decoder is a
/// standard pucrunch/lzutil decompressor.
/// </summary>
public sealed class PucrunchCodec : CodecBase, IDetectable
{
    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "pucrunch",
        DisplayName = "PuCrunch (raw -c0; Pasi Ojala)",
        Platform = Platform.Commodore,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "PuCrunch headerless \"pu\" stream (pucrunch -c0); round-trip, ported from pucrunch.c.",
        InputExtensions = new[] { "prg", "pu", "bin" },
        OutputExtensions = new[] { "pu", "prg" },
        Capabilities = CodecCapabilities.RoundTrip,
        License = "LGPL",
        SourceProvenance = "ported from mist64/pucrunch pucrunch.c + pucrunch.h (UnPack + PackLz77/OptimizeLength/OptimizeEscape/OptimizeRle + SavePack/decompressor templates, LGPL); headerless -c0 form and the C64 self-extracting .prg form (--sfx)",
        Parameters = new[]
        {
            new CodecParameter
            {
                Name = "sfx",
                Kind = CodecParameterKind.Flag,
                Default = "off",
                Description = "emit a bootable C64 self-extracting .prg (6502 decrunch stub) instead of the raw \"pu\" -c0 stream",
            },
        },
        Signatures = new[]
        {
            // The common-case anchor: the "pu" magic after the 2-byte INPOS prefix.
            // The bare form ("pu" at offset 0) is recognised too (see TryDetect).
            new DetectionSignature
            {
                Offset = 2,
                Magic = new byte[] { (byte)'p', (byte)'u' },
                Description = "\"pu\" magic after the 2-byte INPOS prefix",
            },
        },
    };

    /// <summary>
    /// Empty input returns before either encoder is built, so "sfx" has no effect on it and no stub
    /// is produced.
    /// </summary>
    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return; // empty input -> empty packed stream
        }

        var packed = options.GetFlag("sfx", false)
            ? new PucrunchSfxEncoder().Compress(data)
            : new PucrunchEncoder().Compress(data);
        output.Write(packed, 0, packed.Length);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length == 0)
        {
            return;
        }

        // A self-extracting .prg (--sfx, or an external packer's output) is told
        // apart from the bare raw "pu" stream by its decrunch stub.
        var decoded = PucrunchSfxDecompressor.IsSfx(data)
            ? PucrunchSfxDecompressor.Decompress(data)
            : PucrunchDecompressor.Decompress(data);
        output.Write(decoded, 0, decoded.Length);
    }

    /// <summary>
    /// Identifies PuCrunch output by its "pu" magic, either at offset 0 or right
    /// after a two-byte INPOS prefix, or a self-extracting .prg by its decrunch
    /// stub.
    /// </summary>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0;
        reason = null;
        var start = input.Position;
        try
        {
            Span<byte> head = stackalloc byte[4];
            var read = input.Read(head);
            // Offset 0 is checked first, so data holding "pu" at both offset 0 and offset 2 is
            // reported as the bare form at 0.6.
            if (read >= 2 && head[0] == 'p' && head[1] == 'u')
            {
                confidence = 0.6;
                reason = "pucrunch \"pu\" magic at offset 0";
                return true;
            }

            // The "pu" magic after a prefix scores higher than at offset 0, matching the declared
            // signature at offset 2.
            if (read >= 4 && head[2] == 'p' && head[3] == 'u')
            {
                confidence = 0.7;
                reason = "pucrunch \"pu\" magic at offset 2 (after INPOS prefix)";
                return true;
            }

            // A self-extracting .prg: look for the exact decrunch-stub template.
            input.Position = start;
            // At most 4096 bytes are scanned for the stub. The 64-byte minimum rejects short
            // inputs before template matching. A single Read call may return fewer bytes than
            // requested.
            var whole = new byte[System.Math.Min(input.Length - start, 4096)];
            if (input.Read(whole, 0, whole.Length) >= 64 && PucrunchSfxDecompressor.IsSfx(whole))
            {
                confidence = 0.8;
                reason = "pucrunch self-extracting decrunch stub (C64 template match)";
                return true;
            }

            return false;
        }
        finally
        {
            // Restored in finally so every return path leaves the stream where the caller put it.
            input.Position = start;
        }
    }
}
