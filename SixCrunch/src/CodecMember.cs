namespace SixCrunch;

/// <summary>One byte stream of a codec's input -- a member of a multi-file package, or the single file handed to a
/// single-member tool. <c>Name</c> is the member path; it is empty for the sole member of a single stream.</summary>
public sealed class CodecMember
{
    public CodecMember(string name, Stream stream)
    {
        // Null is rejected, but an empty name is allowed because it marks the sole member of a
        // single stream.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    public string Name { get; }

    public Stream Stream { get; }
}
