namespace SixPack.Core.Output;

/// <summary>
/// Preset visual flourishes an SFX can run while it decrunches the payload.
/// </summary>
public enum SfxEffectKind
{
    /// <summary>
    /// Plain decompressor with no flourish stub prepended.
    /// </summary>
    None,
    /// <summary>Cycle the border colour during decompression.</summary>
    BorderCycle,
    /// <summary>Cycle the background colour during decompression.</summary>
    BackgroundCycle,
    /// <summary>Border colour derived from payload data.</summary>
    BorderFromData,
    /// <summary>SID register $D418 written from payload data.</summary>
    D418FromData,
    /// <summary>A user-supplied payload stub.</summary>
    Custom,
}
