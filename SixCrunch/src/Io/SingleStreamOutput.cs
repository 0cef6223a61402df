namespace SixCrunch.Io;

/// <summary>
/// A <see cref="ICodecOutput"/> over ONE caller-owned sink — the common case where one codec produces a single artifact.
/// A SECOND <see cref="Create"/> throws rather than silently aliasing the same stream, because a codec granted more
/// outputs than the host can represent is a bug, not a request to reuse. The sink is NOT owned — the host that supplied
/// it disposes it.
/// </summary>
public sealed class SingleStreamOutput : ICodecOutput
{
    private readonly Stream _stream;
    /// <summary>
    /// Set on the first Create; the sink is handed out at most once per instance.
    /// </summary>
    private bool _used;

    /// <summary>Wraps <paramref name="stream"/> as the sink for the single output member a codec may create.</summary>
    public SingleStreamOutput(Stream stream) => _stream = stream;

    /// <summary>Returns the wrapped sink; a second call is a host bug and throws.</summary>
    public Stream Create(string name)
    {
        // The two-argument Create falls back to this method by default, so it is limited to one
        // call as well, and its info is discarded.
        if (_used)
            throw new InvalidOperationException(
                "This codec produced more than one output member but was given a single-stream sink. Use an ICodecOutput that supports multiple members.");
        _used = true;
        return _stream;
    }
}
