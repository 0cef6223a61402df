namespace SixCrunch.Commodore.Exploding
{
    /// <summary>How the calibration bytes were derived.</summary>
    internal enum ExplodingSeedSource
    {
        /// <summary>Standalone depacker.</summary>
        Depacker,
        /// <summary>Bootable stub.</summary>
        Stub,
    }
}
