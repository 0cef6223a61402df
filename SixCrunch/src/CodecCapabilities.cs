namespace SixCrunch;

public sealed record CodecCapabilities
{
    public bool CanPack { get; init; }

    /// <summary>
    /// Defaults to unpack-only: a codec that sets nothing can unpack but not pack.
    /// </summary>
    public bool CanUnpack { get; init; } = true;

    /// <summary>True for a tool whose one input becomes several output files.</summary>
    public bool ProducesMultipleFiles { get; init; }

    /// <summary>True for a tool that combines several input files into one.</summary>
    public bool ConsumesMultipleFiles { get; init; }

    /// <summary>
    /// Shared instances; records are immutable, so callers derive variants with 'with' rather than
    /// changing these.
    /// </summary>
    public static CodecCapabilities DecodeOnly { get; } = new()
    {
        CanPack = false,
        CanUnpack = true
    };

    public static CodecCapabilities RoundTrip { get; } = new()
    {
        CanPack = true,
        CanUnpack = true
    };
}
