namespace SixPack.Asm;

/// <summary>
/// The backward SFX decompressor: an init part (53 bytes, or 66 with an effect routine to copy to
/// $0200; Stubs/sfx_init.asm) followed by a backward core, which reads the packed data from its last
/// byte down and writes the output from its last byte down, so nothing is copied first.
/// </summary>
public static class DecompressorBackward
{
    /// <summary>Init part plus the ZX0 backward core.</summary>
    public const int DecompBwdSize = InitSize + 222;

    /// <summary>Offset in the ZX0 backward core of the three NOPs run after each literal byte is stored.</summary>
    public const int CoreBwdEffectOff = 34;

    private const int InitSize = 53;
    private const int EffectInitSize = 66;
    private const int CoreExitBankOff = 173;
    private const int CoreSysOff = 178;

    // Operands: 9 core size, 11 core address, 20/24 read pointer, 28/32 write pointer.
    private static readonly byte[] Init = Convert.FromHexString(
        "A2FF9A78A9308501A2D2BD34109DFF00CAD0F7A90085F8A91085F9A90085FAA92085FBEAEAEAEAEAEAEAEAEAEAEAEAEA" +
        "EAEA4C0001");

    // As Init, then 36 routine length, 38 routine address, 64 the address jumped to.
    private static readonly byte[] EffectInit = Convert.FromHexString(
        "A2FF9A78A9308501A2D2BD41109DFF00CAD0F7A90085F8A91085F9A90085FAA92085FBA201BDFF1F9DFF01CAD0F7EAEA" +
        "EAEAEAEAEAEAEAEAEAEAEAEAEAEAEA4C0002");

    public static byte[] GetPatched(ushort sysAddr, ushort decompAddr, DecompressorCore core) =>
        Decompressor.Join(Init, Backward(core), decompAddr, sysAddr, 9, 11, CoreSysOff);

    /// <summary>
    /// Backward decompressor that first copies <paramref name="effectLen"/> bytes of effect routine
    /// from <paramref name="effectAddr"/> to $0200, then jumps to <paramref name="effectBuffer"/>.
    /// </summary>
    public static byte[] GetPatchedForEffect(ushort sysAddr, ushort effectAddr, byte effectLen, ushort effectBuffer,
        ushort decompAddr, DecompressorCore core)
    {
        var bin = Decompressor.Join(EffectInit, Backward(core), decompAddr, sysAddr, 9, 11, CoreSysOff);
        bin[36] = effectLen;
        bin[38] = (byte)(effectAddr - 1);
        bin[39] = (byte)((effectAddr - 1) >> 8);
        bin[64] = (byte)effectBuffer;
        bin[65] = (byte)(effectBuffer >> 8);
        return bin;
    }

    /// <summary>Sets the $01 value the core writes before jumping to sys.</summary>
    public static void PatchExitBank(byte[] bin, int initSize, byte bank, DecompressorCore? core) =>
        bin[initSize + CoreExitBankOff] = bank;

    /// <summary>$00 to $D011 before decompressing and $1B after (see <see cref="Decompressor.InsertBlankScreen"/>).</summary>
    public static byte[] InsertBlankScreen(byte[] bin, int initSize) =>
        Decompressor.Blank(bin, initSize, 11, initSize == EffectInitSize ? 38 : -1, CoreSysOff);

    /// <summary>The last packed byte and the last output byte, where reading and writing start.</summary>
    public static void PatchSfxBwdParams(byte[] bin, ushort lastAddr, ushort diskEnd)
    {
        // The core decrements its pointers before each access, so they start one byte higher.
        var src = (ushort)(lastAddr + 1);
        var dst = (ushort)(diskEnd + 1);
        bin[20] = (byte)src;
        bin[24] = (byte)(src >> 8);
        bin[28] = (byte)dst;
        bin[32] = (byte)(dst >> 8);
    }

    private static DecompressorCore Backward(DecompressorCore core) => core.IsBackward ? core
        : throw new NotSupportedException("backward SFX needs a backward decompressor core; only zx0 has one.");
}
