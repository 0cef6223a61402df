namespace SixPack.Core.Output;

/// <summary>
/// Utilities for working with multiple PRG files.
/// </summary>
public static class PrgMerger
{
    /// <summary>
    /// Merge multiple PRG files into a single contiguous PRG, filling gaps with
    /// <paramref name="fill"/>. The load address of the merged file is the lowest
    /// load address of all inputs.
    /// </summary>
    public static PrgFile Merge(IReadOnlyList<PrgFile> prgs, byte fill = 0x00)
    {
        if (prgs.Count == 0)
            throw new ArgumentException("No files to merge.");

        if (prgs.Count == 1)
            return prgs[0];

        int lowest  = int.MaxValue;
        int highest = 0;

        foreach (var prg in prgs)
        {
            int start = prg.LoadAddress;
            int end   = start + prg.Payload.Length; // exclusive
            if (start < lowest)  lowest  = start;
            if (end   > highest) highest = end;
        }

        // Size spans the lowest start to the highest exclusive end, e.g. inputs at $0801 (+100)
        // and $1000 (+16) give $1010-$0801 = 2063 bytes.
        var result = new byte[highest - lowest];
        if (fill != 0)
            Array.Fill(result, fill);

        foreach (var prg in prgs)
        {
            int offset = prg.LoadAddress - lowest;
            // Later inputs overwrite earlier ones where they overlap, so list order decides which
            // bytes win.
            prg.Payload.CopyTo(result, offset);
        }

        return new PrgFile((ushort)lowest, result);
    }
}
