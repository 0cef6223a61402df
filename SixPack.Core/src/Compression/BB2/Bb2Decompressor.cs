using SixPack.Core.Compression;

namespace SixPack.Core.Compression.BB2;

/// <summary>
/// ByteBoozer2 decompressor, delegating to the shared SixCrunch engine.
/// </summary>
public static class Bb2Decompressor
{
    public static byte[] Decompress(byte[] compressed)
    {
        return SixCrunchCodecs.Unpack("bb2", compressed);
    }

    /// <summary>
    /// Reports the overlap margin the engine computes for the bb2 stream.
    /// </summary>
    public static int ComputeMaxSurplus(byte[] compressed)
    {
        return SixCrunchCodecs.MaxSurplus("bb2", compressed);
    }
}
