namespace SixCrunch.Io;

/// <summary>
/// A <see cref="ICodecInput"/> over ONE stream — the common case where a codec is handed a single input.
/// Factoring the wrap to one place keeps that seam single and consistent for any host that has just one stream.
/// </summary>
public sealed class SingleStreamInput : ICodecInput
{
    /// <summary>Wraps <paramref name="stream"/> as a single member named <paramref name="name"/>.</summary>
    public SingleStreamInput(Stream stream, string name = "")
        => Members = new[] { new CodecMember(name, stream) };

    /// <summary>
    /// Always exactly one member, whose name defaults to the empty string.
    /// </summary>
    public IReadOnlyList<CodecMember> Members { get; }
}
