using SixCrunch.Commodore.Zx0;

namespace SixPack.Core.Compression.ZX0;

/// <summary>
/// ZX0 decompressor — delegates to the SixCrunch ZX0 codec.
/// </summary>
public static class ZX0Decompressor
{
    /// <summary>
    /// The default inverted=true means modern gamma. Zx0Algorithm passes false for classic.
    /// </summary>
    public static byte[] Decompress(byte[] compressed, bool inverted = true)
        => SixCrunchCodecs.Unpack("zx0", compressed, ("classic", inverted ? "off" : "on"));

    /// <summary>
    /// Must use the same gamma setting as the stream was packed with, or the surplus is worked out
    /// from a misread stream.
    /// </summary>
    public static int ComputeMaxSurplus(byte[] compressed, bool inverted = true)
        => SixCrunchCodecs.MaxSurplus("zx0", compressed, ("classic", inverted ? "off" : "on"));
}
