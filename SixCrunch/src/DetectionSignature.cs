namespace SixCrunch;

/// <summary>
/// A magic-number signature: <c>bytes-at[offset..] == Magic</c>, with a
/// human-readable description of what it identifies.
/// </summary>
public sealed record DetectionSignature
{
    /// <summary>Byte offset into the input where the magic begins.</summary>
    public int Offset { get; init; }

    /// <summary>The bytes the signature compares against; empty when the codec has no magic.</summary>
    public IReadOnlyList<byte> Magic { get; init; } = Array.Empty<byte>();

    /// <summary>Human-readable description of the signature.</summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// The "no magic, structural-only" sentinel. Callers that want to
    /// know whether a codec declares a magic compare against this.
    /// </summary>
    public static DetectionSignature None { get; } =
        new() { Description = "no magic — structural / needs stub match" };
}
