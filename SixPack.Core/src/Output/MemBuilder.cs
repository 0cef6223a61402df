namespace SixPack.Core.Output;

/// <summary>
/// Memory PRG builder: PrgFile → PrgFile.
/// 
/// Packs a PRG's payload into a new PRG with the compressed data at
/// packAddress. Preserves the source file's load address — the output
/// PRG is directly loadable just like the input.
/// </summary>
public static class MemBuilder
{
    /// <summary>
    /// Compresses a raw byte[] and wraps the result as a PRG at packAddress.
    /// </summary>
    public static PrgFile Build(byte[] input, ushort packAddress, BuildOptions options)
    {
        var verbose = options.Verbose;
        // packAddress becomes the output load address; options.DestAddress is not read.
        var packed = options.Algorithm.Compress(input, options.Effort, options.Classic, verbose);

        if (verbose is not null)
        {
            // The ushort cast wraps an end address past $FFFF.
            var last = (ushort)(packAddress + packed.Length - 1);
            verbose.WriteLine($"  payload    ${packAddress:X4}–${last:X4}   {packed.Length} bytes compressed");
        }

        return new PrgFile(packAddress, packed);
    }

    /// <summary>
    /// Packs a PRG's payload, creating a new PRG at the source's load address.
    /// </summary>
    public static PrgFile Build(PrgFile inputPrg, BuildOptions options)
    {
        if (options.Verbose is not null)
        {
            var last = (ushort)(inputPrg.LoadAddress + inputPrg.Payload.Length - 1);
            options.Verbose.WriteLine($"  input      ${inputPrg.LoadAddress:X4}–${last:X4}   {inputPrg.Payload.Length} bytes");
        }
        // The packed data sits at the original load address, so the output loads where the input
        // did.
        return Build(inputPrg.Payload, inputPrg.LoadAddress, options);
    }
}
