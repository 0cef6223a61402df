using System.Collections.Generic;
using System.IO;

namespace SixCrunch
{
    /// <summary>
    /// A codec of any kind — stream compressor, archive, container, cruncher. The unified
    /// abstraction.
    /// </summary>
    public interface ICodec
    {
        CodecDescriptor Descriptor { get; }

        /// <summary>Packs the input into the output.</summary>
        void Pack(ICodecInput input, ICodecOutput output, CodecOptions options);

        /// <summary>Unpacks the input into the output.</summary>
        void Unpack(ICodecInput input, ICodecOutput output, CodecOptions options);
    }

    /// <summary>Source of packed material.</summary>
    public interface ICodecInput
    {
        /// <summary>
        /// The input can carry several members, which lets archive codecs share this interface with
        /// single-stream ones.
        /// </summary>
        IReadOnlyList<CodecMember> Members { get; }
    }

    /// <summary>
    /// Optional codec capability: a codec that knows — per file — how many surplus bytes
    /// are required for in-place decompression.
    /// </summary>
    public interface IInPlaceSurplus
    {
        /// <summary>
        /// Returns the number of spare bytes needed beyond the packed data so it can be
        /// decompressed in place in one buffer.
        /// </summary>
        int ComputeMaxSurplus(Stream packed, CodecOptions options);
    }
}
