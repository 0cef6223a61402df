using System.Collections.Generic;
using System.Linq;
using SixPack.Asm;

namespace SixPack.Core.Output;

/// <summary>
/// Builds a self-extracting C64 PRG from several chained stages.
///
/// The stages are concatenated after a single BASIC stub. Each stage holds a
/// patched decompressor followed by its compressed data; after decompressing, a
/// stage continues at the next stage, and the final stage jumps to its own sys
/// address.
/// </summary>
public static class SfxChainBuilder
{
    /// <summary>
    /// SysAddress is used only by the final stage, as its jump target after unpacking.
    /// </summary>
    public sealed record Stage(PrgFile InputPrg, ushort SysAddress);

    public static PrgFile Build(
        IReadOnlyList<Stage>  stages,
        BuildOptions          options,
        DecompressorCore      core)
    {
        // One stage should use the plain SFX builders.
        if (stages.Count < 2)
            throw new ArgumentException("SFX chain requires at least 2 stages.");

        var sw = options.Verbose;
        var comp = options.Algorithm;
        var file = new List<byte>();

        // BASIC stub
        file.AddRange(BasicStub.Bytes.ToArray());

        // Compress every stage up front so offsets can be computed.
        var compressed     = new byte[stages.Count][];
        var stageInitSize  = new int  [stages.Count];
        var stageCoreSize  = new int  [stages.Count];
        for (int i = 0; i < stages.Count; i++)
        {
            // Every stage is compressed first because each stage's address depends on the
            // compressed sizes of the ones before it.
            compressed[i]    = comp.Compress(stages[i].InputPrg.Payload, options.Effort, classic: true, null);
            stageInitSize[i] = Decompressor.SfxInitSize;
            stageCoreSize[i] = core.Size;
        }

        // Compute addressing for each stage. The first stage starts right after the BASIC stub.
        var stageStartOffset = new int[stages.Count];
        // Offsets are relative to $0801 and begin after the 12-byte BASIC stub.
        int cur = BasicStub.StubLength;
        for (int i = 0; i < stages.Count; i++)
        {
            stageStartOffset[i] = cur;
            // A first estimate: init + core + compressed data. Padding or a blank-screen insert
            // added below is not counted; the first build pass measures them.
            cur += stageInitSize[i] + stageCoreSize[i] + compressed[i].Length;
        }

        // Build each stage, twice: the first pass sets every next stage's offset to where the
        // stage before it really ends, and the second builds with those offsets.
        for (int k = 0; k < 2 * stages.Count; k++)
        {
            int i = k % stages.Count;
            if (i == 0) file.RemoveRange(BasicStub.StubLength, file.Count - BasicStub.StubLength);
            var stage      = stages[i];
            var isLast     = i == stages.Count - 1;
            var stageAddr  = (ushort)(BasicStub.LoadAddress + stageStartOffset[i]);
            // Non-final stages continue at the next stage's start address; the final one jumps to
            // its own sys address.
            var nextInit   = isLast
                ? stage.SysAddress
                : (ushort)(BasicStub.LoadAddress + stageStartOffset[i + 1]);

            var stageInit = Decompressor.GetPatched(
                stage.InputPrg.LoadAddress, nextInit, stageAddr, core);

            // The blank-screen insert lengthens the init part and so moves the data behind it.
            var blankLen     = options.BlankScreen ? Decompressor.InsertBlankScreen(stageInit, Decompressor.SfxInitSize).Length - stageInit.Length : 0;
            var highLoadAddr = (ushort)((stageAddr + stageInitSize[i] + blankLen + stageCoreSize[i]) & 0xFFFF);
            var hi           = highLoadAddr >> 8;
            // Same page count as the single-file builder, e.g. data at $1080 of 0x200 bytes spans
            // pages $10..$12, giving 3.
            var topPages     = (byte)(((highLoadAddr + compressed[i].Length - 1) >> 8) - hi + 1);
            var startPage    = (byte)(255 - topPages + 1);
            var endAddress   = (ushort)((startPage << 8) | (highLoadAddr & 0xFF));

            var decompressDestTop = stage.InputPrg.LoadAddress + stage.InputPrg.Payload.Length - 1;
            // Chooses per stage between copying the data to top of RAM and reading it in place
            // behind a gap.
            if (decompressDestTop < endAddress)
            {
                Decompressor.PatchSfxParams(stageInit, topPages, (byte)(highLoadAddr >> 8), startPage, endAddress);
                if (options.ExitBank != 0x37)
                    Decompressor.PatchExitBank(stageInit, Decompressor.SfxInitSize, core, options.ExitBank);
                if (options.BlankScreen)
                    stageInit = Decompressor.InsertBlankScreen(stageInit, Decompressor.SfxInitSize);

                file.AddRange(stageInit);
                file.AddRange(compressed[i]);
            }
            else
            {
                // IN-PLACE with safety gap.
                var maxSurplus    = comp.ComputeMaxSurplus(compressed[i]);
                var basePad       = 53 + blankLen + stageCoreSize[i];   // the in-place init part is 53 bytes
                // Padding makes the gap from output start to compressed data cover maxSurplus,
                // counting decompressor bytes already between them.
                var padding       = Math.Max(0, maxSurplus - ((stageAddr - stage.InputPrg.LoadAddress) + basePad));
                var compStartAbs  = (ushort)(stageAddr + basePad + padding);

                stageInit = Decompressor.GetPatchedInPlace(
                    compStartAbs, stage.InputPrg.LoadAddress,
                    nextInit, stageAddr, core);
                if (options.ExitBank != 0x37)
                    Decompressor.PatchExitBank(stageInit, 53, core, options.ExitBank);
                if (options.BlankScreen)
                    stageInit = Decompressor.InsertBlankScreen(stageInit, 53);

                file.AddRange(stageInit);
                // Zero bytes that are never read; they only keep the writer behind the reader.
                file.AddRange(new byte[padding]);
                file.AddRange(compressed[i]);
            }
            if (i + 1 < stages.Count) stageStartOffset[i + 1] = file.Count;
        }

        if (sw != null)
        {
            sw.WriteLine($"  sfx chain: {stages.Count} stages");
            for (int i = 0; i < stages.Count; i++)
            {
                var s = stages[i];
                var addr = (ushort)(BasicStub.LoadAddress + stageStartOffset[i]);
                sw.WriteLine($"    stage {i}: ${addr:X4}  " +
                             $"decompresses ${s.InputPrg.LoadAddress:X4}–${s.InputPrg.LoadAddress + s.InputPrg.Payload.Length - 1:X4}  " +
                             $"({s.InputPrg.Payload.Length} → {compressed[i].Length} bytes)  " +
                             $"sys=${(i < stages.Count - 1 ? BasicStub.LoadAddress + stageStartOffset[i + 1] : s.SysAddress):X4}");
            }
            sw.WriteLine($"    file total  {file.Count + 2} bytes  (incl. 2-byte load-address header)");
        }

        // Chains always use the BASIC stub at $0801; DestAddress is not applied here.
        return new PrgFile(BasicStub.LoadAddress, file.ToArray());
    }
}
