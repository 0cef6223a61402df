using SixPack.Core.Compression;

namespace SixPack.Core.Compression.LZSA2;

/// <summary>
/// LZSA2 compressor, delegating to the shared SixCrunch engine.
/// </summary>
public static class Lzsa2Compressor
{
    public static byte[] Compress(byte[] data, int effort = 9)
    {
        // Effort travels to the engine as a string option named "effort".
        return SixCrunchCodecs.Pack("lzsa2", data, ("effort", effort.ToString()));
    }
}
