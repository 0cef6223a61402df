using System.IO;

namespace SixCrunch
{
    /// <summary>
    /// Optional capability for a codec that self-detects.
    /// </summary>
    public interface IDetectable
    {
        /// <summary>
        /// Returns true if the codec recognizes the input. On true sets <paramref name="confidence"/>
        /// in [0..1] and an optional human-readable <paramref name="reason"/>.
        /// </summary>
        bool TryDetect(Stream input, out double confidence, out string? reason);
    }
}
