namespace SixPack.Asm;

/// <summary>
/// The forward SFX decompressor: an init part that runs where the file was loaded, followed by a
/// core (<see cref="DecompressorCore"/>) that the init copies to $0100 and jumps to. Three init
/// parts (Stubs/sfx_init.asm): copy mode copies the packed pages up to the top of RAM first
/// (<see cref="SfxInitSize"/> bytes), in-place mode reads them where they were loaded (53 bytes),
/// and the effect variant of copy mode also copies the effect routine to $0200 (88 bytes).
/// Every forward core keeps the same frame: exit bank operand at 102, sys operand at 107, effect
/// hook at <see cref="CoreEffectOff"/>.
/// </summary>
public static class Decompressor
{
    /// <summary>Size of the copy-mode init part.</summary>
    public const int SfxInitSize = 75;

    /// <summary>Copy-mode init part plus the ZX0 forward core (210 bytes).</summary>
    public const int DecompSize = SfxInitSize + 210;

    /// <summary>Offset in the core of the three NOPs run after each literal byte is stored.</summary>
    public const int CoreEffectOff = 123;

    private const int CoreExitBankOff = 102;
    private const int CoreSysOff = 107;
    private const int InPlaceInitSize = 53;
    private const int EffectInitSize = 88;

    // Copy mode. Operands: 11 page count, 14/17 source/destination page, 22/25 the page copy's own
    // operand addresses, 31/35 read pointer, 41 core size, 43 core address, 65/69 output address.
    private static readonly byte[] CopyInit = Convert.FromHexString(
        "A2FF9A78A9308501A000A201B900089900FFC8D0F7CE0E10CE1110CAD0EEA90085F8A9FF85F9EAEAA2D2BD4A109DFF00" +
        "CAD0F7EAEAEAEAEAEAEAEAEAEAEAEAEAA90185FAA90885FB4C0001");

    // Copy mode with an effect: as CopyInit, then 73 routine length, 75 routine address, 86 the
    // address jumped to ($0200 to run the effect's init part first, else $0100).
    private static readonly byte[] EffectInit = Convert.FromHexString(
        "A2FF9A78A9308501A000A201B900089900FFC8D0F7CE0E10CE1110CAD0EEA90085F8A9FF85F9EAEAA2D2BD57109DFF00" +
        "CAD0F7EAEAEAEAEAEAEAEAEAEAEAEAEAA90185FAA90885FBA201BDFF1F9DFF01CAD0F7EAEA4C0002");

    // In place. Operands: 9 core size, 11 core address, 20/24 read pointer, 28 effect routine length
    // (0: none), 32 effect routine address, 43/47 output address, 51 the address jumped to.
    private static readonly byte[] InPlaceInit = Convert.FromHexString(
        "A2FF9A78A9308501A2D2BD34109DFF00CAD0F7A90085F8A90985F9A200F009BDFF1F9DFF01CAD0F7EAEAA90185FAA908" +
        "85FB4C0001");

    // Blank screen, inserted before an init part's closing jmp (34 code bytes) with the trampoline it
    // copies to $01E0 after that jmp (8 bytes). Operands: 16 trampoline address, 27/32 the core's
    // exit jmp operand at $0100, 40 sys (in the trampoline).
    private static readonly byte[] BlankCode = Convert.FromHexString(
        "A9358501A9008D11D0A9308501A207BD25109DE001CA10F7A9E08D6B01A9018D6C01");
    private static readonly byte[] BlankTrampoline = Convert.FromHexString("A91B8D11D04C0108");

    /// <summary>Copy-mode decompressor; <see cref="PatchSfxParams"/> supplies the copy parameters.</summary>
    public static byte[] GetPatched(ushort loadAddr, ushort sysAddr, ushort decompAddr, DecompressorCore core)
    {
        var bin = Join(CopyInit, core, decompAddr, sysAddr, coreSizeOp: 41, coreAddrOp: 43);
        PatchCopyInit(bin, loadAddr, decompAddr);
        return bin;
    }

    /// <summary>
    /// Copy-mode decompressor that first copies <paramref name="effectLen"/> bytes of effect routine
    /// from <paramref name="effectAddr"/> to $0200, then jumps to <paramref name="effectBuffer"/>.
    /// </summary>
    public static byte[] GetPatchedForEffect(ushort loadAddr, ushort sysAddr, ushort effectAddr, byte effectLen,
        ushort effectBuffer, ushort decompAddr, DecompressorCore core)
    {
        var bin = Join(EffectInit, core, decompAddr, sysAddr, coreSizeOp: 41, coreAddrOp: 43);
        PatchCopyInit(bin, loadAddr, decompAddr);
        bin[73] = effectLen;
        Put16(bin, 75, (ushort)(effectAddr - 1));
        Put16(bin, 86, effectBuffer);
        return bin;
    }

    /// <summary>In-place decompressor reading the packed data at <paramref name="compStart"/>.</summary>
    public static byte[] GetPatchedInPlace(ushort compStart, ushort loadAddr, ushort sysAddr, ushort decompAddr,
        DecompressorCore? core)
    {
        var bin = Join(InPlaceInit, core ?? Zx0Cores.Forward, decompAddr, sysAddr, coreSizeOp: 9, coreAddrOp: 11);
        bin[20] = (byte)compStart;
        bin[24] = (byte)(compStart >> 8);
        bin[43] = (byte)loadAddr;
        bin[47] = (byte)(loadAddr >> 8);
        return bin;
    }

    /// <summary>Sets the $01 value the core writes before jumping to sys.</summary>
    public static void PatchExitBank(byte[] bin, int initSize, byte bank) => bin[initSize + CoreExitBankOff] = bank;

    /// <summary>Same as <see cref="PatchExitBank(byte[], int, byte)"/>: every forward core has its exit at one offset.</summary>
    public static void PatchExitBank(byte[] bin, int initSize, DecompressorCore core, byte bank) =>
        PatchExitBank(bin, initSize, bank);

    /// <summary>
    /// Copy-mode parameters: <paramref name="topPages"/> pages from page <paramref name="payloadHi"/>
    /// go to page <paramref name="startPage"/> onward (copied last page first, as the ranges may
    /// overlap), and the core reads from <paramref name="endAddress"/>.
    /// </summary>
    public static void PatchSfxParams(byte[] bin, byte topPages, byte payloadHi, byte startPage, ushort endAddress)
    {
        bin[11] = topPages;
        bin[14] = (byte)(payloadHi + topPages - 1);
        bin[17] = (byte)(startPage + topPages - 1);
        bin[31] = (byte)endAddress;
        bin[35] = (byte)(endAddress >> 8);
    }

    /// <summary>
    /// Writes $00 to $D011 before decompressing and $1B after, before the jump to sys: the core's
    /// exit jmp is sent through a trampoline the init part puts at $01E0.
    /// </summary>
    public static byte[] InsertBlankScreen(byte[] bin, int initSize) =>
        Blank(bin, initSize, initSize == InPlaceInitSize ? 11 : 43, initSize == EffectInitSize ? 75 : -1,
            CoreSysOff);

    private static void PatchCopyInit(byte[] bin, ushort loadAddr, ushort decompAddr)
    {
        Put16(bin, 22, (ushort)(decompAddr + 14));
        Put16(bin, 25, (ushort)(decompAddr + 17));
        bin[65] = (byte)loadAddr;
        bin[69] = (byte)(loadAddr >> 8);
    }

    /// <summary>Init part followed by the core, with the core's size, address and sys patched.</summary>
    internal static byte[] Join(byte[] init, DecompressorCore core, ushort decompAddr, ushort sysAddr,
        int coreSizeOp, int coreAddrOp, int coreSysOff = CoreSysOff)
    {
        var bin = new byte[init.Length + core.Size];
        init.CopyTo(bin, 0);
        core.Code.CopyTo(bin, init.Length);
        bin[coreSizeOp] = (byte)core.Size;
        Put16(bin, coreAddrOp, (ushort)(decompAddr + init.Length - 1));
        Put16(bin, init.Length + coreSysOff, sysAddr);
        return bin;
    }

    /// <summary>
    /// Inserts the blank-screen code before the init part's closing jmp and its trampoline after it;
    /// the operands that name bytes behind the insert (the core, the effect routine) move with them.
    /// </summary>
    internal static byte[] Blank(byte[] bin, int initSize, int coreAddrOp, int effectAddrOp, int coreSysOff)
    {
        var at = initSize - 3;
        var n = BlankCode.Length + BlankTrampoline.Length;
        var decompAddr = Get16(bin, coreAddrOp) - (initSize - 1);
        var res = new byte[bin.Length + n];
        bin.AsSpan(0, at).CopyTo(res);
        BlankCode.CopyTo(res, at);
        bin.AsSpan(at, 3).CopyTo(res.AsSpan(at + BlankCode.Length));
        BlankTrampoline.CopyTo(res, at + BlankCode.Length + 3);
        bin.AsSpan(initSize).CopyTo(res.AsSpan(initSize + n));

        Put16(res, coreAddrOp, (ushort)(Get16(bin, coreAddrOp) + n));
        if (effectAddrOp >= 0)
            Put16(res, effectAddrOp, (ushort)(Get16(bin, effectAddrOp) + n));
        Put16(res, at + 16, (ushort)(decompAddr + at + BlankCode.Length + 3));
        Put16(res, at + 27, (ushort)(0x0100 + coreSysOff));
        Put16(res, at + 32, (ushort)(0x0100 + coreSysOff + 1));
        Put16(res, at + BlankCode.Length + 3 + 6, (ushort)Get16(bin, initSize + coreSysOff));
        return res;
    }

    private static int Get16(byte[] b, int i) => b[i] | (b[i + 1] << 8);

    private static void Put16(byte[] b, int i, ushort v)
    {
        b[i] = (byte)v;
        b[i + 1] = (byte)(v >> 8);
    }
}
