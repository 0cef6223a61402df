using SixPack.Core.Compression;

namespace SixPack.Core.Compression.BB2;

/// <summary>
/// ByteBoozer2 compressor, delegating to the shared SixCrunch engine.
/// </summary>
public static class Bb2Compressor
{
    public static byte[] Compress(byte[] data, int effort = 9)
    {
        // Default effort is 9, matching BuildOptions, and it is passed as a string option.
        return SixCrunchCodecs.Pack("bb2", data, ("effort", effort.ToString()));
    }
}
