using SixPack.Core.Compression;

namespace SixPack.Core.Compression.RLE;

/// <summary>
/// Run-length encoding compressor, delegating to the shared SixCrunch engine.
/// </summary>
public static class RleCompressor
{
    /// <summary>
    /// Effort is not forwarded; the engine packs RLE with its own settings.
    /// </summary>
    public static byte[] Compress(byte[] data)
    {
        return SixCrunchCodecs.Pack("rle", data);
    }
}
