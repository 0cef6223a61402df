using System;

namespace SixCrunch
{
    /// <summary>Discriminator over what a codec produces.</summary>
    public enum PayloadKind
    {
        /// <summary>Stream-to-stream single-file compressor.</summary>
        StreamCompressor,
        /// <summary>Self-decompressing executable (the cruncher family).</summary>
        ExecutableCruncher,
        /// <summary>Multi-file archive.</summary>
        Archive,
        Unknown,
    }

    /// <summary>Target platform a codec belongs to.</summary>
    public enum Platform
    {
        /// <summary>
        /// For codecs not tied to a single machine.
        /// </summary>
        CrossPlatform,
        Dos,
        Amiga,
        Commodore,
        TrsRsDos,
    }

    /// <summary>Kind of a codec parameter.</summary>
    public enum CodecParameterKind
    {
        Flag,
        Integer,
        String,
        Enum,
    }
}
