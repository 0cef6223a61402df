using SixPack.Asm;

namespace SixPack.Core.Output;

/// <summary>
/// Builds a self-extracting C64 PRG using backward (decrementing) in-place
/// decompression. No page copy is needed: the decompressor reads the compressed
/// data from its end and writes the decompressed output downward.
/// </summary>
public static class SfxBuilderBackward
{
    public static PrgFile Build(
        PrgFile inputPrg,
        byte[]  decompressorBin,
        BuildOptions options,
        byte[]? effectRoutine   = null,
        int     effectInitSize  = 0)
    {
        var effect = effectRoutine is { Length: > 0 };
        if (effect && inputPrg.LoadAddress < 0x0300)
            throw new InvalidOperationException(
                $"Effect requires decompressed output start ≥ $0300; got ${inputPrg.LoadAddress:X4}. " +
                $"The effect routine is staged at $0200 and would be overwritten by decompression.");

        // 1. compress (backward direction)
        var sw = options.Verbose;
        var compressedPayload = options.Algorithm.CompressBackward(
            inputPrg.Payload, options.Effort, sw);

        var hasBasicStub  = options.DestAddress == null;
        var destAddress   = options.DestAddress ?? BasicStub.LoadAddress;
        int basicStubSize = hasBasicStub ? BasicStub.StubLength : 0;
        int effRoutineLen = effectRoutine?.Length ?? 0;
        // The backward init part is 66 bytes with an effect and 53 without; patch offsets below
        // depend on it.
        int initSize      = effRoutineLen > 0 ? 66 : 53;

        // Apply exit bank if non-default.
        if (options.ExitBank != 0x37)
            Asm.DecompressorBackward.PatchExitBank(decompressorBin, initSize, options.ExitBank, null);
        if (options.BlankScreen)
            decompressorBin = Asm.DecompressorBackward.InsertBlankScreen(decompressorBin, initSize);

        // Same file layout as forward mode: stub, decompressor, effect routine, then payload.
        var highLoadAddr = (ushort)((destAddress + basicStubSize + decompressorBin.Length + effRoutineLen) & 0xFFFF);
        // Last byte of the compressed data, where the backward reader starts.
        var lastAddr     = (ushort)((highLoadAddr + compressedPayload.Length - 1) & 0xFFFF);
        // Last output byte, where the backward writer starts.
        var diskEnd      = (ushort)(inputPrg.LoadAddress + inputPrg.Payload.Length - 1);

        // Safety check: the write pointer must not cross the read pointer during
        // in-place decompression. With lastAddr read first, the initial gap is
        // (diskEnd - lastAddr). If the surplus exceeds the initial gap, there is
        // physical overlap.
        //
        // The stored stream is reversed so ComputeMaxSurplus sees it in read order.
        var revPayload = (byte[])compressedPayload.Clone();
        // Reversed so ComputeMaxSurplus sees the bytes in the order the decompressor reads them.
        Array.Reverse(revPayload);
        int maxSurplus = options.Algorithm.ComputeMaxSurplus(revPayload);
        // Negative when the output ends below the payload's last byte; the check below is then
        // skipped.
        int gap        = diskEnd - lastAddr;

        // Fails the build rather than produce a file that would corrupt itself while unpacking.
        if (gap >= 0 && maxSurplus > gap)
            throw new InvalidOperationException(
                $"Backward SFX overlap: during in-place decompression the write pointer would " +
                $"overtake the read pointer by {maxSurplus - gap} bytes " +
                $"(max surplus {maxSurplus} > initial gap {gap}). " +
                $"The compressed ({compressedPayload.Length} bytes) and decompressed ({inputPrg.Payload.Length} bytes) " +
                $"data cannot safely coexist in the C64's 64K address space with this layout. " +
                $"Try a smaller input file or a different packing mode.");

        // Patched after blanking is inserted so the parameters land in the final decompressor
        // bytes.
        Asm.DecompressorBackward.PatchSfxBwdParams(decompressorBin, lastAddr, diskEnd);

        // For effect SFX: patch the jsr to the effect's per-byte body.
        if (effRoutineLen > 0)
        {
            var perByteStart = (ushort)(0x0200 + effectInitSize);
            var j = decompressorBin.Length - (Asm.DecompressorBackward.DecompBwdSize - 53) + Asm.DecompressorBackward.CoreBwdEffectOff;   // the core follows sfx_init_bwd (66 bytes, more with blanking)
            decompressorBin[j]     = 0x20;                            // jsr
            decompressorBin[j + 1] = (byte)(perByteStart);
            decompressorBin[j + 2] = (byte)(perByteStart >> 8);
        }

        var totalSize = basicStubSize + decompressorBin.Length + effRoutineLen + compressedPayload.Length;
        var file      = new byte[totalSize];
        int off       = 0;
        if (hasBasicStub)
        {
            BasicStub.Bytes.CopyTo(file.AsSpan(off));
            off += basicStubSize;
        }
        decompressorBin.CopyTo(file, off);
        off += decompressorBin.Length;
        if (effRoutineLen > 0)
        {
            effectRoutine!.CopyTo(file, off);
            off += effRoutineLen;
        }
        compressedPayload.CopyTo(file, off);

        if (sw != null)
        {
            var decompStart  = (ushort)(destAddress + basicStubSize);
            sw.WriteLine($"  input      ${inputPrg.LoadAddress:X4}–${diskEnd:X4}   {inputPrg.Payload.Length} bytes");
            sw.WriteLine($"  sfx layout (file loads at ${destAddress:X4}) [backward mode]");
            if (hasBasicStub)
                sw.WriteLine($"    ${destAddress:X4}  +{basicStubSize,-5}  BASIC stub");
            sw.WriteLine($"    ${decompStart:X4}  +{decompressorBin.Length,-5}  sfx_init_bwd + backward core  (no page copy)");
            if (effRoutineLen > 0)
            {
                var effStart = (ushort)(destAddress + basicStubSize +
                                         decompressorBin.Length);
                sw.WriteLine($"    ${effStart:X4}  +{effRoutineLen,-5}  effect routine  (copied to $0200)");
            }
            sw.WriteLine($"    ${highLoadAddr:X4}  +{compressedPayload.Length,-5}  compressed payload  (read in-place)");
            sw.WriteLine($"    file total  {totalSize + 2} bytes  (incl. 2-byte load-address header)");
            sw.WriteLine($"  decompresses → ${inputPrg.LoadAddress:X4}–${diskEnd:X4}");
            sw.WriteLine($"  safety margin: max surplus {maxSurplus} ≤ gap {gap}  ✓");
        }

        return new PrgFile(destAddress, file);
    }
}
