namespace SixCrunch.Commodore.SledgeHammer
{
    /// <summary>Which variant the detector matched.</summary>
    internal enum SledgeVariant
    {
        /// <summary>
        /// None means no variant matched.
        /// </summary>
        None,
        V10,
        V11,
        V20,
        V23,
        Trap,
        V30,
    }
}
