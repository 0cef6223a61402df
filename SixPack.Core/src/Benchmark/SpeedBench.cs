using SixPack.Asm;
using SixPack.Core.Compression;
using SixPack.Core.Emulator;
using SixPack.Core.Output;

namespace SixPack.Core.Benchmark;

/// <summary>
/// Bare-decompressor speed benchmark: steady-state cycles to decompress a payload.
/// </summary>
public static class SpeedBench
{
    /// <summary>
    /// Steady-state cycles to decompress <paramref name="data"/> with the given core:
    /// build an SFX with effort 9, warm the emulator up from $080D, then time the remainder.
    /// </summary>
    public static long Measure(IPackAlgorithm algorithm, DecompressorCore core, byte[] data)
    {
        var prg = new PrgFile(0x4000, data);
        var opts = new BuildOptions { Algorithm = algorithm, Effort = 9 };
        // The output goes to the load address, which is also the sys the core jumps to once
        // unpacking finishes; the decompressor itself sits at $080D.
        byte[] decomp = Decompressor.GetPatched(prg.LoadAddress, prg.LoadAddress, BasicStub.DecompStart, core);
        var sfx = SfxBuilder.Build(prg, decomp, opts);

        var emu = new C64Emulator();
        // $0801 is where the BASIC line sits, so the SFX code begins at $080D after it.
        emu.LoadRam(BasicStub.LoadAddress, sfx.Payload);   // simulate the BASIC loader's sys
        // The warm-up run is capped at 5,000,000 cycles, and its cycles are subtracted below.
        emu.Run(BasicStub.DecompStart, 256, 5_000_000);
        long before = emu.CyclesExecuted;
        // Timing stops when execution reaches the load address, meaning decompression has finished
        // and control has jumped to the payload; the cap is 500,000,000 cycles.
        emu.Continue(prg.LoadAddress, maxInstructions: 500_000_000);
        return emu.CyclesExecuted - before;
    }
}
