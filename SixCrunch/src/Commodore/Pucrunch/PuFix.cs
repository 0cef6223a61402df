/*
 * Numbers the fix-record ordinals consecutively from 0 to 33; the file holds only this numbering
 * and no logic.
 */
namespace SixCrunch.Commodore.Pucrunch
{
    /// <summary>Fix-record ordinal.</summary>
    internal enum PuFix
    {
        ftFastDisable = 0, ftOverlap = 1, ftOverlapLo = 2, ftOverlapHi = 3, ftWrapCount = 4,
        ftSizePages = 5, ftSizeLo = 6, ftSizeHi = 7, ftEndLo = 8, ftEndHi = 9,
        ftEscValue = 10, ftOutposLo = 11, ftOutposHi = 12, ftEscBits = 13, ftEsc8Bits = 14,
        ft1MaxGamma = 15, ft8MaxGamma = 16, ft2MaxGamma = 17, ftExtraBits = 18, ftMemConfig = 19,
        ftCli = 20, ftExecLo = 21, ftExecHi = 22, ftInposLo = 23, ftInposHi = 24,
        ftMaxGamma = 25, ftBEndLo = 26, ftBEndHi = 27, ftIBufferSize = 28, ftStackSize = 29,
        /// <summary>
        /// ftEnd has the highest value, 33, one above ftReloc.
        /// </summary>
        ftDeCall = 30, ftOp = 31, ftReloc = 32, ftEnd = 33,
    }
}
