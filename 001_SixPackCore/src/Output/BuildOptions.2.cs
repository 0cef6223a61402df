using SixPack.Core.Compression;

namespace SixPack.Core.Output;

/// <summary>Optional SFX visual flourish (prepended as a stub; None = plain decompressor).</summary>
public sealed class SfxEffect
{
    /// <summary>
    /// With the default value None, no stub is added.
    /// </summary>
    public SfxEffectKind Kind;
    /// <summary>
    /// The ready-to-append payload stub for <see cref="SfxEffectKind.Custom"/>.
    /// </summary>
    public string? CustomStubSource;
}

/// <summary>
/// Build pipeline options for producing an SFX.
/// </summary>
public sealed class BuildOptions
{
    /// <summary>
    /// Must be set before building; the null-forgiving default means an unset value fails only at
    /// use.
    /// </summary>
    public IPackAlgorithm Algorithm = null!;
    /// <summary>
    /// Default effort 9 matches the compressors' own default.
    /// </summary>
    public uint Effort = 9;
    public bool Classic = false;
    public bool BackwardDecompressor = true;
    public int Align = 1;
    public bool Sfx = true;
    public bool NoBasicStart = false;
    public bool Verbose = false;
    public System.IO.TextWriter? Log = null;
    public bool StopOnFirstWorking = false;
    public byte[]? InitialCompressed = null;
    public string? InitialCompressedSource = null;
    /// <summary>
    /// A fresh instance per options object, so changing one build's effect never affects another.
    /// </summary>
    public SfxEffect Effect = new();
}
