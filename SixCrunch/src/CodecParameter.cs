/*
 * Declares one option a codec accepts, for CodecDescriptor.Parameters; unless set otherwise it is
 * a string option that applies to both packing and unpacking.
 */
namespace SixCrunch;

public sealed record CodecParameter
{
    /// <summary>Option name on the command line, e.g. <c>MAX</c>, <c>SKIP</c>.</summary>
    public required string Name { get; init; }

    public CodecParameterKind Kind { get; init; } = CodecParameterKind.String;

    public string Description { get; init; } = string.Empty;

    public string? Default { get; init; }

    public IReadOnlyList<string> AllowedValues { get; init; } = Array.Empty<string>();

    public bool AppliesToPack { get; init; } = true;

    public bool AppliesToUnpack { get; init; } = true;
}
