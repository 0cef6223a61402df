using SixPack.Asm;
using SixPack.Core.Compression;

namespace SixPack.Core.Output;

/// <summary>
/// Builds a self-extracting C64 PRG, with a BASIC SYS stub unless a destination
/// address is given.
///
/// If the decompressed output ends below the top-of-RAM region, the compressed
/// payload is copied up there before decompression; otherwise it is read in
/// place, behind a safety gap.
/// </summary>
public static class SfxBuilder
{
    public static PrgFile Build(
        PrgFile inputPrg,
        byte[]  decompressorBin,
        BuildOptions options,
        byte[]? effectRoutine    = null,
        int     effectInitSize   = 0)
    {
        var effect    = effectRoutine is { Length: > 0 };
        // The effect routine is staged at $0200, so output starting below $0300 would overwrite it
        // while decompressing.
        if (effect && inputPrg.LoadAddress < 0x0300)
            throw new System.InvalidOperationException(
                $"Effect requires decompressed output start ≥ $0300; got ${inputPrg.LoadAddress:X4}. " +
                $"The effect routine is staged at $0200 and would be overwritten by decompression.");

        // With no destination address the file loads at $0801 behind the 12-byte BASIC SYS stub;
        // with one, no stub is written.
        var hasBasicStub = options.DestAddress == null;
        var destAddress  = options.DestAddress ?? BasicStub.LoadAddress;

        int basicStubSize            = hasBasicStub ? BasicStub.StubLength : 0;

        var comp        = options.Algorithm;
        // The effect variant of the decompressor has an 88-byte init part instead of the standard
        // SfxInitSize, and patch offsets depend on it.
        var initSizeBuf = effect ? 88
                                 : Decompressor.SfxInitSize;

        // 1. compress
        var sw = options.Verbose;
        var compressedPayload = comp.Compress(inputPrg.Payload, options.Effort, classic: true, sw);
        var compressedSize = compressedPayload.Length;

        // Apply exit bank if non-default.
        if (options.ExitBank != 0x37)
            Decompressor.PatchExitBank(decompressorBin, initSizeBuf, options.ExitBank);

        // Optionally blank the screen right before returning into the decompressed program.
        if (options.BlankScreen)
            decompressorBin = Decompressor.InsertBlankScreen(decompressorBin, initSizeBuf);

        var effRoutineLen = effect ? effectRoutine!.Length : 0;
        // The compressed payload follows the stub, decompressor and effect routine in the file, so
        // this is its load address.
        var highLoadAddr  = (ushort)((destAddress + basicStubSize + decompressorBin.Length + effRoutineLen) & 0xFFFF);
        var payloadHi = (byte)(highLoadAddr >> 8);

        var hi                 = highLoadAddr >> 8; 
        // Number of 256-byte pages the payload touches, e.g. payload at $0A40 of 0x300 bytes ends
        // at $0D3F, pages $0A..$0D give 4.
        var topPages           = (byte)(((highLoadAddr + compressedSize - 1) >> 8) - hi + 1);
        // The copy target is the last topPages pages of memory, e.g. 4 pages start at page $FC;
        // unchecked lets 256 pages wrap to 0.
        var startPage          = unchecked((byte)(255 - topPages + 1));
        // Keeps the payload's low byte so the copied data sits at the same offset within its pages
        // as at load time.
        var endAddress         = (ushort)((startPage << 8) | ( highLoadAddr & 0xFF));

        // If the decompressed bytes end below the top-of-RAM region, the compressed
        // payload is copied up there before decompression.
        var decompressDestTop  = inputPrg.LoadAddress + inputPrg.Payload.Length - 1;
        // The copy path is only used when decompressed output ends below the copied payload;
        // otherwise the in-place layout further down is built.
        if (decompressDestTop < endAddress)
        {
            Asm.Decompressor.PatchSfxParams(decompressorBin, topPages, payloadHi, startPage, endAddress);

            // For effects, patch the jsr to the effect's per-byte body.
            if (effect)
            {
                var perByteStart = (ushort)(0x0200 + effectInitSize);
                // The per-byte hook sits at CoreEffectOff inside the core, which begins after the
                // 88-byte effect init (and the blank-screen insert): the core is the trailing bytes.
                var j = decompressorBin.Length - (Decompressor.DecompSize - Decompressor.SfxInitSize) + Decompressor.CoreEffectOff;
                // Overwrites the hook with jsr to the per-byte body, which follows the
                // effectInitSize bytes of the init part at $0200.
                decompressorBin[j]     = 0x20;                  // jsr
                decompressorBin[j + 1] = (byte)(perByteStart); // lo
                decompressorBin[j + 2] = (byte)(perByteStart >> 8); // hi
            }

            var total    = basicStubSize + decompressorBin.Length + effRoutineLen + compressedPayload.Length;
            var file     = new byte[total];
            int off      = 0;
            if (hasBasicStub)
            {
                BasicStub.Bytes.CopyTo(file.AsSpan(off));
                off += basicStubSize;
            }
            decompressorBin.CopyTo(file, off);
            off += decompressorBin.Length;
            if (effect)
            {
                effectRoutine!.CopyTo(file, off);
                off += effRoutineLen;
            }
            compressedPayload.CopyTo(file, off);

            if (sw != null)
            {
                var decompStart  = (ushort)(destAddress + basicStubSize);
                var decompDest   = inputPrg.LoadAddress + inputPrg.Payload.Length - 1;
                sw.WriteLine($"  input      ${inputPrg.LoadAddress:X4}–${decompDest:X4}   {inputPrg.Payload.Length} bytes");
                sw.WriteLine($"  sfx layout (file loads at ${destAddress:X4})");
                if (hasBasicStub)
                    sw.WriteLine($"    ${destAddress:X4}  +{basicStubSize,-5}  BASIC stub");
                sw.WriteLine($"    ${decompStart:X4}  +{decompressorBin.Length,-5}  decompressor  (sfx_init + core, runs at $0100)");
                if (effect)
                    sw.WriteLine($"    ${destAddress + basicStubSize + decompressorBin.Length:X4}  +{effRoutineLen,-5}  effect routine  (copied to $0200)");
                sw.WriteLine($"    ${highLoadAddr:X4}  +{compressedSize,-5}  compressed payload");
                // The header adds 2 bytes to the file on disk.
                sw.WriteLine($"    file total  {total + 2} bytes  (incl. 2-byte load-address header)");
                sw.WriteLine($"  top-of-RAM  ${endAddress:X4}–$FFFF  ({topPages} pages copied before decompression)");
                sw.WriteLine($"  decompresses → ${inputPrg.LoadAddress:X4}–${decompDest:X4}");
            }

            return new PrgFile(destAddress, file);
        }

        // Forward in-place SFX: place compressed payload right after the decompressor
        // so the writer (ascending addresses) reaches decompressed output by the time
        // the reader arrives. Padding between them covers any extra "surplus" lead.
        var decompAddr          = (ushort)(destAddress + basicStubSize);
        var sysAddr             = ExtractSysAddr(decompressorBin);
        // The in-place init part is 53 bytes, so the decompressor is 53 plus the core size, not
        // the copy-mode init size.
        var inPlaceDecompSize   = 53 + (Asm.Decompressor.DecompSize - Asm.Decompressor.SfxInitSize);

        // Largest lead the writer can gain over the reader; the gap between output start and
        // compressed data must be at least this.
        var maxSurplus          = comp.ComputeMaxSurplus(compressedPayload);
        var dataOffset          = basicStubSize + inPlaceDecompSize + effRoutineLen;
        // Bytes between the output start and the payload start if no padding is added; negative
        // when output begins after the file.
        var dataSpace           = destAddress + dataOffset - inputPrg.LoadAddress;
        // Zero padding when the existing distance already covers the surplus, e.g. surplus 40 and
        // distance 30 give 10 bytes.
        var padding             = Math.Max(0, maxSurplus - dataSpace);
        var compStartRel        = dataOffset + padding;
        var compStartAbs        = (ushort)(destAddress + compStartRel);
        var compEndAbs          = destAddress + compStartRel + compressedPayload.Length - 1;

        // The file cannot pass the top of the 64K address space.
        if (compEndAbs > 0xFFFF)
            throw new InvalidOperationException(
                $"Forward in-place SFX too large: file would extend to ${compEndAbs:X4} (past $FFFF). " +
                $"Input ({inputPrg.Payload.Length} bytes) is too large for SFX mode.");

        // The payload start is patched into this copy, so it must be rebuilt whenever compStartAbs
        // changes.
        var patchedInPlace = Decompressor.GetPatchedInPlace(compStartAbs, inputPrg.LoadAddress, sysAddr, decompAddr, new DecompressorCore(decompressorBin[^(Decompressor.DecompSize - Decompressor.SfxInitSize)..]));

        if (options.ExitBank != 0x37)
            Decompressor.PatchExitBank(patchedInPlace, 53, options.ExitBank);

        if (options.BlankScreen)
        {
            // Blanking makes the decompressor longer, which moves the payload, so the whole layout
            // and patch are redone below.
            patchedInPlace = Decompressor.InsertBlankScreen(patchedInPlace, 53);
            dataOffset = basicStubSize + patchedInPlace.Length + effRoutineLen;
            dataSpace = destAddress + dataOffset - inputPrg.LoadAddress;
            padding = Math.Max(0, maxSurplus - dataSpace);
            compStartRel = dataOffset + padding;
            compStartAbs = (ushort)(destAddress + compStartRel);
            compEndAbs = destAddress + compStartRel + compressedPayload.Length - 1;

            if (compEndAbs > 0xFFFF)
                throw new InvalidOperationException(
                    $"Forward in-place SFX too large: file would extend to ${compEndAbs:X4} (past $FFFF). " +
                    $"Input ({inputPrg.Payload.Length} bytes) is too large for SFX mode.");

            patchedInPlace = Decompressor.GetPatchedInPlace(compStartAbs, inputPrg.LoadAddress, sysAddr, decompAddr, new DecompressorCore(decompressorBin[^(Decompressor.DecompSize - Decompressor.SfxInitSize)..]));

            if (options.ExitBank != 0x37)
                Decompressor.PatchExitBank(patchedInPlace, 53, options.ExitBank);

            // Regenerated from scratch, so exit bank and blanking are applied again to the new
            // copy.
            patchedInPlace = Decompressor.InsertBlankScreen(patchedInPlace, 53);
        }

        if (effect)
        {
            var perByteStart = (ushort)(0x0200 + effectInitSize);
            // The core is the trailing bytes, behind the 53-byte init part and any blank-screen insert.
            var coreAt = patchedInPlace.Length - (Decompressor.DecompSize - Decompressor.SfxInitSize);
            var j = coreAt + Decompressor.CoreEffectOff;
            patchedInPlace[j]     = 0x20;
            patchedInPlace[j + 1] = (byte)(perByteStart);
            patchedInPlace[j + 2] = (byte)(perByteStart >> 8);
            // The init part copies the effect routine, which follows the decompressor in the file,
            // to $0200, and jumps there first when the routine has an init part (its closing jmp
            // precedes the core, or the blank-screen trampoline's 8 bytes).
            var effectFrom = (ushort)(decompAddr + patchedInPlace.Length - 1);
            patchedInPlace[28] = (byte)effRoutineLen;
            patchedInPlace[32] = (byte)effectFrom;
            patchedInPlace[33] = (byte)(effectFrom >> 8);
            if (effectInitSize > 0)
                patchedInPlace[coreAt - (options.BlankScreen ? 9 : 1)] = 0x02;
        }

        var totalInPlace = basicStubSize + patchedInPlace.Length + effRoutineLen + padding + compressedPayload.Length;
        var fileInPlace  = new byte[totalInPlace];
        var offInPlace   = 0;
        if (hasBasicStub)
        {
            BasicStub.Bytes.CopyTo(fileInPlace.AsSpan(offInPlace));
            offInPlace += basicStubSize;
        }
        patchedInPlace.CopyTo(fileInPlace, offInPlace);
        offInPlace += patchedInPlace.Length;
        if (effect)
        {
            effectRoutine!.CopyTo(fileInPlace, offInPlace);
            offInPlace += effRoutineLen;
        }
        // The padding is never read; it only delays the payload so the writer stays behind the
        // reader.
        offInPlace                       += padding;   // padding bytes remain zero
        compressedPayload.CopyTo(fileInPlace, offInPlace);

        if (sw != null)
        {
            var decompStart        = (ushort)(destAddress + (hasBasicStub ? basicStubSize : 0));
            var decompDest         = inputPrg.LoadAddress + inputPrg.Payload.Length - 1;
            sw.WriteLine($"  input      ${inputPrg.LoadAddress:X4}–${decompDest:X4}   {inputPrg.Payload.Length} bytes");
            sw.WriteLine($"  sfx layout (file loads at ${destAddress:X4}) [forward in-place]");
            if (hasBasicStub)
                sw.WriteLine($"    ${destAddress:X4}  +{basicStubSize,-5}  BASIC stub");
            sw.WriteLine($"    ${decompStart:X4}  +{patchedInPlace.Length,-5}  decompressor  (sfx_init + core, runs at $0100)");
            if (effect)
                sw.WriteLine($"    ${destAddress + basicStubSize + patchedInPlace.Length:X4}  +{effRoutineLen,-5}  effect routine  (copied to $0200)");
            if (padding > 0)
                sw.WriteLine($"    ${destAddress + dataOffset:X4}  +{padding,-5}  safety padding  (gap for in-place decompression)");
            sw.WriteLine($"    ${compStartAbs:X4}  +{compressedPayload.Length,-5}  compressed payload  (read in-place, no copy)");
            sw.WriteLine($"    file total  {totalInPlace + 2} bytes  (incl. 2-byte load-address header)");
            sw.WriteLine($"  decompresses → ${inputPrg.LoadAddress:X4}–${decompDest:X4}");
            sw.WriteLine($"  safety: max surplus {maxSurplus} ≤ gap {dataSpace + padding}  ✓");
        }

        return new PrgFile(destAddress, fileInPlace);
    }

    /// <summary>Reads the sys address stored in the decompressor core.</summary>
    private static ushort ExtractSysAddr(byte[] decompBin)
    {
        // The core is the trailing DecompSize - SfxInitSize bytes, whatever length the init part
        // has after blanking.
        int coreStart = decompBin.Length - (Decompressor.DecompSize - Decompressor.SfxInitSize);
        // Little-endian 16-bit address at offset 107 of the core.
        return (ushort)(decompBin[coreStart + 107] | (decompBin[coreStart + 108] << 8));
    }
}
