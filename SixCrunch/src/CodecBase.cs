namespace SixCrunch;

/// <summary>
/// Skeleton for a codec that works over a single input member or a single stream: one block in, one block out.
/// </summary>
public abstract class CodecBase : ICodec
{
    /// <summary>
    /// The empty name marks the sole member of a single stream; it is used both for the wrapped
    /// input member and for the one output created.
    /// </summary>
    protected const string PrimaryMember = "";

    public abstract CodecDescriptor Descriptor { get; }

    /// <summary>
    /// Checks the capability before touching the input, so a decode-only codec fails without
    /// reading or creating anything.
    /// </summary>
    public virtual void Pack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanPack, "pack");
        var source = SingleMember(input);
        // Output is created only after the input has been validated as exactly one member.
        var sink = output.Create(PrimaryMember);
        PackStream(source, sink, options ?? CodecOptions.None);
        // Flushed only on success; if PackStream throws, the sink is left unflushed.
        sink.Flush();
    }

    public virtual void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options)
    {
        RequireCapability(Descriptor.Capabilities.CanUnpack, "unpack");
        var source = SingleMember(input);
        var sink = output.Create(PrimaryMember);
        UnpackStream(source, sink, options ?? CodecOptions.None);
        sink.Flush();
    }

    /// <summary>Pack one complete input stream into the output stream.</summary>
    protected virtual void PackStream(Stream input, Stream output, CodecOptions options) =>
        throw new NotSupportedException(Descriptor.Id + " does not implement packing.");

    /// <summary>Unpack one complete input stream into the output stream.</summary>
    protected virtual void UnpackStream(Stream input, Stream output, CodecOptions options) =>
        throw new NotSupportedException(Descriptor.Id + " does not implement unpacking.");

    /// <summary>
    /// Wraps plain streams as a one-member input and output; a null options becomes
    /// CodecOptions.None before reaching the codec.
    /// </summary>
    public void Pack(Stream input, Stream output, CodecOptions? options = null) =>
        Pack(new SixCrunch.Io.SingleStreamInput(input, PrimaryMember), new SixCrunch.Io.SingleStreamOutput(output), options ?? CodecOptions.None);

    public void Unpack(Stream input, Stream output, CodecOptions? options = null) =>
        Unpack(new SixCrunch.Io.SingleStreamInput(input, PrimaryMember), new SixCrunch.Io.SingleStreamOutput(output), options ?? CodecOptions.None);

    public byte[] PackBytes(byte[] data, CodecOptions? options = null)
    {
        // The input buffer is wrapped read-only, so a codec cannot alter the caller's array.
        using var source = new MemoryStream(data, writable: false);
        using var sink = new MemoryStream();
        Pack(source, sink, options);
        return sink.ToArray();
    }

    public byte[] UnpackBytes(byte[] data, CodecOptions? options = null)
    {
        using var source = new MemoryStream(data, writable: false);
        using var sink = new MemoryStream();
        Unpack(source, sink, options);
        return sink.ToArray();
    }

    /// <summary>The single member of <paramref name="input"/>; throws when there is none or more than one.</summary>
    protected static CodecMember SingleMemberOf(ICodecInput input)
    {
        // An empty input is an argument error, while more than one member is reported as
        // unsupported.
        if (input == null || input.Members == null || input.Members.Count == 0)
        {
            throw new ArgumentException("no input members supplied.", nameof(input));
        }
        if (input.Members.Count != 1)
        {
            throw new NotSupportedException("this codec takes exactly one input member.");
        }
        return input.Members[0];
    }

    private static Stream SingleMember(ICodecInput input) => SingleMemberOf(input).Stream;

    protected void RequireCapability(bool can, string verb)
    {
        if (!can)
        {
            throw new NotSupportedException(
                $"codec '{Descriptor.Id}' cannot {verb} (decode-only or encode-only).");
        }
    }

    /// <summary>Read a stream from its beginning, as a byte[]. A <c>MemoryStream</c> already at position 0 is taken
    /// as-is; otherwise the bytes are read.</summary>
    protected static byte[] ReadAll(Stream input)
    {
        // ToArray copies the whole buffer regardless of position, so the shortcut applies only at
        // position 0; any other stream is copied from its current position, not rewound.
        if (input is MemoryStream m && m.Position == 0)
        {
            return m.ToArray();
        }
        using var sink = new MemoryStream();
        input.CopyTo(sink);
        return sink.ToArray();
    }
}
