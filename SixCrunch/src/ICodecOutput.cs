namespace SixCrunch;

/// <summary>
/// Where a codec method writes its outputs.
/// </summary>
public interface ICodecOutput
{
    /// <summary>Creates (or returns the sink for) one output member, by name.</summary>
    Stream Create(string name);

    /// <summary>
    /// Creates an output member that carries source-supplied characteristics (a
    /// <see cref="CodecMemberInfo"/>). The default DISCARDS the info and defers to
    /// the plain <see cref="Create(string)"/>, so an output implementation that does not
    /// care about member info behaves exactly as for a plain member.
    /// </summary>
    public Stream Create(string name, CodecMemberInfo info) => Create(name);
}
