using System.IO;

namespace SixPack.Core.Compression;

/// <summary>
/// Codec-agnostic interface for compression algorithms, each with a matching 6502 decompressor.
/// </summary>
public interface IPackAlgorithm
{
    /// <summary>The algorithm name.</summary>
    string Name { get; }

    /// <summary>
    /// Compress <paramref name="data"/>, writing verbose output when non-null.
    /// </summary>
    /// <param name="data">Plaintext payload.</param>
    /// <param name="effort">Optimiser effort.</param>
    /// <param name="classic">
    /// Gamma mode selection. Not all algorithms support this; RLE ignores it.
    /// </param>
    /// <param name="verbose">Optional writer for progress/debug messages.</param>
    /// <returns>The compressed token stream.</returns>
    byte[] Compress(byte[] data, int effort, bool classic = false, TextWriter? verbose = null);

    /// <summary>
    /// Compress in a way suitable for backward decompression.
    /// </summary>
    byte[] CompressBackward(byte[] data, int effort, TextWriter? verbose = null);

    /// <summary>
    /// Decompress a compressed stream back to plaintext.
    /// </summary>
    byte[] Decompress(byte[] compressed);

    /// <summary>
    /// Compute the maximum self-overlap surplus of a compressed stream.
    /// </summary>
    int ComputeMaxSurplus(byte[] compressed);

    /// <summary>
    /// Write the 6502 decompressor source.
    /// </summary>
    /// <param name="w">Destination writer.</param>
    /// <param name="zpBase">Zero-page base address to use for the decompressor's ZP pointers.</param>
    void WriteDecompressorSource(TextWriter w, byte zpBase = 0xF8);
}
