using SixPack.Core.Compression;

namespace SixPack.Core.Compression.LZSA2;

/// <summary>
/// LZSA2 decompressor, delegating to the shared SixCrunch engine.
/// </summary>
public static class Lzsa2Decompressor
{
    public static byte[] Decompress(byte[] compressed)
    {
        return SixCrunchCodecs.Unpack("lzsa2", compressed);
    }

    /// <summary>
    /// Surplus is computed by the engine for the LZSA2 token layout.
    /// </summary>
    public static int ComputeMaxSurplus(byte[] compressed)
    {
        return SixCrunchCodecs.MaxSurplus("lzsa2", compressed);
    }
}
