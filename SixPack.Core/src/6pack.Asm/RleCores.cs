namespace SixPack.Asm;

/// <summary>The RLE decompressor core.</summary>
public static class RleCores
{
    /// <summary>
    /// RleAlgorithm.WriteDecompressorSource's routine laid out in the forward frame, with the SFX exit
    /// in place of its rts: Stubs/rle_decomp.asm.
    /// </summary>
    public static DecompressorCore Forward { get; } = new(Convert.FromHexString(
        "A000B1F8F05FE6F8D002E6F9C980B003AAD06438E97EAAB1F8E6F8D002E6F991FAE6FAD002E6FBCAD0F5F0D6" +
        new string('0', 2 * 57) +
        "A9378501584C0000" + new string('0', 2 * 10) +
        "B1F891FAEAEAEAE6F8D002E6F9E6FAD002E6FBCAD0EA4C0201" + new string('0', 2 * 66)));
}
