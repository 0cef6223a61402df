using System.IO;
using SixPack.Core.Compression;
using SixPack.Core.Compression.ZX0;

namespace SixPack.Core.Output;

/// <summary>
/// Build parameters passed to output writers.
/// </summary>
public sealed class BuildOptions
{
    /// <summary>
    /// Compress with the classic (original ZX0) encoding. Forwarded by callers to
    /// <see cref="IPackAlgorithm.Compress"/>.
    /// </summary>
    public bool Classic { get; init; }

    /// <summary>
    /// Compression level: 1 (fastest) .. 9 (best). Passed to
    /// <see cref="IPackAlgorithm.Compress"/>. Defaults to 9.
    /// </summary>
    public int Effort { get; init; } = 9;

    /// <summary>
    /// Optional verbose logger. When non-null, the builders echo per-input
    /// load-addr ranges, per-entry packing stats, and total archive size.
    /// Writes one line per event; no-op when left null.
    /// </summary>
    public TextWriter? Verbose { get; init; }

    /// <summary>
    /// Optional destination-address override.
    /// </summary>
    public ushort? DestAddress { get; init; }

    /// <summary>Zero-page base address. Must leave 8 physical bytes free.</summary>
    public byte ZeroPageBase { get; init; } = 0xF8;

    /// <summary>Sound effect mode.</summary>
    public SfxEffect Effect { get; init; } = SfxEffect.None;

    /// <summary>Bank to restore at decompressor exit ($37 or $35).</summary>
    public byte ExitBank { get; init; } = 0x37;

    /// <summary>
    /// When true, write $00 to $D011 before decompression starts and
    /// $1B after it ends. Hides the screen while blocks are written.
    /// Default off: direct decompression to screen memory looks normal.
    /// </summary>
    public bool BlankScreen { get; init; }

    /// <summary>
    /// Algorithm used to compress each payload. Defaults to ZX0, preserving
    /// the pre-RLE behaviour. The same instance is used by every block in a
    /// multi-build so the archive stays single-algorithm.
    /// </summary>
    public IPackAlgorithm Algorithm { get; init; } = Zx0Algorithm.Instance;
}
