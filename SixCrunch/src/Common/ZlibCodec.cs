using System.IO;
using System.IO.Compression;

namespace SixCrunch.Common;

/// <summary>
/// zlib (RFC 1950) = 2-byte header + raw DEFLATE + Adler-32 trailer. .NET's <see cref="DeflateStream"/>
/// handles the DEFLATE portion; we add framing the way zlib expects.
/// </summary>
public sealed class ZlibCodec : CodecBase, IDetectable
{
    private const byte Cmf = 0x78;  // CM=8 (deflate), CINFO=7 (32 KiB window)
    /// <summary>
    /// 0x789C is 30876, which is 996 × 31, so the header passes the required check.
    /// </summary>
    private const byte Flg = 0x9C;  // FLG: no preset dict; FCHECK = 28 → (Cmf<<8|Flg) % 31 == 0 ✓

    public override CodecDescriptor Descriptor { get; } = new()
    {
        Id = "zlib",
        DisplayName = "zlib",
        Platform = Platform.CrossPlatform,
        PayloadKind = PayloadKind.StreamCompressor,
        Description = "zlib stream (RFC 1950): 2-byte header + DEFLATE + Adler-32 trailer.",
        InputExtensions = ["bin"],
        OutputExtensions = ["zlib"],
        Capabilities = CodecCapabilities.RoundTrip,
        License = "MIT",
        SourceProvenance = "System.IO.Compression.DeflateStream (BCL) + RFC 1950 framing",
        Parameters = [DeflateShared.LevelParameter],
        Signatures = [new() { Offset = 0, Magic = [Cmf], Description = "zlib CMF 0x78 + (CMF<<8|FLG) % 31 == 0" }],
    };

    protected override void PackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        output.WriteByte(Cmf);
        output.WriteByte(Flg);
        // The block must be disposed before the trailer is written, so the final DEFLATE block
        // comes ahead of the Adler-32 bytes.
        if (data.Length == 0) output.Write(DeflateShared.EmptyBlock);
        else using (var def = new DeflateStream(output, DeflateShared.ParseLevel(options), leaveOpen: true))
            def.Write(data, 0, data.Length);
        var adler = DeflateShared.Adler32(data);
        // zlib stores Adler-32 big-endian, most significant byte first.
        output.WriteByte((byte)(adler >> 24));
        output.WriteByte((byte)(adler >> 16));
        output.WriteByte((byte)(adler >> 8));
        output.WriteByte((byte)adler);
    }

    protected override void UnpackStream(Stream input, Stream output, CodecOptions options)
    {
        var data = ReadAll(input);
        if (data.Length < 2 || (data[0] & 0x0F) != 8) throw new InvalidDataException("not a zlib stream (bad CMF).");
        // FDICT adds a 4-byte dictionary id. It is only skipped here, and no dictionary is
        // supplied to the decoder.
        int fdict = (data[1] & 0x20) != 0 ? 4 : 0;      // a preset-dictionary id, if present, precedes the body
        int start = 2 + fdict;
        // The last 4 bytes are left out so the decoder never sees the Adler-32 trailer as DEFLATE
        // data.
        int len = data.Length - start - 4;               // minus the Adler-32 trailer
        if (len < 0) throw new InvalidDataException("zlib stream too short.");
        byte[] raw;
        using (var ms = new MemoryStream(data, start, len, writable: false))
        using (var inf = new DeflateStream(ms, CompressionMode.Decompress, leaveOpen: true))
        using (var dest = new MemoryStream())
        {
            inf.CopyTo(dest);
            // The whole output is buffered so that nothing reaches the output stream when the
            // checksum does not match.
            raw = dest.ToArray();
        }
        uint want = ((uint)data[^4] << 24) | ((uint)data[^3] << 16) | ((uint)data[^2] << 8) | data[^1];
        if (DeflateShared.Adler32(raw) != want) throw new InvalidDataException("zlib Adler-32 mismatch.");
        output.Write(raw, 0, raw.Length);
    }

    /// <summary>
    /// zlib has no distinctive byte literal (CMF 0x78 also occurs in other data); detect via the documented
    /// (CMF&nbsp;&lt;&lt;&nbsp;8 | FLG) &nbsp;%&nbsp; 31 == 0 window/CM rules. Confidence 0.55.
    /// </summary>
    public bool TryDetect(Stream input, out double confidence, out string? reason)
    {
        confidence = 0; reason = null;
        int b0 = input.ReadByte();
        int b1 = input.ReadByte();
        if (b0 < 0 || b1 < 0) return false;
        // The high nibble must not exceed 7, which is the largest window that zlib allows.
        if ((b0 & 0x0F) == 8 && (b0 & 0xF0) <= 0x70 && ((b0 << 8) | b1) % 31 == 0)
        { confidence = 0.55; reason = "zlib CMF/FLG check (CM=8, header %31==0)"; return true; }
        return false;
    }
}
