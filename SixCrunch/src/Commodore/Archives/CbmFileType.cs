namespace SixCrunch.Commodore.Archives
{
    /// <summary>CBM file type byte from a .d64/.d81 directory entry.</summary>
    public enum CbmFileType : byte
    {
        /// <summary>
        /// Numeric values match the type byte stored in the directory entry, so casting the raw
        /// byte gives the member.
        /// </summary>
        Del = 0, Seq = 1, Prg = 2, Usr = 3, Rel = 4,
    }
}
