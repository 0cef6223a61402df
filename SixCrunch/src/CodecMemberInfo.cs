namespace SixCrunch;

/// <summary>Metadata about one package member, as much of it as the member's own tool-file format carries.</summary>
public sealed record CodecMemberInfo
{
    /// <summary>
    /// Kept as raw bytes because the member's own format may store names that are not plain text.
    /// </summary>
    public IReadOnlyList<byte> RawName { get; init; }

    public int? TypeCode { get; init; }

    public int? RecordLength { get; init; }

    /// <summary>Load/execution address where the member's format records one.</summary>
    public int? LoadAddress { get; init; }

    /// <summary>
    /// Every field is null, meaning the format recorded nothing.
    /// </summary>
    public static CodecMemberInfo None { get; } = new();
}
