/*
 * Holds one codec's registry entry as an immutable record whose Id and DisplayName must be set,
 * with defaults for everything else. CodecBase checks Capabilities before packing or unpacking and
 * names Id in its errors.
 */
namespace SixCrunch;

/// <summary>Static registry entry for one codec/tool.</summary>
public sealed record CodecDescriptor
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }

    public Platform Platform { get; init; } = Platform.TrsRsDos;

    public PayloadKind PayloadKind { get; init; } = PayloadKind.Unknown;

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> InputExtensions { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> OutputExtensions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to decode-only, so CodecBase.Pack throws NotSupportedException unless the
    /// descriptor enables packing.
    /// </summary>
    public CodecCapabilities Capabilities { get; init; } = CodecCapabilities.DecodeOnly;

    public IReadOnlyList<CodecParameter> Parameters { get; init; } = Array.Empty<CodecParameter>();

    public IReadOnlyList<DetectionSignature> Signatures { get; init; } = Array.Empty<DetectionSignature>();

    public string License { get; init; } = "unknown";

    public string SourceProvenance { get; init; } = string.Empty;
}
