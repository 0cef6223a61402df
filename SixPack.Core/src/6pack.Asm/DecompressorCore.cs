namespace SixPack.Asm;

/// <summary>
/// One algorithm's 6502 decompression routine, assembled to run at $0100. The SFX init part copies it
/// there and jumps to it; it decodes the packed stream and ends by jumping to the program's sys address.
/// </summary>
public sealed class DecompressorCore
{
    public DecompressorCore(byte[] code) => Code = code;

    /// <summary>The machine code, assembled for $0100.</summary>
    public byte[] Code { get; }

    public int Size => Code.Length;

    /// <summary>True for a core that reads its stream from the end down (the backward SFX layout).</summary>
    public bool IsBackward { get; init; }
}
