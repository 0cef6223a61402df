using SixPack.Core.Compression;

namespace SixPack.Core.Compression.RLE;

/// <summary>
/// RLE decompressor, delegating to the shared SixCrunch engine.
/// </summary>
public static class RleDecompressor
{
    public static byte[] Decompress(byte[] compressed)
    {
        return SixCrunchCodecs.Unpack("rle", compressed);
    }

    /// <summary>
    /// Largest number of bytes by which the compressed stream may overrun the output when
    /// decompressed in place.
    /// </summary>
    public static int ComputeMaxSurplus(byte[] compressed)
    {
        return SixCrunchCodecs.MaxSurplus("rle", compressed);
    }
}
